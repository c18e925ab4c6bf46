using Avalonia;

namespace Runtime;

internal static class Program
{
    /// <summary>The first argument, if any, is the project folder; else the sample project beside the program.</summary>
    [STAThread]
    public static void Main(string[] args)
    {
        App.ProjectPath = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(AppContext.BaseDirectory, "data");
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect();
}
