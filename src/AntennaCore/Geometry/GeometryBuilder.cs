/*
 * Turns a loaded antenna project into the flat geometry that the writer and the drawing use, and
 * checks it along the way. Metal layers are stacked first, each with its board's z span. Shapes,
 * feeds and vias are then resolved in that order against those spans and against the kept shapes,
 * so a feed or via can only land on a shape that passed its own checks. A failed check adds a
 * message but keeps the item, except for polygons under three points, and Success is simply the
 * absence of messages.
 */
using System.Diagnostics.CodeAnalysis;
using AntennaCore.Model;

namespace AntennaCore.Geometry;

public readonly record struct Point2(double X, double Y);

public sealed record EvaluatedShape(string Layer, IReadOnlyList<Point2> Polygon)
{
    // Even-odd rule: a ray towards +x crosses the edges an odd number of times from inside.
    public bool Contains(Point2 p)
    {
        bool inside = false;
        for (int i = 0, j = Polygon.Count - 1; i < Polygon.Count; j = i++)
        {
            var (a, b) = (Polygon[i], Polygon[j]);
            // The first test keeps only edges that straddle the ray's height, so b.Y - a.Y is
            // never zero in the division. The strict > counts a vertex lying exactly at p.Y for
            // just one of its two edges. E.g. for the square (0,0),(2,0),(2,2),(0,2) and p =
            // (1,1), two edges straddle y = 1, but only the one at x = 2 lies to the right of p,
            // so inside ends true.
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y))
            {
                inside = !inside;
            }
        }
        return inside;
    }
}

// A metal layer at height Z; MetalIndex counts the antenna boards' layers first, top down.
public sealed record MetalLayer(string Name, int MetalIndex, bool Host, double Z);

public sealed record EvaluatedBoard(EvaluatedShape Outline, double Z, double Thickness, double Permittivity, double LossTangent, bool Host);

// A feed and a via run through their board, from ZLow to ZHigh.
public sealed record EvaluatedFeed(string Name, string Layer, Point2 Start, double Impedance, double ZLow, double ZHigh);

public sealed record EvaluatedVia(Point2 Position, double Diameter, double ZLow, double ZHigh);

public sealed class EvaluatedModel
{
    public required IReadOnlyList<EvaluatedBoard> Boards { get; init; }
    public required IReadOnlyList<MetalLayer> MetalLayers { get; init; }
    public required IReadOnlyList<EvaluatedShape> Shapes { get; init; }
    public required IReadOnlyList<EvaluatedFeed> Feeds { get; init; }
    public required IReadOnlyList<EvaluatedVia> Vias { get; init; }

    // The outlines of the antenna boards ("Board"), of the host boards ("Host board"), or the
    // shapes of a metal layer.
    public IEnumerable<EvaluatedShape> On(string name) => name switch
    {
        "Board" => Boards.Where(b => !b.Host).Select(b => b.Outline),
        "Host board" => Boards.Where(b => b.Host).Select(b => b.Outline),
        _ => Shapes.Where(s => s.Layer == name),
    };
}

public sealed record GeometryResult(EvaluatedModel? Model, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Tells the compiler that Model is non-null whenever Success is true, which holds because
    /// Build returns a null Model only together with an error.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Model))]
    public bool Success => Errors.Count == 0;
}

public static class GeometryBuilder
{
    // Builds the model even where a check fails, so it can still be drawn; Model is null only
    // when the project has neither a board nor a shape.
    public static GeometryResult Build(AntennaProject project)
    {
        var errors = new List<string>();
        var layers = new List<MetalLayer>();
        var spans = new Dictionary<string, (double Low, double High)>();
        // OrderBy is stable and false sorts before true, so antenna boards come first in project
        // order, then host boards. MetalIndex is the list position at the moment of adding.
        foreach (var board in project.Boards.OrderBy(b => b.Host))
        {
            foreach (var (name, z) in new[] { (board.TopLayer, board.Z + board.Thickness), (board.BottomLayer, board.Z) })
            {
                if (name != null)
                {
                    layers.Add(new MetalLayer(name, layers.Count, board.Host, z));
                    // A layer name used twice gets two MetalLayer entries, but its span is that of
                    // the later board.
                    spans[name] = (board.Z, board.Z + board.Thickness);
                }
            }
        }
        var boards = project.Boards.Select(b => new EvaluatedBoard(new EvaluatedShape(b.Host ? "Host board" : "Board", b.Outline.Select(ToPoint).ToList()),
            b.Z, b.Thickness, b.Permittivity, b.LossTangent, b.Host)).ToList();
        var shapes = new List<EvaluatedShape>();
        foreach (var shape in project.Shapes)
        {
            // A Rect of exactly four numbers becomes its corners in order, e.g. [0,0,1,1] gives
            // (0,0),(1,0),(1,1),(0,1). Otherwise the Points list is used, and a shape with neither
            // has no points.
            List<Point2> points = shape.Rect is [var x0, var y0, var x1, var y1]
                ? [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)]
                : (shape.Points ?? []).Select(ToPoint).ToList();
            if (!spans.ContainsKey(shape.Layer))
            {
                errors.Add($"a shape is on layer '{shape.Layer}', which no board has");
            }
            if (points.Count < 3)
            {
                errors.Add($"a polygon on layer '{shape.Layer}' has {points.Count} points, fewer than 3");
                // A dropped polygon is never offered to the feed and via checks below.
                continue;
            }
            shapes.Add(new EvaluatedShape(shape.Layer, points));
        }
        var feeds = new List<EvaluatedFeed>();
        foreach (var feed in project.Feeds)
        {
            var start = ToPoint(feed.Start);
            if (!shapes.Any(s => s.Layer == feed.Layer && s.Contains(start)))
            {
                errors.Add($"feed '{feed.Name}' at {start.X:0.##}, {start.Y:0.##} mm is not on copper of layer '{feed.Layer}'");
            }
            // A layer no board has yields (0, 0) here, so the feed's span collapses to zero.
            var (low, high) = spans.GetValueOrDefault(feed.Layer);
            feeds.Add(new EvaluatedFeed(feed.Name, feed.Layer, start, feed.Impedance, low, high));
        }
        var vias = new List<EvaluatedVia>();
        foreach (var via in project.Vias)
        {
            var position = ToPoint(via.Position);
            // The first kept shape, on a layer some board has, that covers the via decides its
            // span, so the via runs through that layer's board.
            var copper = shapes.FirstOrDefault(s => spans.ContainsKey(s.Layer) && s.Contains(position));
            if (copper == null)
            {
                errors.Add($"via at {position.X:0.##}, {position.Y:0.##} mm is not on copper");
            }
            var (low, high) = copper == null ? (0, 0) : spans[copper.Layer];
            vias.Add(new EvaluatedVia(position, via.Diameter, low, high));
        }
        if (boards.Count == 0 && shapes.Count == 0)
        {
            errors.Add("the project has no board and no copper");
            return new GeometryResult(null, errors);
        }
        return new GeometryResult(new EvaluatedModel { Boards = boards, MetalLayers = layers, Shapes = shapes, Feeds = feeds, Vias = vias }, errors);
    }

    private static Point2 ToPoint(double[] xy) => new(xy[0], xy[1]);
}
