/*
 * Runs the program's App headlessly and checks that the theme brushes exist and that the main
 * window uses the background brush. It also checks that closing the window stops every module the
 * runtime started.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Runtime.Modules.ExecutionEngine;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Runtime.Tests.ThemeTests))]

namespace Runtime.Tests;

[Collection("Engine")]
public class ThemeTests
{
    // The program's own App, on the headless platform instead of the desktop.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public void ThemedMainWindowShowsTheModulesAndClosingItStopsThem()
    {
        // Each key must resolve to a solid colour brush; the key doubles as the failure message.
        foreach (var key in new[] { "RtBrushBgPrimary", "RtBrushSurface", "RtBrushTextPrimary", "RtBrushAccent" })
            Assert.True(Application.Current!.TryGetResource(key, null, out var brush) && brush is ISolidColorBrush, key);

        using var project = new TestProject("""[ { "name": "Level", "dataType": "Float64" } ]""");
        RuntimeStartup.Start(project.Path);
        var modules = ExecutionEngine.Instance.ModuleManager.Modules;
        Assert.True(modules.Single(m => m.ModuleName == "TagsModule").IsRunning);

        var window = new MainWindow();
        window.Show();
        Application.Current!.TryGetResource("RtBrushBgPrimary", null, out var background);
        Assert.Equal(((ISolidColorBrush)background!).Color, ((ISolidColorBrush)window.Background!).Color);
        // Closing the main window is expected to stop all modules, including the TagsModule
        // confirmed running above.
        window.Close();
        Assert.All(modules, m => Assert.False(m.IsRunning, m.ModuleName));
    }
}
