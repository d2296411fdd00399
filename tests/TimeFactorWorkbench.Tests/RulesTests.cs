/*
 * Checks the rules beneath the windows without any UI. These are parsing and rebuilding the
 * pedal's program and setup SysEx dumps, with their checksums and refusals, plus knob units,
 * controller assignments, hints, effect names, themes and the settings file. Dumps are built by
 * Dump and the two helpers that call it, whose comments carry the checksum arithmetic the asserts
 * rely on. Only the settings test touches disk, under a fresh home.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TimeFactorWorkbench.Tests;

/// <summary>The rules the jobs rest on: the pedal's SysEx formats, units, menus, hints, themes, settings.</summary>
public class RulesTests
{
    /// <summary>A framed dump the way the pedal sends it: F0 1C 70 id command, CRLF lines, 00 F7.</summary>
    internal static byte[] Dump(byte command, params string[] lines) =>
        [0xF0, 0x1C, 0x70, 0x05, command, .. Encoding.ASCII.GetBytes(string.Join("\r\n", lines) + "\r\n"), 0x00, 0xF7];

    // Line 1: effect 3 and ten knobs (hex); the float line sits above C_; the name below it.
    // Checksum: 3+1+2+...+a = 0x3a, + 0x10 + 0x20 = 0x6a, + 12 + 7 (floats truncated) = 0x7d.
    static byte[] PatchDump(string checksum = "C_7d") =>
        Dump(TfPatch.ProgramDump, "[PROGRAM]", " 3 1 2 3 4 5 6 7 8 9 a", " 10 20", " 0", "12.7 7.2", checksum, "Warm Echo");

    [Fact]
    public void Patch_reads_effect_knobs_name_and_checksum_from_a_dump()
    {
        var patch = TfPatch.FromSysex(PatchDump())!;
        Assert.Equal(3, patch.Effect);
        Assert.Equal(10, patch.GetKnob(9));
        Assert.Equal("Warm Echo", patch.Name);
        // ComputeChecksum rebuilds the sum from the fields, and ChecksumOk compares it with the
        // value on the C_ line.
        Assert.Equal(0x7d, patch.ComputeChecksum());
        Assert.True(patch.ChecksumOk);
        // PedalValue reads the float line, so index 0 is 12.7.
        Assert.Equal(12.7, patch.PedalValue(0));
        // Without the leading F0 it reads the same.
        Assert.True(TfPatch.FromSysex(PatchDump()[1..])!.SameSound(patch));
        // C_7e is one above the true sum, so the patch still parses but is flagged.
        Assert.False(TfPatch.FromSysex(PatchDump("C_7e"))!.ChecksumOk);
    }

    [Fact]
    public void Patch_is_written_back_in_the_store_framing_with_a_fresh_checksum()
    {
        var patch = TfPatch.FromSysex(PatchDump())!;
        // Knob 0 goes from 1 to 0x20, which raises the sum by 0x1f: 0x7d + 0x1f = 0x9c, the C_9c
        // expected below.
        patch.SetKnob(0, 0x20);
        var sysex = patch.ToSysex();
        // The written form carries 0x4F as its command byte, and the text between the 5-byte
        // header and the 00 F7 tail is compared whole.
        Assert.Equal(new byte[] { 0xF0, 0x1C, 0x70, 0x05, 0x4F }, sysex[..5]);
        Assert.Equal(new byte[] { 0x00, 0xF7 }, sysex[^2..]);
        string text = Encoding.ASCII.GetString(sysex, 5, sysex.Length - 7);
        Assert.Equal("[PROGRAM]\r\n 3 20 2 3 4 5 6 7 8 9 a\r\n 10 20\r\n 0\r\n12.7 7.2\r\nC_9c\r\nWarm Echo\r\n", text);
        Assert.True(TfPatch.FromSysex(sysex)!.ChecksumOk);
        // The program request is a bare six-byte frame, id 01 and command 4E, with no body.
        Assert.Equal(new byte[] { 0xF0, 0x1C, 0x70, 0x01, 0x4E, 0xF7 }, TfPatch.RequestMessage());
    }

    [Fact]
    public void Patch_setters_hold_the_pedal_limits()
    {
        var patch = TfPatch.FromSysex(PatchDump())!;
        // 99999 is clamped to KnobMax, which is written as 7fe0, and effect 12 is clamped to 9.
        patch.SetKnob(2, 99999);
        patch.Effect = 12;
        Assert.Equal(TfPatch.KnobMax, patch.GetKnob(2));
        Assert.Equal(9, patch.Effect);
        Assert.Contains(" 9 1 2 7fe0 ", Encoding.ASCII.GetString(patch.ToSysex()));
        // The slash, colon and exclamation mark are dropped, and the remaining "TapeEcho Long" is
        // cut to ten characters.
        patch.Name = "Tape/Echo: Long!";
        Assert.Equal("TapeEcho L", patch.Name);
        // When nothing is left after cleaning the name becomes Patch, and outer spaces are
        // trimmed.
        Assert.Equal("Patch", TfPatch.CleanName(" *** "));
        Assert.Equal("ab", TfPatch.CleanName("  ab  "));
    }

    [Fact]
    public void Patch_refuses_what_is_not_a_program_dump()
    {
        Assert.Null(TfPatch.FromSysex(null!));
        // These are all refused: a request frame with no body, a changed maker byte, the setup
        // command byte, and program texts too short for ten knobs and the lines that follow.
        Assert.Null(TfPatch.FromSysex(new byte[] { 0xF0, 0x1C, 0x70, 0x01, 0x4F, 0xF7 }));
        var wrongMaker = PatchDump(); wrongMaker[1] = 0x1D;
        Assert.Null(TfPatch.FromSysex(wrongMaker));
        var setupCommand = PatchDump(); setupCommand[4] = TfSetup.SysvarsDump;
        Assert.Null(TfPatch.FromSysex(setupCommand));
        Assert.Null(TfPatch.FromSysex(Dump(TfPatch.ProgramDump, "[PROGRAM]", " 3 1 2", "C_6", "Name")));
        Assert.Null(TfPatch.FromSysex(Dump(TfPatch.ProgramDump, "[PROGRAM]", " 3 1 2 3", " 1", " 1", "1.0", "C_6", "Short")));
    }

    // Line 1 has RCV CH 1 (Omni) at index 3; (2,1) and (3,2) are run-time values.
    // Checksum: 0+0+0+1+57 = 0x58, + 5 + 9 = 0x66, + 1 + 2 + 3 = 0x6c.
    static TfSetup Setup(string checksum = "C_6c") =>
        TfSetup.FromSysex(Dump(TfSetup.SysvarsDump, "[SYSTEM] 5.0.1[3] TF", "0 0 0 1 57", "5 9", "1 2 3", checksum))!;

    [Fact]
    public void Setup_reads_firmware_values_and_checksum()
    {
        var setup = Setup();
        Assert.Equal("5.0.1[3]", setup.Firmware);
        Assert.Equal("TF", setup.ProductCode);
        Assert.Equal(1, setup.Get(TfSetup.RcvChannel));
        Assert.Equal(0x57, setup.GetValue(1, 4));
        Assert.True(setup.ChecksumOk);
        Assert.False(Setup("C_6d").ChecksumOk);
        // Both the [SYSTEM] header and the setup command byte must be present; either one alone is
        // refused.
        Assert.Null(TfSetup.FromSysex(Dump(TfSetup.SysvarsDump, "[PROGRAM]", "0", "0", "C_0")));
        Assert.Null(TfSetup.FromSysex(Dump(TfPatch.ProgramDump, "[SYSTEM] 5.0.1[3]", "0", "0", "C_0")));
        Assert.Equal(new byte[] { 0xF0, 0x1C, 0x70, 0x01, 0x4C, 0xF7 }, TfSetup.RequestMessage());
    }

    [Fact]
    public void Setup_WithValue_makes_a_new_image_whose_dump_carries_the_new_checksum()
    {
        var setup = Setup();
        // With returns a new image and leaves setup unchanged; its dump is parsed back to check
        // it.
        var changed = setup.With(TfSetup.RcvChannel, 0x1a);
        Assert.Equal(1, setup.Get(TfSetup.RcvChannel));
        var sent = TfSetup.FromSysex(changed.Raw)!;
        Assert.Equal(0x1a, sent.Get(TfSetup.RcvChannel));
        Assert.True(sent.ChecksumOk);
        // Going from 1 to 0x1a raises the sum by 0x19, so the stored checksum becomes 0x6c + 0x19
        // = 0x85.
        Assert.Equal(0x6c + 0x19, sent.StoredChecksum);
        Assert.Contains("0 0 0 1a 57", Encoding.ASCII.GetString(changed.Raw));
        // Rebuild reproduces the same bytes, and the outgoing setup uses command 0x4D while its
        // request uses 0x4C.
        Assert.Equal(changed.Raw, TfSetup.FromSysex(changed.Raw)!.Rebuild());
        Assert.Equal(new byte[] { 0xF0, 0x1C, 0x70, 0x05, 0x4D }, changed.Raw[..5]);
    }

    [Fact]
    public void Setup_differences_leave_the_run_time_values_out_only_without_compareData()
    {
        var setup = Setup();
        var run = setup.WithValue(2, 1, 7).WithValue(3, 2, 4);
        Assert.Empty(setup.Differences(run, compareData: false));
        // Lines count from the first line after the header, and values count from 0 within a line.
        Assert.Equal(new[] { "line 2, value 1: 9 -> 7", "line 3, value 2: 3 -> 4" }, setup.Differences(run, compareData: true));
        var edit = setup.With(TfSetup.RcvChannel, 0);
        // An edit outside the run-time positions is reported either way.
        Assert.Equal(new[] { "line 1, value 3: 1 -> 0" }, setup.Differences(edit, compareData: false));
    }

    [Fact]
    public void Units_follow_the_effect_and_knob()
    {
        // Mix stays a plain percentage even above 100.
        Assert.Equal("120%", TfUnits.Format(0, "Mix", 120, null));
        // On effect 0 Dly Time A is 30 ms per percent, but the looper (effect 9) leaves it as a
        // percentage.
        Assert.Equal("1500 ms", TfUnits.Format(0, "Dly Time A", 50, null));
        Assert.Equal("50%", TfUnits.Format(9, "Dly Time A", 50, null));
        Assert.Equal("110%", TfUnits.Format(3, "Fdbk A", 100, null));
        Assert.Equal("14 bits", TfUnits.Format(1, "Xnob", 40, null));
        Assert.Equal("-51 dB", TfUnits.Format(4, "Depth", 50, null));
        // Filter switches type between 33 and 34.
        Assert.Equal("Low Pass", TfUnits.Format(5, "Filter", 33, null));
        Assert.Equal("Band Pass", TfUnits.Format(5, "Filter", 34, null));
        Assert.Equal("2.50 Hz", TfUnits.Format(0, "Speed", 50, null));
        Assert.Equal("200 ms", TfUnits.Format(8, "Xnob", 150, null));
    }

    [Fact]
    public void Assignments_put_each_knob_on_its_slot_position_and_map_controllers()
    {
        var knobs = TfAssignments.MidiControllers.Where(a => a.Code.StartsWith("KB")).ToList();
        Assert.Equal(Enumerable.Range(0, 10).Select(n => "KB" + n), knobs.Select(a => a.Code));
        // Positions are 18 + slot in the controller line and 40 + slot in the aux line, and KB
        // numbers are not slot numbers: KB6 is slot 0 and KB0 is slot 9.
        Assert.Equal(18, knobs.Single(a => a.Code == "KB6").Position);   // Xnob, slot 0
        Assert.Equal(27, knobs.Single(a => a.Code == "KB0").Position);   // Mix, slot 9
        Assert.Equal(40 + 3, TfAssignments.AuxSwitches.Single(a => a.Code == "KB9").Position);   // Filter, slot 3
        Assert.Equal(15, TfAssignments.MidiControllers.Single(a => a.Code == "TAP").Position);
        var choices = TfAssignments.ControllerChoices();
        // 101 choices: --- at index 0, followed by C0 to C99.
        Assert.Equal(101, choices.Count);
        // A stored 87 is C82. Stored values outside 5 to 104 fall back to index 0, which is ---,
        // and 104 round-trips as C99.
        Assert.Equal("C82", choices[TfAssignments.ControllerToIndex(87)]);
        Assert.Equal(0, TfAssignments.ControllerToIndex(4));
        Assert.Equal(0, TfAssignments.ControllerToIndex(105));
        Assert.Equal(104, TfAssignments.IndexToController(TfAssignments.ControllerToIndex(104)));
        Assert.Equal(0, TfAssignments.IndexToController(0));
    }

    [Fact]
    public void Hints_prefer_the_effects_own_text()
    {
        Assert.StartsWith("Xnob / Bits", TfHints.Knob(1, "Xnob"));
        Assert.StartsWith("Mix: balance between your dry signal and the loop", TfHints.Knob(9, "Mix"));
        Assert.StartsWith("Mix: balance between your dry signal and the delays", TfHints.Knob(3, "Mix"));
        // An unknown effect returns the knob name alone.
        Assert.Equal("Odd", TfHints.Knob(42, "Odd"));
        Assert.Contains("\"TapEcho\"", TfHints.Effect(2));
        Assert.StartsWith("KNOB 10\nEach press flips", TfHints.Code("KB10", aux: true));
        Assert.StartsWith("ALTERNATE SWITCH 2", TfHints.Code("FS2", aux: false));
        // Unknown codes fall back to a general text chosen by whether the code is for the aux jack
        // or a MIDI controller.
        Assert.Contains("Aux Switch jack", TfHints.Code("???", aux: true));
        Assert.Contains("C0-C99", TfHints.Code("???", aux: false));
    }

    [Fact]
    public void Effects_name_their_knobs_and_rows_cover_every_slot()
    {
        Assert.Equal("Rec Length", TfEffects.SpecialName(9, 8));
        Assert.Equal("Filter Type", TfEffects.SpecialName(5, 3));
        // Null means the slot keeps its common name, or the effect is unknown; EffectName falls
        // back to "Effect N".
        Assert.Null(TfEffects.SpecialName(0, 1));
        Assert.Null(TfEffects.SpecialName(12, 0));
        Assert.Equal("Looper", TfEffects.EffectName(9));
        Assert.Equal("Effect 12", TfEffects.EffectName(12));
        // Between them the two rows hold each slot from 0 to 9 exactly once.
        Assert.Equal(Enumerable.Range(0, 10), TfEffects.TopRowSlots.Concat(TfEffects.BottomRowSlots).Order());
    }

    [Fact]
    public void Themes_are_ten_with_unique_ids_and_unknown_ids_fall_back()
    {
        Assert.Equal(10, TfTheme.All.Select(t => t.Id).Distinct().Count());
        Assert.Equal("Steel Blue 2", TfTheme.ById(13).Name);
        Assert.True(TfTheme.ById(13).FullFace);
        Assert.False(TfTheme.ById(3).FullFace);
        // An unknown id gives Medium Gray 1.
        Assert.Equal("Medium Gray 1", TfTheme.ById(99).Name);
    }

    [Fact]
    public void Settings_give_defaults_for_a_bad_file_and_read_a_save_back()
    {
        string home = TestApp.FreshHome();
        string file = Path.Combine(home, ".config", "Harbor Lane Sound", "TimeFactor Workbench", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "{ not json");
        // Broken JSON and a literal null both give defaults, such as DefaultId and Tap on C82.
        Assert.Equal(TfTheme.DefaultId, TfSettings.Load().StyleId);
        File.WriteAllText(file, "null");
        Assert.Equal(82, TfSettings.Load().TapCc);

        var settings = new TfSettings { StyleId = 12, BankMode = true, MidiChannel = 5, TapCc = 30 };
        settings.Save();
        var back = TfSettings.Load();
        // FollowPedal is never set here, yet it reads back true.
        Assert.Equal((12, true, 5, 30, true), (back.StyleId, back.BankMode, back.MidiChannel, back.TapCc, back.FollowPedal));
    }
}
