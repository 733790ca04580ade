/*
 * Entry point: starts the Avalonia application with the platform's windowing backend under the
 * classic desktop lifetime, which opens MainWindow from App.
 */
using Avalonia;

namespace Selvirio.Rtdb.Ua.Explorer;

public static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}
