using System.Globalization;

namespace AntennaCore.Import;

// What an import offers for placing the feed: the candidate pads by name, and the importer's
// own ways to put the feed on a pad or at a point (false where there is no copper).
public sealed class ImportResult
{
    public List<string> FeedChoices { get; } = [];
    public Action<int, List<string>>? PlaceFeed { get; set; }
    public Func<double, double, List<string>, bool>? PlaceFeedAt { get; set; }

    public int FindFeed(string name) => FeedChoices.FindIndex(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));

    // "x,y" in mm, invariant culture.
    public static bool TryParsePoint(string text, out double x, out double y)
    {
        y = 0;
        var parts = text.Split(',');
        return double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) && parts.Length == 2
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y);
    }
}
