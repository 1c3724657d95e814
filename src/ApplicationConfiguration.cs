using System.Windows.Forms;

/// <summary>Usual WinForms bootstrap, inlined because the WinForms generators are off.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Visual styles must be enabled before any control or window is created, or controls fall
        // back to the classic look.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // net48 has no Application.SetHighDpiMode: PerMonitorV2 awareness comes from App.config
        // (DpiAwareness), which Windows Forms reads before the first window exists.
    }
}
