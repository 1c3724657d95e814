using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace TelveRix.Screensaver;

/// <summary>
/// Points the user's default screensaver at this binary and sets the idle timeout.
/// Registry + SPI directly is the whole job.
/// </summary>
internal static class Installer
{
    private const string DesktopKey = @"Control Panel\Desktop";

    // SPIF_UPDATEINIFILE | SPIF_SENDCHANGE
    private const uint SpiUpdateFlags = 0x01 | 0x02;

    /// <summary>
    /// This program's own file, not the process's (under Mono that is the runtime). Falls back to
    /// the expected install name when the assembly has no location.
    /// </summary>
    internal static string ExePath =>
        typeof(Installer).Assembly.Location is { Length: > 0 } own ? own : Path.Combine(AppContext.BaseDirectory, "telveRixScreensaver.scr");

    /// <summary>The screensaver command currently registered, or null when none is set.</summary>
    internal static string? Current()
    {
        using var key = Registry.CurrentUser.OpenSubKey(DesktopKey);
        var value = key?.GetValue("SCRNSAVE.EXE") as string;
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    internal static bool IsInstalled()
    {
        var current = Current();
        if (current is null)
        {
            return false;
        }

        try
        {
            // Both paths are expanded to long form, so an 8.3 short path in the registry still
            // matches this binary.
            return string.Equals(
                Native.LongPath(Path.GetFullPath(current)),
                Native.LongPath(Path.GetFullPath(ExePath)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Path is junk (custom screensaver, stale entry). Show the really-installed state rather
            // than pretending.
            return false;
        }
    }

    internal static void Install(int idleMinutes)
    {
        // Input is clamped to 1–120 minutes, so 0 becomes 60 seconds and 500 becomes 7200.
        var clamped = Math.Clamp(idleMinutes, 1, 120);
        var seconds = clamped * 60;

        using var key = Registry.CurrentUser.CreateSubKey(DesktopKey, writable: true)
            ?? throw new InvalidOperationException(@"cannot open HKCU\Control Panel\Desktop");
        key.SetValue("SCRNSAVE.EXE", ExePath, RegistryValueKind.String);
        key.SetValue("ScreenSaveActive", "1", RegistryValueKind.String);
        // Windows stores the timeout as a string of seconds, such as "300" for 5 minutes.
        key.SetValue("ScreenSaveTimeOut", seconds.ToString(), RegistryValueKind.String);

        // Broadcast so the live Screen saver dialog (and anything listening) re-reads the registry
        // without a log-off.
        Native.SystemParametersInfo(Native.SPI_SETSCREENSAVEACTIVE, 1, IntPtr.Zero, SpiUpdateFlags);
        // Registry writes alone are not seen by running sessions until this broadcast.
        Native.SystemParametersInfo(Native.SPI_SETSCREENSAVETIMEOUT, (uint)seconds, IntPtr.Zero, SpiUpdateFlags);
        // Logs the requested minutes, which may differ from the clamped value actually written.
        Host.Log($"installed: {ExePath}, idle {idleMinutes} min");
    }

    internal static void Uninstall()
    {
        using var key = Registry.CurrentUser.CreateSubKey(DesktopKey, writable: true);
        if (key is null)
        {
            return;
        }

        // Only clears the entry when it points at this binary, so another screensaver the user
        // chose is left in place.
        if (IsInstalled())
        {
            key.SetValue("SCRNSAVE.EXE", "", RegistryValueKind.String);
            key.SetValue("ScreenSaveActive", "0", RegistryValueKind.String);
            Native.SystemParametersInfo(Native.SPI_SETSCREENSAVEACTIVE, 0, IntPtr.Zero, SpiUpdateFlags);
        }

        // The timeout is left alone on purpose: it is a separate user setting that may predate telveRix,
        // and idle-saver activation is off once no .scr is registered anyway.
        Host.Log("uninstalled");
    }

    /// <summary>The idle timeout currently in the registry, in minutes (5 if unreadable).</summary>
    internal static int IdleMinutes()
    {
        using var key = Registry.CurrentUser.OpenSubKey(DesktopKey);
        // Values under 60 seconds or non-numeric ones fall through to the 5-minute default.
        if (key?.GetValue("ScreenSaveTimeOut") is string raw
            && int.TryParse(raw, out var seconds)
            && seconds >= 60)
        {
            // Integer division drops seconds, so 150 seconds reads back as 2 minutes.
            return Math.Clamp(seconds / 60, 1, 120);
        }

        return 5;
    }

    /// <summary>Opens the official Screen saver settings dialog, for the people who want to pick it
    /// there rather than trust this app's handler.</summary>
    internal static void OpenWindowsDialog()
    {
        // Opens the Screen Saver tab of the Display control panel.
        Process.Start(new ProcessStartInfo
        {
            FileName = "rundll32.exe",
            Arguments = "shell32.dll,Control_RunDLL desk.cpl,,1",
            UseShellExecute = true,
        });
    }
}
