using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace TimeFactorWorkbench;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Non-desktop lifetimes get no window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            // --simulator attaches the software pedal before the window opens, so the window
            // connects to it at start.
            if (desktop.Args?.Contains("--simulator") == true) window.Midi.Simulator = new TfSimulator(window.Midi);
            desktop.MainWindow = window;
        }

        // Call the base only after MainWindow is assigned, so the desktop lifetime already has a
        // window to show on startup.
        base.OnFrameworkInitializationCompleted();
    }
}
