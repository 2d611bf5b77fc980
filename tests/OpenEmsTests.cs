using System.Numerics;
using AntennaCore.OpenEms;
using Xunit;

public class OpenEmsTests
{
    // A five-point sweep at 1..5 GHz with the given |S11| in dB and input impedances of 50, 100, 25 - j10, 50 and 50 Ω.
    private static PortResults Port(params double[] s11Db) => new([1e9, 2e9, 3e9, 4e9, 5e9],
        s11Db.Select(db => new Complex(Math.Pow(10, db / 20), 0)).ToArray(), [50, 100, new Complex(25, -10), 50, 50], []);

    [Fact]
    public void ResonanceFindsTheMinimumAndItsBand()
    {
        var (frequency, db, low, high) = Port(-5, -12, -20, -11, -6).Resonance(-10);
        Assert.Equal((3e9, 2e9, 4e9), (frequency, low, high));
        Assert.Equal(-20, db, 9);
        // A minimum above the threshold has no band.
        (frequency, db, low, high) = Port(-5, -8, -6, -4, -4.5).Resonance(-10);
        Assert.Equal((2e9, null, null), (frequency, low, high));
    }

    [Fact]
    public void CsvAndTouchstoneHoldTheSweep()
    {
        var port = Port(-5, -12, -20, -11, -6);
        string csv = Path.GetTempFileName(), touchstone = Path.GetTempFileName();
        port.SaveCsv(csv);
        port.SaveTouchstone(touchstone);
        Assert.Equal(["frequency_hz,s11_db,zin_re_ohm,zin_im_ohm", "1000000000,-5,50,0"], File.ReadLines(csv).Take(2));
        // Zin 100 Ω is S11 = 1/3 against 50 Ω; 25 - j10 Ω is (-25 - j10) / (75 - j10).
        var lines = File.ReadAllLines(touchstone);
        Assert.Equal(["# Hz S RI R 50", "1000000000 0 0", "2000000000 0.3333333333333333 0"], lines.Take(3));
        var s = new Complex(-25, -10) / new Complex(75, -10);
        Assert.Equal([3e9, s.Real, s.Imaginary], lines[3].Split(' ').Select(double.Parse));
    }

    [Fact]
    public void MeshKeepsFeedsMergesCloseLinesAndFillsGaps()
    {
        // Edges at 0, 0.2 (too close: merged), 9.95 (merged into the kept feed line at 10) and 20.
        var lines = OpenEmsModelWriter.MeshLines([0, 0.2, 9.95, 20], [10], coreCell: 3, airCell: 8, minCell: 0.5, margin: 30);
        Assert.DoesNotContain(0.2, lines);
        Assert.DoesNotContain(9.95, lines);
        Assert.Contains(10, lines);
        var core = lines.Where(l => l >= 0 && l <= 20).ToList();
        Assert.All(core.Zip(core.Skip(1), (a, b) => b - a), step => Assert.InRange(step, 0.5, 3));
        Assert.All(lines.Zip(lines.Skip(1), (a, b) => b - a), step => Assert.InRange(step, 0.5, 8));
        Assert.True(lines[0] <= -30 && lines[^1] >= 50);
    }

    // Gains that encode where they came from: vertical = 10 + phi index, horizontal = theta index + 1.
    private static FarFieldResult FarField()
    {
        double[] theta = [0, 45, 90, 135, 180], phi = [0, 90, 180, 270, 360];
        var vertical = new double[5, 5];
        var horizontal = new double[5, 5];
        for (int p = 0; p < 5; p++)
        {
            for (int t = 0; t < 5; t++)
            {
                (vertical[p, t], horizontal[p, t]) = (10 + p, t + 1);
            }
        }
        return new FarFieldResult(2.45e9, theta, phi, vertical, horizontal, 3, 0.5);
    }

    [Fact]
    public void CutsMapTheirAnglesOntoThetaAndPhi()
    {
        var farField = FarField();
        double Db(double g) => 10 * Math.Log10(0.5 * g);
        IEnumerable<double> Linear(double[] dbi) => dbi.Select(d => Math.Round(Math.Pow(10, d / 10) / 0.5, 9));
        var xy = farField.Cut(PatternPlane.XY);
        Assert.Equal([0, 90, 180, 270, 360], xy.AngleDeg);
        Assert.Equal([10, 11, 12, 13, 14], Linear(xy.VerticalDbi));
        Assert.Equal(Db(3), xy.HorizontalDbi[0], 9);
        // YZ: theta 0..180 at phi 90, then 360 - theta back up at phi 270.
        var yz = farField.Cut(PatternPlane.YZ);
        Assert.Equal([0, 45, 90, 135, 180, 180, 225, 270, 315, 360], yz.AngleDeg);
        Assert.Equal([11, 11, 11, 11, 11, 13, 13, 13, 13, 13], Linear(yz.VerticalDbi));
        Assert.Equal([1, 2, 3, 4, 5, 5, 4, 3, 2, 1], Linear(yz.HorizontalDbi));
        Assert.Equal(Db(11 + 1), yz.TotalDbi[0], 9);
        // XZ: phi 0 (index 0), then phi 180 (index 2).
        Assert.Equal([10, 10, 10, 10, 10, 12, 12, 12, 12, 12], Linear(farField.Cut(PatternPlane.XZ).VerticalDbi));
    }

    [Fact]
    public void PeakGainIsTheLargestTotalWithItsAngles()
    {
        // Largest total: phi 360 (index 4) with theta 180 (index 4): 14 + 5, times efficiency 0.5.
        var (dbi, theta, phi) = FarField().PeakGain();
        Assert.Equal((10 * Math.Log10(0.5 * 19), 180, 360), (dbi, theta, phi));
    }
}
