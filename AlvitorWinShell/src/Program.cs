namespace Alvitor.WinShell;

internal static class Program
{
    private static MainForm? _main;

    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        _main = new MainForm(args);
        Application.Run(_main);
    }

    /// <summary>
    /// Brings the running main window to the front, restoring it first when minimised.
    /// </summary>
    public static void FocusStudio()
    {
        if (_main is not { IsDisposed: false } main) return;
        if (main.WindowState == FormWindowState.Minimized) main.WindowState = FormWindowState.Normal;
        main.Activate();
    }
}
