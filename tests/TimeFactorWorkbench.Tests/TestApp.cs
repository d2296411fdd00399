using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TimeFactorWorkbench.Tests.TestApp))]
// The window tests share the one UI thread and HOME, so they take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeFactorWorkbench.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        // Drawn with Skia in the program's own font, so a test can look at what a control draws.
        AppBuilder.Configure<App>().UseSkia().WithInterFont().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>No test ever reads or writes the real home folder.</summary>
    [ModuleInitializer]
    internal static void KeepOutOfHome() => FreshHome();

    /// <summary>Points HOME (and with it settings, patches, backups and the preset cache) at a new
    /// empty folder.</summary>
    public static string FreshHome()
    {
        var home = Path.Combine(Path.GetTempPath(), "tfwb-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        return home;
    }
}

/// <summary>Drives the real windows as a user does: clicks, key presses, and answers to dialogs.</summary>
public static class Ui
{
    /// <summary>A main window with the software pedal attached as --simulator attaches it,
    /// shown and connected, its sound read.</summary>
    public static async Task<(MainWindow window, TfSimulator pedal)> OpenWithPedal()
    {
        var window = new MainWindow();
        var pedal = new TfSimulator(window.Midi);
        window.Midi.Simulator = pedal;
        window.Show();
        await Until(() => window.TxtStatus.Text!.StartsWith("Read "));
        await Until(() => Field<int[]?>(window, "knobCc") != null);
        return (window, pedal);
    }

    public static async Task Until(Func<bool> done, int timeoutMs = 8000)
    {
        var end = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException("The window didn't get there in time.");
            await Wait(20);
        }
    }

    /// <summary>Lets the window's timers and posted work run for a while.</summary>
    public static async Task Wait(int ms)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        do { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); } while (DateTime.Now < end);
    }

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static void Press(Control control, Key key) =>
        control.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });

    /// <summary>Waits for the owner's dialog that has a button labelled so, clicks it, and
    /// returns the dialog's text.</summary>
    public static async Task<string> Answer(Window owner, string label, string? typed = null, int timeoutMs = 8000)
    {
        Button? button = null;
        await Until(() => (button = owner.OwnedWindows.SelectMany(d => d.GetLogicalDescendants().OfType<Button>())
            .FirstOrDefault(b => b.Content as string == label)) != null, timeoutMs);
        var dialog = (Window)TopLevel.GetTopLevel(button)!;
        string text = dialog.GetLogicalDescendants().OfType<TextBlock>().First().Text!;
        if (typed != null) dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = typed;
        Click(button!);
        await Until(() => !owner.OwnedWindows.Contains(dialog));
        return text;
    }

    /// <summary>A left click at the middle of a control, through the window's pointer.</summary>
    public static void MouseClick(Window window, Control control)
    {
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
    }

    /// <summary>Focus draws the control's own ring, and losing it takes the ring away.</summary>
    public static void FocusDrawsAndClearsItsRing(MainWindow window, Control control)
    {
        var plain = Drawn(window, control);
        control.Focus();
        Assert.NotEqual(plain, Drawn(window, control));
        window.BtnConnect.Focus();
        Assert.Equal(plain, Drawn(window, control));
    }

    /// <summary>The pixels of a control as the window draws it now.</summary>
    static byte[] Drawn(Window window, Control control)
    {
        using var frame = window.CaptureRenderedFrame()!;
        var area = new PixelRect(PixelPoint.FromPoint(control.TranslatePoint(default, window)!.Value, 1),
            PixelSize.FromSize(control.Bounds.Size, 1));
        var pixels = new byte[area.Width * area.Height * 4];
        var pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try { frame.CopyPixels(area, pinned.AddrOfPinnedObject(), pixels.Length, area.Width * 4); }
        finally { pinned.Free(); }
        return pixels;
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    public static T Static<T>(string name) =>
        (T)typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    /// <summary>The list of the pedal's presets, kept where the window keeps it after a read.</summary>
    public static void KeepPresetList(TfPatch[] presets)
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "SyveVo", "TimeFactor Workbench", "LastPresets.syx");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, presets.SelectMany(p => p.ToSysex()).ToArray());
    }
}
