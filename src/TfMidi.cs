using System;
using System.Collections.Generic;
using System.Linq;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;

namespace TimeFactorWorkbench;

/// <summary>
/// MIDI transport: SysEx in/out, CC and Program Change on the TimeFactor's USB MIDI.
/// </summary>
public sealed class TfMidi : IDisposable
{
    /// <summary>
    /// Both ports are null until Open succeeds and again after Close; IsOpen also counts a
    /// simulator as connected.
    /// </summary>
    private InputDevice? input;
    private OutputDevice? output;

    /// <summary>
    /// DryWetMidi raises these from its input event handler, so subscribers may be called off the
    /// UI thread.
    /// </summary>
    public event Action<TfPatch>? PatchReceived;
    public event Action<int>? ProgramChangeReceived;
    public event Action<byte[]>? SysexReceived;

    public string? InputName => input?.Name;
    public string? OutputName => output?.Name;
    public bool IsOpen => (input is not null && output is not null) || Simulator is not null;

    /// <summary>Software pedal for UI testing; when set, sends go to it instead of MIDI.</summary>
    public ITfSimulator? Simulator { get; set; }

    /// <summary>
    /// GetAll opens a handle per device, so each one is disposed as soon as its name has been read.
    /// </summary>
    public static List<string> InputNames() => InputDevice.GetAll().Select(d => { var n = d.Name; d.Dispose(); return n; }).ToList();
    public static List<string> OutputNames() => OutputDevice.GetAll().Select(d => { var n = d.Name; d.Dispose(); return n; }).ToList();

    /// <summary>Best guess at the TimeFactor port: its own name, then Eventide, then "Factor".</summary>
    public static string? GuessPort(IEnumerable<string> names)
        => names.FirstOrDefault(n => n.Contains("TimeFactor", StringComparison.OrdinalIgnoreCase))
        ?? names.FirstOrDefault(n => n.Contains("Eventide", StringComparison.OrdinalIgnoreCase))
        ?? names.FirstOrDefault(n => n.Contains("Factor", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any ports already open are released first, so calling Open again switches devices without
    /// leaking handles. If GetByName throws for the output, the input stays open and listening.
    /// </summary>
    public void Open(string inputName, string outputName)
    {
        Close();
        input = InputDevice.GetByName(inputName);
        // The handler is attached before listening starts, so no incoming event is missed.
        input.EventReceived += OnEvent;
        input.StartEventsListening();
        output = OutputDevice.GetByName(outputName);
    }

    public void Close()
    {
        if (input is not null)
        {
            // A failure while stopping is ignored so the device is still unhooked and disposed.
            try { input.StopEventsListening(); } catch { }
            input.EventReceived -= OnEvent;
            input.Dispose();
            input = null;
        }
        if (output is not null)
        {
            output.Dispose();
            output = null;
        }
    }

    /// <summary>Feed a SysEx dump through the normal receive path (used by the simulator).</summary>
    public void InjectSysex(byte[] full)
    {
        SysexReceived?.Invoke(full);
        var patch = TfPatch.FromSysex(full);
        if (patch != null) PatchReceived?.Invoke(patch);
    }

    /// <summary>
    /// Only SysEx and Program Change are handled; every other incoming event is dropped.
    /// </summary>
    private void OnEvent(object? sender, MidiEventReceivedEventArgs e)
    {
        if (e.Event is NormalSysExEvent sysex)
        {
            // DryWetMidi strips the leading F0 from SysEx data, so it is put back to hand
            // listeners the same framing that ToSysex produces. FromSysex accepts it either way.
            var full = new byte[sysex.Data.Length + 1];
            full[0] = 0xF0;
            Array.Copy(sysex.Data, 0, full, 1, sysex.Data.Length);
            SysexReceived?.Invoke(full);
            var patch = TfPatch.FromSysex(full);
            if (patch != null) PatchReceived?.Invoke(patch);
        }
        else if (e.Event is ProgramChangeEvent pc)
        {
            ProgramChangeReceived?.Invoke(pc.ProgramNumber);
        }
    }

    /// <summary>
    /// The message may come with or without a leading F0: one is removed if present because the
    /// library adds its own. The caller keeps the trailing F7.
    /// </summary>
    public void SendSysex(byte[] message)
    {
        if (Simulator != null) { Simulator.Sysex(message); return; }
        if (output is null) throw new InvalidOperationException("The TimeFactor isn't connected.");
        int start = message[0] == 0xF0 ? 1 : 0;
        var data = new byte[message.Length - start];
        Array.Copy(message, start, data, 0, data.Length);
        output.SendEvent(new NormalSysExEvent(data));
    }

    /// <summary>Send a CC on the pedal's RCV CTL channel (the MIDI channel the pedal listens on).</summary>
    public void SendCC(int channel, int controller, int value)
    {
        if (Simulator != null) { Simulator.ControlChange(channel, controller, value); return; }
        if (output is null) throw new InvalidOperationException("The TimeFactor isn't connected.");
        // The channel is 1-based (1..16) and shifted to the 0..15 wire value. Controller, value
        // and channel are clamped rather than rejected, so 200 goes out as 127.
        output.SendEvent(new ControlChangeEvent((SevenBitNumber)Math.Clamp(controller, 0, 127),
                                                (SevenBitNumber)Math.Clamp(value, 0, 127))
        { Channel = (FourBitNumber)Math.Clamp(channel - 1, 0, 15) });
    }

    /// <summary>Send a Program Change on the pedal's RCV CTL channel (recall a SysEx preset by number).</summary>
    public void SendProgramChange(int channel, int program)
    {
        if (Simulator != null) { Simulator.ProgramChange(channel, program); return; }
        if (output is null) throw new InvalidOperationException("The TimeFactor isn't connected.");
        // The program number is clamped to 0..127, and the channel is mapped from 1..16 the same
        // way as in SendCC.
        output.SendEvent(new ProgramChangeEvent((SevenBitNumber)Math.Clamp(program, 0, 127))
        { Channel = (FourBitNumber)Math.Clamp(channel - 1, 0, 15) });
    }

    public void Dispose() => Close();
}
