/*
 * Drives the program through its private Main on fresh copies of the sample project, then checks
 * the console text and the files each job leaves. Project finds the sample by walking up from the
 * test binaries, applies an edit to its JSON and saves it in its own temp folder. RunMain captures
 * standard output and requires exit code 0. The last test swaps PATH to run the runner without one
 * or both tools.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using Xunit;

// The jobs as Main runs them, on a copy of the sample project; openEMS runs for real with --fast.
public class ProgramTests
{
    // A copy of the sample project in a new folder, changed by edit.
    internal static string Project(Action<JsonNode>? edit = null)
    {
        string dir = AppContext.BaseDirectory;
        // Walks up from the test output folder until a parent holds the sample.
        while (!File.Exists(Path.Combine(dir, "projects", "sample_pifa.ame")))
        {
            dir = Path.GetDirectoryName(dir)!;
        }
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "projects", "sample_pifa.ame")))!;
        edit?.Invoke(json);
        // A new temp folder on each call keeps one test's outputs and work folder apart from
        // another's.
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "pifa.ame");
        File.WriteAllText(path, json.ToJsonString());
        return path;
    }

    private static string RunMain(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
            // Main takes the argument array as its single parameter and returns Task<int>.
            Assert.Equal(0, ((Task<int>)main.Invoke(null, [args])!).GetAwaiter().GetResult());
        }
        catch (TargetInvocationException e)
        {
            // Unwraps the reflection wrapper so callers such as Assert.Throws see Main's own
            // exception.
            throw e.InnerException!;
        }
        finally
        {
            // Console output is restored even when Main throws.
            Console.SetOut(console);
        }
        return output.ToString();
    }

    [Fact]
    public void ViewDrawsWithWarningsWhileASimulationRefuses()
    {
        string path = Project(p => p["Shapes"]!.AsArray().Add(JsonNode.Parse("""{ "Layer": "Nowhere", "Rect": [0, 0, 1, 1] }""")));
        Assert.Contains("warning: a shape is on layer 'Nowhere'", RunMain(path, "--view"));
        var png = File.ReadAllBytes(Path.ChangeExtension(path, ".png"));
        // The PNG header stores width and height as big-endian 32-bit values at bytes 16 and 20.
        // The low two bytes are enough for 900 by 700.
        Assert.Equal((900, 700), ((png[18] << 8) | png[19], (png[22] << 8) | png[23]));
        // The board's outline is drawn in its own green, opaque.
        var pixels = SkiaSharp.SKBitmap.Decode(png).Pixels;
        Assert.Contains(pixels, c => c.Red < 100 && c.Green > 100 && c.Blue < 100);
        // The same invalid project makes the simulation job throw, naming the bad layer.
        Assert.Contains("'Nowhere'", Assert.Throws<InvalidOperationException>(() => RunMain(path, "--fast")).Message);
    }

    [Fact]
    public void DefaultRunReportsResonanceCouplingAndWritesItsFiles()
    {
        // A second feed adds a second port, so the run also reports coupling to Aux.
        string path = Project(p => p["Feeds"]!.AsArray().Add(JsonNode.Parse("""{ "Name": "Aux", "Layer": "Top", "Start": [6, 22] }""")));
        string output = RunMain(path, "--fast");
        Assert.Contains("LOAD: ", output);
        Assert.Matches(@"Resonance 2\.\d{4} GHz, S11 -\d+\.\d\d dB, Zin", output);
        Assert.Contains("S21 to Aux at resonance", output);
        string dir = Path.GetDirectoryName(path)!;
        Assert.All(new[] { "s11.csv", "antenna.s1p", "pifa_s11.png", "pifa_vswr.png", "pattern_XY.png" }, f => Assert.True(File.Exists(Path.Combine(dir, f)), f));
    }

    [Fact]
    public void GainReportsTheFarFieldAndDrawsItsCuts()
    {
        string path = Project();
        var far = System.Text.RegularExpressions.Regex.Match(RunMain(path, "--gain", "--fast"),
            @"Far field 2\.4500 GHz: Dmax (\S+) dBi, efficiency (\S+) %, peak gain \S+ dBi at theta \d+°, phi \d+°");
        Assert.True(far.Success);
        Assert.InRange(double.Parse(far.Groups[1].Value), 1, 8);
        Assert.InRange(double.Parse(far.Groups[2].Value), 10, 100);
        string dir = Path.GetDirectoryName(path)!;
        Assert.All(new[] { "pattern.csv", "pattern_XY.png", "pattern_XZ.png", "pattern_YZ.png" }, f => Assert.True(File.Exists(Path.Combine(dir, f)), f));
    }

    [Fact]
    public async Task MissingToolsComeBackAsErrors()
    {
        // tools is an empty folder, so with PATH set to it neither openEMS nor nf2ff can be
        // started.
        string path = Project(), tools = Directory.CreateTempSubdirectory().FullName, oldPath = Environment.GetEnvironmentVariable("PATH")!;
        var project = AntennaProject.Load(path);
        project.Simulation.ApplyFastEstimate();
        var model = GeometryBuilder.Build(project).Model!;
        try
        {
            Environment.SetEnvironmentVariable("PATH", tools);
            var none = await OpenEmsRunner.RunAsync(project, model);
            Assert.Null(none.PortResults);
            Assert.Contains("openEMS", none.Error);

            // openEMS without nf2ff: the port results stay, the far field does not.
            File.CreateSymbolicLink(Path.Combine(tools, "openEMS"), oldPath.Split(':').Select(d => Path.Combine(d, "openEMS")).First(File.Exists));
            var noFarField = await OpenEmsRunner.RunAsync(project, model);
            Assert.NotNull(noFarField.PortResults);
            Assert.Null(noFarField.FarField);
            Assert.Contains("nf2ff", noFarField.Error);
        }
        finally
        {
            // PATH is process-wide, so it is restored whatever the assertions do.
            Environment.SetEnvironmentVariable("PATH", oldPath);
        }
    }
}
