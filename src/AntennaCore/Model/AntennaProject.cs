using System.Text.Json;
using System.Text.Json.Serialization;

namespace AntennaCore.Model;

// An antenna project (.ame): plain JSON, lengths in mm, points as [x, y].
public sealed class AntennaProject
{
    public List<Board> Boards { get; set; } = [];
    public List<Shape> Shapes { get; set; } = [];
    public List<Feed> Feeds { get; set; } = [];
    public List<Via> Vias { get; set; } = [];
    public SimulationSettings Simulation { get; set; } = new();

    // The full path the project was loaded from; the simulation works in a folder beside it.
    [JsonIgnore]
    public string FilePath { get; private set; } = "";

    public static AntennaProject Load(string path)
    {
        var project = JsonSerializer.Deserialize<AntennaProject>(File.ReadAllText(path))
            ?? throw new InvalidDataException(path + " holds no project");
        project.FilePath = Path.GetFullPath(path);
        return project;
    }
}

// A board: its outline, substrate and the names of its two metal layers (null for none).
// The host board is the larger board the antenna board sits on.
public sealed class Board
{
    public List<double[]> Outline { get; set; } = [];
    public double Thickness { get; set; } = 1.6;
    public double Permittivity { get; set; } = 4.3;
    public double LossTangent { get; set; }
    public double Z { get; set; }
    public bool Host { get; set; }
    public string? TopLayer { get; set; }
    public string? BottomLayer { get; set; }
}

// Copper on a layer: a polygon, or a rectangle [x0, y0, x1, y1].
public sealed class Shape
{
    public string Layer { get; set; } = "";
    public List<double[]>? Points { get; set; }
    public double[]? Rect { get; set; }
}

public sealed class Feed
{
    public string Name { get; set; } = "Feed";
    public string Layer { get; set; } = "";
    public double[] Start { get; set; } = [0, 0];
    public double Impedance { get; set; } = 50;
}

public sealed class Via
{
    public double[] Position { get; set; } = [0, 0];
    public double Diameter { get; set; } = 0.6;
}

public sealed class SimulationSettings
{
    public double StartHz { get; set; } = 2e9;
    public double StopHz { get; set; } = 3e9;
    public double FarFieldHz { get; set; } = 2.45e9;
    // The largest cell in the boards' box is the wavelength in the substrate over this.
    public double CoreCellsPerWavelength { get; set; } = 30;
    // Mesh lines closer than this fraction of that cell are merged.
    public double MinCellFraction { get; set; } = 0.05;
    // openEMS stops when the field energy falls to this fraction of its peak.
    public double EndCriteria { get; set; } = 1e-5;

    public void ApplyAccurate() => (CoreCellsPerWavelength, MinCellFraction, EndCriteria) = (30, 0.05, 1e-5);

    public void ApplyQuick() => (CoreCellsPerWavelength, MinCellFraction, EndCriteria) = (20, 0.08, 1e-4);

    public void ApplyFastEstimate() => (CoreCellsPerWavelength, MinCellFraction, EndCriteria) = (10, 0.10, 1e-3);
}

// A named |S11| trace, as the S11 chart draws it.
public sealed record ReferenceTrace(string Name, double[] FrequencyHz, double[] S11dB);
