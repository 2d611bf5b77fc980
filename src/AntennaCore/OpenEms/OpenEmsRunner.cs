/*
 * Runs a simulation end to end and turns the tool output into results. The model is written into a
 * fresh work folder and openEMS runs there; each port must leave its voltage and current probes,
 * which become S11, input impedance and coupling over the sweep. An nf2ff job is then written
 * around the centre Write returned, and its HDF5 output is read into directivity maps. A failure
 * in the far-field stage still returns the port results alongside the error, and Backend is a
 * static setting shared by every run.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Xml.Linq;
using AntennaCore.Geometry;
using AntennaCore.Model;
using PureHDF;

namespace AntennaCore.OpenEms;

// Default leaves openEMS its own engine; Cpu asks for the plain engine, which runs anywhere.
public enum SimulationBackend
{
    Default,
    Cpu,
}

// One line openEMS printed, or one of its status lines (speed, energy) as Load.
public sealed record SimulationProgress(string? LogLine, string? Load);

/// <summary>
/// Error can come with non-null PortResults when only the far-field stage failed.
/// </summary>
public sealed record SimulationResult(PortResults? PortResults, FarFieldResult? FarField, string? Error);

// Runs openEMS and nf2ff (Debian's openems package, from PATH) in a folder beside the project.
public static class OpenEmsRunner
{
    /// <summary>
    /// Sweep points. Index Points in each spectrum is the far-field frequency, appended after the
    /// sweep.
    /// </summary>
    private const int Points = 201;

    public static SimulationBackend Backend { get; set; }

    public static async Task<SimulationResult> RunAsync(AntennaProject project, EvaluatedModel model, IProgress<SimulationProgress>? progress = null)
    {
        var settings = project.Simulation;
        // E.g. /a/pifa.ame gives /a/pifa_openems. The folder is emptied first so that probe files
        // from an earlier run cannot pass the check below.
        string work = Path.ChangeExtension(project.FilePath, null) + "_openems";
        if (Directory.Exists(work))
        {
            Directory.Delete(work, true);
        }
        Directory.CreateDirectory(work);
        var center = OpenEmsModelWriter.Write(model, settings, Path.Combine(work, "model.xml"));
        if (await Run("openEMS", Backend == SimulationBackend.Cpu ? "model.xml --engine=basic" : "model.xml", work, progress) is { } error)
        {
            return new SimulationResult(null, null, error);
        }
        // With no feeds there is no port 1 to excite or analyse, so that also counts as missing
        // data.
        if (model.Feeds.Count == 0 || Enumerable.Range(1, model.Feeds.Count).Any(n => !File.Exists(Path.Combine(work, $"port_ut{n}")) || !File.Exists(Path.Combine(work, $"port_it{n}"))))
        {
            return new SimulationResult(null, null, "openEMS wrote no port probe data in " + work);
        }

        // Each port's voltage and current as openEMS's scripts take them: U, I, the incident and reflected waves.
        var frequencies = Enumerable.Range(0, Points).Select(i => settings.StartHz + (settings.StopHz - settings.StartHz) * i / (Points - 1)).ToArray();
        var analysed = frequencies.Append(settings.FarFieldHz).ToArray();
        var ports = model.Feeds.Select((feed, i) => (Feed: feed, U: Spectrum(work, "port_ut" + (i + 1), analysed), I: Spectrum(work, "port_it" + (i + 1), analysed))).ToList();
        // Only port 1 is excited, so every ratio is taken against its incident wave (U + Z I) / 2.
        // The reflected part, U minus that wave, equals (U - Z I) / 2.
        Complex Incident(int f) => (ports[0].U[f] + ports[0].Feed.Impedance * ports[0].I[f]) / 2;
        Complex Reflected(int port, int f) => ports[port].U[f] - (ports[port].U[f] + ports[port].Feed.Impedance * ports[port].I[f]) / 2;
        var results = new PortResults(frequencies, frequencies.Select((_, f) => Reflected(0, f) / Incident(f)).ToArray(),
            frequencies.Select((_, f) => ports[0].U[f] / ports[0].I[f]).ToArray(),
            ports.Skip(1).Select((p, n) => new Coupling(p.Feed.Name, frequencies.Select((_, f) => 20 * Math.Log10((Reflected(n + 1, f) / Incident(f)).Magnitude)).ToArray())).ToList());
        // Power accepted by port 1 at the far-field frequency, the denominator of the efficiency
        // below.
        double accepted = 0.5 * (ports[0].U[Points] * Complex.Conjugate(ports[0].I[Points])).Real;

        // Theta 0 to 180 and phi 0 to 360 degrees, both ends included, in 5 degree steps: 37 by 73
        // angles.
        double[] theta = Enumerable.Range(0, 37).Select(i => i * 5.0).ToArray(), phi = Enumerable.Range(0, 73).Select(i => i * 5.0).ToArray();
        string Radians(double[] degrees) => string.Join(",", degrees.Select(d => (d * Math.PI / 180).ToString("R", CultureInfo.InvariantCulture)));
        new XElement("nf2ff", new XAttribute("Outfile", "nf2ff.h5"), new XAttribute("freq", settings.FarFieldHz),
            new XAttribute("Center", string.Join(",", new[] { center.X, center.Y, center.Z }.Select(c => (c * 1e-3).ToString("R", CultureInfo.InvariantCulture)))),
            new[] { "xn", "xp", "yn", "yp", "zn", "zp" }.Select(face => new XElement("Planes", new XAttribute("E_Field", $"nf2ff_E_{face}.h5"), new XAttribute("H_Field", $"nf2ff_H_{face}.h5"))),
            new XElement("theta", Radians(theta)), new XElement("phi", Radians(phi))).Save(Path.Combine(work, "nf2ff.xml"));
        // The port results are kept when nf2ff fails.
        if (await Run("nf2ff", "nf2ff.xml", work, progress) is { } nf2ffError)
        {
            return new SimulationResult(results, null, "far field: " + nf2ffError);
        }
        try
        {
            // D(theta, phi) = 4 pi r^2 |E|^2 / (2 Z0) / Prad, split into its E-theta and E-phi parts.
            using var file = H5File.OpenRead(Path.Combine(work, "nf2ff.h5"));
            var nf2ff = file.Group("nf2ff");
            double prad = nf2ff.Attribute("Prad").Read<double>(), r = file.Dataset("/Mesh/r").Read<float[]>()[0];
            double[,] Directivity(string part)
            {
                var real = file.Dataset($"/nf2ff/{part}/FD/f0_real").Read<double[,]>();
                var imag = file.Dataset($"/nf2ff/{part}/FD/f0_imag").Read<double[,]>();
                var d = new double[phi.Length, theta.Length];
                for (int p = 0; p < phi.Length; p++)
                {
                    for (int t = 0; t < theta.Length; t++)
                    {
                        // 376.73 ohms is the free-space impedance Z0. The arrays are indexed phi
                        // first, then theta.
                        d[p, t] = 4 * Math.PI * r * r * (real[p, t] * real[p, t] + imag[p, t] * imag[p, t]) / (2 * 376.730313668) / prad;
                    }
                }
                return d;
            }
            // Dmax is read as a linear ratio and converted to dBi; the efficiency is radiated over
            // accepted power.
            double dmax = 10 * Math.Log10(nf2ff.Attribute("Dmax").Read<double>());
            return new SimulationResult(results, new FarFieldResult(settings.FarFieldHz, theta, phi, Directivity("E_theta"), Directivity("E_phi"), dmax, prad / accepted), null);
        }
        catch (Exception e)
        {
            return new SimulationResult(results, null, "far field: nf2ff.h5 could not be read: " + e.Message);
        }
    }

    // The single-sided spectrum of a probe file (time and value columns, % lines are headers)
    // at the given frequencies, as openEMS's DFT_time2freq computes it.
    private static Complex[] Spectrum(string work, string probe, IEnumerable<double> frequencies)
    {
        // Splitting on null separates on any whitespace, and values parse with the invariant
        // culture.
        var rows = File.ReadLines(Path.Combine(work, probe)).Where(l => l.Length > 0 && !l.StartsWith('%'))
            .Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
        // The time step comes from the first two samples and is applied to every row.
        double dt = rows[1][0] - rows[0][0];
        // X(f) = 2 dt times the sum of u(t) e^(-j 2 pi f t) over all samples; the factor 2 makes
        // it single-sided.
        return frequencies.Select(f => rows.Aggregate(Complex.Zero, (sum, row) => sum + row[1] * Complex.FromPolarCoordinates(1, -2 * Math.PI * f * row[0])) * 2 * dt).ToArray();
    }

    // Runs a tool in the work folder, passing its output on line by line; returns an error or null.
    private static async Task<string?> Run(string tool, string arguments, string work, IProgress<SimulationProgress>? progress)
    {
        using var process = new Process { StartInfo = new ProcessStartInfo(tool, arguments) { WorkingDirectory = work, RedirectStandardOutput = true, RedirectStandardError = true } };
        // Output and error events can arrive on different threads, and the lock keeps Report calls
        // from overlapping.
        var gate = new object();
        void OnLine(object sender, DataReceivedEventArgs e)
        {
            lock (gate)
            {
                if (e.Data != null)
                {
                    progress?.Report(e.Data.Contains("Speed:") && e.Data.Contains("Energy:") ? new SimulationProgress(null, e.Data.Trim()) : new SimulationProgress(e.Data, null));
                }
            }
        }
        process.OutputDataReceived += OnLine;
        process.ErrorDataReceived += OnLine;
        try
        {
            process.Start();
        }
        catch (Win32Exception e)
        {
            return $"{tool} could not be started ({e.Message}): install openEMS (Debian package openems) so that {tool} is on PATH";
        }
        // Reading starts right after Start and before the wait, so neither pipe can fill up and
        // stall the tool.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync();
        return process.ExitCode == 0 ? null : $"{tool} exited with code {process.ExitCode}";
    }
}
