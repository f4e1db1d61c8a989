namespace BRADERIO.Launcher.Platform.Windows;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args) => LauncherHost.Run(args);
}
