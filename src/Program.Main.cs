/*
 * Command-line entry point that loads an antenna project and then does one of three things: draws
 * its geometry to a PNG, runs an openEMS simulation for far-field gain, or runs one for S11 and
 * reports the port results. Main first removes --cpu from the argument list, then reads the
 * project path and the --view value from what is left. It picks a mesh preset from --fast, from
 * --standard or --quick, or else the accurate preset, before each simulation run. The internal
 * static helpers validate geometry, choose a view window, render layers with ScottPlot, write S11
 * and VSWR charts, save polar pattern cuts and print resonance data.
 */
using System.Globalization;
using AntennaCore.Geometry;
using AntennaCore.Import;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using AntennaDesigner.Charts;
using ScottPlot;

partial class Program
{
    static async Task<int> Main(string[] args)
    {
        // A mutable copy lets --cpu be removed so that it is never taken as the project path or as
        // a flag value.
        var argList = args.ToList();
        var cpu = argList.RemoveAll(a => a.Equals("--cpu", StringComparison.OrdinalIgnoreCase)) > 0;
        // These flags are read from the original args, which still hold --cpu; that does not
        // matter because they only test for presence.
        var fastEstimate = args.Any(x => x.Equals("--fast", StringComparison.OrdinalIgnoreCase));
        var quick = args.Any(x => x.Equals("--standard", StringComparison.OrdinalIgnoreCase) || x.Equals("--quick", StringComparison.OrdinalIgnoreCase));
        var wantsGain = args.Any(x => x.Equals("--gain", StringComparison.OrdinalIgnoreCase));
        // The backend is set on the runner itself, so it has to happen before either RunAsync
        // call.
        if (cpu) OpenEmsRunner.Backend = SimulationBackend.Cpu;
        // Prints each log line and each load report from the simulation as they arrive.
        var progress = new SyncProgress<SimulationProgress>(p =>
        {
            if (p.LogLine != null) Console.WriteLine(p.LogLine);
            if (p.Load != null) Console.WriteLine("LOAD: " + p.Load);
        });

        // From here on, args (and the local ArgValue helper, which captures it) sees the list
        // without --cpu.
        args = [.. argList];

        // The project path is the first argument not starting with "--". Without one, the bundled
        // sample project is used.
        var path = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)) ?? "projects/sample_pifa.ame";
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // --view alone, as the last argument, has no value and frames the antenna.
        var view = args.Any(a => a.Equals("--view", StringComparison.OrdinalIgnoreCase)) ? ArgValue("--view") ?? "" : null;
        (var project, var model) = Load(path, drawOnly: view is not null);
        if (view is not null)
        {
            // Items that do not parse become NaN, which sends the code to the automatic focus
            // below.
            var parts = view.Split(',')
                .Select(t => double.TryParse(t.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN)
                .ToArray();
            // "--view 12,5,20" centres the view on (12, 5) with a half-height of 20. Anything
            // other than three finite numbers falls back to Focus at the 900×700 image ratio.
            var (cx, cy, size) = parts.Length == 3 && parts.All(double.IsFinite)
                ? (parts[0], parts[1], parts[2])
                : Focus(model, 900.0 / 700.0);
            // The image is written next to the project, with its extension replaced by .png.
            Draw(model, Path.ChangeExtension(path, ".png"), width: 900, height: 700, focus: (cx, cy, size));
            return 0;
        }

        if (wantsGain)
        {
            if (fastEstimate)
            {
                // The cell settings are assigned after ApplyFastEstimate so that they take effect
                // over whatever values the preset sets.
                project.Simulation.ApplyFastEstimate();
                project.Simulation.CoreCellsPerWavelength = 8;
                project.Simulation.MinCellFraction = 0.10;
            }
            else if (quick) project.Simulation.ApplyQuick(); else project.Simulation.ApplyAccurate();
            var result = await OpenEmsRunner.RunAsync(project, model, progress: progress);
            // A missing far field is turned into an exception carrying the runner's error text, if
            // it has any.
            if (result.FarField == null)
                throw new InvalidOperationException(result.Error ?? "far field calculation failed");
            ReportFarField(result.FarField, dir);
            return 0;
        }

        if (fastEstimate)
        {
            project.Simulation.ApplyFastEstimate();
            project.Simulation.CoreCellsPerWavelength = 8;
            project.Simulation.MinCellFraction = 0.10;
        }
        else if (quick) project.Simulation.ApplyQuick(); else project.Simulation.ApplyAccurate();
        var sim = await OpenEmsRunner.RunAsync(project, model, progress: progress);
        // The S11 path needs port results. A far field is optional and is reported only when the
        // run produced one.
        if (sim.PortResults == null)
            throw new InvalidOperationException(sim.Error ?? "S11 calculation failed");
        ReportPort(sim.PortResults, dir);
        // The simulated trace is plotted with no reference trace, and the path gives the output
        // file stem.
        PlotS11(new ReferenceTrace("openEMS", sim.PortResults.FrequencyHz, sim.PortResults.S11dB), null, path);
        if (sim.FarField != null) ReportFarField(sim.FarField, dir);
        return 0;

        // Returns the argument that follows the named flag. It returns null when the flag is
        // absent or is the last argument.
        string? ArgValue(string name)
        {
            int index = Array.FindIndex(args, x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index < 0 || index + 1 >= args.Length) return null;
            return args[index + 1];
        }

        // Parsing uses the invariant culture, so "2.45" works under any locale. Text that is not a
        // number throws.
        double? ArgDouble(string name)
        {
            var text = ArgValue(name);
            if (text == null) return null;
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        (double, double)? ArgRange(string name)
        {
            var text = ArgValue(name);
            // Accepts exactly "from:to". Any other number of colon-separated parts gives null.
            if (text?.Split(':') is [var from, var to])
                return (double.Parse(from, CultureInfo.InvariantCulture), double.Parse(to, CultureInfo.InvariantCulture));
            return null;
        }
    }

    /// <summary>
    /// Builds the geometry from the loaded project. For drawing only, a model that exists is
    /// returned even with errors, and the errors are printed as warnings. Otherwise any failure
    /// throws, with all errors joined one per line.
    /// </summary>
    internal static (AntennaProject, EvaluatedModel) LoadProject(string path, bool drawOnly = false)
    {
        var project = AntennaProject.Load(path);
        var geometry = GeometryBuilder.Build(project);
        if (drawOnly && geometry.Model is not null)
        {
            foreach (var error in geometry.Errors)
                Console.WriteLine("warning: " + error);
            return (project, geometry.Model);
        }
        if (!geometry.Success)
            throw new InvalidOperationException(string.Join(Environment.NewLine, geometry.Errors));
        return (project, geometry.Model);
    }

    internal static (double cx, double cy, double size) DefaultFocus(EvaluatedModel model, double ratio)
    {
        // Collects every shape on every metal layer.
        var metal = model.MetalLayers.SelectMany(l => model.On(l.Name)).ToList();
        var board = model.On("Board").ToList();
        // The board's bounding box sets the reference area. If the project has no board shapes,
        // the metal bounds are used instead.
        double boardArea = Area(Bounds(board.Count > 0 ? board : metal));
        // Shapes covering a quarter or more of the board area are left out so the view frames the
        // smaller features. If all shapes are large, all metal is used.
        var small = metal.Where(s => PolygonArea(s) < 0.25 * boardArea).ToList();
        var b = Bounds(small.Count > 0 ? small : metal);
        // The bounds grow to include each feed start point, so feeds are always in view.
        foreach (var feed in model.Feeds)
            b = (Math.Min(b.MinX, feed.Start.X), Math.Min(b.MinY, feed.Start.Y), Math.Max(b.MaxX, feed.Start.X), Math.Max(b.MaxY, feed.Start.Y));
        // The margin is 20% of the larger extent, but never below 3.
        double margin = Math.Max(3, 0.2 * Math.Max(b.MaxX - b.MinX, b.MaxY - b.MinY));
        // Size is a half-height. For a 40×10 box at ratio 900/700, the margin is 8 and size =
        // max(5+8, 28/1.286) ≈ 21.8, so the half-width 21.8×1.286 = 28 just fits.
        double size = Math.Max((b.MaxY - b.MinY) / 2 + margin, ((b.MaxX - b.MinX) / 2 + margin) / ratio);
        return ((b.MinX + b.MaxX) / 2, (b.MinY + b.MaxY) / 2, size);
    }

    /// <summary>
    /// Draws the model and returns the pixel rectangle of the data area together with the axis
    /// limits, so callers can map image pixels to model coordinates.
    /// </summary>
    internal static (float left, float top, float right, float bottom, double xMin, double xMax, double yMin, double yMax) RenderPng(
        EvaluatedModel model, string path, int width, int height, (double cx, double cy, double size)? focus, bool bare = false)
    {
        var plot = new Plot();
        // The board is added first, so it is drawn beneath all metal.
        var layers = new List<(IEnumerable<EvaluatedShape> shapes, ScottPlot.Color color, string name)>
        {
            (model.On("Board"), ScottPlot.Color.FromHex("#2E7D32").WithAlpha(0.25), "Board"),
        };
        int metalCount = model.MetalLayers.Count();
        // Metal layers are added in reverse, so index 0 is drawn last and on top with the highest
        // opacity.
        foreach (var layer in Enumerable.Reverse(model.MetalLayers))
        {
            var (r, g, b) = OpenEmsModelWriter.MetalColor(layer.MetalIndex, metalCount);
            layers.Add((model.On(layer.Name), new ScottPlot.Color(r, g, b, 255).WithAlpha(layer.MetalIndex == 0 ? 0.85 : 0.45), layer.Name));
        }

        foreach (var (shapes, color, name) in layers)
        {
            bool first = true;
            foreach (var shape in shapes)
            {
                var polygon = plot.Add.Polygon(shape.Polygon.Select(p => p.X).ToArray(), shape.Polygon.Select(p => p.Y).ToArray());
                polygon.FillColor = color;
                polygon.LineColor = color.WithAlpha(1.0);
                // Only the first shape of each layer gets legend text, which keeps each layer to
                // one legend entry.
                if (first) polygon.LegendText = name;
                first = false;
            }
        }

        // Every feed marker gets the legend text "Feed".
        foreach (var feed in model.Feeds)
            plot.Add.Marker(feed.Start.X, feed.Start.Y, MarkerShape.FilledCircle, 10, Colors.Red).LegendText = "Feed";
        foreach (var via in model.Vias)
        {
            var marker = plot.Add.Marker(via.Position.X, via.Position.Y, MarkerShape.OpenCircle, 10, Colors.Black);
            // Only the first via is labelled. The loop body runs only when Vias has items, so
            // index 0 exists.
            if (ReferenceEquals(via, model.Vias[0])) marker.LegendText = "Via";
        }

        // Bare output has no grid, frame, labels or legend.
        if (bare)
        {
            plot.HideGrid();
            plot.Axes.Frameless(true);
        }
        else
        {
            plot.XLabel("x (mm)");
            plot.YLabel("y (mm)");
            plot.ShowLegend();
        }
        plot.Axes.SquareUnits();
        // The focus half-size is widened by the image aspect horizontally, which matches
        // DefaultFocus. The legend is hidden so it cannot cover the zoomed area.
        if (focus is { } f)
        {
            double aspect = (double)width / height;
            plot.Axes.SetLimits(f.cx - f.size * aspect, f.cx + f.size * aspect, f.cy - f.size, f.cy + f.size);
            plot.HideLegend();
        }
        plot.SavePng(path, width, height);
        // LastRender is read after SavePng, so it describes the image that was just written.
        var rect = plot.LastRender.DataRect;
        var limits = plot.Axes.GetLimits();
        return (rect.Left, rect.Top, rect.Right, rect.Bottom, limits.Left, limits.Right, limits.Bottom, limits.Top);
    }

    /// <summary>
    /// Writes &lt;stem&gt;_s11.png and &lt;stem&gt;_vswr.png next to the given path. The simulated
    /// trace is solid and the optional reference is dashed.
    /// </summary>
    internal static void SaveS11Plots(ReferenceTrace sim, ReferenceTrace? reference, string path)
    {
        var s11Plot = new Plot();
        var vswrPlot = new Plot();
        foreach (var (trace, label, dashed) in new[] { (sim, "openEMS", false), (reference, reference?.Name ?? "", true) })
        {
            if (trace is null) continue;
            // Sorted frequency steps, whose middle element serves as the median spacing.
            var steps = trace.FrequencyHz.Zip(trace.FrequencyHz.Skip(1), (p, q) => q - p).OrderBy(d => d).ToList();
            // Five median steps. For 1.0, 1.1, 1.2, 2.0 and 2.1 GHz the median is 0.1, so the 0.8
            // GHz jump splits the trace into two lines. With fewer than two points, no split
            // happens.
            double maxGap = steps.Count > 0 ? 5 * steps[steps.Count / 2] : double.MaxValue;
            int start = 0;
            ScottPlot.Color? color = null;
            // a gap wider than five median steps starts a new line segment
            for (int i = 1; i <= trace.FrequencyHz.Length; i++)
            {
                // The loop runs to Length so that the last segment is flushed. An empty trace
                // draws nothing.
                if (i < trace.FrequencyHz.Length && trace.FrequencyHz[i] - trace.FrequencyHz[i - 1] <= maxGap) continue;
                double[] ghz = trace.FrequencyHz[start..i].Select(x => x / 1e9).ToArray();
                double[] db = trace.S11dB[start..i];
                var s11Line = s11Plot.Add.ScatterLine(ghz, db);
                var vswrLine = vswrPlot.Add.ScatterLine(ghz, db.Select(Vswr).ToArray());
                // The first segment's colour is reused for every later segment, so one trace keeps
                // one colour on both plots.
                color ??= s11Line.Color;
                foreach (var line in new[] { s11Line, vswrLine })
                {
                    // Only the first segment carries the legend label.
                    if (start == 0) line.LegendText = label;
                    line.Color = color.Value;
                    line.LineWidth = 2;
                    if (dashed) line.LinePattern = LinePattern.Dashed;
                }
                start = i;
            }
        }
        // Dotted guide lines at −10 dB and at VSWR 2.
        s11Plot.Add.HorizontalLine(-10, 2).LinePattern = LinePattern.Dotted;
        vswrPlot.Add.HorizontalLine(2, 2).LinePattern = LinePattern.Dotted;
        s11Plot.YLabel("|S11| (dB)");
        vswrPlot.YLabel("VSWR");
        vswrPlot.Axes.SetLimitsY(1, 12);
        foreach (var plot in new[] { s11Plot, vswrPlot })
        {
            plot.XLabel("Frequency (GHz)");
            plot.ShowLegend();
        }
        s11Plot.Axes.AutoScaleX();
        // The VSWR x-range is copied from the autoscaled S11 plot, so both charts line up in
        // frequency.
        vswrPlot.Axes.SetLimitsX(s11Plot.Axes.GetLimits().Left, s11Plot.Axes.GetLimits().Right);
        var stem = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, Path.GetFileNameWithoutExtension(path));
        s11Plot.SavePng(stem + "_s11.png", 900, 450);
        vswrPlot.SavePng(stem + "_vswr.png", 900, 450);
    }

    /// <summary>
    /// Prints the peak gain and its direction, then writes pattern.csv and one polar PNG per
    /// principal plane into dir.
    /// </summary>
    internal static void SavePatternPngs(FarFieldResult ff, string dir)
    {
        var (peak, theta, phi) = ff.PeakGain();
        Console.WriteLine($"Far field {ff.FrequencyHz / 1e9:F4} GHz: Dmax {ff.DirectivityDbi:F2} dBi, efficiency {ff.Efficiency:P1}, "
            + $"peak gain {peak:F2} dBi at theta {theta:F0}°, phi {phi:F0}°");
        ff.SaveCsv(Path.Combine(dir, "pattern.csv"));
        // One top value is computed once and shared by all three cuts, so the charts use the same
        // scale.
        double topDb = PolarChart.TopDb(ff);
        foreach (var plane in new[] { PatternPlane.XY, PatternPlane.XZ, PatternPlane.YZ })
        {
            var plot = new Plot();
            PolarChart.Draw(plot, ff.Cut(plane), topDb, 40, 10);
            plot.SavePng(Path.Combine(dir, $"pattern_{plane}.png"), 700, 700);
        }
        Console.WriteLine("Wrote pattern.csv and pattern_XY/XZ/YZ.png in " + dir);
    }

    /// <summary>
    /// Prints resonance, input impedance and the −10 dB band. When dir is given, it also writes
    /// s11.csv and antenna.s1p there.
    /// </summary>
    internal static void PrintResonance(PortResults r, string? dir)
    {
        var (frequency, s11, low, high) = r.Resonance(-10);
        // The impedance lookup relies on the resonance frequency being one of the sampled values.
        int i = Array.IndexOf(r.FrequencyHz, frequency);
        Console.WriteLine($"Resonance {frequency / 1e9:F4} GHz, S11 {s11:F2} dB, Zin {r.Zin[i].Real:F1} {(r.Zin[i].Imaginary >= 0 ? "+" : "-")} j{Math.Abs(r.Zin[i].Imaginary):F1} Ω");
        // The band line is printed only when a low edge was found. For example, edges at 2.40 and
        // 2.48 GHz print 80 MHz.
        if (low.HasValue)
            Console.WriteLine($"-10 dB band {low / 1e9:F4} - {high / 1e9:F4} GHz ({(high - low) / 1e6:F0} MHz)");
        // A null dir means console output only.
        if (dir == null) return;
        r.SaveCsv(Path.Combine(dir, "s11.csv"));
        r.SaveTouchstone(Path.Combine(dir, "antenna.s1p"));
    }
}
