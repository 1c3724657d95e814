using System.Drawing.Drawing2D;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TelveRix.Screensaver;

/// <summary>Owns one WebView2 and the window it lives in. The same class serves
/// the Settings preview, the self-test and the full screensaver, so a
/// difference between the Settings thumbnail and the screen saver is never a code path.</summary>
internal sealed class SaverForm : Form
{
    private readonly WebView2 _view;
    private readonly string _query;
    private readonly SaverMode _mode;
    private readonly ThemeMode _theme;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Navigated does not run inline inside the
    /// WebView2 event or inside Dispose.
    /// </summary>
    private readonly TaskCompletionSource _navigated = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal Task Navigated => _navigated.Task;
    internal CoreWebView2? Core => _view.CoreWebView2;

    internal SaverForm(string query, SaverMode mode, ThemeMode theme)
    {
        _view = new WebView2();
        _query = query;
        _mode = mode;
        _theme = theme;

        SuspendLayout();
        FormBorderStyle = mode == SaverMode.Windowed ? FormBorderStyle.FixedSingle : FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = mode == SaverMode.Windowed;
        TopMost = mode == SaverMode.FullScreen;
        // This matches DefaultBackgroundColor below, so the form and the not-yet-painted WebView2
        // show the same colour.
        BackColor = Color.FromArgb(6, 7, 12);
        Text = "telveRix Screensaver";
        DoubleBuffered = true;
        KeyPreview = true;

        _view.Dock = DockStyle.Fill;
        _view.DefaultBackgroundColor = Color.FromArgb(6, 7, 12);
        Controls.Add(_view);
        ResumeLayout(false);
    }

    internal void CoverMonitor(Native.RECT r) => Native.SetWindowPos(Handle, IntPtr.Zero,
        r.Left, r.Top, r.Width, r.Height, Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);

    /// <summary>Reparents this window into the Settings preview box.</summary>
    internal void AttachTo(nint parent)
    {
        var style = (long)Native.GetWindowLongPtr(Handle, Native.GWL_STYLE);
        // The window becomes a child before SetParent, so its position is taken relative to the
        // preview box.
        style &= ~0x80000000L;               // WS_POPUP
        style |= 0x40000000L | 0x10000000L;  // WS_CHILD | WS_VISIBLE
        Native.SetWindowLongPtr(Handle, Native.GWL_STYLE, (nint)style);
        Native.SetParent(Handle, parent);
        if (Native.GetClientRect(parent, out var r))
            Native.SetWindowPos(Handle, IntPtr.Zero, 0, 0, r.Width, r.Height,
                Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // This is fire and forget: InitAsync catches its own exceptions and reports them through
        // Navigated.
        _ = InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            var core = await Host.AttachAsync(_view, _theme);
            core.NavigationCompleted += (_, args) =>
            {
                // Only the first navigation result counts, because later completions leave
                // Navigated unchanged.
                if (args.IsSuccess) _navigated.TrySetResult();
                else
                {
                    Host.Log($"navigation failed: {args.WebErrorStatus}");
                    _navigated.TrySetException(new InvalidOperationException($"navigation failed: {args.WebErrorStatus}"));
                }
            };
            core.Navigate(Host.PlayerUrl(_query));
        }
        catch (Exception ex)
        {
            Host.Log($"webview init failed: {ex.GetType().Name}: {ex.Message}");
            // Fallback card instead of a blank window - a screen saver that does nothing
            // looks identical to the desktop behind it.
            _view.Visible = false;
            // Faulting the task lets the self-test and the screenshot fail at once, instead of
            // waiting out their 20 s timeout.
            _navigated.TrySetException(ex);
            Invalidate();
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (_view.Visible) { base.OnPaintBackground(e); return; }
        // Only reached when WebView2 failed to start - draw the card.
        using var brush = new LinearGradientBrush(ClientRectangle.IsEmpty ? new Rectangle(0, 0, 1, 1) : ClientRectangle,
            Color.FromArgb(29, 26, 77), Color.FromArgb(13, 61, 77), 55f);
        e.Graphics.FillRectangle(brush, ClientRectangle);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        try { _view.Dispose(); } catch (Exception) { /* closing */ }
    }

    /// <summary>Only the windowed form is activated when it is shown.</summary>
    protected override bool ShowWithoutActivation => _mode != SaverMode.Windowed;

    [System.ComponentModel.Browsable(false)]
    internal SaverMode Mode => _mode;

    protected override void Dispose(bool disposing)
    {
        // This cancels waiters if navigation never finished. A result that is already set is left
        // as it is.
        if (disposing) _navigated.TrySetCanceled();
        base.Dispose(disposing);
    }
}
