using System.Runtime.InteropServices;

namespace TelveRix.Screensaver;

/// <summary>The few user32/kernel32 calls the saver needs. The declarations themselves live in
/// Native.Win32.cs, so that a stand-in can be compiled in their place off Windows.</summary>
internal static partial class Native
{
    internal const uint SWP_NOZORDER = 0x0004;
    internal const uint SWP_NOACTIVATE = 0x0010;
    internal const uint SWP_SHOWWINDOW = 0x0040;
    internal const int GWL_STYLE = -16;
    internal const uint SPI_SETSCREENSAVEACTIVE = 0x0011;
    internal const uint SPI_SETSCREENSAVETIMEOUT = 0x000F;

    [StructLayout(LayoutKind.Sequential)]
    internal struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    internal sealed class Monitor
    {
        public RECT Bounds { get; set; }
    }

    /// <summary>Every monitor, the primary first, since index 0 is the one that gets the player.</summary>
    internal static List<Monitor> Monitors() => Screen.AllScreens
        .OrderByDescending(s => s.Primary)
        .Select(s => new Monitor { Bounds = new RECT { Left = s.Bounds.Left, Top = s.Bounds.Top, Right = s.Bounds.Right, Bottom = s.Bounds.Bottom } })
        .ToList();

    /// <summary>A WinExe has no console; /install, /selftest and /shot write to the one they
    /// were started from.</summary>
    internal static bool AttachParentConsole() => AttachConsole(-1);

    internal static string LongPath(string path)
    {
        var buffer = new System.Text.StringBuilder(1024);
        var n = GetLongPathName(path, buffer, (uint)buffer.Capacity);
        return n > 0 && n < buffer.Capacity ? buffer.ToString() : path;
    }

    /// <summary>GetAsyncKeyState also reports "pressed since the last call"; reading every key
    /// once forgets what was pressed before the saver started.</summary>
    internal static void ClearInputHistory()
    {
        for (var vk = 1; vk < 256; vk++) GetAsyncKeyState(vk);
    }

    /// <summary>The virtual-key code of the first key or mouse button held down now, 0 for none.</summary>
    internal static int AnyInputDown()
    {
        for (var vk = 1; vk < 256; vk++)
        {
            if ((GetAsyncKeyState(vk) & 0x8000) != 0) return vk;
        }
        return 0;
    }
}

/// <summary>net48's TextBox has no PlaceholderText; on Windows that is the edit control's cue
/// banner.</summary>
internal static class TextBoxCueBanner
{
    private const int EM_SETCUEBANNER = 0x1501;

    extension(TextBox box)
    {
        internal string PlaceholderText
        {
            set => Native.SendMessage(box.Handle, EM_SETCUEBANNER, 1, value);
        }
    }
}
