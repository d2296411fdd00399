using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TimeFactorWorkbench;

/// <summary>
/// A TimeFactor preset exactly as it travels over MIDI SysEx: lines of program text,
/// with the effect and knobs on line 1, the pedal values just above the C_ checksum
/// line and the name just below it.
/// </summary>
public class TfPatch
{
    /// <summary>
    /// Header bytes that FromSysex checks and ToSysex writes: manufacturer, model, then a device
    /// id, then the command byte.
    /// </summary>
    public const byte Eventide = 0x1C;
    public const byte H4000 = 0x70;
    public const byte ProgramWant = 0x4E;       // 'N' : host asks for a program
    public const byte ProgramDump = 0x4F;       // 'O' : program dump

    /// <summary>
    /// The highest knob value SetKnob will store, written to the line in lowercase hex as "7fe0".
    /// </summary>
    public const int KnobMax = 32736;           // 7FE0
    public const int MaxNameLength = 10;

    /// <summary>
    /// Lines are kept without their CR/LF. Line 0 is left untouched; line 1 holds the effect
    /// followed by the knobs.
    /// </summary>
    private readonly List<string> lines;        // source of truth, edited in place
    private readonly byte sysexId;               // device id byte from the last dump; replies echo it

    private TfPatch(List<string> lines, byte sysexId)
    {
        this.lines = lines;
        this.sysexId = sysexId;
    }

    /// <summary>Parse one SysEx message (with or without F0/F7) into a patch.</summary>
    public static TfPatch? FromSysex(byte[] data)
    {
        // Ten bytes is the shortest input the header and a body are read from; anything shorter,
        // or null, is rejected instead of indexed.
        if (data is null || data.Length < 10) return null;
        int i = data[0] == 0xF0 ? 1 : 0;
        if (data[i] != Eventide || data[i + 1] != H4000 || data[i + 3] != ProgramDump)
            return null;
        byte sysexId = data[i + 2];
        i += 4;
        int end = data.Length;
        while (end > i && (data[end - 1] == 0xF7 || data[end - 1] == 0)) end--;
        var text = Encoding.ASCII.GetString(data, i, end - i).Replace("\r\n", "\n");
        var lines = new List<string>(text.Split('\n'));
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        if (lines.Count < 7) return null;
        var patch = new TfPatch(lines, sysexId);
        // The knob line must carry at least 11 fields; a shorter one would shift every value
        // once the patch is written back.
        if (patch.ValuesLine.Length < 11) return null;
        return patch;
    }

    public static TfPatch? FromFile(string path) => FromSysex(File.ReadAllBytes(path));

    /// <summary>True when the two patches have identical bytes (name included).</summary>
    public bool SameSound(TfPatch other) => other != null && ToSysex().AsSpan().SequenceEqual(other.ToSysex());

    /// <summary>
    /// A value from the pedal line (the line above the checksum), or null when the slot is
    /// missing or holds no value.
    /// </summary>
    public double? PedalValue(int slot)
    {
        // Needs a checksum line at index 1 or later, so that a pedal line sits above it.
        int cs = ChecksumLineIndex;
        if (cs < 1) return null;
        var parts = lines[cs - 1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (slot < 0 || slot >= parts.Length) return null;
        // Values of 65000 and up count as no value.
        return double.TryParse(parts[slot], NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v < 65000
            ? v : null;
    }

    /// <summary>Copy another patch's pedal value line.</summary>
    public void CopyPedalValues(TfPatch from)
    {
        int tgt = ChecksumLineIndex, src = from.ChecksumLineIndex;
        if (tgt < 1 || src < 1) return;
        // The checksum is recomputed at once, because the pedal line is part of the sum.
        lines[tgt - 1] = from.lines[src - 1];
        lines[tgt] = "C_" + ComputeChecksum().ToString("x");
    }

    /// <summary>Deep copy.</summary>
    public TfPatch Clone() => new(new List<string>(lines), sysexId);

    /// <summary>
    /// Lines 1 are rebuilt with a single leading space before the values, matching the format the
    /// setters write back.
    /// </summary>
    private string[] ValuesLine => lines[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    private int ChecksumLineIndex => lines.FindIndex(l => l.StartsWith("C_"));

    /// <summary>Selected effect 0..9.</summary>
    public int Effect
    {
        // Values are hex text, so "a" reads as effect 10. The getter doesn't clamp; only the
        // setter limits the value to 0..9.
        get => int.Parse(ValuesLine[0], NumberStyles.HexNumber);
        set
        {
            var vals = ValuesLine;
            vals[0] = Math.Clamp(value, 0, 9).ToString("x");
            lines[1] = " " + string.Join(" ", vals);
        }
    }

    /// <summary>
    /// Knob slot 0 is field 1, because field 0 holds the effect. A slot past the end of the line
    /// throws.
    /// </summary>
    public int GetKnob(int slot) => int.Parse(ValuesLine[1 + slot], NumberStyles.HexNumber);

    public void SetKnob(int slot, int value)
    {
        var vals = ValuesLine;
        vals[1 + slot] = Math.Clamp(value, 0, KnobMax).ToString("x");
        lines[1] = " " + string.Join(" ", vals);
    }

    /// <summary>
    /// The preset name that shows on the pedal: the line just under the checksum.
    /// Up to 10 characters, A-Z a-z 0-9 space hyphen. Setting this rewrites that line but
    /// leaves the checksum alone, which is fine: it doesn't cover the name.
    /// </summary>
    public string Name
    {
        get
        {
            int cs = ChecksumLineIndex;
            // With no name line, or no checksum line, the name reads as an empty string.
            return cs >= 0 && cs + 1 < lines.Count ? lines[cs + 1].Trim() : "";
        }
        set
        {
            int cs = ChecksumLineIndex;
            if (cs < 0) return;
            string name = CleanName(value);
            if (cs + 1 < lines.Count) lines[cs + 1] = name;
            else lines.Add(name);
        }
    }

    /// <summary>Normalise to what the pedal will display: 10 chars of A-Z a-z 0-9 space hyphen.</summary>
    public static string CleanName(string? name)
    {
        var sb = new StringBuilder();
        foreach (char c in name ?? "")
        {
            // Characters outside the allowed set are skipped, not replaced, and don't count toward
            // the 10.
            if (c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or ' ' or '-') sb.Append(c);
            if (sb.Length == MaxNameLength) break;
        }
        string result = sb.ToString().Trim();
        // A name made only of skipped characters or spaces becomes "Patch", so the pedal never
        // gets an empty name.
        return result.Length == 0 ? "Patch" : result;
    }

    // ---- checksum ---------------------------------------------------------

    /// <summary>The C_ hex value as the pedal wrote it; -1 when there is no checksum line.</summary>
    public int StoredChecksum
    {
        get
        {
            int cs = ChecksumLineIndex;
            return cs >= 0 ? int.Parse(lines[cs][2..], NumberStyles.HexNumber) : -1;
        }
    }

    /// <summary>Sum of the knob lines: float lines cast to int, hex lines as integers, 16 bits.</summary>
    public int ComputeChecksum()
    {
        int cs = ChecksumLineIndex;
        long sum = 0;
        // Sums lines 1 up to the checksum, leaving out line 0 and the name. If there is no
        // checksum line, cs is -1 and the sum is 0.
        for (int i = 1; i < cs; i++)
        {
            foreach (var part in lines[i].Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the pedal line directly above the checksum holds decimal floats; they are
                // truncated, so "12.7" adds 12.
                if (IsFloatLine(i))
                    sum += (long)double.Parse(part, CultureInfo.InvariantCulture);
                else
                    sum += long.Parse(part, NumberStyles.HexNumber);
            }
        }
        // Only the low 16 bits are kept: a sum of 0x1_2345 is stored as "C_2345".
        return (int)(sum & 0xFFFF);
    }

    private bool IsFloatLine(int i) => i == ChecksumLineIndex - 1;

    /// <summary>Whether the stored checksum matches the computed one.</summary>
    public bool ChecksumOk => StoredChecksum == ComputeChecksum();

    private void UpdateChecksum()
    {
        int cs = ChecksumLineIndex;
        if (cs >= 0) lines[cs] = "C_" + ComputeChecksum().ToString("x");
    }

    // ---- SysEx out --------------------------------------------------------

    /// <summary>The store framing: F0 1C 70 device 4F [program text] 00 F7. The device id is
    /// echoed from the pedal's own dump.</summary>
    public byte[] ToSysex()
    {
        // The checksum is refreshed on every export, so knob edits never go out with a stale
        // value.
        UpdateChecksum();
        // Each line ends with CRLF, the last one included; FromSysex turns CRLF back into line
        // breaks when reading.
        string dump = string.Join("\r\n", lines) + "\r\n";
        var msg = new List<byte> { 0xF0, Eventide, H4000, sysexId, ProgramDump };
        msg.AddRange(Encoding.ASCII.GetBytes(dump));
        msg.Add(0x00);
        msg.Add(0xF7);
        return msg.ToArray();
    }

    public void Save(string path) => File.WriteAllBytes(path, ToSysex());

    /// <summary>The host-to-pedal "send current state" request (1C 70 dev 4E).</summary>
    public static byte[] RequestMessage(byte sysexId = 0x01)
        => [0xF0, Eventide, H4000, sysexId, ProgramWant, 0xF7];
}
