using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
namespace TimeFactorWorkbench;

/// <summary>
/// A SETUP image held as its text lines. The C_ line carries the checksum: the sum of every
/// hex value on the lines between [SYSTEM] and it, mod 65536.
/// </summary>
public class TfSetup
{
    public byte[] Raw { get; }
    public const byte SysvarsWant = 0x4C, SysvarsDump = 0x4D;
    private readonly List<string> lines;
    private readonly byte sysexId;

    public const int RcvCtlLine = 1, RcvCtlTap = 15, RcvCtlRepeat = 16, RcvCtlToggle = 67;
    public const int XmtChannelLine = 1, XmtChannelIndex = 8;
    public const int FlagsLine = 3, ClkIn = 10, CtlXmt = 11, PgmXmt = 12, ClkOut = 18, ClkFlt = 19;

    private TfSetup(List<string> lines, byte id, byte[] raw) { this.lines = lines; sysexId = id; Raw = raw; }

    /// <summary>
    /// Accepts a dump with or without the leading 0xF0. Returns null if it is shorter than 10
    /// bytes, if the maker/model bytes or the dump command byte do not match, or if the text does
    /// not start with [SYSTEM]. Byte k+2 is the device id, and it is reused when the image is
    /// rebuilt.
    /// </summary>
    public static TfSetup? FromSysex(byte[] data)
    {
        if (data == null || data.Length < 10) return null;
        int k = data[0] == 0xF0 ? 1 : 0;
        if (data[k] != TfPatch.Eventide || data[k + 1] != TfPatch.H4000 || data[k + 3] != SysvarsDump) return null;
        int start = k + 4, end = data.Length;
        while (end > start && (data[end - 1] == 0xF7 || data[end - 1] == 0)) end--;
        // Trailing 0xF7 and 0x00 bytes are already cut off. CRLF is folded to LF so no line keeps
        // a stray '\r', and blank lines at the end are dropped.
        var lines = Encoding.ASCII.GetString(data, start, end - start).Replace("\r\n", "\n")
                             .Split('\n').ToList();
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        if (lines.Count < 3 || !lines[0].StartsWith("[SYSTEM]")) return null;
        return new TfSetup(lines, data[k + 2], data);
    }

    public static byte[] RequestMessage(byte sysexId = 1)
        => new byte[] { 0xF0, TfPatch.Eventide, TfPatch.H4000, sysexId, SysvarsWant, 0xF7 };

    // Line 0 is "[SYSTEM] <firmware> <product code>"; the firmware is the token holding a dot.
    public string Firmware => lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                      .FirstOrDefault(t => t.Contains('.')) ?? "unknown";
    public string ProductCode { get {
        var t = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return t.Length < 3 ? "" : string.Join(" ", t.Skip(2));
    }}
    private int ChecksumLine => lines.FindIndex(l => l.StartsWith("C_"));
    /// <summary>
    /// If there is no C_ line, FindIndex gives -1 and the list indexer throws.
    /// </summary>
    public int StoredChecksum => int.Parse(lines[ChecksumLine].Substring(2), NumberStyles.HexNumber);

    /// <summary>Sum of every header value before the checksum line, mod 65536.</summary>
    public int ComputeChecksum()
    {
        long s = 0;
        // Starts at line 1 so the [SYSTEM] text is left out. Every token must be hex or Parse
        // throws. With no C_ line the loop never runs and the result is 0.
        for (int l = 1; l < ChecksumLine; l++)
            foreach (var t in lines[l].Split(' ', StringSplitOptions.RemoveEmptyEntries))
                s += long.Parse(t, NumberStyles.HexNumber);
        // Keeps the low 16 bits, e.g. 0xFFFF + 0x0002 = 0x10001 gives 0x0001.
        return (int)(s & 0xFFFF);
    }
    public bool ChecksumOk => StoredChecksum == ComputeChecksum();

    // Line index into the image ([SYSTEM] is line 0), 0-based value index.
    public int GetValue(int line, int index)
        => int.Parse(lines[line].Split(' ', StringSplitOptions.RemoveEmptyEntries)[index], NumberStyles.HexNumber);

    /// <summary>
    /// Returns a new image and leaves this one unchanged. The value is written as unpadded
    /// lowercase hex (26 becomes "1a"). Runs of spaces on the edited line collapse to single
    /// spaces.
    /// </summary>
    public TfSetup WithValue(int line, int index, int value)
    {
        var l = new List<string>(lines);
        var t = l[line].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        t[index] = value.ToString("x");
        // Preserve a trailing space on the line.
        bool trail = l[line].EndsWith(" ");
        l[line] = string.Join(" ", t) + (trail ? " " : "");

        // This throwaway instance only lets BuildSysex checksum the edited lines. Its Raw is never
        // read.
        var temp = new TfSetup(l, sysexId, null!);
        return new TfSetup(l, sysexId, temp.BuildSysex());
    }

    private byte[] BuildSysex()
    {
        int loc = ChecksumLine;
        var l = new List<string>(lines);
        // The fresh checksum goes into a copy, so lines keeps its own C_ text.
        l[loc] = "C_" + ComputeChecksum().ToString("x");
        // The frame ends with a 0x00 followed by the end-of-exclusive byte.
        var b = new List<byte> { 0xF0, TfPatch.Eventide, TfPatch.H4000, sysexId, SysvarsDump };
        // Lines are joined with CRLF, and the last line also ends in CRLF.
        b.AddRange(Encoding.ASCII.GetBytes(string.Join("\r\n", l) + "\r\n"));
        b.Add(0x00);
        b.Add(0xF7);
        return b.ToArray();
    }

    public byte[] Rebuild() => BuildSysex();

    // ---- named settings ---------------------------------------------------------
    public static readonly (int line, int index) RcvChannel  = (1, 3);
    public static readonly (int line, int index) BypassType  = (1, 0);
    public static readonly (int line, int index) KillDry     = (3, 3);
    public static readonly (int line, int index) GlobalMix   = (3, 13);
    public static readonly (int line, int index) GlobalTempo = (3, 16);
    public static readonly (int line, int index) KnobMode    = (1, 69);
    public static readonly (int line, int index) Spillover   = (1, 73);
    public static readonly (int line, int index) HighestBank = (1, 10);
    public static readonly (int line, int index) LowestBank  = (1, 6);
    public static readonly (int line, int index) PedalLock   = (3, 20);

    /// <summary>Values that legitimately change at run time and must not count as artist edits.</summary>
    public static readonly (int line, int index)[] Volatile = { (2, 1), (3, 2), (3, 7) };

    public int Get((int line, int index) at) => GetValue(at.line, at.index);
    public TfSetup With((int line, int index) at, int value) => WithValue(at.line, at.index, value);
    public bool IsVolatile(int line, int index) => Volatile.Contains((line, index));

    /// <summary>
    /// Compares only lines both images share, skipping [SYSTEM] and this image's C_ line. A value
    /// present on one side only shows as "-". Positions are 0-based within each line. Without
    /// compareData the run-time values (Volatile) are left out.
    /// </summary>
    public List<string> Differences(TfSetup other, bool compareData = true)
    {
        var d = new List<string>();
        for (int l = 1; l < Math.Min(lines.Count, other.lines.Count); l++)
        {
            if (lines[l].StartsWith("C_")) continue;
            var a = lines[l].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var b = other.lines[l].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                var x = i < a.Length ? a[i] : "-"; var y = i < b.Length ? b[i] : "-";
                if (x == y) continue;
                if (!compareData && IsVolatile(l, i)) continue;
                d.Add($"line {l}, value {i}: {x} -> {y}");
            }
        }
        return d;
    }
}

/// <summary>Applies the settings window's assignments to a setup image.</summary>
public static class TfSetupExtensions
{
    internal static TfSetup WithAssignments(this TfSetup s, SettingsWindow w) => w.ApplyAssignments(s);
}
