namespace BRADERIO.Launcher.Platform.Windows;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The launch sequence awaits on the UI thread from Application.Idle, before any control
        // exists to install this context (Mono installs none), so its continuations come back here.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        LauncherHost.Run(args);
    }
}
