/*
 * Serialises an evaluated model into one openEMS project file and derives the rectilinear mesh it
 * needs. Write first measures the model: the band, the z extent, cell sizes from the top frequency
 * and the highest permittivity, and an air margin from the lowest frequency. It builds x, y and z
 * lines with MeshLines, keeping feed and via positions on grid lines, then emits materials, ports,
 * dumps and FDTD settings. The port probe names and nf2ff dump names written here are the ones the
 * runner reads back.
 */
using System.Xml.Linq;
using AntennaCore.Geometry;
using AntennaCore.Model;

namespace AntennaCore.OpenEms;

// Writes the openEMS XML of a model (lengths in mm): substrates, metal, vias, a lumped port per
// feed (the first one excited), a Gaussian pulse over the sweep, MUR boundaries, the nf2ff box
// and the rectilinear mesh.
public static class OpenEmsModelWriter
{
    private const double C0 = 299792458;

    // Copper for the first metal layer, shading towards blue for the last.
    public static (byte R, byte G, byte B) MetalColor(int index, int count)
    {
        // t runs from 0 at index 0 to 1 at index count - 1. E.g. count 3 and index 1 give t = 0.5
        // and the colour (112, 102, 126), with Math.Round taking halves to even. A single layer
        // stays copper.
        double t = count > 1 ? (double)index / (count - 1) : 0;
        byte Mix(int from, int to) => (byte)Math.Round(from + (to - from) * t);
        return (Mix(184, 40), Mix(115, 90), Mix(51, 200));
    }

    public static (byte R, byte G, byte B) LayerColor(MetalLayer layer, EvaluatedModel model) =>
        layer.Host ? ((byte)150, (byte)150, (byte)150) : MetalColor(layer.MetalIndex, model.MetalLayers.Count(l => !l.Host));

    // Writes the model to path and returns the centre of the boards' box in mm.
    public static (double X, double Y, double Z) Write(EvaluatedModel model, SimulationSettings settings, string path)
    {
        // f0 is the band centre and fc its half-width, so f_max = f0 + fc equals StopHz.
        double f0 = (settings.StartHz + settings.StopHz) / 2, fc = (settings.StopHz - settings.StartHz) / 2;
        var outlines = model.Boards.Select(b => b.Outline).Concat(model.Shapes).SelectMany(s => s.Polygon).ToList();
        double zLow = model.Boards.Select(b => b.Z).Concat(model.MetalLayers.Select(l => l.Z)).Min();
        double zHigh = model.Boards.Select(b => b.Z + b.Thickness).Concat(model.MetalLayers.Select(l => l.Z)).Max();
        // The shortest wavelength in mm, at StopHz in the densest substrate, divided into cells.
        // E.g. 3 GHz and permittivity 4.4 give 99.9 / 2.1 ≈ 47.6 mm, so 20 cells per wavelength
        // make a 2.38 mm core cell. With no boards the permittivity falls back to 1.
        double coreCell = C0 * 1e3 / settings.StopHz / Math.Sqrt(model.Boards.Select(b => b.Permittivity).DefaultIfEmpty(1).Max()) / settings.CoreCellsPerWavelength;
        double airCell = C0 * 1e3 / settings.StopHz / settings.CoreCellsPerWavelength;
        // A quarter of the longest free-space wavelength, e.g. 37.5 mm at 2 GHz.
        double margin = C0 * 1e3 / settings.StartHz / 4;
        double minCell = settings.MinCellFraction * coreCell;
        var feedsAndVias = model.Feeds.Select(f => f.Start).Concat(model.Vias.Select(v => v.Position)).ToList();
        var x = MeshLines(outlines.Select(p => p.X), feedsAndVias.Select(p => p.X), coreCell, airCell, minCell, margin);
        var y = MeshLines(outlines.Select(p => p.Y), feedsAndVias.Select(p => p.Y), coreCell, airCell, minCell, margin);
        // Each feed's ends and midpoint are kept z lines, so the port box and the mid-height
        // current probe sit exactly on the mesh.
        var z = MeshLines(model.MetalLayers.Select(l => l.Z).Concat(model.Boards.SelectMany(b => new[] { b.Z, b.Z + b.Thickness })),
            model.Feeds.SelectMany(f => new[] { f.ZLow, (f.ZLow + f.ZHigh) / 2, f.ZHigh }), coreCell, airCell, minCell, margin);

        static XElement P(string name, double[] p) => new(name, new XAttribute("X", p[0]), new XAttribute("Y", p[1]), new XAttribute("Z", p[2]));
        static XElement Box(int priority, double[] a, double[] b) => new("Box", new XAttribute("Priority", priority), P("P1", a), P("P2", b));
        static IEnumerable<XElement> Vertices(EvaluatedShape s) => s.Polygon.Select(p => new XElement("Vertex", new XAttribute("X1", p.X), new XAttribute("X2", p.Y)));

        var properties = new XElement("Properties");
        foreach (var (board, i) in model.Boards.Select((b, i) => (b, i)))
        {
            // The conductivity that gives the loss tangent at the band centre: omega times
            // epsilon0 times epsilon_r times tan delta, in S/m.
            double kappa = 2 * Math.PI * f0 * 8.854187817e-12 * board.Permittivity * board.LossTangent;
            properties.Add(new XElement("Material", new XAttribute("Name", "substrate" + i),
                new XElement("Property", new XAttribute("Epsilon", board.Permittivity), new XAttribute("Kappa", kappa)),
                new XElement("Primitives", new XElement("LinPoly", new XAttribute("Priority", 1), new XAttribute("Elevation", board.Z),
                    new XAttribute("Length", board.Thickness), new XAttribute("NormDir", 2), Vertices(board.Outline)))));
        }
        foreach (var layer in model.MetalLayers)
        {
            var (r, g, b) = LayerColor(layer, model);
            // Metal priority 10 overrides the substrates' priority 1 where they overlap. Only
            // shapes on this layer's name are written, so shapes on a layer no board has never
            // reach the file.
            properties.Add(new XElement("Metal", new XAttribute("Name", layer.Name),
                new XElement("FillColor", new XAttribute("R", r), new XAttribute("G", g), new XAttribute("B", b), new XAttribute("a", 255)),
                new XElement("Primitives", model.On(layer.Name).Select(s => new XElement("Polygon", new XAttribute("Priority", 10),
                    new XAttribute("Elevation", layer.Z), new XAttribute("NormDir", 2), Vertices(s))))));
        }
        properties.Add(new XElement("Metal", new XAttribute("Name", "vias"), new XElement("Primitives", model.Vias.Select(v =>
            new XElement("Cylinder", new XAttribute("Priority", 10), new XAttribute("Radius", v.Diameter / 2),
                P("P1", [v.Position.X, v.Position.Y, v.ZLow]), P("P2", [v.Position.X, v.Position.Y, v.ZHigh]))))));
        // Lumped ports along +z, as openEMS's AddLumpedPort writes them.
        foreach (var (feed, n) in model.Feeds.Select((f, i) => (f, i + 1)))
        {
            double[] low = [feed.Start.X, feed.Start.Y, feed.ZLow], high = [feed.Start.X, feed.Start.Y, feed.ZHigh], mid = [feed.Start.X, feed.Start.Y, (feed.ZLow + feed.ZHigh) / 2];
            properties.Add(new XElement("LumpedElement", new XAttribute("Name", "port_resist_" + n), new XAttribute("Direction", 2),
                new XAttribute("Caps", 1), new XAttribute("R", feed.Impedance), new XElement("Primitives", Box(5, low, high))));
            // Only port 1 is driven. The others are resistive loads with probes, which is what
            // gives the coupling.
            if (n == 1)
            {
                properties.Add(new XElement("Excitation", new XAttribute("Name", "port_excite_1"), new XAttribute("Type", 0),
                    new XAttribute("Excite", "0,0,-1"), new XElement("Primitives", Box(5, low, high))));
            }
            properties.Add(new XElement("ProbeBox", new XAttribute("Name", "port_ut" + n), new XAttribute("Type", 0), new XAttribute("Weight", -1),
                new XElement("Primitives", Box(5, low, high))));
            // The current probe is a zero-size box at the midpoint, measuring current through the
            // z-normal plane there. This is why that midpoint is a kept mesh line.
            properties.Add(new XElement("ProbeBox", new XAttribute("Name", "port_it" + n), new XAttribute("Type", 1), new XAttribute("Weight", 1),
                new XAttribute("NormDir", 2), new XElement("Primitives", Box(5, mid, mid))));
        }
        // The nf2ff box: E (10) and H (11) frequency-domain dumps on the six faces, three lines inside the boundaries.
        foreach (var (face, axis, side) in new[] { ("xn", 0, 0), ("xp", 0, 1), ("yn", 1, 0), ("yp", 1, 1), ("zn", 2, 0), ("zp", 2, 1) })
        {
            double[] p1 = [x[3], y[3], z[3]], p2 = [x[^4], y[^4], z[^4]];
            (side == 0 ? p2 : p1)[axis] = (side == 0 ? p1 : p2)[axis];
            foreach (var (field, type) in new[] { ("E", 10), ("H", 11) })
            {
                properties.Add(new XElement("DumpBox", new XAttribute("Name", $"nf2ff_{field}_{face}"), new XAttribute("DumpType", type),
                    new XAttribute("DumpMode", 1), new XAttribute("FileType", 1), new XElement("FD_Samples", settings.FarFieldHz),
                    new XElement("Primitives", Box(0, p1, p2))));
            }
        }
        var boundaries = new XElement("BoundaryCond", new[] { "xmin", "xmax", "ymin", "ymax", "zmin", "zmax" }.Select(s => new XAttribute(s, "MUR")));
        // The timestep count is only a ceiling, since the run ends once the energy decays below
        // endCriteria. DeltaUnit 1e-3 makes the mesh lines millimetres.
        new XElement("openEMS",
            new XElement("FDTD", new XAttribute("NumberOfTimesteps", 1000000), new XAttribute("endCriteria", settings.EndCriteria), new XAttribute("f_max", f0 + fc),
                new XElement("Excitation", new XAttribute("Type", 0), new XAttribute("f0", f0), new XAttribute("fc", fc)), boundaries),
            new XElement("ContinuousStructure", new XAttribute("CoordSystem", 0), properties,
                new XElement("RectilinearGrid", new XAttribute("DeltaUnit", 1e-3), new XAttribute("CoordSystem", 0),
                    new XElement("XLines", string.Join(",", x)), new XElement("YLines", string.Join(",", y)), new XElement("ZLines", string.Join(",", z)))))
            .Save(path);
        // The x and y centre covers board outlines and shapes only. The runner hands this point to
        // nf2ff as its centre.
        return ((outlines.Min(p => p.X) + outlines.Max(p => p.X)) / 2, (outlines.Min(p => p.Y) + outlines.Max(p => p.Y)) / 2, (zLow + zHigh) / 2);
    }

    // Mesh lines on one axis. The core runs over the edges; lines closer than minCell are merged
    // (the kept lines, feeds and vias, win), gaps in the core are split into cells of at most
    // coreCell, and outside it cells grow by 1.3 up to airCell until margin is covered.
    internal static List<double> MeshLines(IEnumerable<double> edges, IEnumerable<double> kept, double coreCell, double airCell, double minCell, double margin)
    {
        var keep = kept.ToHashSet();
        var lines = new List<double>();
        foreach (double line in edges.Concat(keep).Distinct().Order())
        {
            // When a line falls closer than minCell to the last one kept, the merge goes by which
            // lines are kept ones. A non-kept newcomer is dropped, a kept newcomer replaces a
            // non-kept predecessor, and two kept lines both stay. E.g. edges 0, 0.1 and 5, with
            // 0.1 kept and minCell 0.2, give 0.1 and 5.
            if (lines.Count > 0 && line - lines[^1] < minCell && !(keep.Contains(line) && keep.Contains(lines[^1])))
            {
                if (!keep.Contains(line))
                {
                    continue;
                }
                lines.RemoveAt(lines.Count - 1);
            }
            lines.Add(line);
        }
        // Walking backwards means inserting into gap i never shifts the gaps still to be split.
        for (int i = lines.Count - 1; i > 0; i--)
        {
            // The epsilon stops a gap that is an exact multiple of coreCell from gaining a cell
            // through rounding. E.g. a gap of 5 with coreCell 2 gives 3 cells and new lines at
            // 1.67 and 3.33 past its start.
            int cells = (int)Math.Ceiling((lines[i] - lines[i - 1]) / coreCell - 1e-9);
            lines.InsertRange(i, Enumerable.Range(1, cells - 1).Select(k => lines[i - 1] + k * (lines[i] - lines[i - 1]) / cells).ToArray());
        }
        double low = lines[0], high = lines[^1];
        // Both ends grow together by the same step until both margins are covered. E.g. coreCell 2
        // and airCell 5 give steps 2.6, 3.38, 4.39, then 5 from there on.
        for (double step = coreCell; lines[^1] < high + margin || low - lines[0] < margin;)
        {
            step = Math.Min(step * 1.3, airCell);
            lines.Add(lines[^1] + step);
            lines.Insert(0, lines[0] - step);
        }
        return lines;
    }
}
