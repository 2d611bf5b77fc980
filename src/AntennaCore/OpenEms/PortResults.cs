using System.Globalization;
using System.Numerics;

namespace AntennaCore.OpenEms;

// S21 from the excited port to another feed, in dB over the sweep.
public sealed record Coupling(string Feed, double[] dB);

// The excited port over the sweep: S11 against the feed's impedance and the input impedance.
public sealed class PortResults(double[] frequencyHz, Complex[] s11, Complex[] zin, IReadOnlyList<Coupling> coupling)
{
    public double[] FrequencyHz { get; } = frequencyHz;
    public double[] S11dB { get; } = s11.Select(s => 20 * Math.Log10(s.Magnitude)).ToArray();
    public Complex[] Zin { get; } = zin;
    public IReadOnlyList<Coupling> Coupling { get; } = coupling;

    // The |S11| minimum and, when it reaches thresholdDb, the sweep points either side of it
    // that stay at or under the threshold.
    public (double FrequencyHz, double S11dB, double? BandLowHz, double? BandHighHz) Resonance(double thresholdDb)
    {
        int min = Array.IndexOf(S11dB, S11dB.Min());
        if (S11dB[min] > thresholdDb)
        {
            return (FrequencyHz[min], S11dB[min], null, null);
        }
        int low = min, high = min;
        while (low > 0 && S11dB[low - 1] <= thresholdDb)
        {
            low--;
        }
        while (high < S11dB.Length - 1 && S11dB[high + 1] <= thresholdDb)
        {
            high++;
        }
        return (FrequencyHz[min], S11dB[min], FrequencyHz[low], FrequencyHz[high]);
    }

    public void SaveCsv(string path) => File.WriteAllLines(path, FrequencyHz.Select((f, i) =>
        string.Create(CultureInfo.InvariantCulture, $"{f},{S11dB[i]},{Zin[i].Real},{Zin[i].Imaginary}")).Prepend("frequency_hz,s11_db,zin_re_ohm,zin_im_ohm"));

    // Touchstone 1.0, one port: S11 as real and imaginary parts against 50 Ω.
    public void SaveTouchstone(string path) => File.WriteAllLines(path, FrequencyHz.Select((f, i) =>
    {
        var s = (Zin[i] - 50) / (Zin[i] + 50);
        return string.Create(CultureInfo.InvariantCulture, $"{f} {s.Real} {s.Imaginary}");
    }).Prepend("# Hz S RI R 50"));
}
