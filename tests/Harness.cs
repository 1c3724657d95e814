/*
 * Helpers that launch the screensaver executable under mono as a separate process, each run with
 * its own temporary HOME, then read its exit code, standard output and the log it leaves under
 * that HOME. Other helpers drive the X display through xdotool, pump Windows Forms messages on the
 * test thread while waiting for asynchronous work, and read private fields by reflection. The
 * assembly attribute makes xUnit run tests one at a time, so no two tests use the display,
 * environment variables or static state at once.
 */
using System.Diagnostics;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelveRix.Screensaver.Tests;

/// <summary>Starts the program as a user would, with a HOME of its own, and reads what it leaves.</summary>
internal static class Harness
{
    /// <summary>
    /// The executable is looked up beside the test binaries, so it must be copied to the test
    /// output directory.
    /// </summary>
    internal static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "telveRixScreensaver.exe");

    internal static string NewHome()
    {
        // A GUID in "N" format gives 32 hex digits with no dashes, so every call yields a new,
        // empty directory.
        var home = Path.Combine(Path.GetTempPath(), "telverix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        return home;
    }

    internal static Process Start(string home, params string[] args)
    {
        // Only the executable path is quoted; the arguments are joined with single spaces, so an
        // argument containing a space would split in two.
        var info = new ProcessStartInfo("mono", $"\"{Exe}\" {string.Join(" ", args)}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.EnvironmentVariables["HOME"] = home;
        // Removing XDG_DATA_HOME makes the program fall back to HOME/.local/share, which is where
        // Log looks.
        info.EnvironmentVariables.Remove("XDG_DATA_HOME");
        var process = Process.Start(info)!;
        // Standard error is drained and discarded so a chatty child cannot block on a full pipe.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        return process;
    }

    internal static (int Exit, string Output) Run(string home, params string[] args)
    {
        using var process = Start(home, args);
        // Output is read before waiting, so the child never stalls writing to a full stdout pipe
        // while the test waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(120_000)) process.Kill();
        return (process.ExitCode, output.Result);
    }

    internal static bool Ends(Process process, int ms)
    {
        // The read task is dropped on purpose; it only keeps stdout draining while the wait runs.
        process.StandardOutput.ReadToEndAsync();
        return process.WaitForExit(ms);
    }

    internal static string Log(string home)
    {
        var path = Path.Combine(home, ".local", "share", "telveRix", "Screensaver", "log.txt");
        // A missing log yields an empty string, so Contains assertions fail instead of throwing.
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    internal static string Xdotool(params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo("xdotool", string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }

    /// <summary>Runs this thread's Windows Forms messages until the condition holds.</summary>
    internal static bool PumpUntil(Func<bool> done, int ms = 30_000)
    {
        // With this context installed, await continuations such as those of WebView2 calls post
        // back to this thread and run inside DoEvents.
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        // The condition is checked once more after the timeout, so a success on the last pass
        // still counts.
        return done();
    }

    /// <summary>
    /// Throws if no private instance field with that name exists on the object's runtime type.
    /// </summary>
    internal static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);
}
