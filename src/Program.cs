using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace TelveRix.Screensaver;

/// <summary>Entry point. The argument convention is the one Windows itself uses when it
/// launches a screen saver executable (see remarks).</summary>
/// <remarks>
/// <para><c>/s</c> - full screen. Started by Windows when the idle timeout lapses.</para>
/// <para><c>/p &lt;hwnd&gt;</c> - preview. The Settings app runs us with the HWND of the
/// little box it owns; we must draw inside it and die when it dies.</para>
/// <para><c>/c</c> or no arguments - configure. <c>/a</c> is accepted and also ends up
/// in the configure window.</para>
/// <para><c>/install</c> and <c>/uninstall</c> are this project's CLI, so a script can
/// manage the registration without opening the screen savers dialog.</para>
/// </remarks>
internal static class Program
{
    [STAThread]
    private static int Main(string[] argv)
    {
        // Must run before the first form is created, since it sets process-wide Windows Forms
        // defaults.
        ApplicationConfiguration.Initialize();

        try
        {
            // Parsing sits inside the try, so even a malformed command line ends in the log and
            // exit code 1.
            var (mode, arg) = ParseCommandLine(argv);
            Host.Log($"launch: mode={mode} arg={arg} argv=[{string.Join(" ", argv)}]");

            return mode switch
            {
                CommandMode.Show => RunShow(),
                CommandMode.Preview => RunPreview(arg),
                CommandMode.Configure => RunConfigure(),
                CommandMode.Install => RunInstall(),
                CommandMode.Uninstall => RunUninstall(),
                CommandMode.SelfTest => RunSelfTest(),
                CommandMode.Shot => RunShot(argv),
                _ => RunConfigure(),
            };
        }
        catch (Exception ex)
        {
            Host.Log($"fatal: {ex}");
            // Any failure that escapes a mode becomes exit code 1, and its detail goes only to the
            // log.
            return 1;
        }
    }

    private enum CommandMode
    {
        Show,
        Preview,
        Configure,
        Install,
        Uninstall,
        SelfTest,
        Shot,
        /// <summary>
        /// Main has no arm for this value, so "/a" reaches the default arm and opens the configure
        /// window.
        /// </summary>
        Ignore,
    }

    private static (CommandMode Mode, nint Arg) ParseCommandLine(string[] argv)
    {
        if (argv.Length == 0) return (CommandMode.Configure, IntPtr.Zero);

        // Accepts every separator the platform documents: "/s", "-s", "\s", "/p 1234" and
        // "/p:1234" - the latter two forms differ between Windows releases, so being strict
        // about it would mean we quietly fail on somebody else's machine.
        var first = argv[0].Trim();
        // At most one leading separator is removed, and a bare word is taken as is, so "install",
        // "/install" and "-install" all give the same verb.
        var body = first.Length > 0 && (first[0] == '/' || first[0] == '-' || first[0] == '\\')
            ? first[1..]
            : first;

        // Both ':' and '=' split the verb from its value, so "/p:1234" and "/p=1234" each give
        // verb "p" and rest "1234".
        var colon = body.IndexOfAny([':', '=']);
        var rest = colon >= 0 ? body[(colon + 1)..] : "";
        var verb = (colon >= 0 ? body[..colon] : body).ToLowerInvariant();

        // The HWND is decimal. "/p:1234" splits the verb and the number; plain "/p 1234"
        // puts the number in argv[1].
        nint PreviewHandle()
        {
            // An inline value wins over argv[1]. Anything that does not parse yields zero, which
            // RunPreview rejects.
            var raw = (rest.Length > 0 ? rest : argv.Length > 1 ? argv[1] : "").Trim();
            return long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var h)
                ? (nint)h
                : IntPtr.Zero;
        }

        // An unknown verb opens the configure window instead of failing.
        return verb switch
        {
            "s" => (CommandMode.Show, IntPtr.Zero),
            "p" => (CommandMode.Preview, PreviewHandle()),
            "c" => (CommandMode.Configure, IntPtr.Zero), // modal configure window
            "a" => (CommandMode.Ignore, IntPtr.Zero),
            "install" => (CommandMode.Install, IntPtr.Zero),
            "uninstall" => (CommandMode.Uninstall, IntPtr.Zero),
            "selftest" => (CommandMode.SelfTest, IntPtr.Zero),
            "shot" => (CommandMode.Shot, IntPtr.Zero),
            _ => (CommandMode.Configure, IntPtr.Zero),
        };
    }

    /// <summary>Every monitor, one layer, and any keystroke or real mouse movement ends
    /// it. A mutex guards against a second <c>/s</c> instance.</summary>
    private static int RunShow()
    {
        // The mutex is held until this method returns, and the Local prefix limits it to the
        // current session.
        using var one = new Mutex(true, @"Local\evsaVikShow", out var first);
        if (!first) return 0; // another instance already owns the desktop

        var settings = Settings.Load();
        var monitors = Native.Monitors();
        var forms = new List<SaverForm>();

        // Index 0 is treated as the primary monitor and always gets a player. The others follow
        // the Secondary setting.
        foreach (var (monitor, index) in monitors.Select((m, i) => (m, i)))
        {
            var primary = index == 0;

            // Black cover rather than omitting the screen - an uncovered
            // monitor shows the actual desktop for the session, which reads as crashed.
            if (!primary && settings.Secondary == SecondaryMode.Black)
            {
                var cover = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    StartPosition = FormStartPosition.Manual,
                    ShowInTaskbar = false,
                    TopMost = true,
                    BackColor = Color.Black,
                };
                cover.Show();
                Native.SetWindowPos(cover.Handle, IntPtr.Zero,
                    monitor.Bounds.Left, monitor.Bounds.Top,
                    monitor.Bounds.Width, monitor.Bounds.Height,
                    Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);
                // Covers are not added to forms, so they neither count in the check below nor host
                // the message loop.
                continue;
            }

            var form = new SaverForm(settings.PlayerQuery(secondary: !primary), SaverMode.FullScreen, settings.Theme);
            form.Show(); // creates the HWND; positioning happens via CoverMonitor
            form.CoverMonitor(monitor.Bounds);
            forms.Add(form);
        }

        // The first monitor always gets a SaverForm, so this is reached only when no monitor was
        // reported.
        if (forms.Count == 0)
        {
            Host.Log("show: no window was created");
            return 1;
        }

        Cursor.Hide();
        var watcher = new InputWatcher();
        // The handler stops the watcher itself, so a later tick cannot raise a second dismissal.
        // Stop runs again in the finally block.
        watcher.Triggered += reason =>
        {
            Host.Log($"show: dismissed by {reason}");
            watcher.Stop();
            Application.Exit();
        };
        watcher.Start();

        try
        {
            // The loop is tied to the first form but serves every window on this thread.
            // Application.Exit from the watcher ends it for all of them.
            Application.Run(forms[0]);
        }
        finally
        {
            watcher.Stop();
            Cursor.Show();
            foreach (var f in forms) f.Dispose();
        }

        return 0;
    }

    /// <summary>A 152x112 box Windows hands us a window into. We own the window's client
    /// area entirely: drawing outside it scribbles over the dialog around the thumbnail.</summary>
    private static int RunPreview(nint parent)
    {
        if (parent == IntPtr.Zero || !Native.IsWindow(parent))
        {
            Host.Log("preview: no valid parent window");
            return 1;
        }

        var settings = Settings.Load();
        var form = new SaverForm(settings.PlayerQuery(preview: true), SaverMode.PreviewChild, settings.Theme);
        // AttachTo reads Handle, which creates the window, so it is already a child of the preview
        // box before Show first displays it.
        form.AttachTo(parent);
        form.Show();
        Host.Log($"preview: attached to {parent}, child hwnd {form.Handle}");

        // The host can disappear without a message the loop would see - poll for it.
        var watcher = new System.Windows.Forms.Timer { Interval = 400 };
        // The host is polled every 400 ms, so this process outlives its host by about that long at
        // most. The same tick keeps the child sized to the host's client area.
        watcher.Tick += (_, _) =>
        {
            if (!Native.IsWindow(parent))
            {
                watcher.Stop();
                Application.Exit();
                return;
            }
            if (Native.GetClientRect(parent, out var r) &&
                (form.Width != r.Width || form.Height != r.Height))
            {
                Native.SetWindowPos(form.Handle, IntPtr.Zero, 0, 0, r.Width, r.Height,
                    Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);
            }
        };
        watcher.Start();

        try { Application.Run(form); }
        finally
        {
            Host.Log("preview: message loop ended");
            watcher.Dispose();
            form.Dispose();
        }

        return 0;
    }

    private static int RunConfigure()
    {
        using var form = new SettingsForm();
        Application.Run(form);
        return 0;
    }

    private static int RunInstall()
    {
        Native.AttachParentConsole();
        try
        {
            Installer.Install(Installer.IdleMinutes());
            Console.WriteLine($"telveRix Screensaver installed: {Installer.ExePath}");
            Console.WriteLine($"Idle timeout: {Installer.IdleMinutes()} minutes");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"install failed: {ex.Message}");
            Host.Log($"install failed: {ex}");
            return 1;
        }
    }

    private static int RunUninstall()
    {
        Native.AttachParentConsole();
        // There is no try here, so a failure reaches Main's catch, is logged and returns 1 without
        // any console message.
        Installer.Uninstall();
        Console.WriteLine("telveRix Screensaver is no longer the active screensaver.");
        return 0;
    }

    /// <summary>Checks the parts that can fail on the user's machine, and says plainly
    /// which one is wrong. Everything is also written to a file because nobody runs this
    /// from a console.</summary>
    private static int RunSelfTest()
    {
        Native.AttachParentConsole();
        var lines = new List<string>();
        var failed = 0;
        void Check(string name, bool ok, string detail = "")
        {
            if (!ok) failed++;
            var line = $"[{(ok ? "PASS" : "FAIL")}] {name}{(detail.Length > 0 ? " - " + detail : "")}";
            lines.Add(line);
            Console.WriteLine(line);
        }

        var runtime = Host.RuntimeVersion();
        Check("WebView2 runtime present", runtime is not null, runtime ?? "not installed");
        Check("content folder present", Host.ContentPresent, Host.ContentDir);

        // PASS is recorded only when at least one background is listed; an empty list records FAIL.
        // A read or parse failure records FAIL in the catch instead.
        var bg = 0;
        var rev = "";
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(Host.ContentDir, "manifest.json")));
            bg = doc.RootElement.GetProperty("backgrounds").GetArrayLength();
            rev = doc.RootElement.TryGetProperty("revision", out var r) ? r.GetString() ?? "" : "";
        }
        catch (Exception ex) { Check("manifest.json parses", false, ex.Message); bg = -1; }
        if (bg >= 0) Check("manifest.json parses", bg > 0, $"{bg} backgrounds, rev {rev}");

        Check("three.js bundled",
            File.Exists(Path.Combine(Host.ContentDir, "vendor", "three.module.min.js")),
            "vendor/three.module.min.js");

        var s = Settings.Load();
        // This writes the loaded, already clamped values back to the user's real settings file.
        try { s.Save(); Check("settings round-trip", Settings.Load() is not null, Settings.FilePath); }
        catch (Exception ex) { Check("settings round-trip", false, ex.Message); }

        // Without a runtime or content folder, the render probe is skipped rather than failed,
        // because the checks above already report why.
        if (runtime is not null && Host.ContentPresent)
        {
            var (ok, detail) = ProbeRender(s);
            Check("player renders a background", ok, detail);
        }

        Check("registered as Windows screensaver", Installer.IsInstalled(), Installer.Current() ?? "not set");

        var summary = failed == 0 ? "All checks passed." : $"{failed} check(s) failed. See {Path.Combine(Settings.Dir, "log.txt")}";
        Console.WriteLine(summary);
        lines.Add(summary);
        try { Directory.CreateDirectory(Settings.Dir); File.WriteAllLines(Path.Combine(Settings.Dir, "selftest.txt"), lines); }
        catch (Exception) { /* best effort */ }

        // Not being the active screensaver is tolerated as the one allowed failure.
        return failed > (Installer.IsInstalled() ? 0 : 1) ? 1 : 0;
    }

    /// <summary>Navigates in a real WebView2 and asks whether something actually drew.
    /// The fingerprint check is what keeps "the window opened" from passing as
    /// "the background works".</summary>
    private static (bool Ok, string Detail) ProbeRender(Settings settings)
    {
        // Both values are set from the Shown handler and read only after Application.Run returns.
        var ok = false;
        var detail = "no result";

        // Off-screen, not hidden: a window that was never shown can report a zero-sized
        // surface from GetClientRect, and WebView2 then declines to create any controller
        // at all. Showing it off-screen keeps the layout real while the
        // user still sees nothing - this is a diagnostic, not a background.
        var form = new SaverForm(settings.PlayerQuery(), SaverMode.Windowed, settings.Theme)
        {
            Bounds = new Rectangle(-4000, -4000, 1280, 720),
            ShowInTaskbar = false,
        };
        form.Shown += async (_, _) =>
        {
            try
            {
                // Navigated resolves when the page has loaded, which is not yet
                // "a background has drawn" - the settle delay gives it time to render.
                await form.Navigated.WaitAsync(TimeSpan.FromSeconds(20));
                // At worst about 24 s pass before the script runs: up to 20 s for navigation plus
                // this 4 s.
                await Task.Delay(4000);
                // ExecuteScriptAsync returns the script's result JSON-encoded, which is why it is
                // deserialised as a string.
                var json = await form.Core!.ExecuteScriptAsync(ProbeScript);
                detail = JsonSerializer.Deserialize<string>(json) ?? "null";
                // The "ok:" prefix is the success contract with ProbeScript. Any other string it
                // returns is a failure detail.
                ok = detail.StartsWith("ok:", StringComparison.Ordinal);
            }
            catch (Exception ex) { detail = $"{ex.GetType().Name}: {ex.Message}"; }
            finally { form.Close(); }
        };
        Application.Run(form);
        form.Dispose();
        return (ok, detail);
    }

    /// <summary>Runs a background inside the real player and writes a PNG of what it
    /// rendered. The window is created off-screen in the same way the self-test does,
    /// since a window that was never shown can report a zero-sized surface and WebView2
    /// declines to create a controller at all.</summary>
    private static int RunShot(string[] argv)
    {
        Native.AttachParentConsole();
        // Arguments after the verb are positional: file, settle time in ms, then slug. "/shot
        // a.png 8000" writes a.png after an 8 s settle, using the saved slug.
        var file = argv.Length > 1 ? argv[1] : Path.Combine(Settings.Dir, "shot.png");
        var settle = argv.Length > 2 && int.TryParse(argv[2], out var n) ? n : 5000;
        var settings = Settings.Load();
        // The slug override affects this run only, because the settings are never saved here.
        if (argv.Length > 3) settings.Slug = argv[3];
        var form = new SaverForm(settings.PlayerQuery(), SaverMode.Windowed, settings.Theme)
        {
            Bounds = new Rectangle(-4000, -4000, 1600, 900),
            ShowInTaskbar = false,
        };
        var exit = 1;
        form.Shown += async (_, _) =>
        {
            try
            {
                await form.Navigated.WaitAsync(TimeSpan.FromSeconds(20));
                await Task.Delay(settle);
                // The path is made absolute first, so a bare file name still has a directory to
                // create.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
                using var stream = File.Create(file);
                await form.Core!.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, stream);
                Console.WriteLine($"wrote {Path.GetFullPath(file)}");
                exit = 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"shot failed: {ex.Message}");
                Host.Log($"shot failed: {ex}");
            }
            finally { form.Close(); }
        };
        Application.Run(form);
        form.Dispose();
        return exit;
    }

    /// <summary>
    /// The script returns a string starting "ok:" only when the visible layer holds a canvas of
    /// non-zero size, or a first body element of non-zero width. It reports the second segment of
    /// the layer's src, so "a/b/index.html" reports "b".
    /// </summary>
    private const string ProbeScript = """
    (() => {
      try {
        const on = [...document.querySelectorAll('iframe.layer')]
          .find(f => f.classList.contains('on'));
        if (!on) return 'no visible layer';
        const src = on.getAttribute('src') || '';
        const doc = on.contentDocument;
        if (!doc) return 'no child document for ' + src;
        const canvas = doc.querySelector('canvas');
        if (canvas) {
          return canvas.width > 0 && canvas.height > 0
            ? `ok: ${src.split('/')[1]} canvas ${canvas.width}x${canvas.height}`
            : `canvas is ${canvas.width}x${canvas.height} in ${src}`;
        }
        const el = doc.body && doc.body.firstElementChild;
        const w = el ? el.getBoundingClientRect().width : 0;
        return w > 0 ? `ok: ${src.split('/')[1]} css element ${Math.round(w)}px`
                     : 'nothing sized in ' + src;
      } catch (e) {
        return 'probe threw: ' + e.message;
      }
    })()
    """;
}
