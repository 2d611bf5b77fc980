/*
 * Loads an antenna project, builds its geometry, places feeds from command-line options, and draws
 * the model and simulation results to PNG files with ScottPlot. Load returns the EvaluatedModel
 * that Focus, Draw and the chart helpers read. Focus returns a centre and half height in the same
 * tuple shape that Draw accepts as its focus argument. PlotS11 converts each S11 point with Vswr.
 * ReportPort and ReportFarField print summaries to the console and write CSV, Touchstone and
 * pattern files.
 */
using AntennaCore.Geometry;
using AntennaCore.Import;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using AntennaDesigner.Charts;
using ScottPlot;

internal partial class Program
{
    // drawOnly: a model that builds with errors is still drawn, the errors become warnings.
    internal static (AntennaProject Project, EvaluatedModel Model) Load(string path, bool drawOnly = false)
    {
        var project = AntennaProject.Load(path);
        var geometry = GeometryBuilder.Build(project);
        // If the builder produced no model at all, drawOnly does not return early, and the normal
        // success check below still applies.
        if (drawOnly && geometry.Model is not null)
        {
            foreach (string error in geometry.Errors)
            {
                Console.WriteLine("warning: " + error);
            }
            return (project, geometry.Model);
        }
        if (!geometry.Success)
        {
            // Every builder error goes into the exception message, one per line.
            throw new InvalidOperationException(string.Join(Environment.NewLine, geometry.Errors));
        }
        return (project, geometry.Model);
    }

    // --feed-at x,y puts the feed on the copper at that point; --feed picks a candidate pad by name.
    internal static void ApplyFeed(ImportResult import, string[] args)
    {
        // Returns the value that follows the first case-insensitive match of the flag. For
        // example, with args "--FEED A1" it returns "A1". It returns null when the flag is absent
        // or is the last argument.
        string? Arg(string name)
        {
            int i = Array.FindIndex(args, x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (i < 0 || i + 1 >= args.Length)
            {
                return null;
            }
            return args[i + 1];
        }

        // --feed-at takes precedence, so when both options are given, --feed is ignored.
        string? at = Arg("--feed-at");
        if (at != null)
        {
            if (!ImportResult.TryParsePoint(at, out double x, out double y))
            {
                throw new ArgumentException("--feed-at needs x,y in mm, not '" + at + "'");
            }
            // A missing PlaceFeedAt delegate and a false return both give the same error. The list
            // passed in is new and is not read afterwards.
            if (import.PlaceFeedAt == null || !import.PlaceFeedAt(x, y, new List<string>()))
            {
                throw new InvalidOperationException($"no copper at {x:0.##}, {y:0.##} mm: the feed must be on the copper of the antenna");
            }
        }
        else
        {
            string? name = Arg("--feed");
            if (name != null)
            {
                // FindFeed gives a negative index when no candidate pad matches the name.
                int index = import.FindFeed(name);
                if (index < 0 || import.PlaceFeed == null)
                {
                    throw new InvalidOperationException($"no feed pad matches '{name}' (candidates: {(import.FeedChoices.Count > 0 ? string.Join(", ", import.FeedChoices) : "none")})");
                }
                import.PlaceFeed(index, new List<string>());
            }
        }
    }

    // Centre and half height of a view on the antenna itself: shapes that cover a quarter
    // of the board or more (ground planes) are left out, the feeds are kept in.
    internal static (double X, double Y, double HalfHeight) Focus(EvaluatedModel model, double ratio)
    {
        var metal = model.MetalLayers.SelectMany(l => model.On(l.Name)).ToList();
        var board = model.On("Board").ToList();
        // The board area comes from the bounding box of the Board layer, or of all metal when
        // there is no board shape. Bounds needs at least one point, so a model with neither cannot
        // be focused.
        double boardArea = Area(Bounds(board.Count > 0 ? board : metal));
        // For example, a 40 × 30 mm board gives 1200 mm², so only shapes under 300 mm² count as
        // antenna.
        var small = metal.Where(s => PolygonArea(s) < 0.25 * boardArea).ToList();
        // If every metal shape is large, the view falls back to all metal.
        var box = Bounds(small.Count > 0 ? small : metal);
        foreach (var feed in model.Feeds)
        {
            box = (Math.Min(box.MinX, feed.Start.X), Math.Min(box.MinY, feed.Start.Y), Math.Max(box.MaxX, feed.Start.X), Math.Max(box.MaxY, feed.Start.Y));
        }
        // The margin is at least 3 mm, otherwise 20% of the longer side. A 20 × 10 mm box gives
        // max(3, 4) = 4 mm.
        double margin = Math.Max(3, 0.2 * Math.Max(box.MaxX - box.MinX, box.MaxY - box.MinY));
        // The half height must fit either the vertical extent or the horizontal extent divided by
        // the width/height ratio. With a 20 × 10 box, margin 4 and ratio 2: vertical 5+4 = 9,
        // horizontal (10+4)/2 = 7, so 9.
        double half = Math.Max((box.MaxY - box.MinY) / 2 + margin, ((box.MaxX - box.MinX) / 2 + margin) / ratio);
        return ((box.MinX + box.MaxX) / 2, (box.MinY + box.MaxY) / 2, half);
    }

    /// <summary>
    /// Axis-aligned box over every vertex of every polygon.
    /// </summary>
    internal static (double MinX, double MinY, double MaxX, double MaxY) Bounds(IEnumerable<EvaluatedShape> shapes)
    {
        var points = shapes.SelectMany(s => s.Polygon).ToList();
        return (points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
    }

    internal static double Area((double MinX, double MinY, double MaxX, double MaxY) box)
    {
        return (box.MaxX - box.MinX) * (box.MaxY - box.MinY);
    }

    // Shoelace formula.
    internal static double PolygonArea(EvaluatedShape shape)
    {
        var polygon = shape.Polygon;
        double sum = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            // The modulo wraps the last vertex back to the first, which closes the polygon.
            sum += polygon[i].X * polygon[(i + 1) % polygon.Count].Y - polygon[(i + 1) % polygon.Count].X * polygon[i].Y;
        }
        // Taking the absolute value makes the result independent of winding direction.
        return Math.Abs(sum) / 2;
    }

    // Draws the boards, the metal layers, feeds and vias to a PNG and returns the data
    // rectangle in pixels with the axis limits in mm, to place marks on the image.
    internal static (float Left, float Top, float Right, float Bottom, double XMin, double XMax, double YMin, double YMax) Draw(
        EvaluatedModel model, string path, int width, int height, (double X, double Y, double HalfHeight)? focus, bool bare = false)
    {
        var plot = new Plot();
        // The board layers are added first so that the metal is painted over them.
        List<(IEnumerable<EvaluatedShape> Shapes, Color Color, string Label)> layers =
        [
            (model.On("Host board"), Color.FromHex("#9E9E9E").WithAlpha(0.15), "Host board"),
            (model.On("Board"), Color.FromHex("#2E7D32").WithAlpha(0.25), "Board"),
        ];
        // Host layers sort first because !Host is false for them. Within each group, higher
        // MetalIndex goes first, so index 0 is painted last, on top.
        foreach (var layer in model.MetalLayers.OrderBy(l => !l.Host).ThenByDescending(l => l.MetalIndex))
        {
            var (r, g, b) = OpenEmsModelWriter.LayerColor(layer, model);
            // Metal index 0 is nearly opaque (0.85), host layers faint (0.25), and other metal
            // 0.45.
            layers.Add((model.On(layer.Name), new Color(r, g, b, 255).WithAlpha(layer.MetalIndex == 0 ? 0.85 : layer.Host ? 0.25 : 0.45), layer.Name));
        }
        foreach (var (shapes, color, label) in layers)
        {
            bool first = true;
            foreach (var shape in shapes)
            {
                var polygon = plot.Add.Polygon(shape.Polygon.Select(p => p.X).ToArray(), shape.Polygon.Select(p => p.Y).ToArray());
                polygon.FillColor = color;
                polygon.LineColor = color.WithAlpha(1.0);
                // Only a layer's first polygon carries the label, so each non-empty layer appears
                // once in the legend and empty layers not at all.
                if (first)
                {
                    polygon.LegendText = label;
                }
                first = false;
            }
        }
        foreach (var feed in model.Feeds)
        {
            plot.Add.Marker(feed.Start.X, feed.Start.Y, MarkerShape.FilledCircle, 10, Colors.Red).LegendText = "Feed";
        }
        foreach (var via in model.Vias)
        {
            var marker = plot.Add.Marker(via.Position.X, via.Position.Y, MarkerShape.FilledSquare, 10, Colors.Black);
            // Only the first via is labelled, so vias share one legend entry.
            if (via == model.Vias[0])
            {
                marker.LegendText = "Via";
            }
        }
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
        // Square units keep one millimetre the same length on both axes.
        plot.Axes.SquareUnits();
        if (focus.HasValue)
        {
            var (x, y, half) = focus.Value;
            // The focus gives a half height, so the x range is widened by the pixel aspect to keep
            // units square. At 800 × 600 with half 9, x spans ±12 around the centre.
            double aspect = (double)width / height;
            plot.Axes.SetLimits(x - half * aspect, x + half * aspect, y - half, y + half);
            plot.HideLegend();
        }
        plot.SavePng(path, width, height);
        // LastRender describes the render just saved, so the pixel rectangle matches the PNG.
        var rect = plot.LastRender.DataRect;
        var limits = plot.Axes.GetLimits();
        return (rect.Left, rect.Top, rect.Right, rect.Bottom, limits.Left, limits.Right, limits.Bottom, limits.Top);
    }

    // S11 and VSWR charts beside path; a trace is broken where the frequency step jumps
    // to more than five times the median step.
    internal static void PlotS11(ReferenceTrace sim, ReferenceTrace? reference, string path)
    {
        var s11 = new Plot();
        var vswr = new Plot();
        // The simulation is drawn solid and the reference dashed. A null reference is skipped.
        foreach (var (trace, label, dashed) in new[] { (sim, "openEMS", false), (reference, reference?.Name ?? "", true) })
        {
            if (trace is null)
            {
                continue;
            }
            var steps = trace.FrequencyHz.Zip(trace.FrequencyHz.Skip(1), (p, q) => q - p).OrderBy(d => d).ToList();
            // The median step is the middle of the sorted steps. A trace with one point has no
            // steps, so gap is infinite and it stays in one piece.
            double gap = steps.Count > 0 ? 5 * steps[steps.Count / 2] : double.MaxValue;
            int start = 0;
            Color? color = null;
            // The loop runs to Length inclusive so that the last segment is drawn when i reaches
            // the end. For example, with 1, 2, 3, 10, 11 GHz the sorted steps are 1, 1, 1, 7, the
            // median is 1, and the gap is 5, so the 7 GHz jump splits the trace into 1–3 and
            // 10–11.
            for (int i = 1; i <= trace.FrequencyHz.Length; i++)
            {
                if (i < trace.FrequencyHz.Length && trace.FrequencyHz[i] - trace.FrequencyHz[i - 1] <= gap)
                {
                    continue;
                }
                double[] ghz = trace.FrequencyHz[start..i].Select(x => x / 1e9).ToArray();
                double[] db = trace.S11dB[start..i];
                var s11Line = s11.Add.ScatterLine(ghz, db);
                var vswrLine = vswr.Add.ScatterLine(ghz, db.Select(Vswr).ToArray());
                // The first segment's automatic colour is reused for every later segment, so a
                // broken trace keeps one colour.
                color ??= s11Line.Color;
                foreach (var line in new[] { s11Line, vswrLine })
                {
                    // Only the first segment is labelled, so each trace appears once in the
                    // legend.
                    if (start == 0)
                    {
                        line.LegendText = label;
                    }
                    line.Color = color.Value;
                    line.LineWidth = 2;
                    if (dashed)
                    {
                        line.LinePattern = LinePattern.Dashed;
                    }
                }
                start = i;
            }
        }
        // Dotted guides mark −10 dB on the S11 chart and VSWR 2 on the VSWR chart.
        s11.Add.HorizontalLine(-10, 2).LinePattern = LinePattern.Dotted;
        vswr.Add.HorizontalLine(2, 2).LinePattern = LinePattern.Dotted;
        s11.YLabel("|S11| (dB)");
        vswr.YLabel("VSWR");
        vswr.Axes.SetLimitsY(1, 12);
        foreach (var plot in new[] { s11, vswr })
        {
            plot.XLabel("Frequency (GHz)");
            plot.ShowLegend();
        }
        s11.Axes.AutoScaleX();
        // The VSWR chart copies the autoscaled S11 frequency range so the two charts line up.
        vswr.Axes.SetLimitsX(s11.Axes.GetLimits().Left, s11.Axes.GetLimits().Right);
        // The extension is dropped from path, so out/run.png produces out/run_s11.png and
        // out/run_vswr.png.
        string stem = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, Path.GetFileNameWithoutExtension(path));
        s11.SavePng(stem + "_s11.png", 900, 450);
        vswr.SavePng(stem + "_vswr.png", 900, 450);
    }

    // VSWR from |S11| in dB, capped at 20.
    internal static double Vswr(double db)
    {
        // The reflection magnitude is held just below 1 so 0 dB or positive values do not divide
        // by zero. For example, −10 dB gives gamma 0.316 and VSWR 1.92.
        double gamma = Math.Min(Math.Pow(10, db / 20), 0.999999);
        return Math.Min((1 + gamma) / (1 - gamma), 20);
    }

    internal static void ReportFarField(FarFieldResult farField, string dir)
    {
        var (gain, theta, phi) = farField.PeakGain();
        Console.WriteLine($"Far field {farField.FrequencyHz / 1e9:F4} GHz: Dmax {farField.DirectivityDbi:F2} dBi, efficiency {farField.Efficiency:P1}, peak gain {gain:F2} dBi at theta {theta:F0}°, phi {phi:F0}°");
        farField.SaveCsv(Path.Combine(dir, "pattern.csv"));
        // One shared top value keeps all three plane cuts on the same dB scale.
        double top = PolarChart.TopDb(farField);
        foreach (var plane in new[] { PatternPlane.XY, PatternPlane.XZ, PatternPlane.YZ })
        {
            var plot = new Plot();
            PolarChart.Draw(plot, farField.Cut(plane), top, 40, 10);
            plot.SavePng(Path.Combine(dir, $"pattern_{plane}.png"), 700, 700);
        }
        Console.WriteLine("Wrote pattern.csv and pattern_XY/XZ/YZ.png in " + dir);
    }

    internal static void ReportPort(PortResults results, string? dir)
    {
        var (resonanceHz, s11Db, bandLo, bandHi) = results.Resonance(-10);
        // The resonance frequency is looked up by exact value to find the row used for Zin and for
        // each coupling trace.
        int index = Array.IndexOf(results.FrequencyHz, resonanceHz);
        // The sign of the reactance is printed separately from its magnitude, giving "50.0 - j3.2"
        // style output.
        Console.WriteLine($"Resonance {resonanceHz / 1e9:F4} GHz, S11 {s11Db:F2} dB, Zin {results.Zin[index].Real:F1} {(results.Zin[index].Imaginary >= 0 ? "+" : "-")} j{Math.Abs(results.Zin[index].Imaginary):F1} Ω");
        if (bandLo.HasValue)
        {
            // The band width is shown in MHz.
            Console.WriteLine($"-10 dB band {bandLo / 1e9:F4} - {bandHi / 1e9:F4} GHz ({(bandHi - bandLo) / 1e6:F0} MHz)");
        }
        foreach (var coupling in results.Coupling)
        {
            Console.WriteLine($"S21 to {coupling.Feed} at resonance {coupling.dB[index]:F2} dB, max {coupling.dB.Max():F2} dB");
        }
        // Without a directory, results only go to the console.
        if (dir == null)
        {
            return;
        }
        results.SaveCsv(Path.Combine(dir, "s11.csv"));
        results.SaveTouchstone(Path.Combine(dir, "antenna.s1p"));
    }
}
