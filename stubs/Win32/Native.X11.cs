// Stand-in for Windows' user32/kernel32: the calls Native makes, compiled off Windows in place of
// src/Native.Win32.cs. Own windows go through Mono's Windows Forms; another process's window, the
// pointer and the keyboard are read from the X server through libX11.
using System.Runtime.InteropServices;
using System.Text;

namespace TelveRix.Screensaver;

internal static partial class Native
{
    /// <summary>Own forms laid over another process's window, by handle: that window. Reparenting
    /// into it for real would let X destroy the form with it, after which Mono's message loop never
    /// ends, so the form stays top-level and follows the window's client area instead.</summary>
    private static readonly Dictionary<nint, nint> Overlaid = new();
    private static readonly Dictionary<nint, nint> Styles = new();

    internal static bool GetCursorPos(out POINT point)
    {
        point = default;
        if (Display == IntPtr.Zero) return false;
        lock (XLock)
        {
            if (!XQueryPointer(Display, XDefaultRootWindow(Display), out _, out _, out point.X, out point.Y, out _, out _, out _))
                return false;
        }
        return true;
    }

    internal static bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint flags)
    {
        if (Control.FromHandle(hWnd) is not { } control) return false;
        if (Overlaid.TryGetValue(hWnd, out var parent))
        {
            // Windows takes a child's position relative to its parent's client area.
            if (!Origin(parent, out var px, out var py)) return false;
            x += px;
            y += py;
        }
        control.SetBounds(x, y, cx, cy);
        if ((flags & SWP_SHOWWINDOW) != 0) control.Show();
        return true;
    }

    internal static bool IsWindow(nint hWnd)
    {
        if (Control.FromHandle(hWnd) is { } control) return !control.IsDisposed;
        return hWnd != IntPtr.Zero && Attributes(hWnd, out _);
    }

    internal static bool GetClientRect(nint hWnd, out RECT rect)
    {
        rect = default;
        if (Control.FromHandle(hWnd) is { } control)
        {
            rect.Right = control.ClientSize.Width;
            rect.Bottom = control.ClientSize.Height;
            return true;
        }
        if (hWnd == IntPtr.Zero || !Attributes(hWnd, out var a)) return false;
        rect.Right = a.width;
        rect.Bottom = a.height;
        return true;
    }

    /// <summary>Mono keeps no Win32 style bits; the value is remembered as it was set, and a
    /// form starts as a visible popup.</summary>
    internal static nint GetWindowLongPtr(nint hWnd, int index) =>
        index == GWL_STYLE && Styles.TryGetValue(hWnd, out var style) ? style : unchecked((nint)0x90000000L);

    internal static nint SetWindowLongPtr(nint hWnd, int index, nint value)
    {
        var previous = GetWindowLongPtr(hWnd, index);
        if (index == GWL_STYLE) Styles[hWnd] = value;
        return previous;
    }

    internal static nint SetParent(nint child, nint newParent)
    {
        if (Control.FromHandle(child) is not { } control || !IsWindow(newParent)) return IntPtr.Zero;
        Overlaid.TryGetValue(child, out var previous);
        Overlaid[child] = newParent;
        control.Disposed += (_, _) => Overlaid.Remove(child);
        return previous;
    }

    /// <summary>Nothing here listens for the broadcast; the registry holds the setting.</summary>
    internal static bool SystemParametersInfo(uint action, uint param, nint pvParam, uint winIni) => true;

    /// <summary>A Mono program already writes to the console it was started from.</summary>
    private static bool AttachConsole(int processId) => true;

    /// <summary>A Linux path has no 8.3 short form.</summary>
    private static uint GetLongPathName(string shortPath, StringBuilder longPath, uint bufferLength)
    {
        longPath.Clear().Append(shortPath);
        return (uint)shortPath.Length;
    }

    /// <summary>Mono's TextBox has no cue banner to set.</summary>
    internal static nint SendMessage(nint hWnd, int msg, nint wParam, string lParam) => IntPtr.Zero;

    /// <summary>The high bit while the key or button is held, wherever the focus is. X keeps no
    /// "pressed since the last call" bit, so that one is never set.</summary>
    private static short GetAsyncKeyState(int vKey)
    {
        if (Display == IntPtr.Zero) return 0;
        lock (XLock)
        {
            // VK_LBUTTON, VK_RBUTTON and VK_MBUTTON are X's buttons 1, 3 and 2.
            var button = vKey switch { 1 => 1 << 8, 2 => 1 << 10, 4 => 1 << 9, _ => 0 };
            if (button != 0)
            {
                XQueryPointer(Display, XDefaultRootWindow(Display), out _, out _, out _, out _, out _, out _, out var mask);
                return (mask & button) != 0 ? unchecked((short)0x8000) : (short)0;
            }
            var keysym = KeySym(vKey);
            var code = keysym == 0 ? 0 : XKeysymToKeycode(Display, (IntPtr)keysym);
            if (code == 0) return 0;
            var keys = new byte[32];
            XQueryKeymap(Display, keys);
            return (keys[code / 8] & (1 << (code % 8))) != 0 ? unchecked((short)0x8000) : (short)0;
        }
    }

    /// <summary>The X keysym of a virtual-key code, 0 where there is none.</summary>
    private static int KeySym(int vk) => vk switch
    {
        0x08 => 0xff08, 0x09 => 0xff09, 0x0D => 0xff0d, 0x13 => 0xff13, 0x1B => 0xff1b, 0x20 => 0x20,
        0x10 or 0xA0 => 0xffe1, 0xA1 => 0xffe2, 0x11 or 0xA2 => 0xffe3, 0xA3 => 0xffe4, 0x12 or 0xA4 => 0xffe9, 0xA5 => 0xffea,
        0x21 => 0xff55, 0x22 => 0xff56, 0x23 => 0xff57, 0x24 => 0xff50, 0x2D => 0xff63, 0x2E => 0xffff, 0x5B => 0xffeb,
        >= 0x25 and <= 0x28 => 0xff51 + vk - 0x25, // arrows
        >= 0x30 and <= 0x39 => vk,                 // digits
        >= 0x41 and <= 0x5A => vk + 0x20,          // letters, as lower-case keysyms
        >= 0x60 and <= 0x69 => 0xffb0 + vk - 0x60, // keypad digits
        >= 0x70 and <= 0x87 => 0xffbe + vk - 0x70, // F1 to F24
        _ => 0,
    };

    // ------------------------------------------------------------------ libX11 ---

    private const string X11 = "libX11.so.6";
    private static readonly object XLock = new();
    private static IntPtr _display;
    private static bool _xError;
    private static readonly XErrorHandler TrapHandler = (_, _) => { _xError = true; return 0; };

    /// <summary>A connection of our own, apart from Mono's, opened on first use.</summary>
    private static IntPtr Display
    {
        get
        {
            lock (XLock)
            {
                if (_display == IntPtr.Zero) _display = XOpenDisplay(IntPtr.Zero);
                return _display;
            }
        }
    }

    /// <summary>XGetWindowAttributes under an error trap, so that a dead window id is an answer
    /// rather than an X error.</summary>
    private static bool Attributes(nint window, out XWindowAttributes attributes)
    {
        attributes = default;
        if (Display == IntPtr.Zero) return false;
        lock (XLock)
        {
            _xError = false;
            var previous = XSetErrorHandler(TrapHandler);
            try
            {
                var ok = XGetWindowAttributes(Display, window, out attributes) != 0;
                XSync(Display, false);
                return ok && !_xError;
            }
            finally { XSetErrorHandler(previous); }
        }
    }

    /// <summary>Where a window's client area starts on the screen.</summary>
    private static bool Origin(nint window, out int x, out int y)
    {
        x = y = 0;
        if (!Attributes(window, out var a)) return false;
        lock (XLock)
        {
            return XTranslateCoordinates(Display, window, a.root, 0, 0, out x, out y, out _);
        }
    }

    private delegate int XErrorHandler(IntPtr display, IntPtr errorEvent);

    [StructLayout(LayoutKind.Sequential)]
    private struct XWindowAttributes
    {
        public int x, y, width, height, border_width, depth;
        public IntPtr visual, root;
        public int @class, bit_gravity, win_gravity, backing_store;
        public UIntPtr backing_planes, backing_pixel;
        public int save_under;
        public IntPtr colormap;
        public int map_installed, map_state;
        public IntPtr all_event_masks, your_event_mask, do_not_propagate_mask;
        public int override_redirect;
        public IntPtr screen;
    }

    [DllImport(X11)] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport(X11)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport(X11)] private static extern int XSync(IntPtr display, bool discard);
    [DllImport(X11)] private static extern IntPtr XSetErrorHandler(XErrorHandler handler);
    [DllImport(X11, EntryPoint = "XSetErrorHandler")] private static extern IntPtr XSetErrorHandler(IntPtr handler);
    [DllImport(X11)] private static extern int XGetWindowAttributes(IntPtr display, IntPtr window, out XWindowAttributes attributes);
    [DllImport(X11)] private static extern int XQueryKeymap(IntPtr display, byte[] keys);
    [DllImport(X11)] private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);

    [DllImport(X11)]
    private static extern bool XQueryPointer(IntPtr display, IntPtr window, out IntPtr root, out IntPtr child,
        out int rootX, out int rootY, out int winX, out int winY, out uint mask);

    [DllImport(X11)]
    private static extern bool XTranslateCoordinates(IntPtr display, IntPtr source, IntPtr destination,
        int x, int y, out int destinationX, out int destinationY, out IntPtr child);
}
