using AntennaCore.OpenEms;
using ScottPlot;

namespace AntennaDesigner.Charts;

// Far-field pattern cut drawn on polar axes inside a plain XY plot.
//
// Radius of a gain value g: clamp((g - bottom) / rangeDb, 0, 1), bottom = topDb - rangeDb.
// topDb lands on the outer ring, and anything at or below `bottom` is clamped to the centre.
// In the XY plane the angle (phi) runs from +x toward +y; in the XZ/YZ planes the angle
// (theta) runs from +z (up) toward the horizontal axis.
public static class PolarChart
{
    public sealed record Traces(
        ScottPlot.Plottables.Scatter Vertical,
        ScottPlot.Plottables.Scatter Horizontal,
        ScottPlot.Plottables.Scatter Total);

    public static readonly Color VerticalColor = Color.FromHex("#1f77b4");
    public static readonly Color HorizontalColor = Color.FromHex("#d62728");
    public static readonly Color TotalColor = Color.FromHex("#333333");

    // The curve's own max rounded up to the next multiple of 5: a 26.7 dBi peak
    // puts the chart rim at 30; a 14.2 dBi peak would put it at 15 instead.
    public static double TopDb(FarFieldResult ff) =>
        Math.Ceiling(ff.PeakGain().Dbi / 5) * 5;

    public static Traces Draw(Plot plot, PatternCut cut, double topDb,
        double rangeDb = 40, double stepDb = 10)
    {
        // Clearing first keeps repeated draws from stacking old curves and rings.
        plot.Clear();
        double bottom = topDb - rangeDb;

        // With top 30 and range 40, 10 dBi maps to radius 0.5 and anything at or below -10 maps to
        // the centre.
        double r(double db) => Math.Clamp((db - bottom) / rangeDb, 0, 1);
        (double X, double Y) at(double angleDeg, double gainRadius)
        {
            double a = angleDeg * Math.PI / 180;
            // XY measures phi from +x (cos on x); XZ/YZ measure theta from +z, so sine and cosine
            // swap and 0° points up.
            return cut.Plane == PatternPlane.XY
                ? (gainRadius * Math.Cos(a), gainRadius * Math.Sin(a))
                : (gainRadius * Math.Sin(a), gainRadius * Math.Cos(a));
        }

        ScottPlot.Plottables.Scatter AddPattern(double[] dbi, Color color, string name,
            bool dashed = false)
        {
            (double X, double Y)[] pts = cut.AngleDeg
                .Select((a, i) => at(a, r(dbi[i])))
                .ToArray();
            var curve = plot.Add.ScatterLine(
                pts.Select(p => p.X).ToArray(),
                pts.Select(p => p.Y).ToArray());
            curve.Color = color;
            curve.LineWidth = 2;
            curve.LegendText = name;
            if (dashed)
            {
                curve.LinePattern = LinePattern.Dashed;
            }
            return curve;
        }

        Color grey = Color.FromHex("#C8C8C8");
        // 181 points at 2° steps run 0° to 360° inclusive, so each ring closes on itself.
        double[] ring = [.. Enumerable.Range(0, 181).Select(i => i * 2d)];

        string axisLabel = cut.Plane switch
        {
            PatternPlane.XY => "XY plane (θ = 90°), angle = φ from +x",
            PatternPlane.XZ => "XZ plane (φ = 0°/180°), angle = θ from +z",
            _ => "YZ plane (φ = 90°/270°), angle = θ from +z"
        };

        // The 1e-9 slack lets the bottom ring survive floating-point drift from repeated
        // subtraction; stepDb must be positive or the loop never ends.
        for (double g = topDb; g >= bottom - 1e-9; g -= stepDb)
        {
            double ringRadius = r(g);
            var circle = plot.Add.ScatterLine(
                ring.Select(a => at(a, ringRadius).X).ToArray(),
                ring.Select(a => at(a, ringRadius).Y).ToArray());
            circle.Color = grey;
            circle.LineWidth = 1;
            // Ring labels sit at 80° in the XY plane and at 10° otherwise, so they stay off the 0°
            // and 90° spokes.
            var (tx, ty) = at(cut.Plane == PatternPlane.XY ? 80 : 10, ringRadius);
            var txt = plot.Add.Text($"{g:0}", tx, ty);
            txt.LabelFontSize = 10;
            txt.LabelFontColor = Colors.Gray;
        }
        for (int a = 0; a < 360; a += 30)
        {
            var (x, y) = at(a, 1);
            var spoke = plot.Add.Line(0, 0, x, y);
            spoke.Color = grey;
            spoke.LineWidth = 1;
            // Labels sit just outside the unit rim at radius 1.08.
            var (lx, ly) = at(a, 1.08);
            var txt = plot.Add.Text($"{a}°", lx, ly);
            txt.LabelFontSize = 10;
            txt.LabelFontColor = Colors.Gray;
            txt.LabelAlignment = Alignment.MiddleCenter;
        }

        var v = AddPattern(cut.VerticalDbi, VerticalColor, "Vertical (Eθ)");
        var h = AddPattern(cut.HorizontalDbi, HorizontalColor, "Horizontal (Eφ)");
        var t = AddPattern(cut.TotalDbi, TotalColor, "Total", dashed: true);

        // The caption at y = 1.2 sits above the spoke labels, which is why the top limit reaches
        // 1.45.
        var title = plot.Add.Text(axisLabel + "\ngain in dBi", 0, 1.2);
        title.LabelFontSize = 12;
        title.LabelBold = true;
        title.LabelAlignment = Alignment.LowerCenter;

        plot.HideGrid();
        plot.Axes.Frameless(true);
        plot.ShowLegend(Alignment.LowerRight);
        // Equal axis units keep the rings circular rather than elliptical.
        plot.Axes.SquareUnits();
        plot.Axes.SetLimits(-1.25, 1.25, -1.25, 1.45);
        return new Traces(v, h, t);
    }

    public static string Tip(PatternCut cut, int i)
    {
        string angle = cut.Plane == PatternPlane.XY
            ? $"φ = {cut.AngleDeg[i]:0}°"
            : $"θ' = {cut.AngleDeg[i]:0}° from +z";
        return $"{cut.Plane} plane, {angle}\nVertical (Eθ) {cut.VerticalDbi[i]:F1} dBi" +
            $"\nHorizontal (Eφ) {cut.HorizontalDbi[i]:F1} dBi\nTotal {cut.TotalDbi[i]:F1} dBi";
    }
}
