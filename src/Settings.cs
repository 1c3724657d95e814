using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelveRix.Screensaver;

/// <summary>What the screensaver shows and how it shows it.</summary>
/// <remarks>Stored in the local (not roaming) application data folder.</remarks>
internal sealed class Settings
{
    public string Slug { get; set; } = "";
    public int ShuffleSeconds { get; set; }
    public int Fps { get; set; }
    public double Dpr { get; set; }
    public bool ShowClock { get; set; }
    public bool ShowTitle { get; set; }
    public List<string> Weights { get; set; } = [];
    public List<string> Techs { get; set; } = [];
    public SecondaryMode Secondary { get; set; }
    public ThemeMode Theme { get; set; }

    internal static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "telveRix", "Screensaver");

    internal static string FilePath => Path.Combine(Dir, "settings.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    internal static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), JsonOpts);
                // This is null only for a file whose JSON is the literal null, which then falls
                // through to defaults.
                if (s is not null) return s.Clamped();
            }
        }
        catch (Exception) { /* corrupt settings must never block a screensaver from starting */ }
        return new Settings().Clamped();
    }

    internal void Save()
    {
        Directory.CreateDirectory(Dir);
        // The data is written to a temporary file and moved over the old one, so an interrupted
        // save never leaves a half-written settings.json.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOpts));
        File.Move(tmp, FilePath, overwrite: true);
    }

    private Settings Clamped()
    {
        // Out-of-range values must never drive the player - in particular not a shuffle timer.
        ShuffleSeconds = ShuffleSeconds <= 0 ? 0 : Math.Clamp(ShuffleSeconds, 10, 3600);
        Fps = Math.Clamp(Fps, 10, 120);
        Dpr = Math.Clamp(Dpr, 0.5, 3.0);
        // A null list from JSON becomes empty and unknown names are dropped. An empty weight list
        // falls back to light and medium, while an empty tech list means no restriction.
        Weights = Weights?.Where(w => w is "light" or "medium" or "heavy").ToList() ?? [];
        if (Weights.Count == 0) Weights = ["light", "medium"];
        Techs = Techs?.Where(t => t is "css" or "canvas" or "three" or "glsl").ToList() ?? [];
        return this;
    }

    /// <summary>Every choice is serialised even when it is off, so the player can tell
    /// "set to false" apart from "not configured".</summary>
    internal string PlayerQuery(bool preview = false, bool secondary = false)
    {
        var opts = new List<string>();
        if (preview) opts.Add("preview=1");
        if (Slug.Length > 0) opts.Add("slug=" + Uri.EscapeDataString(Slug));

        // Secondary monitors in Frozen mode get no frame rate and no shuffle.
        bool freeze = secondary && Secondary == SecondaryMode.Frozen;
        // The preview caps the rate at 20, so Fps 60 becomes fps=20, and a frozen secondary gets
        // 0.
        opts.Add("fps=" + (freeze ? 0 : preview ? Math.Min(Fps, 20) : Fps)
            .ToString(System.Globalization.CultureInfo.InvariantCulture));
        opts.Add("dpr=" + (preview ? 1.0 : Dpr).ToString(System.Globalization.CultureInfo.InvariantCulture));
        opts.Add("shuffle=" + (preview || freeze ? 0 : ShuffleSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture));

        // The clock and title appear only on the primary full-screen player.
        opts.Add("clock=" + (ShowClock && !preview && !secondary ? "1" : "0"));
        opts.Add("title=" + (ShowTitle && !preview && !secondary ? "1" : "0"));

        // Only restrict the pool when it is actually a restriction.
        if (Weights.Count > 0 && Weights.Count < 3) opts.Add("weight=" + string.Join(",", Weights));
        if (Techs.Count > 0 && Techs.Count < 4) opts.Add("tech=" + string.Join(",", Techs));

        return string.Join("&", opts);
    }
}
