using System.Collections.Generic;
using System.Linq;

namespace TimeFactorWorkbench;

/// <summary>
/// A control the pedal can transmit over MIDI, with the catalogue index it
/// lands on.
/// </summary>
public record Assignment(string Code,
                         string Name,
                         int Position,
                         bool Inferred = false);

/// <summary>
/// The menus for a controller or aux switch. The knob rows are built once for
/// both, so they only differ in where each menu points.
/// </summary>
public static class TfAssignments
{
    /// <summary>
    /// Actions a MIDI controller can be assigned to, followed by the knobs.
    /// </summary>
    public static readonly Assignment[] MidiControllers = BuildMidiControllers();

    /// <summary>
    /// Every row's position is the catalogue index the pedal uses for a MIDI controller. The knob
    /// rows take positions 18 to 27.
    /// </summary>
    private static Assignment[] BuildMidiControllers()
    {
        return new[]
        {
            new Assignment("BYP", "Bypass", 12),
            new Assignment("ACT", "Make active", 33),
            new Assignment("TOG", "Toggle bypass / active", 67),
            new Assignment("TAP", "Tap tempo", 15),
            new Assignment("RPT", "Repeat", 16),
            new Assignment("BK+", "Bank up", 13),
            new Assignment("BK-", "Bank down", 14),
            new Assignment("P/B", "Play / Bank mode", 28),
            new Assignment("PDL", "Expression pedal", 32),
            new Assignment("REC", "Looper record", 29),
            new Assignment("PLY", "Looper play", 30),
            new Assignment("STP", "Looper stop", 31),
            new Assignment("MT", "Looper empty", 82),
            new Assignment("DIR", "Looper direction", 86),
            new Assignment("OCT", "Looper octave", 88),
            new Assignment("FS1", "Alternate switch 1", 54),
            new Assignment("FS2", "Alternate switch 2", 55),
            new Assignment("FS3", "Alternate switch 3", 56),
        }.Concat(Knobs(basePos: 18)).ToArray();
    }

    /// <summary>
    /// Actions an aux switch can be assigned to, followed by the knobs. The
    /// looper octave and alternate switch rows are marked as inferred.
    /// </summary>
    public static readonly Assignment[] AuxSwitches = new[]
    {
        new Assignment("BYP", "Bypass", 34),
        new Assignment("TAP", "Tap tempo", 37),
        new Assignment("RPT", "Repeat", 38),
        new Assignment("BK+", "Bank up", 35),
        new Assignment("BK-", "Bank down", 36),
        new Assignment("P/B", "Play / Bank mode", 50),
        new Assignment("PDL", "Full expression pedal value while held", 60),
        new Assignment("REC", "Looper record", 51),
        new Assignment("PLY", "Looper play", 52),
        new Assignment("STP", "Looper stop", 53),
        new Assignment("MT", "Looper empty", 83),
        new Assignment("DIR", "Looper direction", 87),
        new Assignment("OCT", "Looper octave", 89, Inferred: true),
        new Assignment("FS1", "Alternate switch 1", 57, Inferred: true),
        new Assignment("FS2", "Alternate switch 2", 58, Inferred: true),
        new Assignment("FS3", "Alternate switch 3", 59, Inferred: true),
    }.Concat(Knobs(basePos: 40)).ToArray();

    /// <summary>The two knob books share these slots; only the positions differ.</summary>
    private static IEnumerable<Assignment> Knobs(int basePos)
    {
        // Each knob keeps the position of its slot in KnobNames. Rows are then sorted by code, so
        // the positions do not follow the list order. For example, slot 0 "Xnob" becomes KB6 at
        // basePos, and slot 9 "Mix" becomes KB0 at basePos + 9.
        return Enumerable.Range(0, 10)
            .Select(slot =>
            {
                string name = TfEffects.KnobNames[slot];
                int n = KnobNumber(name);
                // Sorting by code is numeric only because every KnobNumber is a single digit, 0 to
                // 9.
                return new Assignment($"KB{n}", name + " knob", basePos + slot);
            })
            .OrderBy(a => a.Code);
    }

    /// <summary>
    /// Any name not matched here falls to 9. Only "Filter" is left in KnobNames to reach that arm.
    /// </summary>
    private static int KnobNumber(string name) => name switch
    {
        "Mix" => 0,
        "Dly Mix" => 1,
        "Dly Time A" => 2,
        "Dly Time B" => 3,
        "Fdbk A" => 4,
        "Fdbk B" => 5,
        "Xnob" => 6,
        "Depth" => 7,
        "Speed" => 8,
        _ => 9, // Filter
    };

    public static readonly string[] SwitchChoices =
    {
        "---", "Tip", "Ring", "Tip+Ring",
    };

    /// <summary>
    /// "---" followed by C0 to C99, one choice per controller number 5 to 104.
    /// </summary>
    public static List<string> ControllerChoices()
    {
        // Entry 0 is the "none" choice. Entries 1 to 100 line up with ControllerToIndex.
        var choices = new List<string> { "---" };
        for (int cc = 0; cc <= 99; cc++) choices.Add("C" + cc);
        return choices;
    }

    /// <summary>0 is none; controller numbers 5-104 map onto choices 1-100, and
    /// anything outside that range decodes as none.</summary>
    public static int ControllerToIndex(int code) =>
        (code >= 5 && code <= 104) ? code - 4 : 0;

    /// <summary>
    /// This is the inverse of ControllerToIndex for 0 to 100. For example, index 1 gives controller
    /// 5 and index 100 gives 104. Any index of 0 or below gives 0.
    /// </summary>
    public static int IndexToController(int index) =>
        index > 0 ? index + 4 : 0;
}
