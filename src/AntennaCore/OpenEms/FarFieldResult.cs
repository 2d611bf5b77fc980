using System.Globalization;

namespace AntennaCore.OpenEms;

public enum PatternPlane
{
    XY,
    XZ,
    YZ,
}

// One cut of the pattern in dBi. XY: the angle is phi at theta = 90°. XZ and YZ: the angle runs
// from +z round the circle, theta on the phi = 0° (90°) side, then 360° - theta on the 180° (270°) side.
public sealed record PatternCut(PatternPlane Plane, double[] AngleDeg, double[] VerticalDbi, double[] HorizontalDbi, double[] TotalDbi);

// The far field on a theta x phi grid in degrees. vertical and horizontal are the linear
// directivities of E-theta and E-phi, indexed [phi, theta]; gain is efficiency times directivity.
public sealed class FarFieldResult(double frequencyHz, double[] thetaDeg, double[] phiDeg, double[,] vertical, double[,] horizontal, double directivityDbi, double efficiency)
{
    public double FrequencyHz { get; } = frequencyHz;
    public double DirectivityDbi { get; } = directivityDbi;
    public double Efficiency { get; } = efficiency;

    private double Dbi(double directivity) => 10 * Math.Log10(Math.Max(Efficiency * directivity, 1e-30));

    public (double Dbi, double ThetaDeg, double PhiDeg) PeakGain()
    {
        var (best, peakTheta, peakPhi) = (double.MinValue, 0.0, 0.0);
        for (int p = 0; p < phiDeg.Length; p++)
        {
            for (int t = 0; t < thetaDeg.Length; t++)
            {
                if (vertical[p, t] + horizontal[p, t] > best)
                {
                    (best, peakTheta, peakPhi) = (vertical[p, t] + horizontal[p, t], thetaDeg[t], phiDeg[p]);
                }
            }
        }
        return (Dbi(best), peakTheta, peakPhi);
    }

    public PatternCut Cut(PatternPlane plane)
    {
        static int Nearest(double[] angles, double angle) => Array.IndexOf(angles, angles.MinBy(a => Math.Abs(a - angle)));
        var points = new List<(double Angle, int Phi, int Theta)>();
        if (plane == PatternPlane.XY)
        {
            int theta = Nearest(thetaDeg, 90);
            points.AddRange(phiDeg.Select((phi, p) => (phi, p, theta)));
        }
        else
        {
            double side = plane == PatternPlane.XZ ? 0 : 90;
            int front = Nearest(phiDeg, side), back = Nearest(phiDeg, side + 180);
            points.AddRange(thetaDeg.Select((theta, t) => (theta, front, t)));
            points.AddRange(thetaDeg.Select((theta, t) => (360 - theta, back, t)).Reverse());
        }
        return new PatternCut(plane, points.Select(q => q.Angle).ToArray(), points.Select(q => Dbi(vertical[q.Phi, q.Theta])).ToArray(),
            points.Select(q => Dbi(horizontal[q.Phi, q.Theta])).ToArray(), points.Select(q => Dbi(vertical[q.Phi, q.Theta] + horizontal[q.Phi, q.Theta])).ToArray());
    }

    public void SaveCsv(string path)
    {
        var lines = new List<string> { "theta_deg,phi_deg,vertical_dbi,horizontal_dbi,total_dbi" };
        for (int p = 0; p < phiDeg.Length; p++)
        {
            for (int t = 0; t < thetaDeg.Length; t++)
            {
                lines.Add(string.Create(CultureInfo.InvariantCulture,
                    $"{thetaDeg[t]},{phiDeg[p]},{Dbi(vertical[p, t]):F3},{Dbi(horizontal[p, t]):F3},{Dbi(vertical[p, t] + horizontal[p, t]):F3}"));
            }
        }
        File.WriteAllLines(path, lines);
    }
}
