/*
 * Checks that Build reports each fault in the order it checks them while still returning a model.
 * Also checks that the view framing centres on the antenna copper rather than on the ground.
 */
using System.Text.Json.Nodes;
using AntennaCore.Geometry;
using AntennaCore.Model;
using Xunit;

public class GeometryTests
{
    [Fact]
    public void ChecksReportEachFaultAndStillBuildTheModel()
    {
        string path = ProgramTests.Project(p =>
        {
            p["Shapes"]!.AsArray().Add(JsonNode.Parse("""{ "Layer": "Nowhere", "Rect": [0, 0, 1, 1] }"""));
            p["Shapes"]!.AsArray().Add(JsonNode.Parse("""{ "Layer": "Top", "Points": [[0, 0], [1, 1]] }"""));
            // This feed position and the via's (2, 28) are expected off copper, giving the last
            // two errors in feed-then-via order.
            p["Feeds"]![0]!["Start"] = new JsonArray(30, 28);
            p["Vias"]![0]!["Position"] = new JsonArray(2, 28);
        });
        var result = GeometryBuilder.Build(AntennaProject.Load(path));
        Assert.False(result.Success);
        Assert.NotNull(result.Model);
        Assert.Collection(result.Errors,
            e => Assert.Contains("layer 'Nowhere'", e),
            e => Assert.Contains("2 points, fewer than 3", e),
            e => Assert.Contains("feed 'Feed' at 30, 28 mm is not on copper", e),
            e => Assert.Contains("via at 2, 28 mm is not on copper", e));
        // The unedited sample passes every check.
        Assert.True(GeometryBuilder.Build(AntennaProject.Load(ProgramTests.Project())).Success);
    }

    [Fact]
    public void FocusFramesTheAntennaAndLeavesOutTheGround()
    {
        var model = GeometryBuilder.Build(AntennaProject.Load(ProgramTests.Project())).Model!;
        // The traces span 5.5..24 x 17..27 mm; the 40 x 20 mm ground is left out. Margin 0.2 x 18.5 = 3.7 mm.
        var (x, y, half) = Program.Focus(model, 900.0 / 700.0);
        Assert.Equal((14.75, 22), (x, y));
        Assert.Equal((9.25 + 3.7) / (900.0 / 700.0), half, 9);
        // A 2 x 2 mm pad on a ground: the pad is framed with the 3 mm least margin.
        var pad = GeometryBuilder.Build(AntennaProject.Load(ProgramTests.Project(p => p["Shapes"] = JsonNode.Parse(
            """[{ "Layer": "Ground", "Rect": [0, 0, 40, 20] }, { "Layer": "Top", "Rect": [9, 17, 11, 19] }]""")))).Model!;
        // The pad spans 9..11 by 17..19, so its centre is (10, 18), and its half size of 1 plus
        // the 3 mm margin gives 4.
        Assert.Equal((10.0, 18.0, 4.0), Program.Focus(pad, 1));
    }
}
