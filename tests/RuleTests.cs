/*
 * Checks the program's pure rules in-process: command-line parsing, clamping and defaults when
 * settings load, the player query string, manifest loading and search, and the timeout written by
 * install and uninstall. Private members are reached by reflection, and the catalog tests point
 * TELVERIX_CONTENT at a temporary folder and clear the static cache around each load. The
 * installer and settings tests read and write the real user registry and settings file.
 */
using System.Reflection;
using Microsoft.Win32;

namespace TelveRix.Screensaver.Tests;

/// <summary>
/// Each case gives the expected mode and handle as "Mode N" for one argument list.
/// </summary>
public class CommandLineTests
{
    [Theory]
    [InlineData("Configure 0")]
    [InlineData("Configure 0", "/c")]
    [InlineData("Configure 0", "/c:123")]
    [InlineData("Configure 0", "/unknown")]
    [InlineData("Ignore 0", "/a")]
    [InlineData("Show 0", "/s")]
    [InlineData("Show 0", "-S")]
    [InlineData("Show 0", "\\s")]
    [InlineData("Preview 1234", "/p", "1234")]
    [InlineData("Preview 1234", "/p:1234")]
    [InlineData("Preview 1234", "/P=1234", "99")]
    [InlineData("Preview 0", "/p", "junk")]
    [InlineData("Install 0", "install")]
    [InlineData("Uninstall 0", "-uninstall")]
    [InlineData("SelfTest 0", "/selftest")]
    [InlineData("Shot 0", "/shot", "a.png")]
    public void ParseCommandLine_accepts_every_form_Windows_and_the_CLI_use(string expected, params string[] argv)
    {
        // ParseCommandLine returns a tuple whose first item is the mode and second the handle; for
        // "/P=1234" followed by "99" the handle joined to the switch wins, "junk" yields handle 0,
        // and an unknown switch means Configure.
        var parse = typeof(Program).GetMethod("ParseCommandLine", BindingFlags.NonPublic | BindingFlags.Static)!;
        var result = parse.Invoke(null, [argv])!;
        var type = result.GetType();
        Assert.Equal(expected, $"{type.GetField("Item1").GetValue(result)} {type.GetField("Item2").GetValue(result)}");
    }
}

public class SettingsTests
{
    [Fact]
    public void Load_clamps_stored_values_and_the_first_run_defaults()
    {
        // Removing the file first makes Load take its first-run path.
        File.Delete(Settings.FilePath);
        var first = Settings.Load();
        Assert.Equal((0, 10, 0.5), (first.ShuffleSeconds, first.Fps, first.Dpr));
        Assert.Equal(["light", "medium"], first.Weights);

        Directory.CreateDirectory(Settings.Dir);
        // Stored values beyond range are clamped (5 shuffle seconds become 10, 500 fps becomes
        // 120, dpr 9 becomes 3), the unknown weight "bogus" is dropped, and a null technique list
        // becomes empty.
        File.WriteAllText(Settings.FilePath, """{ "ShuffleSeconds": 5, "Fps": 500, "Dpr": 9, "Weights": ["heavy", "bogus"], "Techs": null }""");
        var stored = Settings.Load();
        Assert.Equal((10, 120, 3.0), (stored.ShuffleSeconds, stored.Fps, stored.Dpr));
        Assert.Equal(["heavy"], stored.Weights);
        Assert.Empty(stored.Techs);

        // Unreadable JSON falls back to the defaults, so fps reads as 10.
        File.WriteAllText(Settings.FilePath, "{ corrupt");
        Assert.Equal(10, Settings.Load().Fps);
        // The file is deleted so later runs see the first-run state again.
        File.Delete(Settings.FilePath);
    }

    [Fact]
    public void PlayerQuery_follows_the_preview_secondary_and_frozen_rules()
    {
        var s = new Settings
        {
            Slug = "a b", Fps = 60, Dpr = 2, ShuffleSeconds = 300, ShowClock = true, ShowTitle = true,
            Weights = ["light"], Techs = ["css", "canvas", "three", "glsl"], Secondary = SecondaryMode.Frozen,
        };
        // The space in the slug is escaped as %20; with all four techniques selected no tech
        // parameter appears.
        Assert.Equal("slug=a%20b&fps=60&dpr=2&shuffle=300&clock=1&title=1&weight=light", s.PlayerQuery());
        // Preview mode adds preview=1 and forces 20 fps, dpr 1, no shuffle, clock or title.
        Assert.Equal("preview=1&slug=a%20b&fps=20&dpr=1&shuffle=0&clock=0&title=0&weight=light", s.PlayerQuery(preview: true));
        // A frozen secondary screen gets fps 0 and no shuffle, clock or title, but keeps dpr.
        Assert.Equal("slug=a%20b&fps=0&dpr=2&shuffle=0&clock=0&title=0&weight=light", s.PlayerQuery(secondary: true));
        s.Secondary = SecondaryMode.Animated;
        // An animated secondary screen keeps fps, dpr and shuffle, and drops only clock and title.
        Assert.Equal("slug=a%20b&fps=60&dpr=2&shuffle=300&clock=0&title=0&weight=light", s.PlayerQuery(secondary: true));
    }
}

public class CatalogTests
{
    /// <summary>
    /// Passing null writes no manifest, to test the missing-file case.
    /// </summary>
    private static Manifest LoadFrom(string? manifest)
    {
        var dir = Harness.NewHome();
        if (manifest != null) File.WriteAllText(Path.Combine(dir, "manifest.json"), manifest);
        var cache = typeof(Catalog).GetField("_cached", BindingFlags.NonPublic | BindingFlags.Static)!;
        Environment.SetEnvironmentVariable("TELVERIX_CONTENT", dir);
        // The static cache is cleared before loading so Load reads this folder, and again
        // afterwards so later callers never see this test data.
        cache.SetValue(null, null);
        try { return Catalog.Load(); }
        finally
        {
            Environment.SetEnvironmentVariable("TELVERIX_CONTENT", null);
            cache.SetValue(null, null);
        }
    }

    [Fact]
    public void Load_falls_back_to_empty_and_reads_loose_json()
    {
        Assert.Empty(LoadFrom(null).Backgrounds);
        Assert.Empty(LoadFrom("null").Backgrounds);
        // The number arrives as the string "12" and is still read as 12; property names are
        // camelCase.
        var m = LoadFrom("""{ "revision": "r7", "count": "12", "backgrounds": [ { "slug": "x", "techLabel": "CSS" } ] }""");
        Assert.Equal(("r7", 12, "x", "CSS"), (m.Revision, m.Count, m.Backgrounds[0].Slug, m.Backgrounds[0].TechLabel));
    }

    [Fact]
    public void The_shipped_manifest_has_a_folder_for_every_slug_and_every_technique()
    {
        var m = LoadFrom(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "content", "manifest.json")));
        Assert.Equal(4, m.Count);
        // The shipped manifest holds four backgrounds, one for each technique.
        Assert.Equal(["canvas", "css", "glsl", "three"], m.Backgrounds.Select(b => b.Tech).OrderBy(t => t));
        Assert.All(m.Backgrounds, b => Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "content", "_pool", b.Slug, "index.html")), b.Slug));
    }

    [Fact]
    public void Matches_searches_title_pattern_palette_slug_and_tags()
    {
        var e = new BackgroundEntry { Slug = "ember-field", Title = "Ember Field", Pattern = "rising particles", Palette = "amber and crimson", Tags = ["fire"] };
        // Matching is a case-insensitive substring test across all these fields, and an empty
        // needle matches everything.
        Assert.All(new[] { "", "EMBER F", "rising", "crimson", "ber-fi", "FIRE" }, needle => Assert.True(e.Matches(needle), needle));
        Assert.False(e.Matches("ocean"));
    }
}

public class InstallerTests
{
    /// <summary>
    /// CreateSubKey opens the key, creating it if it does not exist.
    /// </summary>
    private static RegistryKey Desktop() => Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop", writable: true)!;

    [Fact]
    public void IdleMinutes_reads_whole_minutes_with_a_default_of_5()
    {
        // The stored value is in seconds: 150 becomes 2 whole minutes, 59 or unparsable text fall
        // back to 5, and 90000 (1500 minutes) is capped at 120.
        foreach (var (raw, minutes) in new[] { ("150", 2), ("59", 5), ("abc", 5), ("90000", 120) })
        {
            using (var key = Desktop()) key.SetValue("ScreenSaveTimeOut", raw);
            Assert.Equal(minutes, Installer.IdleMinutes());
        }
    }

    [Fact]
    public void Install_clamps_the_timeout_and_Uninstall_clears_only_this_program()
    {
        // A timeout of 0 minutes is stored as 60 seconds, and 500 minutes is capped at 7200
        // seconds.
        Installer.Install(0);
        using (var key = Desktop()) Assert.Equal(("60", "1"), (key.GetValue("ScreenSaveTimeOut"), key.GetValue("ScreenSaveActive")));
        Assert.Equal(Installer.ExePath, Installer.Current());
        Assert.True(Installer.IsInstalled());
        Installer.Install(500);
        using (var key = Desktop()) Assert.Equal("7200", key.GetValue("ScreenSaveTimeOut"));

        Installer.Uninstall();
        Assert.Null(Installer.Current());
        Assert.False(Installer.IsInstalled());

        // Once another program is registered, Uninstall leaves that registration in place.
        using (var key = Desktop()) key.SetValue("SCRNSAVE.EXE", "/opt/other/other.scr");
        Installer.Uninstall();
        Assert.Equal("/opt/other/other.scr", Installer.Current());
    }
}
