// Stand-in for the WebView2 runtime (Edge): one headless Chromium from Debian's packages, driven
// over the DevTools protocol on a single WebSocket, with one flat session per page.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

internal sealed class DevToolsBrowser
{
    internal static string Executable => File.Exists("/usr/bin/chromium") ? "/usr/bin/chromium" : "chromium";

    private readonly Process _process;
    private readonly ClientWebSocket _socket = new();
    /// <summary>A WebSocket takes one sender at a time.</summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly ConcurrentDictionary<string, Action<string, JsonElement>> _sessions = new();
    private int _nextId;

    private DevToolsBrowser(Process process) => _process = process;

    internal static async Task<DevToolsBrowser> StartAsync(string userDataFolder, string extraArguments)
    {
        // Chromium refuses a second browser on a profile in use, and the settings window and its
        // full-screen test run at once: each process takes a folder of its own.
        var profile = Path.Combine(userDataFolder, "chromium-" + Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(profile);
        var portFile = Path.Combine(profile, "DevToolsActivePort");
        File.Delete(portFile);

        // The shell holds the browser on a lifeline: when this program ends in any way, its end of
        // the shell's stdin closes, and the shell ends the browser, waits for it and removes its folder.
        var start = new ProcessStartInfo("/bin/sh",
            $"-c \"\\\"$0\\\" \\\"$@\\\" & read _; kill $!; wait; rm -rf \\\"$TELVERIX_PROFILE\\\"\" {Executable} {extraArguments} --headless --no-sandbox " +
            "--no-first-run --no-default-browser-check --disable-background-networking --disable-component-update --disable-sync " +
            "--use-angle=swiftshader --enable-unsafe-swiftshader --hide-scrollbars " +
            $"--remote-debugging-port=0 \"--user-data-dir={profile}\" about:blank")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        start.EnvironmentVariables["TELVERIX_PROFILE"] = profile;
        var process = Process.Start(start) ?? throw new InvalidOperationException("chromium did not start");
        process.ErrorDataReceived += (_, _) => { };
        process.OutputDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();

        var browser = new DevToolsBrowser(process);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => browser.Stop();
        Application.ApplicationExit += (_, _) => browser.Stop();

        var waited = Stopwatch.StartNew();
        string[] lines;
        while ((lines = File.Exists(portFile) ? File.ReadAllLines(portFile) : []).Length < 2)
        {
            if (process.HasExited || waited.Elapsed > TimeSpan.FromSeconds(30))
            {
                browser.Stop();
                throw new InvalidOperationException("chromium gave no DevTools port");
            }
            await Task.Delay(100);
        }

        await browser._socket.ConnectAsync(new Uri($"ws://127.0.0.1:{lines[0].Trim()}{lines[1].Trim()}"), CancellationToken.None);
        _ = Task.Run(browser.ReceiveLoopAsync);
        return browser;
    }

    /// <summary>Sends a command and waits for its reply; never called so that the receiving loop
    /// waits on it.</summary>
    internal async Task<JsonElement> CallAsync(string method, object? parameters = null, string? sessionId = null)
    {
        var id = Interlocked.Increment(ref _nextId);
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = reply;
        var message = new Dictionary<string, object?> { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new { } };
        if (sessionId != null) message["sessionId"] = sessionId;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);

        await _sendLock.WaitAsync();
        try { await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _sendLock.Release(); }

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using (timeout.Token.Register(() =>
        {
            if (_pending.TryRemove(id, out var late)) late.TrySetException(new TimeoutException(method + " got no reply"));
        }))
        {
            return await reply.Task;
        }
    }

    /// <summary>Events of one session go to its handler, on the receiving thread.</summary>
    internal void Subscribe(string sessionId, Action<string, JsonElement> handler) => _sessions[sessionId] = handler;

    internal void Unsubscribe(string sessionId) => _sessions.TryRemove(sessionId, out _);

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        try
        {
            while (_socket.State == WebSocketState.Open)
            {
                message.SetLength(0);
                WebSocketReceiveResult part;
                do
                {
                    part = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (part.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, part.Count);
                } while (!part.EndOfMessage);

                var root = JsonDocument.Parse(message.ToArray()).RootElement;
                if (root.TryGetProperty("id", out var id))
                {
                    if (!_pending.TryRemove(id.GetInt32(), out var reply)) continue;
                    if (root.TryGetProperty("error", out var error))
                        reply.TrySetException(new InvalidOperationException(error.GetProperty("message").GetString()));
                    else
                        reply.TrySetResult(root.GetProperty("result"));
                }
                else if (root.TryGetProperty("sessionId", out var session)
                    && _sessions.TryGetValue(session.GetString()!, out var handler))
                {
                    try { handler(root.GetProperty("method").GetString()!, root.GetProperty("params")); }
                    catch (Exception) { /* one bad event must not stop the loop */ }
                }
            }
        }
        catch (Exception) { /* the browser went away */ }
        finally
        {
            foreach (var id in _pending.Keys)
            {
                if (_pending.TryRemove(id, out var reply)) reply.TrySetException(new InvalidOperationException("the browser went away"));
            }
        }
    }

    /// <summary>The browser ends with the program, however the program ends.</summary>
    private void Stop()
    {
        try
        {
            _process.StandardInput.Close();
            if (!_process.WaitForExit(5000)) _process.Kill();
        }
        catch (Exception) { /* best effort on the way out */ }
    }
}
