/*
 * Runs each start mode end to end, mostly as a child process on the X display, steering it with
 * xdotool and checking exit codes, stdout and the log. The full-screen tests show that pointer
 * motion right after start is ignored and that a later small move or a held key ends the show. The
 * settings and host tests instead build the forms in-process and wait on WebView2 by pumping
 * messages through Harness.PumpUntil.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TelveRix.Screensaver.Tests;

/// <summary>Each mode as Windows or a user starts it, under the Xvfb server in DISPLAY.</summary>
public class JobTests
{
    /// <summary>
    /// With --sync, xdotool blocks until a visible window titled exactly "telveRix Screensaver"
    /// exists; it prints one id per line, so callers that need one take the first.
    /// </summary>
    private static string SaverWindow() => Harness.Xdotool("search", "--sync", "--onlyvisible", "--name", "'^telveRix Screensaver$'");

    [Fact]
    public void Configure_opens_the_settings_window_and_Cancel_closes_it()
    {
        using var saver = Harness.Start(Harness.NewHome(), "/c");
        // Escape sent to the settings window acts as Cancel, and the process must then exit with
        // 0.
        Harness.Xdotool("key", "--window", SaverWindow().Split('\n')[0], "Escape");
        Assert.True(Harness.Ends(saver, 20_000));
        Assert.Equal(0, saver.ExitCode);
    }

    [Fact]
    public void FullScreen_ignores_the_grace_period_then_ends_on_a_pointer_move_past_the_jitter()
    {
        var home = Harness.NewHome();
        using var saver = Harness.Start(home, "/s");
        SaverWindow();
        // This move comes in the first moments after the window appears and must not end the show.
        Harness.Xdotool("mousemove_relative", "100", "100");
        // After 2.5 seconds the process is still required to be alive.
        Thread.Sleep(2500);
        Assert.False(saver.HasExited, "ended during the grace period");
        // "--" ends xdotool's option parsing; a 13-pixel move is large enough to dismiss, and the
        // log records the delta as "13,0".
        Harness.Xdotool("mousemove_relative", "--", "13", "0");
        Assert.True(Harness.Ends(saver, 10_000));
        Assert.Equal(0, saver.ExitCode);
        Assert.Contains("show: dismissed by pointer moved 13,0", Harness.Log(home));
    }

    [Fact]
    public void FullScreen_ends_on_a_held_key()
    {
        var home = Harness.NewHome();
        using var saver = Harness.Start(home, "/s");
        SaverWindow();
        // The key goes down only after two seconds, past the start-up period in which input is
        // ignored.
        Thread.Sleep(2000);
        try
        {
            Harness.Xdotool("keydown", "a");
            Assert.True(Harness.Ends(saver, 10_000));
        }
        finally { Harness.Xdotool("keyup", "a"); }
        // 0x41 is the Windows virtual-key code for A, the key held above.
        Assert.Contains("show: dismissed by key/button 0x41 held down", Harness.Log(home));
    }

    [Fact]
    public void Preview_without_a_live_host_window_exits_1()
    {
        var home = Harness.NewHome();
        Assert.Equal(1, Harness.Run(home, "/p").Exit);
        // Both a missing handle and a numeric id that names no live window end with exit code 1.
        Assert.Equal(1, Harness.Run(home, "/p", "12345").Exit);
        Assert.Contains("preview: no valid parent window", Harness.Log(home));
    }

    [Fact]
    public void Preview_fills_the_host_window_and_ends_with_it()
    {
        var home = Harness.NewHome();
        // xlogo gives a real X window of a known size for the preview to embed in.
        using var host = Process.Start("xlogo", "-title preview-host-test -geometry 152x112+30+30")!;
        var hostId = Harness.Xdotool("search", "--sync", "--onlyvisible", "--name", "preview-host-test");
        using var saver = Harness.Start(home, "/p", hostId);
        // The preview window must take the host's exact 152x112 size.
        Assert.Contains("Geometry: 152x112", Harness.Xdotool("getwindowgeometry", SaverWindow()));
        // Killing the host must end the saver's message loop and the process, with exit code 0.
        host.Kill();
        Assert.True(Harness.Ends(saver, 5_000));
        Assert.Equal(0, saver.ExitCode);
        Assert.Contains("preview: message loop ended", Harness.Log(home));
    }

    [Fact]
    public void Install_selftest_and_uninstall_from_the_command_line()
    {
        var home = Harness.NewHome();
        var install = Harness.Run(home, "/install");
        Assert.Equal(0, install.Exit);
        // The install output names the executable path that was registered.
        Assert.Contains($"installed: {Harness.Exe}", install.Output);

        var selftest = Harness.Run(home, "/selftest");
        Assert.Contains("[PASS] player renders a background - ok: ", selftest.Output);
        Assert.Contains("[PASS] registered as Windows screensaver", selftest.Output);
        Assert.Contains("All checks passed.", selftest.Output);
        Assert.Equal(0, selftest.Exit);

        Assert.Equal(0, Harness.Run(home, "/uninstall").Exit);
        // After uninstalling, the self-test must report the registration check as failed.
        Assert.Contains("[FAIL] registered as Windows screensaver", Harness.Run(home, "/selftest").Output);
    }

    [Fact]
    public void Shot_writes_a_png_of_the_pinned_background()
    {
        var file = Path.Combine(Harness.NewHome(), "shot.png");
        // The image goes into one fresh home while the program runs with another, so the output
        // path is used as given.
        Assert.Equal(0, Harness.Run(Harness.NewHome(), "/shot", file, "1500", "ember-field").Exit);
        using var png = new Bitmap(file);
        // Samples a 10 by 10 grid of pixels; i = 23 reads column Width*3/10 and row Height*2/10,
        // and more than ten distinct colours rules out a blank or flat image.
        var colours = Enumerable.Range(0, 100).Select(i => png.GetPixel(png.Width * (i % 10) / 10, png.Height * (i / 10) / 10)).Distinct().Count();
        Assert.True(colours > 10, $"{colours} colours");
    }

    [Fact]
    public void Settings_window_lists_the_library_and_filters_it()
    {
        using var form = new SettingsForm();
        var list = Harness.Field<ListBox>(form, "_list");
        var count = Harness.Field<Label>(form, "_listCount");
        // With every weight box cleared, all four backgrounds are listed, so an empty weight
        // selection does not filter.
        foreach (var weight in new[] { "_light", "_medium", "_heavy" }) Harness.Field<CheckBox>(form, weight).Checked = false;
        Assert.Equal(4, list.Items.Count);
        Assert.Equal("4 backgrounds", count.Text);

        // The search text alone narrows the list, here to the one entry whose text contains
        // "crimson".
        Harness.Field<TextBox>(form, "_search").Text = "crimson";
        Assert.Equal(["ember-field"], list.Items.Cast<BackgroundEntry>().Select(b => b.Slug));
        Harness.Field<TextBox>(form, "_search").Text = "";

        Harness.Field<CheckBox>(form, "_heavy").Checked = true;
        Assert.Equal(["crystal-orbit"], list.Items.Cast<BackgroundEntry>().Select(b => b.Slug));
        Harness.Field<CheckBox>(form, "_heavy").Checked = false;

        // Picking a technique filters the list and changes the count label to the "N of M
        // backgrounds match" form.
        Harness.Field<ComboBox>(form, "_tech").SelectedIndex = 2;
        Assert.Equal(["ember-field"], list.Items.Cast<BackgroundEntry>().Select(b => b.Slug));
        Assert.Equal("1 of 4 backgrounds match", count.Text);
    }

    [Fact]
    public void Settings_preview_navigates_to_the_player_with_the_selected_background()
    {
        using var form = new SettingsForm();
        form.Show();
        var thumb = Harness.Field<WebView2>(form, "_thumb");
        // The thumbnail's WebView2 starts asynchronously, so messages are pumped until the form
        // marks it ready.
        Assert.True(Harness.PumpUntil(() => Harness.Field<bool>(form, "_thumbReady")));
        var list = Harness.Field<ListBox>(form, "_list");
        list.SelectedItem = list.Items.Cast<BackgroundEntry>().First(b => b.Slug == "plasma-tide");
        Task<string>? href = null;
        // location.href is polled by starting a new script call each time the last one finishes,
        // until the selection's slug shows up; the assertion message carries the last result.
        Assert.True(Harness.PumpUntil(() =>
        {
            if (href?.IsCompleted == true && href.Result.Contains("slug=plasma-tide")) return true;
            if (href == null || href.IsCompleted) href = thumb.CoreWebView2!.ExecuteScriptAsync("location.href");
            return false;
        }), href?.Result);
        // The preview URL's query begins with preview=1, matching Settings.PlayerQuery(preview:
        // true).
        Assert.Contains("https://telverix.content/player.html?preview=1&", href!.Result);
    }

    [Fact]
    public void Host_cancels_a_navigation_outside_the_virtual_host()
    {
        using var view = new WebView2 { Size = new Size(320, 180) };
        var attach = Host.AttachAsync(view, ThemeMode.Dark);
        // AttachAsync finishes only while messages are pumped on this thread.
        Assert.True(Harness.PumpUntil(() => attach.IsCompleted));
        CoreWebView2NavigationCompletedEventArgs? completed = null;
        attach.Result.NavigationCompleted += (_, args) => completed = args;
        attach.Result.Navigate("https://example.com/");
        Assert.True(Harness.PumpUntil(() => completed != null));
        // A navigation to an outside site completes as a failure with status OperationCanceled.
        Assert.Equal((false, CoreWebView2WebErrorStatus.OperationCanceled), (completed!.IsSuccess, completed.WebErrorStatus));
    }
}
