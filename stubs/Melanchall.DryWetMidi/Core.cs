// Stand-in for the DryWetMidi package, which NuGet doesn't serve here: only the members
// TimeFactorWorkbench's TfMidi calls, written from those calls.
using Melanchall.DryWetMidi.Common;

namespace Melanchall.DryWetMidi.Core;

/// <summary>One MIDI message; Bytes is what goes on the wire.</summary>
public abstract class MidiEvent
{
    internal abstract byte[] Bytes { get; }
}

/// <summary>A SysEx message. Data is everything after the leading F0, the closing F7 included.</summary>
public sealed class NormalSysExEvent : MidiEvent
{
    public NormalSysExEvent(byte[] data) => Data = data;
    public byte[] Data { get; }
    internal override byte[] Bytes => [0xF0, .. Data];
}

public sealed class ControlChangeEvent : MidiEvent
{
    public ControlChangeEvent(SevenBitNumber controlNumber, SevenBitNumber controlValue)
    {
        ControlNumber = controlNumber;
        ControlValue = controlValue;
    }

    public SevenBitNumber ControlNumber { get; }
    public SevenBitNumber ControlValue { get; }
    public FourBitNumber Channel { get; set; }
    internal override byte[] Bytes => [(byte)(0xB0 | Channel), ControlNumber, ControlValue];
}

public sealed class ProgramChangeEvent : MidiEvent
{
    public ProgramChangeEvent(SevenBitNumber programNumber) => ProgramNumber = programNumber;
    public SevenBitNumber ProgramNumber { get; }
    public FourBitNumber Channel { get; set; }
    internal override byte[] Bytes => [(byte)(0xC0 | Channel), ProgramNumber];
}
