using System;
using System.IO;
using System.Text.Json;

namespace TimeFactorWorkbench;

/// <summary>
/// The workbench's own preferences (not unit data), persisted as JSON in the user's
/// application-data folder so they survive a restart.
/// </summary>
public sealed class TfSettings
{
    public int StyleId { get; set; } = TfTheme.DefaultId;
    public bool FollowPedal { get; set; } = true;
    public bool BankMode { get; set; }
    public bool KnobUnits { get; set; }

    public int MidiChannel { get; set; } = 1;
    public int ActiveCc  { get; set; } = 80;
    public int RepeatCc  { get; set; } = 81;
    public int TapCc     { get; set; } = 82;

    static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                     "Harbor Lane Sound", "TimeFactor Workbench", "settings.json");

    /// <summary>
    /// A missing, unreadable or malformed file, or JSON "null", gives defaults. Properties absent
    /// from the file keep their initializer values.
    /// </summary>
    public static TfSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<TfSettings>(File.ReadAllText(FilePath)) ?? new TfSettings();
        }
        catch { /* a bad file never blocks the app */ }
        return new TfSettings();
    }

    /// <summary>
    /// Creates the folder first. Any failure is swallowed, so preferences can fail to persist
    /// without notice.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch { }
    }
}
