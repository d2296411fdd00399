using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;

namespace TimeFactorWorkbench;

// The pedal's own 100 presets: reading their names, choosing one to play,
// and keeping copies in My Patches.
//
// Reading the list means stepping through the presets with normal preset
// changes and recording each one's sound, so the amp should be turned down:
// each preset plays briefly while it is read.
public partial class MainWindow
{
    // Where the most recently read list of presets is kept, as one .syx file.
    private static string PresetCacheFile => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData, System.Environment.SpecialFolderOption.DoNotVerify),
        "SyveVo", "TimeFactor Workbench", "LastPresets.syx");

    private void SetupPresetsPanel()
    {
        // The list starts out showing every preset; the effect filter swaps this source later.
        LstPresets.ItemsSource = presets;
        LstPresets.ItemTemplate = new FuncDataTemplate<PresetItem>((item, _) =>
        {
            if (item == null) return new TextBlock();
            // Each part in its own column, so they line up down the list.
            Grid row = new() { ColumnDefinitions = new ColumnDefinitions("40,*,Auto") };
            var slot = new TextBlock { Text = item.Slot, FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center };
            var name = new TextBlock { Text = item.Patch.Name, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis };
            var effect = new TextBlock { Text = TfEffects.EffectName(item.Patch.Effect), FontSize = 11,
                Opacity = 0.65, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0) };
            Grid.SetColumn(name, 1);
            Grid.SetColumn(effect, 2);
            row.Children.Add(slot);
            row.Children.Add(name);
            row.Children.Add(effect);
            ToolTip.SetTip(row, $"Bank {item.Slot.Replace(":", ", preset ")}: {item.Patch.Name} "
                + $"({TfEffects.EffectName(item.Patch.Effect)})\nClick to play it on the pedal. "
                + "Right-click for more.");
            return row;
        }, true);

        // Picking a row plays it, except while the code itself is selecting a row or a read is
        // filling the list.
        LstPresets.SelectionChanged += async (_, _) =>
        {
            UpdatePresetButtons();
            if (selectingPreset || readingPresets) return;
            if (LstPresets.SelectedItem is PresetItem item) await PlayPreset(item);
        };
        BtnReadPresets.Click += async (_, _) =>
        {
            // While a read runs this button becomes Stop; it only sets a flag that the read loop
            // checks between presets.
            if (readingPresets) { stopReading = true; return; }
            await ReadPedalPresets();
        };
        BtnPresetToMine.Click += async (_, _) => await PresetToMyPatches();
        BtnShowAll.Click += (_, _) => FilterPresetsByEffect(-1);

        var menu = new ContextMenu();
        var play = new MenuItem { Header = "Play on Pedal" };
        play.Click += async (_, _) => { if (!readingPresets && LstPresets.SelectedItem is PresetItem item) await PlayPreset(item); };
        var save = new MenuItem { Header = "Save to My Patches..." };
        save.Click += async (_, _) => await PresetToMyPatches();
        menu.Items.Add(play);
        menu.Items.Add(save);
        LstPresets.ContextMenu = menu;

        // The list read the last time is remembered between runs, so the
        // presets can be picked from before connecting the pedal.
        try
        {
            if (System.IO.File.Exists(PresetCacheFile))
            {
                var items = ParsePresetFile(System.IO.File.ReadAllBytes(PresetCacheFile));
                foreach (var item in items) presets.Add(item);
                // An empty or unreadable file gives no "read on" note.
                lastReadText = items.Count > 0
                    ? "The list shown was read "
                      + $"{System.IO.File.GetLastWriteTime(PresetCacheFile):d MMM yyyy h:mm tt}."
                    : null;
            }
        }
        catch { /* none yet */ }
        UpdatePresetButtons();
    }

    private void UpdatePresetButtons()
    {
        bool one = LstPresets.SelectedItem != null;
        BtnReadPresets.Content = readingPresets ? "Stop" : "Read Presets from TimeFactor";
        // Stop stays clickable even if the MIDI connection has gone, so a read can still be ended.
        BtnReadPresets.IsEnabled = readingPresets || midi.IsOpen;
        BtnPresetToMine.IsEnabled = one && !readingPresets;
        ToolTip.SetTip(BtnReadPresets, readingPresets
            ? "Stop reading. The list you had before is kept."
            : "Read the names of all 100 presets from the TimeFactor (20-60 seconds). "
              + "Nothing in the pedal is changed. Click a preset in the list to play it."
              + (lastReadText != null ? "\n\n" + lastReadText : ""));
    }

    /// <summary>Show only one kind of preset in the list (and underline its
    /// name on the stripe), or every preset when given -1.</summary>
    private void FilterPresetsByEffect(int effect)
    {
        // Don't swap the list out from under a reading.
        if (readingPresets) return;
        // Asking for a filter with no presets points the user to the presets tab instead.
        if (effect >= 0 && presets.Count == 0)
        {
            Status("Read the presets first: Pedal Presets tab > Read Presets from TimeFactor.");
            LeftTabs.SelectedItem = TabPresets;
            return;
        }
        presetFilter = effect;
        // Changing the source can change the selection; the flag keeps that from playing a preset.
        selectingPreset = true;
        try
        {
            // The unfiltered case keeps the live collection, so a later read shows up; a filter
            // shows a copy that doesn't follow changes.
            var shown = effect < 0
                ? (System.Collections.IEnumerable)presets
                : presets.Where(i => i.Patch.Effect == effect).ToList();
            LstPresets.ItemsSource = shown;
        }
        finally { selectingPreset = false; }

        int shownCount = effect < 0 ? presets.Count
            : presets.Count(i => i.Patch.Effect == effect);
        BtnShowAll.IsVisible = effect >= 0;
        BtnShowAll.Content = $"Show All {presets.Count} Presets";
        // Only the first ten stripe labels stand for effects; effect -1 clears every underline.
        for (int i = 0; i < stripeTexts.Count && i < 10; i++)
            stripeTexts[i].TextDecorations = (i == effect) ? TextDecorations.Underline : null;
        LeftTabs.SelectedItem = TabPresets;
        Status(effect < 0 ? $"Showing all {presets.Count} presets."
            : $"Showing the {shownCount} {TfEffects.EffectName(effect)} presets."
              + $" Click 'Show All {presets.Count} Presets' for the full list.");
        MarkCurrentPreset();
    }

    /// <summary>Selects a pedal preset by its program number.</summary>
    private void SendProgramChange(int program)
    {
        midi.SendProgramChange(settings.MidiChannel, program);
        lastSend = System.DateTime.Now;
    }

    /// <summary>
    /// Reads each preset by switching the pedal to it and asking for its sound, then puts the pedal
    /// back. Stops early on the Stop button, three missed replies in a row, or a sign that preset
    /// changes aren't received.
    /// </summary>
    private async Task ReadPedalPresets()
    {
        if (!midi.IsOpen) { await Dialogs.Message(this, "Connect the TimeFactor first."); return; }
        if (!await Dialogs.Confirm(this,
            "Read all the pedal's presets?" +
            "\n\nThis takes about a minute. The pedal steps through its presets while reading "
          + "(it doesn't change or erase any of them), and goes back to the sound you have "
          + "now when it's finished." +
            "\n\nTurn your amp down: each preset plays briefly.", "Read Presets"))
            return;

        // The list is filled in as it reads; if the read ends early with
        // fewer presets than before, the list from before is put back.
        if (presetFilter >= 0) FilterPresetsByEffect(-1);
        readingPresets = true;
        stopReading = false;
        UpdatePresetButtons();
        PrgPresets.IsVisible = true;
        TxtPresetCount.IsVisible = true;
        PrgPresets.Value = 0;
        TxtPresetCount.Text = "Starting...";

        // The sound before reading, so it can be sent back afterwards; one retry, as for each preset.
        var original = await RequestFromPedal() ?? await RetryRequest();
        int presetBefore = currentPreset;
        var found = new List<PresetItem>();
        var previous = presets.ToList();
        bool previousFromPedal = presetsFromPedal;
        int misses = 0;
        string? problem = null;
        bool notListening = false;

        try
        {
            for (int pc = 0; pc < PresetCount && !stopReading; pc++)
            {
                SendProgramChange(pc);
                await Task.Delay(180);      // give the pedal time to load and reply
                var patch = await RequestFromPedal();
                // One retry; only a second silence counts as a miss.
                if (patch == null) patch = await RetryRequest();
                if (patch == null)
                {
                    if (++misses >= 3) { problem = "The pedal stopped answering."; break; }
                    continue;
                }
                misses = 0;
                // If it answers but stays put, nothing is being received.
                if (found.Count == 2 && found[0].Patch.SameSound(found[1].Patch)
                    && found[1].Patch.SameSound(patch))
                { notListening = true; break; }

                int n = pc + 1;
                var item = new PresetItem { Number = n, ProgramChange = pc, Patch = patch };
                found.Add(item);
                // The old list is cleared only once the first preset arrives, so a read that gets
                // nothing leaves it alone.
                if (found.Count == 1) presets.Clear();
                int at = 0;
                while (at < presets.Count && presets[at].Number < n) at++;
                presets.Insert(at, item);
                PrgPresets.Value = found.Count;
                TxtPresetCount.Text = $"Reading {found.Count} of {PresetCount}...";
                LstPresets.ScrollIntoView(item);
            }
        }
        catch (System.Exception ex) { problem = "Couldn't talk to the pedal: " + ex.Message; }

        // Put the pedal back where it was: the preset with the same sound,
        // else the one it was on by number.
        try
        {
            if (original != null)
            {
                // The same sound wins over the same number; when nothing was received the pedal
                // never moved, so no change is sent.
                var back = notListening ? null
                    : found.FirstOrDefault(f => f.Patch.SameSound(original))
                      ?? found.FirstOrDefault(f => f.Number == presetBefore);
                if (back != null)
                {
                    SendProgramChange(back.ProgramChange);
                    currentPreset = back.Number;
                    await Task.Delay(200);
                }
                else if (!notListening && found.Count > 0)
                {
                    // Its sound and its preset number couldn't be matched up:
                    // the pedal is then NOT on the preset it had before, so
                    // say so.
                    currentPreset = found[^1].Number;
                    problem = "Your sound is back, but the pedal is now on preset "
                        + found[^1].Slot + " (the Workbench couldn't tell which preset "
                        + "you were on). If you save on the pedal, check the preset number "
                        + "first.";
                }
                // Send back the sound it had before.
                midi.SendSysex(original.ToSysex());
                lastSend = System.DateTime.Now;
                ShowPatch(original);
            }
        }
        catch { }

        readingPresets = false;
        PrgPresets.IsVisible = false;
        TxtPresetCount.IsVisible = false;
        presetsFromPedal = true;
        // Drops any entry not read this time.
        foreach (var item in presets.Where(i => !found.Contains(i)).ToList()) presets.Remove(item);
        if (notListening) { selectingPreset = true; presets.Clear(); selectingPreset = false; found.Clear(); }
        bool keptOld = false;
        if (stopReading || notListening || problem != null)
        {
            // A partial or confused read doesn't replace a longer list from before.
            if (previous.Count > found.Count)
            {
                selectingPreset = true;
                presets.Clear();
                foreach (var old in previous) presets.Add(old);
                selectingPreset = false;
                presetsFromPedal = previousFromPedal;
                keptOld = true;
            }
        }
        if (!keptOld && found.Count > 0)
        {
            // Only a list actually kept on screen is written, so the cache matches what is shown.
            SaveCache();
            lastReadText = $"The list shown was read {System.DateTime.Now:d MMM yyyy h:mm tt}.";
        }
        if (notListening || (found.Count == 0 && !stopReading))
            problem ??= "The pedal didn't change preset when asked. In Settings > MIDI, "
                + "check that Receive channel is Omni (or channel "
                + $"{settings.MidiChannel}), and that program change receiving (RCV MAP) "
                + "is on in the pedal's System Mode.";
        // Stopped with the old list kept gives "Stopped after N presets." and the old count; a
        // problem with the old list kept gives the problem text.
        TxtPresetCount.Text = keptOld
            ? (stopReading ? $"Stopped after {found.Count} presets." : problem)
              + $" Showing the previous list ({presets.Count} presets)."
            : stopReading ? $"Stopped: {found.Count} presets read."
            + (problem != null ? " " + problem : "")
            : problem != null ? $"{found.Count} presets read. {problem}"
            : $"{found.Count} presets read. Click one to play it.";
        Status(TxtPresetCount.Text);
        UpdatePresetButtons();
        MarkCurrentPreset();
        await Dialogs.Message(this, keptOld || (problem != null && found.Count == 0)
            ? TxtPresetCount.Text
            : $"{found.Count} presets read." + (problem != null ? "\n\n" + problem : "")
            + "\n\nClick a preset in the list to play it on the pedal.");
    }

    /// <summary>One re-ask after a short pause (the pedal occasionally misses one).</summary>
    private async Task<TfPatch?> RetryRequest()
    {
        await Task.Delay(300);
        return await RequestFromPedal();
    }

    /// <summary>Send a preset to the pedal: as a preset change if the list
    /// came from the pedal, or loaded as a dump if it's one from a file.</summary>
    private async Task PlayPreset(PresetItem item)
    {
        if (!midi.IsOpen) { Status("Connect the TimeFactor first."); return; }
        StopTapFlash();
        try
        {
            // From the pedal, the preset is chosen by program change and its sound read back; from
            // a file, the dump is sent as the current sound and no preset number applies, so
            // currentPreset becomes 0.
            if (presetsFromPedal)
            {
                SendProgramChange(item.ProgramChange);
                currentPreset = item.Number;
                await Task.Delay(200);
                var loaded = await RequestFromPedal();
                ShowPatch(loaded ?? item.Patch);
                Status($"Pedal preset {item.Slot} {item.Patch.Name} selected.");
            }
            else
            {
                midi.SendSysex(item.Patch.ToSysex());
                lastSend = System.DateTime.Now;
                currentPreset = 0;
                ShowPatch(item.Patch);
                Status($"Loaded {item.Slot} {item.Patch.Name} from the file into the pedal "
                    + "(the pedal's saved presets aren't changed).");
            }
        }
        catch (System.Exception ex) { Status("Couldn't send to the pedal: " + ex.Message); }
    }

    private void MarkCurrentPreset()
    {
        // Only presets read from the pedal have a number that matches the pedal, and 0 means
        // unknown.
        if (LstPresets == null || readingPresets || !presetsFromPedal || currentPreset == 0) return;
        var item = presets.FirstOrDefault(i => i.Number == currentPreset);
        if (item == null || LstPresets.SelectedItem == item) return;
        // Flag set so the selection doesn't send the preset again.
        selectingPreset = true;
        try { LstPresets.SelectedItem = item; LstPresets.ScrollIntoView(item); }
        finally { selectingPreset = false; }
    }

    /// <summary>Recognise the pedal's sound among the presets read from it,
    /// so the list can show where it is (unless the current preset already
    /// matches).</summary>
    private void IdentifyPreset(TfPatch? p)
    {
        if (p == null || readingPresets || !presetsFromPedal || presets.Count == 0) return;
        var matches = presets.Where(i => i.Patch.SameSound(p)).ToList();
        // When several presets share the sound, the current number is kept if it is one of them.
        if (matches.Count > 0 && !matches.Any(m => m.Number == currentPreset))
            currentPreset = matches[0].Number;
    }

    /// <summary>A preset change made on the pedal itself.</summary>
    private void OnPedalProgramChange(int program)
    {
        if (readingPresets) return;
        var item = presets.FirstOrDefault(i => i.ProgramChange == program);
        // A program number not in the list is still shown: program 0 is preset 1, limited to
        // 1..PresetCount.
        currentPreset = item?.Number ?? System.Math.Clamp(program + 1, 1, PresetCount);
        UpdateDisplay();
        UpdateFootswitchLeds();
        MarkCurrentPreset();
    }

    private async Task PresetToMyPatches()
    {
        if (LstPresets.SelectedItem is not PresetItem item) return;
        // A copy, so library edits don't change the list entry.
        await SaveToLibrary(item.Patch.Clone(), false);
    }

    /// <summary>The whole list as one run of complete sysex messages.</summary>
    private static byte[] PresetFileBytes(IEnumerable<PresetItem> items)
        => items.SelectMany(i => i.Patch.ToSysex()).ToArray();

    /// <summary>Finds (and reads) the complete TimeFactor sysex dumps in a
    /// blob of bytes.</summary>
    private static List<PresetItem> ParsePresetFile(byte[] data)
    {
        var found = new List<PresetItem>();
        int start = -1;
        for (int i = 0; i < data.Length; i++)
        {
            // A new F0 starts again, so a message cut short is dropped rather than joined to the
            // next one.
            if (data[i] == 0xF0) start = i;
            else if (data[i] == 0xF7 && start >= 0)
            {
                var msg = data[start..(i + 1)];
                start = -1;
                TfPatch? patch = null;
                try { patch = TfPatch.FromSysex(msg); }
                catch { /* not a TimeFactor dump: skip it */ }
                if (patch != null)
                {
                    // Numbered by place in the file from 1; a skipped dump shifts the numbers
                    // after it down.
                    int n = found.Count + 1;
                    found.Add(new PresetItem { Number = n, ProgramChange = n - 1, Patch = patch });
                }
            }
        }
        return found;
    }

    private void SaveCache()
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PresetCacheFile)!);
            // The whole live list is written, whatever the filter shows.
            System.IO.File.WriteAllBytes(PresetCacheFile, PresetFileBytes(presets));
        }
        catch { /* not important */ }
    }

}
