// Stand-in for the DryWetMidi package, which NuGet doesn't serve here: only the members
// TimeFactorWorkbench's TfMidi calls, written from those calls.
using System;

namespace Melanchall.DryWetMidi.Common;

/// <summary>A MIDI data value, 0 to 127.</summary>
public readonly struct SevenBitNumber
{
    private readonly byte value;

    public SevenBitNumber(byte value)
    {
        if (value > 127) throw new ArgumentOutOfRangeException(nameof(value), value, "A seven-bit number is 0 to 127.");
        this.value = value;
    }

    public static explicit operator SevenBitNumber(byte value) => new(value);
    public static implicit operator byte(SevenBitNumber number) => number.value;
    public override string ToString() => value.ToString();
}

/// <summary>A MIDI channel on the wire, 0 to 15.</summary>
public readonly struct FourBitNumber
{
    private readonly byte value;

    public FourBitNumber(byte value)
    {
        if (value > 15) throw new ArgumentOutOfRangeException(nameof(value), value, "A four-bit number is 0 to 15.");
        this.value = value;
    }

    public static explicit operator FourBitNumber(byte value) => new(value);
    public static implicit operator byte(FourBitNumber number) => number.value;
    public override string ToString() => value.ToString();
}
