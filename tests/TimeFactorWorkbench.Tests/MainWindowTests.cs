/*
 * Drives the main window headlessly against the software pedal and checks both what the window
 * shows and what reaches the pedal. Each test first calls TestApp.FreshHome, which gives it a home
 * directory of its own for settings, kept preset lists and saved patches. OpenWithPedal then
 * returns the window together with the simulator behind it. Edits go in by key presses and clicks,
 * and the tests poll with Until because the window answers the pedal asynchronously. Answer
 * presses a dialog button by its caption and returns the dialog's text, and the pedal's
 * EditBuffer, Presets and Setup are read back to confirm that an edit arrived.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = System.IO.Path;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Xunit;
using static TimeFactorWorkbench.Tests.Ui;

namespace TimeFactorWorkbench.Tests;

/// <summary>The main window's jobs, with the software pedal attached as --simulator attaches it.</summary>
public class MainWindowTests
{
    /// <summary>
    /// The simulator's own 100 presets, so a test can have the window keep a preset list without
    /// running a read first.
    /// </summary>
    static TfPatch[] FactoryPresets() => new TfSimulator(new TfMidi()).Presets;

    [AvaloniaFact]
    public async Task Starts_with_the_pedal_face_and_says_when_no_pedal_is_found()
    {
        TestApp.FreshHome();
        var window = new MainWindow();
        window.Show();
        // No pedal is attached, so after this short wait the startup search has already reported,
        // yet the full pedal face is still drawn.
        await Wait(50);
        Assert.Equal("TimeFactor not found. Connect it by USB, then click Refresh.", window.TxtStatus.Text);
        Assert.Equal("Not connected", window.TxtConnected.Text);
        Assert.Equal(11, window.PedalCanvas.Children.OfType<Knob>().Count());
        Assert.Equal(3, window.PedalCanvas.Children.OfType<StompSwitch>().Count());
        Assert.False(window.BtnReadPresets.IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Connects_to_the_pedal_and_shows_its_sound()
    {
        TestApp.FreshHome();
        var (window, pedal) = await OpenWithPedal();
        Assert.Equal("Connected", window.TxtConnected.Text);
        Assert.Equal(pedal.EditBuffer.Name, Field<TextBlock>(window, "TxtPatchName").Text);
        Assert.Equal("DigitalDelay", Field<TextBlock>(window, "TxtPatchFull").Text);
        // Mix is slot 9, and the simulator's edit buffer opens on DigitalDelay with Mix at 99%.
        Assert.Equal("99%", Field<TextBlock[]>(window, "knobValues")[9].Text);
        // A -1 in every slot means the pedal's setup gives no knob a MIDI controller, so knob
        // turns must go out as SysEx.
        Assert.Equal(Enumerable.Repeat(-1, 10), Field<int[]>(window, "knobCc"));
        Assert.True(window.BtnReadPresets.IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Turning_knobs_edits_the_pedals_sound_by_sysex_or_by_the_knobs_controller()
    {
        TestApp.FreshHome();
        var (window, pedal) = await OpenWithPedal();
        var mix = Field<Knob[]>(window, "knobs")[9];
        FocusDrawsAndClearsItsRing(window, mix);
        Press(mix, Key.PageDown);   // 99% -> 89%
        // 89% of the knob range is 89 * 32736 / 100 = 29135.04, which rounds to 29135; 32736 is
        // 0x7fe0, the value a clamped knob is written as in RulesTests.
        await Until(() => pedal.EditBuffer.GetKnob(9) == (int)Math.Round(89 * 32736.0 / 100));

        // With C20 on the Mix knob in the pedal's setup, a turn goes out on that controller.
        pedal.Sysex(pedal.Setup.WithValue(TfSetup.RcvCtlLine, 18 + 9, 20 + 5).Raw);
        // Position 18 + 9 in the controller line is slot 9, Mix, and 25 is how C20 is stored, five
        // above the controller number. Reconnecting is what lets knobCc pick up C20.
        Click(window.BtnConnect);
        await Until(() => Field<int[]>(window, "knobCc")[9] == 20);
        Assert.Contains("MIDI controller C20", ToolTip.GetTip(mix) as string);
        Press(mix, Key.PageDown);   // 79% -> controller value 100
        // 79% of 127 is 100.33, which goes out as controller value 100; the pedal scales that to
        // 100 * 32736 / 127 = 25776 with integer division.
        await Until(() => pedal.EditBuffer.GetKnob(9) == 100 * TfPatch.KnobMax / 127);
        // After the pause the knob must still hold the controller's value, which shows that no
        // SysEx write of 79% replaced it.
        await Wait(300);
        Assert.Equal(100 * TfPatch.KnobMax / 127, pedal.EditBuffer.GetKnob(9));

        // The effect knob snaps to the next effect; labels and tooltips follow it.
        Press(Field<Knob>(window, "effectKnob"), Key.PageUp);
        await Until(() => pedal.EditBuffer.Effect == 1);
        Assert.Equal("VINTAGEDELAY", Field<TextBlock>(window, "TxtEffect").Text);
        Assert.Equal("Bits", Field<TextBlock[]>(window, "knobSubLabels")[0].Text);
        Assert.StartsWith("Xnob / Bits", ToolTip.GetTip(Field<Knob[]>(window, "knobs")[0]) as string);
        // effectLeds is indexed by effect, so the second LED lights for effect 1. Assert.Same
        // demands the very brush instance from the resources, not merely an equal colour.
        Assert.Same(Static<IBrush>("EffectLedOn"), Field<Ellipse[]>(window, "effectLeds")[1].Fill);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Footswitches_light_up_and_tap_sets_a_tempo()
    {
        TestApp.FreshHome();
        var (window, _) = await OpenWithPedal();
        IBrush on = Static<IBrush>("LedOn"), off = Static<IBrush>("LedOff");
        var active = Field<StompSwitch>(window, "BtnActive");
        FocusDrawsAndClearsItsRing(window, active);
        Press(active, Key.Space);
        await Until(() => window.TxtStatus.Text == "Pedal bypassed.");
        // Bypassing turns the Active LED off.
        Assert.Same(off, Field<Ellipse>(window, "LedActive").Fill);

        Press(Field<StompSwitch>(window, "BtnRepeat"), Key.Space);
        await Until(() => window.TxtStatus.Text == "Repeat on.");
        var repeat = Field<Ellipse>(window, "LedRepeat");
        // Seeing off and then on proves the Repeat LED toggles rather than staying lit.
        await Until(() => repeat.Fill == off);
        await Until(() => repeat.Fill == on);   // it blinks while repeat holds

        var tap = Field<StompSwitch>(window, "BtnTap");
        Press(tap, Key.Space);
        // Two presses 500 ms apart give 60000 / 500 = 120 BPM, and the wide range below leaves
        // room for timer slack.
        await Wait(500);
        Press(tap, Key.Space);
        await Until(() => window.TxtStatus.Text!.StartsWith("Tap tempo: about"));
        // The status reads "Tap tempo: about N ...", so the fourth word is the number.
        int bpm = int.Parse(window.TxtStatus.Text!.Split(' ')[3]);
        Assert.InRange(bpm, 80, 135);   // two taps about 500 ms apart: about 120 BPM
        window.Close();
    }

    [AvaloniaFact]
    public async Task Follow_pedal_knobs_picks_up_a_turn_on_the_pedal()
    {
        TestApp.FreshHome();
        var (window, pedal) = await OpenWithPedal();
        // The knob is changed inside the simulator, not through the window, so only the window's
        // polling can bring it to the screen; the 10-second limit gives that polling time.
        pedal.EditBuffer.SetKnob(9, 0);
        await Until(() => Field<Knob[]>(window, "knobs")[9].Value == 0, 10000);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Reads_the_100_presets_puts_the_pedal_back_and_keeps_the_list()
    {
        TestApp.FreshHome();
        var (window, pedal) = await OpenWithPedal();

        // With receive Off the pedal ignores preset changes: the read says so and keeps nothing.
        var setup = pedal.Setup;
        pedal.Sysex(setup.With(TfSetup.RcvChannel, 0).Raw);
        Click(window.BtnReadPresets);
        // The first Answer confirms the read; the second closes the result dialog and returns its
        // text.
        await Answer(window, "Read Presets");
        Assert.Contains("The pedal didn't change preset when asked", await Answer(window, "OK"));
        Assert.Equal(0, window.LstPresets.ItemCount);

        // Restores the setup captured before receive was turned off, then selects preset 5 on
        // channel 1 so the read has a sound to put back.
        pedal.Sysex(setup.Raw);
        pedal.ProgramChange(1, 5);
        // The pedal misses the first ask for its sound; the read still puts it back.
        window.Midi.Simulator = new MissesFirstRequest(window, pedal);
        Click(window.BtnReadPresets);
        await Answer(window, "Read Presets");
        // While a read runs the button becomes Stop, and the read is given up to a minute to
        // finish.
        await Until(() => window.BtnReadPresets.Content as string == "Stop");
        Assert.StartsWith("100 presets read.", await Answer(window, "OK", timeoutMs: 60000));
        Assert.Equal(100, window.LstPresets.ItemCount);
        Assert.True(pedal.EditBuffer.SameSound(pedal.Presets[5]));
        // Index 5 shows as bank 3, second preset: 5 / 2 + 1 = 3 and 5 % 2 + 1 = 2, just as index 7
        // gives 4:2 and index 99 gives 50:2.
        Assert.Equal("3:2  Band 6", window.LstPresets.SelectedItem!.ToString());
        window.Close();

        var again = new MainWindow();
        // A new window, with no pedal and no read, still shows the list kept by the one just
        // closed.
        Assert.Equal(100, again.LstPresets.ItemCount);
        Assert.Equal("50:2  Loop 100", again.LstPresets.Items[99]!.ToString());
    }

    /// <summary>The software pedal, deaf to the first request for its sound once a read has begun.</summary>
    sealed class MissesFirstRequest(MainWindow window, TfSimulator pedal) : ITfSimulator
    {
        /// <summary>
        /// Set once, so only the first program request made during a read is dropped.
        /// </summary>
        bool missed;
        public void Sysex(byte[] message)
        {
            // Byte 4 is the command byte of the F0 1C 70 id command frame; outside a read every
            // message is passed through.
            if (!missed && Field<bool>(window, "readingPresets") && message[4] == TfPatch.ProgramWant) missed = true;
            else pedal.Sysex(message);
        }
        public void ControlChange(int channel, int controller, int value) => pedal.ControlChange(channel, controller, value);
        public void ProgramChange(int channel, int program) => pedal.ProgramChange(channel, program);
    }

    [AvaloniaFact]
    public async Task Clicking_a_preset_plays_it_and_the_stripe_filters_the_list()
    {
        TestApp.FreshHome();
        KeepPresetList(FactoryPresets());
        var (window, pedal) = await OpenWithPedal();
        window.LstPresets.SelectedIndex = 7;
        await Until(() => window.TxtStatus.Text == "Pedal preset 4:2 Taps 8 selected.");
        Assert.True(pedal.EditBuffer.SameSound(pedal.Presets[7]));
        Assert.Equal("Taps 8", Field<TextBlock>(window, "TxtPatchName").Text);

        // The filter stripes are the canvas Borders whose tooltip starts "Click to list only"; the
        // third one is effect 2, TapeEcho.
        var tapeEcho = window.PedalCanvas.Children.OfType<Border>()
            .Where(b => ToolTip.GetTip(b) is string tip && tip.StartsWith("Click to list only")).ElementAt(2);
        MouseClick(window, tapeEcho);
        // Ten of the 100 presets use TapeEcho.
        Assert.Equal(10, window.LstPresets.ItemCount);
        Assert.Equal("Showing the 10 TapeEcho presets. Click 'Show All 100 Presets' for the full list.", window.TxtStatus.Text);
        Assert.True(window.BtnShowAll.IsVisible);
        Click(window.BtnShowAll);
        Assert.Equal(100, window.LstPresets.ItemCount);
        Assert.False(window.BtnShowAll.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Saves_a_preset_to_My_Patches()
    {
        TestApp.FreshHome();
        KeepPresetList(FactoryPresets());
        var (window, pedal) = await OpenWithPedal();
        window.LstPresets.SelectedIndex = 2;
        // The button enables only once the selected preset has reached the pedal.
        await Until(() => window.BtnPresetToMine.IsEnabled);
        Click(window.BtnPresetToMine);
        await Answer(window, "OK", typed: "Slapback");
        string file = Path.Combine(MainWindow.PatchFolder, "Slapback.syx");
        Assert.True(File.Exists(file));
        Assert.Equal("Slapback", TfPatch.FromFile(file)!.Name);
        // Knob 4 is compared to show the file holds the preset's sound, not only its new name.
        Assert.Equal(pedal.Presets[2].GetKnob(4), TfPatch.FromFile(file)!.GetKnob(4));
        // Saving switches to the My Patches tab and selects the new entry.
        Assert.Same(window.TabMine, window.LeftTabs.SelectedItem);
        Assert.Equal("Slapback", window.LstPatches.SelectedItem!.ToString());
        window.Close();
    }

    [AvaloniaFact]
    public async Task My_Patches_save_load_rename_and_delete()
    {
        TestApp.FreshHome();
        Directory.CreateDirectory(MainWindow.PatchFolder);
        // A file that isn't a patch is still listed by its name; loading it is what fails, at the
        // end of the test.
        File.WriteAllText(Path.Combine(MainWindow.PatchFolder, "junk.syx"), "not a patch");
        var (window, pedal) = await OpenWithPedal();

        Click(window.BtnSaveAs);
        await Answer(window, "OK", typed: "My Echo");
        string saved = Path.Combine(MainWindow.PatchFolder, "My Echo.syx");
        Assert.Equal("My Echo", TfPatch.FromFile(saved)!.Name);
        // Save As also renames the pedal's edit buffer.
        Assert.Equal("My Echo", pedal.EditBuffer.Name);

        // Switching the pedal to preset 3 changes its sound, so Load must visibly put My Echo
        // back.
        pedal.ProgramChange(1, 3);
        Click(window.BtnLoad);
        await Until(() => pedal.EditBuffer.Name == "My Echo");
        Assert.Equal("Loaded \"My Echo\" into the pedal.", window.TxtStatus.Text);

        Click(window.BtnRename);
        await Answer(window, "OK", typed: "Long Echo");
        // Renaming moves the file, leaving nothing under the old name.
        Assert.False(File.Exists(saved));
        Assert.Equal("Long Echo", TfPatch.FromFile(Path.Combine(MainWindow.PatchFolder, "Long Echo.syx"))!.Name);

        Click(window.BtnDelete);
        Assert.Contains("Delete \"Long Echo\"?", await Answer(window, "Delete"));
        // The list shows file names without .syx, and only the junk file is left.
        Assert.Equal(new[] { "junk" }, window.LstPatches.Items.Select(i => i!.ToString()));

        window.LstPatches.SelectedIndex = 0;
        Click(window.BtnLoad);
        Assert.Equal("\"junk\" isn't a valid TimeFactor patch file.", await Answer(window, "OK"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Display_shows_bank_and_preset_in_Bank_mode_and_knobs_in_units()
    {
        TestApp.FreshHome();
        KeepPresetList(FactoryPresets());
        var (window, _) = await OpenWithPedal();
        window.LstPresets.SelectedIndex = 3;
        await Until(() => window.TxtStatus.Text == "Pedal preset 2:2 Mod 4 selected.");
        var name = Field<TextBlock>(window, "TxtPatchName");
        Assert.Equal("Mod 4", name.Text);
        window.RbBank.IsChecked = true;
        // Bank mode prefixes bank:position, which is 2:2 for index 3 (3 / 2 + 1, 3 % 2 + 1).
        Assert.Equal("2:2 Mod 4", name.Text);
        // Preset 2:2 is the bank's second: the Repeat light stands for it.
        Assert.Same(Static<IBrush>("LedOn"), Field<Ellipse>(window, "LedRepeat").Fill);
        // The mode is written to the settings file as soon as it is chosen.
        Assert.True(TfSettings.Load().BankMode);
        window.RbPlay.IsChecked = true;
        Assert.Equal("Mod 4", name.Text);

        // Preset 4's Dly Time A is at 87%: 2610 ms.
        var dlyTimeA = Field<TextBlock[]>(window, "knobValues")[7];
        Assert.Equal("87%", dlyTimeA.Text);
        window.RbUnits.IsChecked = true;
        // Dly Time A counts 30 ms per percent here, the same rate RulesTests uses for 50% as 1500
        // ms: 87 * 30 = 2610.
        Assert.Equal("2610 ms", dlyTimeA.Text);
        Assert.True(TfSettings.Load().KnobUnits);
        window.RbPercent.IsChecked = true;
        Assert.Equal("87%", dlyTimeA.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void The_colour_style_is_applied_and_remembered()
    {
        TestApp.FreshHome();
        var window = new MainWindow();
        window.CboStyle.SelectedItem = "Windows Dark 2";
        // Windows Dark 2 paints the window #202020 and is saved as style id 12, and a second
        // window opens with it already selected.
        Assert.Equal(Color.Parse("#202020"), ((ISolidColorBrush)window.Background!).Color);
        Assert.Equal(12, TfSettings.Load().StyleId);
        Assert.Equal("Windows Dark 2", new MainWindow().CboStyle.SelectedItem);
    }
}
