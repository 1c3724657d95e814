// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2: a control whose page lives in headless
// Chromium. It shows a capture of that page, taken when a navigation completes and when it is
// resized.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    /// <summary>The page's first frame lands a moment after its load event.</summary>
    private const int SettleMs = 1000;

    private Bitmap? _frame;

    public CoreWebView2? CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 != null) return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        var core = await environment.CreatePageAsync(Math.Max(1, Width), Math.Max(1, Height), SynchronizationContext.Current);
        if (IsDisposed)
        {
            core.Close();
            throw new ObjectDisposedException(nameof(WebView2));
        }
        CoreWebView2 = core;
        core.NavigationCompleted += (_, _) => _ = ShowPageAsync(SettleMs);
        // The control may have been sized while the page was being made.
        _ = ShowPageAsync(0);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (CoreWebView2 != null) _ = ShowPageAsync(0);
    }

    private async Task ShowPageAsync(int settleMs)
    {
        try
        {
            if (settleMs > 0) await Task.Delay(settleMs);
            if (CoreWebView2 is not { } core || IsDisposed || Width <= 0 || Height <= 0) return;
            await core.ResizeAsync(Width, Height);
            var png = await core.CaptureAsync();
            if (IsDisposed) return;
            var previous = _frame;
            _frame = new Bitmap(new MemoryStream(png));
            previous?.Dispose();
            Invalidate();
        }
        catch (Exception) { /* the page or the control went away */ }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_frame != null) e.Graphics.DrawImage(_frame, ClientRectangle);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CoreWebView2?.Close();
            CoreWebView2 = null;
            _frame?.Dispose();
            _frame = null;
        }
        base.Dispose(disposing);
    }
}
