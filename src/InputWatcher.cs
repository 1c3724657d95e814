using System.Diagnostics;
using System.Windows.Forms;

namespace TelveRix.Screensaver;

/// <summary>Decides when a running screensaver should stop.</summary>
/// <remarks>
/// Input is ignored for a grace period after the saver starts. After that, any
/// <i>held</i> key or mouse button ends it, and pointer movement is only believed
/// when it is larger than a small jitter threshold.
/// </remarks>
internal sealed class InputWatcher
{
    /// <summary>
    /// With a 100 ms tick, this gives about 12 readings that only re-anchor the pointer and ignore
    /// keys.
    /// </summary>
    private const int GraceMs = 1200;
    private const int JitterPx = 12;

    internal event Action<string>? Triggered;

    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };
    private readonly Stopwatch _clock = new();
    private Native.POINT _origin;
    private bool _haveOrigin;

    internal void Start()
    {
        Native.ClearInputHistory();
        _clock.Start();
        _timer.Tick += OnTick;
        _timer.Start();
    }

    internal void Stop()
    {
        _clock.Stop();
        _timer.Stop();
        _timer.Tick -= OnTick;
        // The timer is disposed here, so an instance cannot be started again after Stop.
        _timer.Dispose();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (_clock.ElapsedMilliseconds < GraceMs)
        {
            // Re-anchor for the whole grace window, so the reference point is the last
            // reading taken before input starts to count.
            Native.GetCursorPos(out _origin);
            _haveOrigin = true;
            return;
        }

        var key = Native.AnyInputDown();
        if (key != 0)
        {
            Triggered?.Invoke($"key/button 0x{key:X2} held down");
            return;
        }

        if (_haveOrigin && Native.GetCursorPos(out var now))
        {
            // Each axis is checked on its own against a fixed origin. A move of 12,12 never ends
            // the saver but 13,0 does, and slow drift adds up.
            if (Math.Abs(now.X - _origin.X) > JitterPx || Math.Abs(now.Y - _origin.Y) > JitterPx)
                Triggered?.Invoke($"pointer moved {now.X - _origin.X},{now.Y - _origin.Y} from {_origin.X},{_origin.Y}");
        }
    }
}
