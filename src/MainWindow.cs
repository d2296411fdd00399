/*
 * Themes the main window and drives a TimeFactor pedal over MIDI: it recolours app-wide and window
 * resources, shows a patch on the ten knobs, and turns knob, effect and footswitch input into
 * messages for the pedal. Edits change `current` and either go out at once as controllers or set
 * `sendPending` so `SendIfPending` later sends the whole patch as SysEx. Incoming patches arrive
 * through `OnPatchReceived`, which first completes any `pendingRequest` from `RequestFromPedal`
 * and then shows the patch unless an edit, pending send or preset read is under way. `ShowPatch`
 * raises `updatingScreen` while it moves the knobs, so `OnKnobMoved` does not mistake those
 * changes for user edits. The `lastUserEdit` and `lastSend` timestamps let the polling in
 * `FollowPedal` and the display logic hold off after local activity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace TimeFactorWorkbench;

public partial class MainWindow : Window
{
    // --- theme -------------------------------------------------------------

    private void ApplyTheme(TfTheme t)
    {
        // The chosen theme is stored before anything else is derived from it.
        theme = t;

        // App-wide theme variant and accent colours.
        if (Application.Current is { } app)
        {
            // The accent gets three darker and three lighter shades in steps of 0.1. With a red
            // channel of 200, Dark2 gives 200 × 0.8 = 160 and Light2 gives 200 + 55 × 0.2 = 211.
            app.RequestedThemeVariant = t.Dark ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
            app.Resources["SystemAccentColor"] = t.Accent;
            app.Resources["SystemAccentColorDark1"] = Darken(t.Accent, 0.1);
            app.Resources["SystemAccentColorDark2"] = Darken(t.Accent, 0.2);
            app.Resources["SystemAccentColorDark3"] = Darken(t.Accent, 0.3);
            app.Resources["SystemAccentColorLight1"] = Lighten(t.Accent, 0.1);
            app.Resources["SystemAccentColorLight2"] = Lighten(t.Accent, 0.2);
            app.Resources["SystemAccentColorLight3"] = Lighten(t.Accent, 0.3);
        }

        // Theme brushes.
        var onAccent = t.Dark ? Colors.Black : Colors.White;
        var border = t.Dark ? Color.Parse("#3A3A3A") : Color.Parse("#D0D0D0");

        // These window-level keys are what the window's controls look up, so replacing them
        // recolours those controls without touching each one.
        Resources["TfPanelBrush"] = B(t.Panel);
        Resources["TfBorderBrush"] = B(border);
        Resources["TfButtonBrush"] = B(t.Button);
        Resources["TfDisabledTextBrush"] = B(t.Dark ? Color.Parse("#9A9A9A") : Color.Parse("#7A7A7A"));
        Resources["TfTextBrush"] = B(t.Text);
        Resources["TfAccentBrush"] = B(t.Accent);
        Resources["TfAccentTextBrush"] = B(onAccent);
        Resources["TfDangerBrush"] = B(t.Danger);
        Resources["TfRow1Brush"] = B(t.Row1);
        Resources["TfRow2Brush"] = B(t.Row2);
        Resources["TfSelectedBrush"] = B(t.Selected);
        Resources["TfSelectedTextBrush"] = B(t.SelectedText);
        Resources["TfKnobBodyBrush"] = B(t.KnobBody);
        Resources["TfFaceTextBrush"] = B(t.FaceText);

        // Window surfaces.
        Background = B(t.Window);
        Foreground = B(t.Text);

        // Top bar.
        var topC = t.FullFace ? t.TitleBar : t.Face;
        var topTextC = t.FullFace ? t.TitleText : t.FaceText;
        TopBar.Background = Gradient(topC, 0.10, 0.18);
        TopBar.SetValue(TextElement.ForegroundProperty, B(topTextC));
        RbPercent.Foreground = B(topTextC);
        RbUnits.Foreground = B(topTextC);

        // Knob area.
        if (t.FullFace)
        {
            PatchPanel.Background = Gradient(t.Panel, t.Dark ? 0.06 : 0.04, t.Dark ? 0.12 : 0.08);
            ChkFollow.ClearValue(TemplatedControl.ForegroundProperty);
            RbPlay.ClearValue(TemplatedControl.ForegroundProperty);
            RbBank.ClearValue(TemplatedControl.ForegroundProperty);
            TxtModeLabel.ClearValue(TextBlock.ForegroundProperty);
        }
        else
        {
            PatchPanel.Background = Gradient(t.Face, 0.10, 0.18);   // a face with a hint of depth
            TxtModeLabel.Foreground = B(t.FaceText);
            ChkFollow.Foreground = B(t.FaceText);
            RbPlay.Foreground = B(t.FaceText);
            RbBank.Foreground = B(t.FaceText);
        }

        StatusBar.Background = B(t.Panel);

        // Tab brushes.
        if (Application.Current is { } app2)
        {
            app2.Resources["TfTabBrush"] = B(t.Dark ? Color.Parse("#2A2A2A") : Color.Parse("#E2E2E2"));
            app2.Resources["TfTabHoverBrush"] = B(t.Dark ? Color.Parse("#363636") : Color.Parse("#EEEEEE"));
            app2.Resources["TfTabSelectedBrush"] = B(t.Dark ? Color.Parse("#202020") : Colors.White);
            app2.Resources["TfTabBorderBrush"] = B(t.Dark ? Color.Parse("#5A5A5A") : Color.Parse("#9A9A9A"));
            app2.Resources["TfTabTextBrush"] = B(t.Dark ? Color.Parse("#F2F2F2") : Color.Parse("#1B1B1B"));
            app2.Resources["TfTabRowAltBrush"] = B(t.Dark ? Color.Parse("#2A2A2A") : Color.Parse("#F3F3F3"));
            app2.Resources["TfInfoBrush"] = B(t.Dark ? Color.Parse("#4CC2FF") : Color.Parse("#0067C0"));
        }

        // Toolbar controls.
        bool lightAccent = !(t.FullFace || t.Dark) || t.TitleBar == t.Accent;
        foreach (var ctl in new Control[] { CboIn, CboOut, CboStyle })
        {
            if (lightAccent) { ctl.SetValue(TemplatedControl.BackgroundProperty, Brushes.White); ctl.SetValue(TemplatedControl.ForegroundProperty, B(t.Text)); }
            else { ctl.ClearValue(TemplatedControl.BackgroundProperty); ctl.ClearValue(TemplatedControl.ForegroundProperty); }
        }
        if (lightAccent)
        {
            BtnConnect.Background = Brushes.White;
            // On the white button, dark themes get a fixed dark text colour and light themes get
            // the accent colour.
            BtnConnect.Foreground = B(t.Dark ? Color.Parse("#1B1B1B") : t.Accent);
        }
        else { BtnConnect.ClearValue(TemplatedControl.BackgroundProperty); BtnConnect.ClearValue(TemplatedControl.ForegroundProperty); }

        ApplyPedalColours(t);

        // Knobs.
        Color arc = t.Dark
            ? t.Accent
            : (t.KnobArc == Colors.White ? Color.Parse("#4CC2FF") : t.KnobArc);
        // effectKnob may be null, which the null check skips. The track colour is one of two fixed
        // values, picked by whether a FullFace theme has dark face text (red channel below 128).
        foreach (var k in knobs.Append(effectKnob))
        {
            if (k == null) continue;
            k.BodyBrush = B(Color.Parse("#1A1A1A"));
            k.TrackBrush = B(t.FullFace && t.FaceText.R < 128 ? Color.Parse("#40000000") : Color.Parse("#40FFFFFF"));
            k.ValueBrush = B(arc);
            k.PointerBrush = Brushes.White;
        }
        // Knob body and silver gradients.
        Resources["TfKnobBodyBrush"] = B(Color.Parse("#1A1A1A"));
        // The resting silver gradient lights from an off-centre origin (upper left). The pressed
        // version below is centred and darker, with only two stops.
        Resources["TfSilverBrush"] = new RadialGradientBrush
        {
            GradientOrigin = new RelativePoint(0.35, 0.3, RelativeUnit.Relative),
            Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.Parse("#FFFFFF"), 0), new GradientStop(Color.Parse("#D6D6D6"), 0.45),
                              new GradientStop(Color.Parse("#9A9A9A"), 0.9), new GradientStop(Color.Parse("#7A7A7A"), 1) }
        };
        Resources["TfSilverPressedBrush"] = new RadialGradientBrush
        {
            GradientOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.Parse("#C8C8C8"), 0), new GradientStop(Color.Parse("#8E8E8E"), 1) }
        };
        Resources["TfFaceTextBrush"] = B(t.FaceText);

        // Re-derive pedal LEDs under the new theme.
        UpdateConnectedLed();
        UpdateFootswitchLeds();
    }

    /// <summary>
    /// Lighten moves each channel toward 255 by fraction f, and Darken scales it toward 0; alpha is
    /// kept and the byte cast truncates. With R = 100 and f = 0.3, Lighten gives 146.5 → 146 and
    /// Darken gives 70. Callers here pass f from 0.1 to 0.3.
    /// </summary>
    private static Color Lighten(Color c, double f) => Color.FromArgb(c.A,
        (byte)(c.R + (255 - c.R) * f), (byte)(c.G + (255 - c.G) * f), (byte)(c.B + (255 - c.B) * f));

    private static Color Darken(Color c, double f) => Color.FromArgb(c.A,
        (byte)(c.R * (1 - f)), (byte)(c.G * (1 - f)), (byte)(c.B * (1 - f)));

    /// <summary>
    /// The LED is green with a matching glow while MIDI is open, and red otherwise. A new glow
    /// effect is built on each call.
    /// </summary>
    private void UpdateConnectedLed()
    {
        Color red = Color.Parse("#FF3B30"), grn = Color.Parse("#22FF44");
        LedConnected.Fill = midi.IsOpen ? new SolidColorBrush(grn) : B(red);
        LedConnected.Effect = new DropShadowEffect
        {
            Color = midi.IsOpen ? grn : red,
            BlurRadius = 10, OffsetX = 0, OffsetY = 0, Opacity = 0.9
        };
    }

    /// <summary>
    /// Raw pedal values scale linearly against KnobMax. ToPercent keeps one decimal and FromPercent
    /// rounds to the nearest integer, so raw KnobMax/2 reads as 50.0 and maps back to the same raw
    /// value.
    /// </summary>
    private static double ToPercent(int raw) => Math.Round(raw * 100.0 / TfPatch.KnobMax, 1);
    private static int FromPercent(double pct) => (int)Math.Round(pct * TfPatch.KnobMax / 100.0);

    /// <summary>
    /// The value text updates even during programmatic changes. The patch, edit time and sends
    /// happen only for user moves, because ShowPatch sets updatingScreen. If the knob can't go out
    /// as a controller, the whole patch is queued for SendIfPending.
    /// </summary>
    private void OnKnobMoved(int slot)
    {
        knobValues[slot].Text = KnobValueText(slot, dragging: true);
        if (updatingScreen || current == null) return;
        current.SetKnob(slot, FromPercent(knobs[slot].Value));
        lastUserEdit = DateTime.Now;
        if (!SendKnobAsController(slot, knobs[slot].Value)) sendPending = true;
    }

    /// <summary>
    /// Choosing the same effect, or having no patch, changes nothing. All ten value texts are
    /// redrawn because their units depend on the effect. An effect change always goes out as a full
    /// patch through sendPending.
    /// </summary>
    private void SelectEffect(int effect)
    {
        if (current == null || current.Effect == effect) return;
        current.Effect = effect;
        MarkCurrentEffect(effect);
        UpdateKnobLabels();
        for (int i = 0; i < 10; i++) knobValues[i].Text = KnobValueText(i, dragging: true);
        TxtEffect.Text = TfEffects.EffectName(current.Effect).ToUpperInvariant();
        lastUserEdit = DateTime.Now;
        sendPending = true;
        UpdateDisplay();
    }

    /// <summary>Show knob values in the units the pedal's manual uses.</summary>
    private string KnobValueText(int slot, bool dragging)
    {
        int effect = current?.Effect ?? 0;
        string knob = TfEffects.KnobNames[slot];
        // In percent mode the value is shown with no decimals, so 42.6 appears as "43%".
        if (!settings.KnobUnits) return $"{knobs[slot].Value:0}%";
        return TfUnits.Format(effect, knob, knobs[slot].Value, null);
    }

    /// <summary>
    /// The flag is cleared before the send, so a failed send is only reported and is not retried
    /// until another edit sets it again. lastSend is stamped only on success, and FollowPedal reads
    /// it to wait before polling.
    /// </summary>
    private void SendIfPending()
    {
        if (!sendPending || current == null || !midi.IsOpen) return;
        sendPending = false;
        try { midi.SendSysex(current.ToSysex()); lastSend = DateTime.Now; }
        catch (Exception ex) { Status($"Couldn't send to the pedal: {ex.Message}"); }
    }

    /// <summary>Knob captions follow the selected effect (sub-text = the manual's options legend for that effect).</summary>
    private void UpdateKnobLabels()
    {
        int effect = current?.Effect ?? 0;
        for (int i = 0; i < 10; i++)
        {
            var sub = TfEffects.SpecialName(effect, i);
            knobLabels[i].Text = TfEffects.KnobNames[i];
            // A single space, rather than an empty string, is used when the effect has no special
            // option name.
            knobSubLabels[i].Text = sub ?? " ";
            string? hint = TfHints.Knob(effect, TfEffects.KnobNames[i]);
            string? send = KnobSendNote(i);
            if (send != null) hint = (hint == null ? "" : hint + "\n\n") + send;
            ToolTip.SetTip(knobs[i], hint);
            ToolTip.SetTip(knobLabels[i], hint);
        }
    }

    /// <summary>
    /// In bank mode the two LEDs show which bank the preset is in: an even preset above zero counts
    /// as bank B. For example, preset 4 lights Repeat and preset 3 lights Active, but only while
    /// activeOn. Outside bank mode, Repeat lights only during the on phase of its blink.
    /// </summary>
    private void UpdateFootswitchLeds()
    {
        if (LedActive == null) return;
        if (settings.BankMode)
        {
            bool bankB = currentPreset > 0 && currentPreset % 2 == 0;
            LedActive.Fill = (activeOn && !bankB) ? LedOn : LedOff;
            LedRepeat.Fill = (activeOn && bankB) ? LedOn : LedOff;
        }
        else
        {
            LedActive.Fill = activeOn ? LedOn : LedOff;
            LedRepeat.Fill = (repeatOn && repeatBlinkOn) ? LedOn : LedOff;
        }
        // The tap LED is set off only when it has no fill yet, so an existing state is left alone.
        if (LedTap.Fill == null) LedTap.Fill = LedOff;
    }

    private async void Footswitch(string which)
    {
        if (!midi.IsOpen) return;
        // Any name other than Active or Repeat uses the tap controller.
        int cc = which switch { "Active" => settings.ActiveCc, "Repeat" => settings.RepeatCc, _ => settings.TapCc };
        try
        {
            // Repeat sends a latching value opposite to the current state (0 when on, 127 when
            // off). Active and Tap send a 127 press followed 60 ms later by a 0 release.
            if (which == "Repeat") { midi.SendCC(settings.MidiChannel, cc, repeatOn ? 0 : 127); }
            else { midi.SendCC(settings.MidiChannel, cc, 127); await Task.Delay(60); midi.SendCC(settings.MidiChannel, cc, 0); }
        }
        catch (Exception ex) { Status($"Couldn't send to the pedal: {ex.Message}"); return; }

        // Local state toggles only after every send has succeeded; a failure returns above without
        // changing it.
        switch (which)
        {
            case "Active": activeOn = !activeOn; Status(activeOn ? "Pedal active." : "Pedal bypassed."); break;
            case "Repeat": repeatOn = !repeatOn; Status(repeatOn ? "Repeat on." : "Repeat off."); break;
            case "Tap": RegisterTap(); break;
        }
        UpdateRepeatBlink();
        UpdateFootswitchLeds();
    }

    /// <summary>
    /// macOS passes the address to the open command as a separate argument; other systems hand it
    /// to the shell. On failure the address is shown in the dialog.
    /// </summary>
    private async Task OpenUrl(string url)
    {
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                Process.Start(new ProcessStartInfo("open") { ArgumentList = { url } });
                return;
            }
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) { await Dialogs.Message(this, $"Couldn't open your web browser.\n\nThe address is {url}\n\nDetails: {ex.Message}"); }
    }

    private async Task OpenHelp()
    {
        // The manual is expected in the program's own directory, and a missing file is reported
        // before any launch is tried.
        string path = Path.Combine(AppContext.BaseDirectory, HelpFileName);
        if (!File.Exists(path)) { await Dialogs.Message(this, $"The help manual wasn't found next to the program:\n{path}"); return; }
        try
        {
            if (OperatingSystem.IsMacOS()) { Process.Start(new ProcessStartInfo("open") { ArgumentList = { path } }); return; }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { await Dialogs.Message(this, $"Couldn't open the help manual.\n\nDetails: {ex.Message}"); }
    }

    // --- what the settings window calls ---

    /// <summary>True when the TimeFactor's MIDI ports are connected.</summary>
    public bool IsPedalConnected => midi.IsOpen;

    /// <summary>Ask the TimeFactor to send its setup now (the settings window reads the pedal through this). Returns null on timeout.</summary>
    public async Task<TfSetup?> RequestSetup()
    {
        // The handler is subscribed before the request is sent, so a quick reply can't be missed.
        // SysEx that doesn't parse as a setup is ignored, and TrySetResult keeps only the first
        // valid one. Stamping lastSend keeps FollowPedal quiet for three seconds. Without a reply
        // within 4 seconds the result is null, and finally unsubscribes in every case.
        if (!midi.IsOpen) return null;
        var tcs = new TaskCompletionSource<TfSetup?>();
        Action<byte[]> handler = raw => { var s = TfSetup.FromSysex(raw); if (s != null) tcs.TrySetResult(s); };
        midi.SysexReceived += handler;
        try
        {
            lastSend = DateTime.Now;
            midi.SendSysex(TfSetup.RequestMessage());
            var done = await Task.WhenAny(tcs.Task, Task.Delay(4000));
            return done == tcs.Task ? tcs.Task.Result : null;
        }
        catch { return null; }
        finally { midi.SysexReceived -= handler; }
    }

    /// <summary>Use these TimeFactor channel footswitch controller values for this computer.</summary>
    public void UseFootswitchControllers(int active, int repeat, int tap)
    {
        // A negative argument leaves that controller unchanged, and settings are saved only if at
        // least one value actually changed.
        bool changed = false;
        if (active >= 0 && active != settings.ActiveCc) { settings.ActiveCc = active; changed = true; }
        if (repeat >= 0 && repeat != settings.RepeatCc) { settings.RepeatCc = repeat; changed = true; }
        if (tap >= 0 && tap != settings.TapCc) { settings.TapCc = tap; changed = true; }
        if (changed) settings.Save();
    }

    /// <summary>Use this MIDI channel for this computer.</summary>
    public void UseMidiChannel(int channel)
    {
        // Channels outside 1–16, or equal to the current one, are ignored without saving.
        if (channel is >= 1 and <= 16 && channel != settings.MidiChannel) { settings.MidiChannel = channel; settings.Save(); }
    }

    /// <summary>Send a raw SysEx message to the TimeFactor (used by the settings window).</summary>
    public void SendRawSysex(byte[] message) { lastSend = DateTime.Now; midi.SendSysex(message); }

    /// <summary>
    /// updatingScreen is raised while knob values are set, so OnKnobMoved skips editing and
    /// sending. The finally block lowers it even if a step throws. A null patch disables all knobs
    /// and clears the effect mark with -1.
    /// </summary>
    private void ShowPatch(TfPatch? p)
    {
        current = p;
        IdentifyPreset(p);
        updatingScreen = true;
        try
        {
            if (p == null)
            {
                TxtEffect.Text = "--"; UpdateDisplay();
                for (int i = 0; i < 10; i++)
                {
                    knobLabels[i].Text = TfEffects.KnobNames[i];
                    knobSubLabels[i].Text = " ";
                    knobs[i].Value = 0; knobs[i].IsEnabled = false;
                    knobValues[i].Text = " ";
                }
                MarkCurrentEffect(-1);
            }
            else
            {
                TxtEffect.Text = TfEffects.EffectName(p.Effect).ToUpperInvariant(); UpdateDisplay();
                UpdateKnobLabels();
                for (int i = 0; i < 10; i++)
                {
                    knobs[i].IsEnabled = true;
                    knobs[i].Value = ToPercent(p.GetKnob(i));
                    knobValues[i].Text = KnobValueText(i, dragging: false);
                }
                MarkCurrentEffect(p.Effect);
            }
            UpdateFootswitchLeds();
        }
        finally { updatingScreen = false; }
        UpdateButtons();
        MarkCurrentPreset();
    }

    /// <summary>
    /// A waiting RequestFromPedal is completed first, even if the display is not updated next.
    /// </summary>
    private void OnPatchReceived(TfPatch p)
    {
        if (pendingRequest != null)
        {
            var tcs = pendingRequest; pendingRequest = null;
            tcs.TrySetResult(p);
        }
        // Don't let the pedal overwrite what the user just did, or wander off while we're busy.
        if ((DateTime.Now - lastUserEdit).TotalSeconds < 1.5 || sendPending || readingPresets) return;
        ShowPatch(p);
    }

    private void Status(string text) => TxtStatus.Text = text;

    private void UpdateButtons()
    {
        // Loading needs a selection and a connection, and rename or delete need only a selection.
        // Save As is enabled when connected or when a patch is on screen.
        bool selected = LstPatches.SelectedItem != null;
        bool open = midi.IsOpen;
        BtnLoad.IsEnabled = selected && open;
        BtnRename.IsEnabled = selected;
        BtnDelete.IsEnabled = selected;
        BtnSaveAs.IsEnabled = open || current != null;
        UpdatePresetButtons();
        BtnActive.IsEnabled = BtnRepeat.IsEnabled = BtnTap.IsEnabled = open;
        BtnSettings.IsEnabled = open;
    }

    // --- connection ---

    private void RefreshPorts(bool autoConnect)
    {
        try
        {
            var ins = TfMidi.InputNames();
            var outs = TfMidi.OutputNames();
            CboIn.ItemsSource = ins;
            CboOut.ItemsSource = outs;
            string? guessIn = TfMidi.GuessPort(ins);
            string? guessOut = TfMidi.GuessPort(outs);
            // Without a recognised name, the first port in each list is preselected, or none if
            // the list is empty. Any failure while listing ports ends in the catch as a status
            // message.
            CboIn.SelectedItem = guessIn ?? ins.FirstOrDefault();
            CboOut.SelectedItem = guessOut ?? outs.FirstOrDefault();
            // Connects automatically only when both an input and an output were recognised, or
            // the software pedal is attached; otherwise the first port is just preselected.
            if (autoConnect && ((guessIn != null && guessOut != null) || midi.Simulator != null)) Connect();
            else if (guessIn == null) Status("TimeFactor not found. Connect it by USB, then click Refresh.");
        }
        catch (Exception ex) { Status($"Couldn't list MIDI ports: {ex.Message}"); }
    }

    private async void Connect()
    {
        // Both ports must be chosen before opening, unless the software pedal takes their place.
        // A failure below closes MIDI again so no half-open connection is left behind.
        string? inName = CboIn.SelectedItem as string, outName = CboOut.SelectedItem as string;
        if (midi.Simulator == null && (inName == null || outName == null))
        { Status("Choose the TimeFactor's MIDI In and MIDI Out first."); return; }
        try
        {
            // With the software pedal attached no ports are opened, and the connection steps below
            // run directly.
            if (midi.Simulator == null) midi.Open(inName!, outName!);
            UpdateConnectedLed();
            TxtConnected.Text = "Connected";
            ToolTip.SetTip(TxtConnected, $"Connected to {(midi.Simulator != null ? "the software pedal" : inName)}");
            Status("Connected. Reading the pedal's current sound...");
            UpdateButtons();
            // The current patch is read before the knob controllers, one after the other. An
            // exception from either also lands in the catch, which closes MIDI.
            await GetFromPedal(showMessages: false);
            await ReadKnobControllers();
        }
        catch (Exception ex)
        {
            midi.Close();
            UpdateConnectedLed();
            TxtConnected.Text = "Not connected";
            UpdateButtons();
            await Dialogs.Message(this,
                "Couldn't open the TimeFactor's MIDI ports.\n\n" +
                "If H9 Control, Reaper or another MIDI program is open, close it and click Connect again.\n\n" +
                "Details: " + ex.Message);
        }
    }

    /// <summary>Ask the pedal for its current patch and wait briefly for the reply.</summary>
    private async Task<TfPatch?> RequestFromPedal()
    {
        // Only one request is tracked at a time in pendingRequest, and OnPatchReceived completes
        // it. On a send failure or the 2-second timeout the field is cleared, so a late reply goes
        // through the normal display path.
        if (!midi.IsOpen) return null;
        var tcs = new TaskCompletionSource<TfPatch?>();
        pendingRequest = tcs;
        try { midi.SendSysex(TfPatch.RequestMessage()); }
        catch { pendingRequest = null; return null; }

        var done = await Task.WhenAny(tcs.Task, Task.Delay(2000));
        if (done != tcs.Task) { pendingRequest = null; return null; }
        return tcs.Task.Result;
    }

    private async Task GetFromPedal(bool showMessages)
    {
        var p = await RequestFromPedal();
        if (p != null) { ShowPatch(p); Status($"Read {p.Name} ({TfEffects.EffectName(p.Effect)}) from the pedal."); }
        else
        {
            Status("The pedal didn't answer. Check the USB cable and that no other MIDI program is using it.");
            if (showMessages)
                await Dialogs.Message(this, "The TimeFactor didn't answer.\n\nCheck the USB cable, and close H9 Control or any other program that uses the pedal.");
        }
    }

    /// <summary>While "Follow the pedal" is on, quietly ask for the current patch every couple of seconds.</summary>
    private void FollowPedal()
    {
        // Polling stops when following is off, the pedal is closed, a request is waiting, a send
        // is queued or presets are being read. It also waits three seconds after a user edit or a
        // send.
        if (ChkFollow.IsChecked != true || !midi.IsOpen || pendingRequest != null
            || sendPending || readingPresets) return;
        if ((DateTime.Now - lastUserEdit).TotalSeconds < 3) return;
        if ((DateTime.Now - lastSend).TotalSeconds < 3) return;   // don't read back what we just wrote
        // No pendingRequest is set here, so the reply goes through OnPatchReceived's normal
        // display checks, and send errors are ignored.
        try { midi.SendSysex(TfPatch.RequestMessage()); } catch { }
    }

    private void RefreshLibrary(string? select = null)
    {
        // Lists the .syx files sorted by name, ignoring case; a missing folder gives an empty
        // list.
        var items = Directory.Exists(PatchFolder)
            ? Directory.GetFiles(PatchFolder, "*.syx").OrderBy(f => Path.GetFileNameWithoutExtension(f), StringComparer.OrdinalIgnoreCase)
                       .Select(f => new PatchItem { Path = f }).ToList()
            : new List<PatchItem>();
        LstPatches.ItemsSource = items;
        // The path to select is matched ignoring case; if nothing matches, the selection becomes
        // null.
        if (select != null) LstPatches.SelectedItem = items.FirstOrDefault(i => string.Equals(i.Path, select, StringComparison.OrdinalIgnoreCase));
        UpdateButtons();
    }
}
