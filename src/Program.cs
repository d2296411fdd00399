/*
 * Builds the Avalonia app with platform detection, the Inter font and trace logging, then runs it
 * as a desktop application.
 */
using System;
using Avalonia;

namespace TimeFactorWorkbench;
internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
