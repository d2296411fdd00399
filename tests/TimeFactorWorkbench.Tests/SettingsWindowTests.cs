/*
 * Opens the settings window from a main window joined to the software pedal and checks each page
 * against the pedal's setup. OpenSettings clicks Settings..., waits for the owned window, then
 * waits for the firmware line to leave "(reading...)" so every page is filled before a test
 * touches it. Send clicks one page's send button and waits for that page's status text, and Combo
 * finds a controller or aux dropdown by its assignment code. Changes are read back from
 * pedal.Setup.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using static TimeFactorWorkbench.Tests.Ui;

namespace TimeFactorWorkbench.Tests;

/// <summary>The settings window, opened by Settings... in the main window, against the software pedal.</summary>
public class SettingsWindowTests
{
    static async Task<SettingsWindow> OpenSettings(MainWindow window)
    {
        Click(window.BtnSettings);
        await Until(() => window.OwnedWindows.OfType<SettingsWindow>().Any());
        var settings = window.OwnedWindows.OfType<SettingsWindow>().Single();
        await Until(() => Field<TextBlock>(settings, "txtFirmware").Text != "(reading...)");
        return settings;
    }

    static ComboBox Combo(SettingsWindow settings, string map, string code) =>
        Field<Dictionary<Assignment, ComboBox>>(settings, map).Single(kv => kv.Key.Code == code).Value;

    static async Task Send(SettingsWindow settings, int page, string expected)
    {
        // pageButtons holds one send button, one reload button and one status line for each page,
        // in page order.
        var (send, _, status) = Field<List<(Button send, Button reload, TextBlock status)>>(settings, "pageButtons")[page];
        Click(send);
        await Until(() => status.Text == expected, 10000);
    }

    [AvaloniaFact]
    public async Task Opening_reads_the_setup_into_every_page_or_says_there_is_no_pedal()
    {
        TestApp.FreshHome();
        var lone = new MainWindow();
        lone.Show();
        // A settings window over a main window with no pedal says so instead of reading.
        var unconnected = new SettingsWindow(lone);
        unconnected.Show(lone);
        await Wait(50);
        Assert.Equal("(pedal not connected)", Field<TextBlock>(unconnected, "txtFirmware").Text);
        lone.Close();

        var (window, _) = await OpenWithPedal();
        var settings = await OpenSettings(window);
        Assert.Equal("5.0.1[3]", Field<TextBlock>(settings, "txtFirmware").Text);
        // Receive channel 1 shows as Omni (all). Tap on C82 and no controller on Mix (---) match
        // the main window's defaults.
        Assert.Equal("Omni (all)", Field<ComboBox>(settings, "cboRcvCh").SelectedItem);
        Assert.Equal("C82", Combo(settings, "ctlCombos", "TAP").SelectedItem);
        Assert.Equal("---", Combo(settings, "ctlCombos", "KB0").SelectedItem);
        Assert.Equal("Bank 50", Field<ComboBox>(settings, "cboHighBank").SelectedItem);
        Assert.True(Field<Button>(settings, "btnMidiSend").IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Backup_saves_sends_back_changes_tap_and_restores_a_file()
    {
        string home = TestApp.FreshHome();
        var (window, pedal) = await OpenWithPedal();
        var settings = await OpenSettings(window);

        Click(Field<Button>(settings, "btnRead"));
        Assert.Equal("Read the pedal's setup.\n\nFirmware: 5.0.1[3]", await Answer(settings, "OK"));
        Click(Field<Button>(settings, "btnSaveFile"));
        // The backup is the only file in the folder, and it holds byte for byte the setup the
        // pedal would send.
        var backup = Directory.GetFiles(SettingsWindow.BackupFolder).Single();
        Assert.Equal(pedal.Setup.Rebuild(), File.ReadAllBytes(backup));

        Click(Field<Button>(settings, "btnSendBack"));
        await Answer(settings, "Send");
        Assert.StartsWith("SUCCESS: the pedal accepted the settings", await Answer(settings, "OK"));

        Click(Field<Button>(settings, "btnTapTest"));
        await Answer(settings, "Run Test");
        Assert.StartsWith("SUCCESS: the pedal stored the change (Tap = C83)", await Answer(settings, "OK", timeoutMs: 10000));
        // 87 is the stored form of C82, the Tap controller read when the window opened, so after
        // the test Tap is back where it started.
        Assert.Equal(87, pedal.Setup.GetValue(TfSetup.RcvCtlLine, TfSetup.RcvCtlTap));

        // The file picker can't be driven here; the restore from the chosen file can.
        string junk = Path.Combine(home, "junk.syx");
        File.WriteAllText(junk, "not a setup");
        // RestoreFromPath is started but not awaited because it waits on its own dialog; Answer
        // closes that dialog, and only then is the task awaited.
        var refused = settings.RestoreFromPath(junk);
        Assert.Equal("That file isn't a valid TimeFactor setup.", await Answer(settings, "OK"));
        await refused;

        // Bypass type 2 makes the pedal differ from the backup, whose 0 the restore must bring
        // back.
        pedal.Sysex(pedal.Setup.With(TfSetup.BypassType, 2).Raw);
        var restore = settings.RestoreFromPath(backup);
        await Answer(settings, "Restore");
        Assert.Equal("SUCCESS: the pedal's settings now match the file.", await Answer(settings, "OK"));
        await restore;
        Assert.Equal(0, pedal.Setup.Get(TfSetup.BypassType));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Each_page_sends_its_changes_and_reloads_what_the_pedal_holds()
    {
        TestApp.FreshHome();
        var (window, pedal) = await OpenWithPedal();
        var settings = await OpenSettings(window);

        Field<ComboBox>(settings, "cboXmtCh").SelectedIndex = 4;
        // Transmit channel index 4 is stored as 4, and sending a second time finds nothing to
        // change.
        await Send(settings, 0, "Done: the pedal has the new settings (1 change).");
        Assert.Equal(4, pedal.Setup.GetValue(TfSetup.XmtChannelLine, TfSetup.XmtChannelIndex));
        await Send(settings, 0, "Nothing to send: the pedal already has these settings.");

        Combo(settings, "ctlCombos", "BK+").SelectedItem = "C40";
        await Send(settings, 1, "Done: the pedal has the new settings (1 change).");
        Assert.Equal(45, pedal.Setup.GetValue(1, 13));
        Field<ComboBox>(settings, "cboBypassType").SelectedIndex = 1;
        await Send(settings, 2, "Done: the pedal has the new settings (1 change).");
        Assert.Equal(1, pedal.Setup.Get(TfSetup.BypassType));
        Field<CheckBox>(settings, "chkGlobalMix").IsChecked = true;
        await Send(settings, 3, "Done: the pedal has the new settings (1 change).");
        Assert.Equal(1, pedal.Setup.Get(TfSetup.GlobalMix));
        Field<ComboBox>(settings, "cboKnobMode").SelectedIndex = 2;
        Field<ComboBox>(settings, "cboLowBank").SelectedIndex = 3;
        // Two edits on the same page go out together and are counted as two changes.
        await Send(settings, 4, "Done: the pedal has the new settings (2 changes).");
        Assert.Equal((2, 3), (pedal.Setup.Get(TfSetup.KnobMode), pedal.Setup.Get(TfSetup.LowestBank)));
        Combo(settings, "auxCombos", "TAP").SelectedItem = "Ring";
        await Send(settings, 5, "Done: the pedal has the new settings (1 change).");
        // Ring is stored as 2.
        Assert.Equal(2, pedal.Setup.GetValue(1, 37));

        // Spillover is changed in the pedal directly, so only the reload on the MIDI page can
        // bring it into the checkbox.
        pedal.Sysex(pedal.Setup.With(TfSetup.Spillover, 1).Raw);
        Click(Field<Button>(settings, "btnMidiReload"));
        await Until(() => Field<CheckBox>(settings, "chkSpill").IsChecked == true);

        // Receive Off asks first, since the pedal then ignores the Workbench's footswitches.
        Field<ComboBox>(settings, "cboRcvCh").SelectedIndex = 0;
        Click(Field<Button>(settings, "btnMidiSend"));
        // Channel 0 reaches the pedal only after Send is pressed on the warning.
        Assert.StartsWith("Receive channel is set to Off.", await Answer(settings, "Send"));
        await Until(() => pedal.Setup.Get(TfSetup.RcvChannel) == 0, 10000);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Settings_hand_the_footswitch_controllers_channel_and_knob_controllers_to_the_main_window()
    {
        TestApp.FreshHome();
        var (window, pedal) = await OpenWithPedal();
        var settings = await OpenSettings(window);
        Combo(settings, "ctlCombos", "TOG").SelectedItem = "C30";
        Combo(settings, "ctlCombos", "KB0").SelectedItem = "C20";
        Field<ComboBox>(settings, "cboRcvCh").SelectedItem = "Channel 4";
        await Send(settings, 1, "Done: the pedal has the new settings (3 changes).");
        var handed = Field<TfSettings>(window, "settings");
        // Active takes C30 while Repeat and Tap keep 81 and 82. The new channel is handed to the
        // main window and also saved to the settings file.
        Assert.Equal((30, 81, 82, 4), (handed.ActiveCc, handed.RepeatCc, handed.TapCc, handed.MidiChannel));
        Assert.Equal(4, TfSettings.Load().MidiChannel);

        // Closing the window reads the knob controllers again: the Mix knob now turns by C20.
        settings.Close();
        await Until(() => Field<int[]>(window, "knobCc")[9] == 20);
        Press(Field<Knob[]>(window, "knobs")[9], Avalonia.Input.Key.PageDown);   // 99% -> 89%: 113
        // The pedal scales controller value 113 to 113 * 32736 / 127 = 29127 with integer
        // division.
        await Until(() => pedal.EditBuffer.GetKnob(9) == 113 * TfPatch.KnobMax / 127);
        window.Close();
    }
}
