/*
 * Builds the English tooltip text the workbench shows for knobs, effect buttons and controller
 * codes, choosing fixed strings by effect index, knob label or code. Knob looks for
 * effect-specific text first, then text shared by every effect, and finally falls back to the bare
 * label. Effect combines the effect's name from TfEffects.EffectName with the pedal's short name
 * from the table below. Code pairs an explanation of the code with usage instructions that differ
 * between the Aux Switch jack and a MIDI controller. The methods keep no state between calls, so
 * they can be called in any order.
 */
using System;

namespace TimeFactorWorkbench;

/// <summary>
/// PedalShortNames is indexed by effect number in the same 0..9 order as the effect cases in Knob.
/// Effect clamps its index into 0..9 before reading the table, so an out-of-range effect shows an
/// end entry instead of throwing: effect 12 reads index 9, "(loop state)", and effect -1 reads
/// index 0, "DIGIDLY".
/// </summary>
public static class TfHints
{
    /// <summary>Short names the pedal's own display uses.</summary>
    public static readonly string[] PedalShortNames =
    {
        "DIGIDLY", "VintDLY", "TapEcho", "ModDly", "DuckDly",
        "BandDly", "FiltPng", "MtaPdly", "Reverse", "(loop state)",
    };

    /// <summary>Plain-English tooltip for a knob, given the selected effect.</summary>
    public static string Knob(int effect, string knob)
    {
        // Holds text for the six knobs whose meaning is the same in most effects. Xnob, Depth,
        // Speed and Filter have no entry here, so they rely entirely on the effect-specific switch
        // below. Any other label yields null so that the fallback chain at the return can move on
        // to the next choice.
        var common = knob switch
        {
            "Mix" => "Mix: balance between your dry signal and the delays "
                   + "(0% = all dry, 100% = all delay).",
            "Dly Mix" => "Dly Mix: balance between Delay A and Delay B. Mono out: 0% = only A, "
                       + "50% = both, 100% = only B. Stereo out: 50% puts A on the left output "
                       + "and B on the right.",
            "Dly Time A" => "Dly Time A: delay time of Delay A, 0 to 3000 ms. With Tempo on, "
                          + "it's a note value of the tempo.",
            "Dly Time B" => "Dly Time B: delay time of Delay B, 0 to 3000 ms. With Tempo on, "
                          + "it's a note value of the tempo.",
            "Fdbk A" => "Fdbk A: how much of Delay A is fed back, 0 to 110%, i.e. the number of "
                      + "repeats. High values can run away (loud!).",
            "Fdbk B" => "Fdbk B: how much of Delay B is fed back, 0 to 110%, i.e. the number of "
                      + "repeats. High values can run away (loud!).",
            _ => null,
        };
        // effect-specific text where it helps
        {
            // Looks up text for each effect index 0..9 with an exact, case-sensitive label match.
            // Most effects only describe the four knobs that change meaning; effect 6 also
            // overrides Fdbk B, and effect 9 overrides all six shared knobs. An unlisted label, or
            // an effect outside 0..9, gives null. For example, effect 2 with "Depth" gives the Wow
            // text, while effect 2 with "Mix" gives null, so the shared Mix text is used.
            string specific = effect switch
            {
                0 => knob switch
                {
                    "Xnob"   => "Xnob / Crossfade: how quickly the delay changes when you move a time "
                              + "knob, 2 to 200 ms. Low = fast, high = smooth.",
                    "Depth"  => "Depth: amount of delay modulation (0 = off, 10 = maximum).",
                    "Speed"  => "Speed: delay modulation rate, 0 to 5 Hz.",
                    "Filter" => "Filter: high-cut on the repeats, 0 (none) to 100 (very dark).",
                    _ => null,
                },
                1 => knob switch
                {
                    "Xnob"   => "Xnob / Bits: resolution from 20 bits down to 5 bits, for the gritty "
                              + "sound of early digital delays.",
                    "Depth"  => "Depth: amount of delay modulation (0 = off, 20 = maximum).",
                    "Speed"  => "Speed: delay modulation rate.",
                    "Filter" => "Filter: band-limits the repeats like old-school delays.",
                    _ => null,
                },
                2 => knob switch
                {
                    "Xnob"   => "Xnob / Saturation: tape saturation, 0 (none) to 10 (maximum): warmth, "
                              + "slight compression and distortion.",
                    "Depth"  => "Depth / Wow: slow pitch wobble of a tape machine, 0 (none) to 10 (maximum).",
                    "Speed"  => "Speed / Flutter: faster tape wobble, 0 (none) to 10 (maximum).",
                    "Filter" => "Filter: tape recorder tone; higher values give a more pronounced tape sound.",
                    _ => null,
                },
                3 => knob switch
                {
                    "Xnob"   => "Xnob / Wave Shape: modulation wave shape. Single shapes move both delays "
                              + "together; double shapes move them in opposite directions.",
                    "Depth"  => "Depth: amount of delay modulation (0 = off, 10 = maximum).",
                    "Speed"  => "Speed: modulation rate, 0 to 5 Hz.",
                    "Filter" => "Filter: high-cut on the repeats, 0 (none) to 100 (very dark).",
                    _ => null,
                },
                4 => knob switch
                {
                    "Xnob"   => "Xnob / Ratio: how much the delay is turned down while you play.",
                    "Depth"  => "Depth / Threshold: how loud you must play before ducking starts (-36 to -66 dB).",
                    "Speed"  => "Speed / Release: how quickly the delay comes back when you stop, "
                              + "500 to 10 ms.",
                    "Filter" => "Filter: high-cut on the repeats, 0 (none) to 100 (very dark).",
                    _ => null,
                },
                5 => knob switch
                {
                    "Xnob"   => "Xnob / Resonance: sharpness of the filter, 0 (subtle) to 10 (dramatic).",
                    "Depth"  => "Depth: how far the filter frequency is swept.",
                    "Speed"  => "Speed: filter sweep rate, 0 to 5 Hz.",
                    "Filter" => "Filter / Type: low pass, band pass or high pass.",
                    _ => null,
                },
                6 => knob switch
                {
                    "Xnob"   => "Xnob / Wave Shape: shape of the filter sweep.",
                    "Depth"  => "Depth: how far the filters are swept.",
                    "Speed"  => "Speed: multiplier for the filter sweep rate.",
                    "Filter" => "Filter / Mix: dry vs. filtered signal going into the ping-pong delay.",
                    "Fdbk B" => "Fdbk B / Slur: in FilterPong this smears (diffuses) the repeats; "
                              + "Fdbk A sets the feedback for both.",
                    _ => null,
                },
                7 => knob switch
                {
                    "Xnob"   => "Xnob / Slur: diffusion of the taps, 0 (none) to 10 (maximum).",
                    "Depth"  => "Depth / Tap Taper: -10 = first tap quietest, 0 = all equal, "
                              + "10 = first tap loudest.",
                    "Speed"  => "Speed / Tap Spacing: 0 = spacing grows, 5 = even, 10 = spacing shrinks.",
                    "Filter" => "Filter: darkens the taps by reducing high frequencies.",
                    _ => null,
                },
                8 => knob switch
                {
                    "Xnob"   => "Xnob / Crossfade: smoothness of the splices, 2 to 200 ms. "
                              + "Low = rhythmic, high = smooth.",
                    "Depth"  => "Depth: amount of modulation (0 = off, 10 = maximum).",
                    "Speed"  => "Speed: modulation rate, 0 to 5 Hz.",
                    "Filter" => "Filter: high-cut, 0 (none) to 100 (very dark).",
                    _ => null,
                },
                9 => knob switch
                {
                    "Mix"        => "Mix: balance between your dry signal and the loop playback.",
                    "Dly Mix"    => "Dly Mix / Record Length: loop length when the loop is empty "
                                  + "(up to 12 s at 1X speed).",
                    "Dly Time A" => "Dly Time A / Play Start: where playback of the loop starts.",
                    "Dly Time B" => "Dly Time B / Play Length: how much of the loop plays from the start point.",
                    "Fdbk A"     => "Fdbk A / Decay: how fast the old loop fades while you overdub "
                                  + "(0% = never, 100% = plays once).",
                    "Fdbk B"     => "Fdbk B / Dub Mode: latch or punch overdubbing, adding to or "
                                  + "replacing the loop.",
                    "Xnob"       => "Xnob / Play Mode: play once, loop, or start playing "
                                  + "automatically when recording ends.",
                    "Depth"      => "Depth / Speed Resolution: how finely the play speed (Speed knob) can be set.",
                    "Speed"      => "Speed / Play Speed: playback speed and direction (negative = reverse).",
                    _ => null,
                },
                _ => null,
            };
            // The order of precedence is effect-specific text, then shared text, then the label
            // itself, so the result is null only when knob is null. For example, effect 12 with
            // "Xnob" finds nothing in either switch and returns "Xnob". Effect 6 with "Fdbk B"
            // returns the Slur text rather than the shared feedback text.
            return specific ?? common ?? knob;
        }
    }

    /// <summary>Tooltip for an effect button: filters the preset list and names the effect as the pedal shows it.</summary>
    public static string Effect(int effect)
        => $"Click to list only the {TfEffects.EffectName(effect)} presets (Pedal Presets tab). "
         + "'Show All Presets' brings the full list back.\n\n"
         + $"The pedal's own display calls it \"{PedalShortNames[Math.Clamp(effect, 0, 9)]}\". "
         + "To change the current sound's delay type, turn the large effect knob.";

    /// <summary>App-side explanation of the pedal's on-screen 8-letter code for a controller.</summary>
    public static string Code(string code, bool aux)
    {
        // Exact codes are tested first. Only PDL and the KB codes change their text depending on
        // aux. FS1 to FS3 take the switch number from the third character, so "FS2" reads '2'. Any
        // code that starts with "KB" uses everything after the first two characters as the knob
        // label, so "KB12" becomes "KNOB 12" and a bare "KB" gives "KNOB " with an empty label.
        // None of the exact codes begin with "KB", so the guard never hides one of them. An
        // unrecognised code is returned unchanged as its own explanation.
        string what = code switch
        {
            "BYP" => "BYPASS\nTurns the effect off so your guitar goes straight through (the same as "
                   + "pressing Active on the pedal when it's on).",
            "ACT" => "MAKE ACTIVE\nTurns the effect on. Unlike Toggle, it never turns it off, so pressing it "
                   + "twice is safe. Useful with a pedalboard that has separate On and Off buttons.",
            "TOG" => "TOGGLE BYPASS / ACTIVE\nEach press switches the effect on or off, like the pedal's "
                   + "Active footswitch.\nThe Workbench's ACTIVE button uses this: set it to C80.",
            "TAP" => "TAP TEMPO\nTap once per beat of the song and the delay time follows your taps, so the "
                   + "echoes land in time with the music.\nThe Workbench's TAP button uses this: set it to C82.",
            "RPT" => "REPEAT (infinite repeat)\nHolds what's in the delay and repeats it forever, so you can "
                   + "play over it. Press again to let it fade out.\nThe Workbench's REPEAT button uses this: "
                   + "set it to C81.",
            "BK+" => "BANK UP\nMoves to the next bank of presets (each bank holds 2 presets). It stops at the "
                   + "highest active bank set on the Utility page.",
            "BK-" => "BANK DOWN\nMoves to the previous bank of presets. It stops at the lowest active bank "
                   + "set on the Utility page.",
            "P/B" => "PLAY / BANK MODE\nSwitches the pedal's footswitches between:\n"
                   + "- Play mode: Active, Repeat and Tap.\n"
                   + "- Bank mode: the left and middle switches load the 2 presets in the bank.",
            "PDL" => aux
                ? "EXPRESSION PEDAL (full value while held)\nWhile the switch is held down, whatever the "
                  + "preset's expression pedal controls jumps to its full setting; let go and it goes back."
                : "EXPRESSION PEDAL\nA controller sent from a MIDI expression pedal acts like a pedal plugged "
                  + "into the TimeFactor's Exp jack: it sweeps whatever the preset assigns to the pedal "
                  + "(for example the Mix or Feedback).",
            "REC" => "LOOPER RECORD\nOnly works in the Looper effect: starts recording a loop (press again to "
                   + "stop recording and play it back).",
            "PLY" => "LOOPER PLAY\nOnly works in the Looper effect: plays the recorded loop.",
            "STP" => "LOOPER STOP\nOnly works in the Looper effect: stops the loop playing (the loop is kept).",
            "MT"  => "LOOPER EMPTY\nOnly works in the Looper effect: erases the loop so you can record a new one.",
            "DIR" => "LOOPER DIRECTION\nOnly works in the Looper effect: plays the loop backwards or forwards.",
            "OCT" => "LOOPER OCTAVE\nOnly works in the Looper effect: plays the loop at half speed "
                   + "(an octave down) or normal speed.",
            "FS1" or "FS2" or "FS3" => $"ALTERNATE SWITCH {code[2]}\nActs like footswitch {code[2]} "
                   + "(1 = left, 2 = middle, 3 = right) in the mode the pedal is NOT in. In Bank mode it "
                   + "works as the Play-mode switch (Active, Repeat, Tap); in Play mode as the Bank-mode "
                   + "switch. So you can use both sets of functions without switching modes.",
            _ when code.StartsWith("KB") => aux
                ? $"KNOB {code[2..]}\nEach press flips this knob between two settings "
                  + "(its minimum and maximum, which are set on the pedal: System Mode > AUX SW). "
                  + "Use it to jump between, for example, a short and a long delay."
                : $"KNOB {code[2..]}\nA controller turns this knob remotely, for example from an expression "
                  + "pedal or a knob on a MIDI controller. It sweeps between the knob's minimum and "
                  + "maximum (set on the pedal: System Mode > MIDI > RCV CTL).",
            _ => code,
        };
        // The usage paragraph depends only on aux, not on the code. It starts with two newlines so
        // it reads as a separate block under the explanation. It is also appended to unrecognised
        // codes, so every result ends with instructions on how to assign the function.
        string how = aux
            ? "\n\nHow to use it: plug a footswitch into the Aux Switch jack on the back of the TimeFactor, "
              + "choose which contact it uses (Tip, Ring or Tip+Ring; a single footswitch uses Tip), then "
              + "click Send to Pedal. '---' means no switch does this."
            : "\n\nHow to use it: choose a controller number (C0-C99), then click Send to Pedal. "
              + "Set the same number on the button or pedal of your MIDI controller (FCB1010, keyboard, DAW...). "
              + "For example, choose C25 here and a button that sends CC 25 will do this. '---' means nothing does this.";
        // The result is always the explanation followed by the usage paragraph. For an unknown
        // code such as "XYZ", this gives "XYZ" followed by the instructions for the chosen input
        // type.
        return what + how;
    }
}
