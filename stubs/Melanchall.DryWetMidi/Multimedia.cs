// Stand-in for the DryWetMidi package, which NuGet doesn't serve here: only the members
// TimeFactorWorkbench's TfMidi calls, written from those calls. Ports are ALSA's raw MIDI
// device files, /dev/snd/midiC<card>D<device>, read and written through libc.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Multimedia;

public sealed class MidiEventReceivedEventArgs : EventArgs
{
    public MidiEventReceivedEventArgs(MidiEvent midiEvent) => Event = midiEvent;
    public MidiEvent Event { get; }
}

public sealed class InputDevice : IDisposable
{
    private readonly string path;
    private int fd = -1;
    private Thread? reader;
    private volatile bool listening;

    private InputDevice(RawMidi.Port port) { path = port.Path; Name = port.Name; }

    public string Name { get; }
    public event EventHandler<MidiEventReceivedEventArgs>? EventReceived;

    /// <summary>Every raw MIDI port; none is opened until GetByName.</summary>
    public static ICollection<InputDevice> GetAll() => RawMidi.Ports().Select(p => new InputDevice(p)).ToList();

    public static InputDevice GetByName(string name)
    {
        var device = new InputDevice(RawMidi.Find(name));
        device.fd = RawMidi.Open(device.path, RawMidi.ReadOnly);
        return device;
    }

    public void StartEventsListening()
    {
        if (listening || fd < 0) return;
        listening = true;
        reader = new Thread(Read) { IsBackground = true, Name = "MIDI in: " + Name };
        reader.Start();
    }

    /// <summary>The reader polls with a short timeout, so it sees the flag and ends within that time.</summary>
    public void StopEventsListening()
    {
        listening = false;
        if (reader != null && reader != Thread.CurrentThread) reader.Join();
        reader = null;
    }

    public void Dispose()
    {
        StopEventsListening();
        if (fd >= 0) RawMidi.close(fd);
        fd = -1;
    }

    private void Read()
    {
        var parser = new MidiParser();
        var buffer = new byte[256];
        while (listening)
        {
            if (!RawMidi.Wait(fd, RawMidi.PollIn, 100)) continue;
            int n = RawMidi.read(fd, buffer, buffer.Length);
            // A port that is gone (the cable pulled) ends the reading; a read with nothing in it
            // is only a wake-up.
            if (n < 0 && Marshal.GetLastPInvokeError() is not (RawMidi.EAGAIN or RawMidi.EINTR)) break;
            for (int i = 0; i < n; i++)
                if (parser.Feed(buffer[i]) is { } midiEvent)
                    EventReceived?.Invoke(this, new MidiEventReceivedEventArgs(midiEvent));
        }
    }
}

public sealed class OutputDevice : IDisposable
{
    private readonly string path;
    private int fd = -1;

    private OutputDevice(RawMidi.Port port) { path = port.Path; Name = port.Name; }

    public string Name { get; }

    public static ICollection<OutputDevice> GetAll() => RawMidi.Ports().Select(p => new OutputDevice(p)).ToList();

    public static OutputDevice GetByName(string name)
    {
        var device = new OutputDevice(RawMidi.Find(name));
        device.fd = RawMidi.Open(device.path, RawMidi.WriteOnly);
        return device;
    }

    public void SendEvent(MidiEvent midiEvent)
    {
        if (fd < 0) throw new InvalidOperationException($"The MIDI output {Name} isn't open.");
        var bytes = midiEvent.Bytes;
        for (int sent = 0; sent < bytes.Length;)
        {
            int n = RawMidi.write(fd, bytes[sent..], bytes.Length - sent);
            if (n >= 0) { sent += n; continue; }
            int errno = Marshal.GetLastPInvokeError();
            // The port's buffer is full: wait until it takes more (a long SysEx can fill it).
            if (errno is RawMidi.EAGAIN or RawMidi.EINTR) { RawMidi.Wait(fd, RawMidi.PollOut, 1000); continue; }
            throw new IOException($"Couldn't write to {Name}: {Marshal.GetPInvokeErrorMessage(errno)}");
        }
    }

    public void Dispose()
    {
        if (fd >= 0) RawMidi.close(fd);
        fd = -1;
    }
}

/// <summary>Turns the byte stream from a port into SysEx, Control Change and Program Change
/// events (running status included); every other message is skipped.</summary>
internal sealed class MidiParser
{
    private readonly List<byte> sysex = new();
    private bool inSysex;
    private byte status;
    private byte first;
    private bool haveFirst;

    public MidiEvent? Feed(byte b)
    {
        // Real-time bytes (clock and the like) may come anywhere, even inside a SysEx.
        if (b >= 0xF8) return null;
        if (b == 0xF0) { inSysex = true; sysex.Clear(); status = 0; return null; }
        if (b == 0xF7)
        {
            if (!inSysex) return null;
            inSysex = false;
            sysex.Add(b);
            return new NormalSysExEvent(sysex.ToArray());
        }
        if (b >= 0x80)
        {
            // Any other status ends a SysEx cut short; system common messages cancel running status.
            inSysex = false;
            status = b < 0xF0 ? b : (byte)0;
            haveFirst = false;
            return null;
        }
        if (inSysex) { sysex.Add(b); return null; }

        var channel = (FourBitNumber)(byte)(status & 0x0F);
        switch (status & 0xF0)
        {
            case 0xC0:
                return new ProgramChangeEvent((SevenBitNumber)b) { Channel = channel };
            case 0xB0 when !haveFirst:
                first = b;
                haveFirst = true;
                return null;
            case 0xB0:
                haveFirst = false;
                return new ControlChangeEvent((SevenBitNumber)first, (SevenBitNumber)b) { Channel = channel };
            default:
                return null;
        }
    }
}

internal static class RawMidi
{
    internal sealed record Port(string Path, string Name);

    public const int ReadOnly = 0, WriteOnly = 1;
    private const int NonBlock = 0x800;
    public const short PollIn = 1, PollOut = 4;
    public const int EINTR = 4, EAGAIN = 11;

    /// <summary>Each port is named by its card's id (what the card calls itself, e.g. TimeFactor)
    /// where /proc/asound has it, with the file's name to tell a card's ports apart.</summary>
    public static List<Port> Ports()
    {
        if (!Directory.Exists("/dev/snd")) return new List<Port>();
        return Directory.GetFiles("/dev/snd", "midiC*D*").Order().Select(path =>
        {
            string file = Path.GetFileName(path);
            var card = Regex.Match(file, @"^midiC(\d+)D\d+$").Groups[1].Value;
            string idFile = $"/proc/asound/card{card}/id";
            string? id = File.Exists(idFile) ? File.ReadAllText(idFile).Trim() : null;
            return new Port(path, string.IsNullOrEmpty(id) ? file : $"{id} ({file})");
        }).ToList();
    }

    public static Port Find(string name) => Ports().FirstOrDefault(p => p.Name == name)
        ?? throw new ArgumentException($"There's no MIDI port called \"{name}\".");

    /// <summary>Opened without blocking, so a port that another program holds fails at once.</summary>
    public static int Open(string path, int access)
    {
        int fd = open(path, access | NonBlock);
        if (fd < 0) throw new IOException($"Couldn't open {path}: {Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError())}");
        return fd;
    }

    /// <summary>True when the port is ready for the given poll events within the timeout.</summary>
    public static bool Wait(int fd, short events, int timeoutMs)
    {
        var pfd = new PollFd { Fd = fd, Events = events };
        return poll(ref pfd, 1, timeoutMs) > 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Events; public short Revents; }

    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] public static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] public static extern int read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] public static extern int write(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, nuint count, int timeoutMs);
}
