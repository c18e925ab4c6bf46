/*
 * Builds the runtime's status window in code. The header shows the project path, the tag count and
 * whether an IHistorianQuery is registered, and it is computed once from Services. Below it,
 * Refresh rebuilds the module cards from the engine's ModuleManager, driven by a one-second
 * DispatcherTimer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Runtime.Modules.HistorianClient;
using Runtime.Modules.TagsEngine;
using Engine = Runtime.Modules.ExecutionEngine.ExecutionEngine;

namespace Runtime;

/// <summary>Shows each module's name, running state and status, refreshed every second. Closing it stops every module.</summary>
public sealed class MainWindow : Window
{
    private readonly StackPanel _modules = new() { Spacing = 6 };
    private readonly DispatcherTimer _refresh;

    public MainWindow()
    {
        var engine = Services.Get<Engine>();
        Title = "Runtime";
        Width = 640;
        Height = 520;
        // The header text is fixed at construction, so tags registered later do not change the
        // count shown. With no TagManager the count reads 0, and with no engine the path is empty.
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = "Runtime modules", Classes = { "runtime-title" } },
                    new TextBlock
                    {
                        Text = $"Project {engine?.ProjectPath} · {Services.Get<TagManager>()?.GetTagNames().Count ?? 0} tag(s) · historian "
                            + (Services.Get<IHistorianQuery>() is null ? "not available" : "available"),
                        Classes = { "runtime-subtle" }
                    },
                    _modules
                }
            }
        };
        _refresh = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Refresh());
        // Fills the list at once, so the window is not empty until the first tick.
        Refresh();
    }

    /// <summary>
    /// Every card is discarded and recreated on each tick rather than updated. When no engine is
    /// registered, the list stays empty.
    /// </summary>
    private void Refresh()
    {
        _modules.Children.Clear();
        foreach (var module in Services.Get<Engine>()?.ModuleManager.Modules ?? [])
        {
            // A running module with Status "ok" and no LastError reads "Running · ok". An empty
            // Status and a null LastError leave just "Running" or "Not running".
            var state = (module.IsRunning ? "Running" : "Not running") + (module.Status.Length > 0 ? " · " + module.Status : "")
                + (module.LastError is { } error ? " · " + error : "");
            _modules.Children.Add(new Border
            {
                Classes = { "runtime-surface" },
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = module.ModuleName, Classes = { "runtime-title" } },
                        new TextBlock { Text = state, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { "runtime-subtle" } }
                    }
                }
            });
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the timer so no further Refresh runs on the closed window, then asks the engine to
        // stop every module. With no engine registered, nothing is stopped.
        _refresh.Stop();
        Services.Get<Engine>()?.ModuleManager.StopAll();
        base.OnClosed(e);
    }
}
