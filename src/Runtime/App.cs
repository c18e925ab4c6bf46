/*
 * Sets up the Avalonia application. Initialize adds the Fluent theme and the runtime styles, then
 * runs the smoke checks. Once the framework is ready, a desktop lifetime starts the runtime on
 * ProjectPath and then opens the main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Themes.Fluent;
using CompiledAvaloniaXaml;

namespace Runtime;

public sealed class App : Application
{
    public static string ProjectPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "data");

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(RuntimeThemeBuilder.CreateStyles(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null!)));
        UiSmokeChecks.Run();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // This has to come before the window is created, because MainWindow's constructor
            // reads the engine, tags and historian from Services.
            RuntimeStartup.Start(ProjectPath);
            desktop.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
