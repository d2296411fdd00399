namespace TimeFactorWorkbench;

/// <summary>
/// A software pedal that takes what TfMidi would send over MIDI; it answers through
/// TfMidi.InjectSysex, so its replies take the normal receive path.
/// </summary>
public interface ITfSimulator
{
    void Sysex(byte[] message);
    void ControlChange(int channel, int controller, int value);
    void ProgramChange(int channel, int program);
}
