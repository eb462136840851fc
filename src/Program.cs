using Avalonia;
using Serilog;

namespace BrameRen;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The launcher runs from the game folder, so its log lies beside the game files.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File("BrameRen.log")
            .CreateLogger();

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
