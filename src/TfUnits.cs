using System;
using System.Globalization;
namespace TimeFactorWorkbench;

/// <summary>
/// Effect-aware readouts for the front panel. The unit reports 0-100%; where an effect and knob
/// have a known scale the value is shown in it, otherwise as a percentage.
/// </summary>
public static class TfUnits
{
    /// <summary>Scales a 0..1 fraction onto low..high.</summary>
    static string Scale(double low, double high, string fmt, double p)
        => (low + (high - low) * Math.Clamp(p, 0, 1)).ToString(fmt, CultureInfo.InvariantCulture);

    /// <summary>
    /// Takes the raw value, not the clamped fraction, so 120 prints "120%". It rounds to a whole
    /// number.
    /// </summary>
    static string Pct(double pct) => $"{pct:0}%";

    /// <summary>Formats one knob's value for the given effect index and knob name.</summary>
    public static string Format(int effect, string knob, double pct, double? pedal)
    {
        // Scale gets this 0..1 fraction and scales it linearly. A reversed range counts down, e.g.
        // effect 1 Xnob at 40%: 20 + (5 - 20) * 0.4 = 14 bits; effect 4 Depth at 50%: -36 + (-30)
        // * 0.5 = -51 dB.
        double p = Math.Clamp(pct, 0, 100) / 100.0;
        // Shared knob names match first, then effect 9 shows everything as a percentage, then the
        // per-effect tables apply. For effect 5 Filter, 33% is Low Pass and 34% is Band Pass,
        // because 0.33 < 1/3.
        return knob switch
        {
            "Mix" => Pct(pct),
            "Dly Time A" or "Dly Time B" => effect == 9 ? Pct(pct) : Scale(0, 3000, "0", p) + " ms",
            "Fdbk A"   => effect == 9 ? Scale(0, 100, "0", p) + "%" : Scale(0, 110, "0", p) + "%",
            "Fdbk B"   => effect is 6 or 9 ? Pct(pct) : Scale(0, 110, "0", p) + "%",
            "Dly Mix"  => effect == 9 ? Pct(pct) : Scale(0, 100, "0", p) + "%",
            _ when effect == 9 => Pct(pct),
            _ => effect switch
            {
                0 or 8 => knob switch
                {
                    "Xnob"   => Scale(2, 200, "0", p) + " ms",
                    "Depth"  => Scale(0, 10, "0.0", p),
                    "Speed"  => Scale(0, 5, "0.00", p) + " Hz",
                    "Filter" => Scale(0, 100, "0", p),
                    _        => Pct(pct),
                },
                1 => knob switch
                {
                    "Xnob"  => Scale(20, 5, "0", p) + " bits",
                    "Depth" => Scale(0, 20, "0.0", p),
                    _       => Pct(pct),
                },
                2 => knob switch
                {
                    "Xnob"   => Scale(0, 10, "0.0", p),
                    "Depth"  => Scale(0, 10, "0.0", p),
                    "Speed"  => Scale(0, 10, "0.0", p),
                    "Filter" => Scale(0, 100, "0", p),
                    _        => Pct(pct),
                },
                3 => knob switch
                {
                    "Depth"  => Scale(0, 10, "0.0", p),
                    "Speed"  => Scale(0, 5, "0.00", p) + " Hz",
                    "Filter" => Scale(0, 100, "0", p),
                    _        => Pct(pct),
                },
                4 => knob switch
                {
                    "Depth"  => Scale(-36, -66, "0", p) + " dB",
                    "Speed"  => Scale(500, 10, "0", p) + " ms",
                    "Filter" => Scale(0, 100, "0", p),
                    _        => Pct(pct),
                },
                5 => knob switch
                {
                    "Xnob"   => Scale(0, 10, "0.0", p),
                    "Speed"  => Scale(0, 5, "0.00", p) + " Hz",
                    "Filter" => p < 1.0/3 ? "Low Pass" : p < 2.0/3 ? "Band Pass" : "Hi Pass",
                    _        => Pct(pct),
                },
                7 => knob switch
                {
                    "Xnob"  => Scale(0, 10, "0.0", p),
                    "Depth" => Scale(-10, 10, "0", p),
                    "Speed" => Scale(0, 10, "0.0", p),
                    _       => Pct(pct),
                },
                _ => Pct(pct),
            },
        };
    }

}
