// Stand-in for Microsoft.Web.WebView2.Core: the members this program calls, each doing its work in
// a page of the headless Chromium that DevToolsBrowser drives.
using System.Diagnostics;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }

public enum CoreWebView2PermissionState { Default, Allow, Deny }

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

public enum CoreWebView2CapturePreviewImageFormat { Png }

public enum CoreWebView2WebErrorStatus { Unknown, ConnectionAborted, HostNameNotResolved, OperationCanceled, UnexpectedError }

public sealed class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null)
    {
        AdditionalBrowserArguments = additionalBrowserArguments ?? "";
    }

    public string AdditionalBrowserArguments { get; set; }
}

public sealed class CoreWebView2Environment
{
    internal DevToolsBrowser Browser { get; }

    private CoreWebView2Environment(DevToolsBrowser browser) => Browser = browser;

    public static async Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
        string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
    {
        var folder = userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2");
        return new CoreWebView2Environment(await DevToolsBrowser.StartAsync(folder, options?.AdditionalBrowserArguments ?? ""));
    }

    /// <summary>Chromium's own version; throws when Chromium is not installed.</summary>
    public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null)
    {
        using var process = Process.Start(new ProcessStartInfo(DevToolsBrowser.Executable, "--version")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // "Chromium 156.0.8078.129 built on Debian ..."
        var words = output.Split(' ');
        return process.ExitCode == 0 && words.Length > 1 ? words[1] : throw new InvalidOperationException("chromium gave no version");
    }

    internal async Task<CoreWebView2> CreatePageAsync(int width, int height, SynchronizationContext? ui)
    {
        // A size is taken only for a page in a window of its own.
        var target = await Browser.CallAsync("Target.createTarget", new { url = "about:blank", width, height, newWindow = true });
        var targetId = target.GetProperty("targetId").GetString()!;
        var attached = await Browser.CallAsync("Target.attachToTarget", new { targetId, flatten = true });
        var core = new CoreWebView2(Browser, targetId, attached.GetProperty("sessionId").GetString()!, ui);
        await core.CallAsync("Page.enable");
        await core.ResizeAsync(width, height);
        return core;
    }
}

public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsSwipeNavigationEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsPinchZoomEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; } = true;
    public bool IsBuiltInErrorPageEnabled { get; set; } = true;
}

public sealed class CoreWebView2Profile
{
    private readonly CoreWebView2 _core;
    private CoreWebView2PreferredColorScheme _scheme;

    internal CoreWebView2Profile(CoreWebView2 core) => _core = core;

    public CoreWebView2PreferredColorScheme PreferredColorScheme
    {
        get => _scheme;
        set
        {
            _scheme = value;
            // Auto clears the emulation, so the page follows the system's scheme.
            var scheme = value switch { CoreWebView2PreferredColorScheme.Dark => "dark", CoreWebView2PreferredColorScheme.Light => "light", _ => "" };
            _ = _core.CallAsync("Emulation.setEmulatedMedia", new { features = new[] { new { name = "prefers-color-scheme", value = scheme } } });
        }
    }
}

public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public CoreWebView2PermissionState State { get; set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public bool Handled { get; set; }
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

    public string Uri { get; }
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status)
    {
        IsSuccess = isSuccess;
        WebErrorStatus = status;
    }

    public bool IsSuccess { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}

public sealed class CoreWebView2
{
    private readonly DevToolsBrowser _browser;
    private readonly string _targetId;
    private readonly string _sessionId;
    private readonly SynchronizationContext? _ui;
    private readonly Dictionary<string, string> _folders = new(StringComparer.OrdinalIgnoreCase);
    private TaskCompletionSource<bool>? _load;
    private int _navigation;
    private int _documentStatus;

    internal CoreWebView2(DevToolsBrowser browser, string targetId, string sessionId, SynchronizationContext? ui)
    {
        _browser = browser;
        _targetId = targetId;
        _sessionId = sessionId;
        _ui = ui;
        Profile = new CoreWebView2Profile(this);
        browser.Subscribe(sessionId, OnEvent);
    }

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Profile Profile { get; }

    // Headless Chromium neither asks for permissions nor opens windows, so these two never fire.
#pragma warning disable CS0067
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    internal Task<JsonElement> CallAsync(string method, object? parameters = null) => _browser.CallAsync(method, parameters, _sessionId);

    /// <summary>Requests to the host name are answered from the folder, never from the network.</summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
        _folders[hostName] = Path.GetFullPath(folderPath);
        var patterns = _folders.Keys.SelectMany(h => new[] { new { urlPattern = $"https://{h}/*" }, new { urlPattern = $"http://{h}/*" } }).ToArray();
        _ = CallAsync("Fetch.enable", new { patterns });
    }

    public void Navigate(string uri)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, starting);
        var navigation = ++_navigation;
        if (starting.Cancel)
        {
            Completed(navigation, false, CoreWebView2WebErrorStatus.OperationCanceled);
            return;
        }
        _ = NavigateAsync(uri, navigation);
    }

    private async Task NavigateAsync(string uri, int navigation)
    {
        var load = _load = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _documentStatus = 0;
        try
        {
            var result = await CallAsync("Page.navigate", new { url = uri });
            if (result.TryGetProperty("errorText", out var error))
            {
                Completed(navigation, false, error.GetString() switch
                {
                    "net::ERR_ABORTED" => CoreWebView2WebErrorStatus.OperationCanceled,
                    "net::ERR_NAME_NOT_RESOLVED" => CoreWebView2WebErrorStatus.HostNameNotResolved,
                    _ => CoreWebView2WebErrorStatus.ConnectionAborted,
                });
                return;
            }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using (timeout.Token.Register(() => load.TrySetResult(false)))
            {
                var loaded = await load.Task;
                // A file missing from the mapped folder is a 404, which fails the navigation.
                Completed(navigation, loaded && _documentStatus < 400, loaded ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.UnexpectedError);
            }
        }
        catch (Exception)
        {
            Completed(navigation, false, CoreWebView2WebErrorStatus.UnexpectedError);
        }
    }

    /// <summary>Raised on the UI thread, and only for the newest navigation.</summary>
    private void Completed(int navigation, bool success, CoreWebView2WebErrorStatus status)
    {
        void Raise(object? _)
        {
            if (navigation == _navigation) NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success, status));
        }
        if (_ui != null) _ui.Post(Raise, null); else Raise(null);
    }

    /// <summary>The JSON of the script's result, "null" for undefined or a thrown error.</summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var result = await CallAsync("Runtime.evaluate", new { expression = javaScript, returnByValue = true, awaitPromise = false });
        return !result.TryGetProperty("exceptionDetails", out _) && result.GetProperty("result").TryGetProperty("value", out var value)
            ? value.GetRawText()
            : "null";
    }

    public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        var bytes = await CaptureAsync();
        await imageStream.WriteAsync(bytes, 0, bytes.Length);
    }

    internal async Task<byte[]> CaptureAsync()
    {
        var shot = await CallAsync("Page.captureScreenshot", new { format = "png" });
        return Convert.FromBase64String(shot.GetProperty("data").GetString()!);
    }

    internal Task ResizeAsync(int width, int height) =>
        CallAsync("Emulation.setDeviceMetricsOverride", new { width, height, deviceScaleFactor = 1, mobile = false });

    internal void Close()
    {
        _browser.Unsubscribe(_sessionId);
        _ = _browser.CallAsync("Target.closeTarget", new { targetId = _targetId });
    }

    /// <summary>On the receiving thread: answers quickly and waits for no reply.</summary>
    private void OnEvent(string method, JsonElement args)
    {
        switch (method)
        {
            case "Page.loadEventFired":
                _load?.TrySetResult(true);
                break;
            case "Fetch.requestPaused":
                Answer(args);
                break;
        }
    }

    private void Answer(JsonElement args)
    {
        var requestId = args.GetProperty("requestId").GetString();
        var url = new Uri(args.GetProperty("request").GetProperty("url").GetString()!);
        if (!_folders.TryGetValue(url.Host, out var folder))
        {
            _ = CallAsync("Fetch.continueRequest", new { requestId });
            return;
        }

        var file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/')));
        var found = file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file);
        var status = found ? 200 : 404;
        if (args.GetProperty("resourceType").GetString() == "Document" && args.GetProperty("frameId").GetString() == _targetId)
            _documentStatus = status;

        var type = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".html" or ".htm" => "text/html",
            ".js" or ".mjs" => "text/javascript",
            ".json" => "application/json",
            ".css" => "text/css",
            _ => "application/octet-stream",
        };
        var body = found ? File.ReadAllBytes(file) : [];
        _ = CallAsync("Fetch.fulfillRequest", new
        {
            requestId,
            responseCode = status,
            responseHeaders = new[] { new { name = "Content-Type", value = found ? type : "text/plain" } },
            body = Convert.ToBase64String(body),
        });
    }
}
