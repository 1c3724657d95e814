using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TelveRix.Screensaver;

/// <summary>
/// Things the screensaver and the settings window share: where the content lives, how a WebView2 is
/// brought up, and the log file.
/// </summary>
internal static class Host
{
    /// <summary>Virtual host the bundle is served from. Plain <c>file://</c> would work here, but a
    /// virtual host gives a normal secure origin, fetch and ES modules behave, and cross-origin asset
    /// reads stay allowed, which the web companion deliberately relies on.</summary>
    internal const string VirtualHost = "telverix.content";

    private static readonly object LogLock = new();
    private static Task<CoreWebView2Environment>? _env;

    /// <summary>Folder holding <c>player.html</c>, <c>manifest.json</c> and <c>_pool/</c>.
    /// Follow the environment variable first so the dev harness and the landing page share one source tree.</summary>
    internal static string ContentDir
    {
        get
        {
            // Re-read on every access, so each call reflects the current environment variable.
            var overridePath = Environment.GetEnvironmentVariable("TELVERIX_CONTENT");
            if (!string.IsNullOrWhiteSpace(overridePath))
            {
                return Path.GetFullPath(overridePath);
            }

            return Path.Combine(AppContext.BaseDirectory, "content");
        }
    }

    internal static string PlayerUrl(string query)
    {
        // The query is appended verbatim and must already be URL-encoded; an empty query gives a
        // bare player URL.
        return $"https://{VirtualHost}/player.html" + (query.Length > 0 ? $"?{query}" : "");
    }

    internal static bool ContentPresent
    {
        get
        {
            return File.Exists(Path.Combine(ContentDir, "player.html"))
                && File.Exists(Path.Combine(ContentDir, "manifest.json"));
        }
    }

    /// <summary>One environment per process. User data out of the install dir so an update or an
    /// uninstall of the .scr can never corrupt it.</summary>
    internal static Task<CoreWebView2Environment> EnvironmentAsync()
    {
        // Caches the creation task rather than its result, so concurrent callers share one
        // environment; a failed creation stays cached.
        if (_env != null)
        {
            return _env;
        }

        var userData = Path.Combine(Settings.Dir, "WebView2");
        var options = new CoreWebView2EnvironmentOptions(additionalBrowserArguments:
            string.Join(' ',
                // A full-screen saver that throttles its own timers is no longer a full-screen saver.
                "--disable-background-timer-throttling",
                "--disable-renderer-backgrounding",
                "--disable-backgrounding-occluded-windows",
                // Pinch-zoom fights the WinForms message pump for pointer input.
                "--disable-pinch",
                "--overscroll-history-navigation=0"));

        // Every WebView2 in the process must use this same user data folder and options, or
        // attaching a second control fails.
        _env = CoreWebView2Environment.CreateAsync(userDataFolder: userData, options: options);
        return _env;
    }

    /// <summary>
    /// Wire a control to WebView2: environment, virtual host mapping, navigation guard. Every host
    /// (screensaver window, settings preview, dev harness) funnels through this so the layering stays
    /// identical.
    /// </summary>
    internal static async Task<CoreWebView2> AttachAsync(WebView2 view, ThemeMode theme)
    {
        // The environment must be passed before the core exists; settings and handlers below only
        // apply once it is created.
        await view.EnsureCoreWebView2Async(await EnvironmentAsync());
        var core = view.CoreWebView2 ?? throw new InvalidOperationException("CoreWebView2 is null after initialisation");

        var settings = core.Settings;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsBuiltInErrorPageEnabled = false;

        // Explicit theme choice rather than Auto, so the preview surface in the settings window and
        // the saver itself can never disagree about whether prefers-color-scheme reacts.
        core.Profile.PreferredColorScheme = theme switch
        {
            ThemeMode.Dark => CoreWebView2PreferredColorScheme.Dark,
            ThemeMode.Light => CoreWebView2PreferredColorScheme.Light,
            _ => CoreWebView2PreferredColorScheme.Auto,
        };

        // Camera, microphone, etc. have no business being asked for by a background decoration.
        core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;

        // The bundle never navigates away; a rogue window.open or link from a background must not
        // spawn a browser window over the saver.
        core.NewWindowRequested += (_, args) => args.Handled = true;
        // Anything outside the virtual host is cancelled, including other schemes; the trailing
        // slash stops lookalike hosts such as telverix.content.example.
        core.NavigationStarting += (_, args) =>
        {
            if (!args.Uri.StartsWith($"https://{VirtualHost}/", StringComparison.OrdinalIgnoreCase))
            {
                args.Cancel = true;
            }
        };

        // The mapping is added after the navigation guard, so the first navigation to the player
        // is already filtered.
        core.SetVirtualHostNameToFolderMapping(
            VirtualHost,
            ContentDir,
            CoreWebView2HostResourceAccessKind.Allow);

        return core;
    }

    internal static string? RuntimeVersion()
    {
        try
        {
            // Throws when no WebView2 runtime is installed; null then means the runtime is
            // missing.
            return CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static void Log(string message)
    {
        try
        {
            // The lock serialises writers within this process only.
            lock (LogLock)
            {
                Directory.CreateDirectory(Settings.Dir);
                var path = Path.Combine(Settings.Dir, "log.txt");
                // Trim rather than rotate: this is only ever read when something's gone wrong.
                if (File.Exists(path) && new FileInfo(path).Length > 200_000)
                {
                    File.Delete(path);
                }

                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // Never let logging take the host down.
        }
    }
}
