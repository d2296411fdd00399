/*
 * Holds the ten effect names, the ten standard knob names indexed by slot, the per-effect renames
 * of those knobs and the slot order of the two knob rows. Both the renames and the row layouts go
 * through slot numbers into KnobNames, so reordering that array changes what every lookup returns.
 */
namespace TimeFactorWorkbench;

public static class TfEffects
{
    public static readonly string[] Names =
    {
        "DigitalDelay", "VintageDelay", "TapeEcho", "ModDelay", "DuckedDelay",
        "BandDelay", "FilterPong", "MultiTap", "Reverse", "Looper",
    };

    /// <summary>Knob names by slot.</summary>
    public static readonly string[] KnobNames =
    {
        "Xnob", "Depth", "Speed", "Filter", "Fdbk B",
        "Fdbk A", "Dly Time B", "Dly Time A", "Dly Mix", "Mix",
    };

    /// <summary>What a knob is called in one effect where it departs from its
    /// standard name; null where it keeps it.</summary>
    public static string? SpecialName(int effect, int slot)
    {
        // Slot is used as an array index, so values outside 0 to 9 throw. For example effect 2
        // with slot 1 reads Depth and returns Wow, while effect 9 with slot 9 reads Mix and
        // returns null.
        string name = KnobNames[slot];
        // The match is on the standard knob name rather than the slot number; effects outside 0 to
        // 9, and knobs an effect does not rename, fall through to null.
        return effect switch
        {
            // DigitalDelay
            0 when name == "Xnob" => "Crossfade",
            // VintageDelay
            1 when name == "Xnob" => "Bits",
            // TapeEcho
            2 when name == "Xnob" => "Saturation",
            2 when name == "Depth" => "Wow",
            2 when name == "Speed" => "Flutter",
            // ModDelay
            3 when name == "Xnob" => "Wave Shape",
            // DuckedDelay
            4 when name == "Xnob" => "Ratio",
            4 when name == "Depth" => "Threshold",
            4 when name == "Speed" => "Release",
            // BandDelay
            5 when name == "Xnob" => "Resonance",
            5 when name == "Filter" => "Filter Type",
            // FilterPong
            6 when name == "Xnob" => "Wave Shape",
            6 when name == "Fdbk B" => "Slur",
            6 when name == "Filter" => "Filter Mix",
            // MultiTap
            7 when name == "Xnob" => "Slur",
            7 when name == "Depth" => "Tap Taper",
            7 when name == "Speed" => "Tap Spacing",
            // Reverse
            8 when name == "Xnob" => "Crossfade",
            // Looper
            9 when name == "Dly Mix" => "Rec Length",
            9 when name == "Dly Time A" => "Play Start",
            9 when name == "Dly Time B" => "Play Length",
            9 when name == "Fdbk A" => "Decay",
            9 when name == "Fdbk B" => "Dub Mode",
            9 when name == "Xnob" => "Play Mode",
            9 when name == "Depth" => "Speed Res.",
            9 when name == "Speed" => "Play Speed",
            _ => null,
        };
    }

    /// <summary>
    /// Indices outside the table get a generic label, such as Effect 12, instead of throwing.
    /// </summary>
    public static string EffectName(int effect) =>
        effect >= 0 && effect < Names.Length ? Names[effect] : $"Effect {effect}";

    /// <summary>Knob slots of the top and bottom rows.</summary>
    public static readonly int[] TopRowSlots = { 9, 8, 7, 6, 5, 4 };
    /// <summary>
    /// Together with the top row these cover slots 0 to 9 once each: Xnob, Depth, Speed and Filter
    /// below, and Mix through Fdbk B above.
    /// </summary>
    public static readonly int[] BottomRowSlots = { 0, 1, 2, 3 };
}
