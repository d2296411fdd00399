using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Threading;
using Path = System.IO.Path;

namespace TimeFactorWorkbench
{
    // The workbench window, an on screen replica of the Time Factor pedal: the three
    // footswitches at the bottom, the display on the pale stripe, and the ten knobs
    // above it. Knob changes go out to the pedal on a short timer (every 120 ms) so
    // the sound follows the knob while it moves.
    public partial class MainWindow : Window
    {
        public const string CoffeeUrl = "https://buymeacoffee.com/syvevo";
        public const string HelpFileName = "TimeFactorWorkbenchHelp-V1.1.pdf";

        // the size of the pedal face and where the pale stripe starts and ends
        private const double PedalWidth = 1360;
        private const double PedalHeight = 860;
        private const double StripeTop = 392;
        private const double StripeBottom = 542;

        // the parts of the pedal face that are built in code
        private TextBlock TxtPatchName;
        private TextBlock TxtPatchFull;
        private Border Display;
        private Border Stripe;
        private Border TopPanel;
        private Border BottomPanel;
        private Border PedalBody;
        private Ellipse LedActive;
        private Ellipse LedRepeat;
        private Ellipse LedTap;
        private StompSwitch BtnActive;
        private StompSwitch BtnRepeat;
        private StompSwitch BtnTap;
        private TextBlock TxtEffect = new();

        // footswitch light state: the Repeat light blinks while repeat is held in
        // Play mode, the Tap light flashes on each tap
        private readonly DispatcherTimer repeatBlink = new() { Interval = TimeSpan.FromMilliseconds(300) };
        private readonly DispatcherTimer tapBeat = new();
        private readonly List<DateTime> taps = new();
        private bool repeatOn;
        private bool repeatBlinkOn;

        // MIDI controller mode: the pedal's Setup holds the MIDI controller assigned to
        // each of the ten knobs (Position 18 through 27), so a knob turn can be sent as a
        // controller message without reloading the patch (which is what cuts off notes
        // that are ringing).
        // knobCc holds that controller number (-1 when none is assigned) and is filled
        // when the Setup is read; while it's set, turning a knob sends controller
        // messages instead of reloading the patch.
        private readonly int[] lastKnobCcValue = Enumerable.Repeat(-1, 10).ToArray();
        private int[] knobCc;
        private const int KnobControllerPosition = 18;

        private readonly TfMidi midi = new();

        // the patch shown in the editor (null when there is none), and the request
        // that is waiting for the pedal's answer
        private TfPatch current;
        private TaskCompletionSource<TfPatch> pendingRequest;

        private readonly Knob[] knobs = new Knob[10];
        private readonly TextBlock[] knobLabels = new TextBlock[10];
        private readonly TextBlock[] knobSubLabels = new TextBlock[10];
        private bool activeOn = true;

        // the Effect knob snaps to the ten effect names and the ring of LEDs around it
        // (effectLeds, one LED per effect) lights the current one
        private Knob effectKnob;
        private TextBlock effectKnobValue;
        private readonly Ellipse[] effectLeds = new Ellipse[10];

        private readonly TfSettings settings = TfSettings.Load();
        private TfTheme theme;
        private readonly TextBlock[] knobValues = new TextBlock[10];
        private bool updatingScreen;
        private DateTime lastUserEdit = DateTime.MinValue;
        private DateTime lastSend = DateTime.MinValue;
        private bool sendPending;
        private readonly DispatcherTimer sendTimer = new() { Interval = TimeSpan.FromMilliseconds(120) };
        private readonly DispatcherTimer followTimer = new() { Interval = TimeSpan.FromMilliseconds(1500) };
        private readonly List<TextBlock> stripeTexts = new();
        private readonly List<TextBlock> panelLabels = new();
        private readonly List<TextBlock> panelSmall = new();
        private readonly List<TextBlock> panelSub = new();
        private readonly List<Shape> panelLines = new();

        // the presets list
        public const int PresetCount = 100;
        private readonly ObservableCollection<PresetItem> presets = new();
        private bool presetsFromPedal = true;
        private int presetFilter = -1;
        private bool readingPresets;
        private bool stopReading;
        private bool selectingPreset;
        private int currentPreset;
        private string lastReadText;

        public MainWindow()
        {
            InitializeComponent();
            BuildPedal();
            CboStyle.ItemsSource = TfTheme.All.Select(t => t.Name).ToList();
            ApplyTheme(TfTheme.ById(settings.StyleId));
            CboStyle.SelectedItem = theme.Name;
            CboStyle.SelectionChanged += (_, _) =>
            {
                var picked = TfTheme.All.FirstOrDefault(t => t.Name == CboStyle.SelectedItem as string);
                if (picked == null || picked == theme) return;
                ApplyTheme(picked);
                settings.StyleId = picked.Id;
                settings.Save();
            };
            ChkFollow.IsChecked = settings.FollowPedal;
            ChkFollow.IsCheckedChanged += (_, _) => { settings.FollowPedal = ChkFollow.IsChecked == true; settings.Save(); };
            RbUnits.IsChecked = settings.KnobUnits;
            RbPercent.IsChecked = !settings.KnobUnits;
            RbUnits.IsCheckedChanged += (_, _) =>
            {
                settings.KnobUnits = RbUnits.IsChecked == true;
                settings.Save();
                // Knob values are redrawn in the chosen units; with no patch shown they are
                // blanked with a space.
                for (var slot = 0; slot < 10; slot++)
                    if (knobValues[slot] != null) knobValues[slot].Text = current == null ? " " : KnobValueText(slot, false);
            };
            RbBank.IsChecked = settings.BankMode;
            RbPlay.IsChecked = !settings.BankMode;
            // The footswitch lights and display depend on the mode, so they are redrawn as soon as
            // it changes.
            RbBank.IsCheckedChanged += (_, _) => { settings.BankMode = RbBank.IsChecked == true; settings.Save(); UpdateRepeatBlink(); UpdateFootswitchLeds(); UpdateDisplay(); };
            // MIDI events can arrive off the UI thread, so handling is posted to the dispatcher
            // before any control is touched.
            midi.PatchReceived += p => Dispatcher.UIThread.Post(() => OnPatchReceived(p));
            midi.ProgramChangeReceived += p => Dispatcher.UIThread.Post(() => OnPedalProgramChange(p));

            BtnConnect.Click += (_, _) => Connect();
            BtnRefreshPorts.Click += (_, _) => RefreshPorts(false);
            BtnLoad.Click += async (_, _) => await LoadSelected();
            BtnSaveAs.Click += async (_, _) => await SavePatchAs();
            BtnActive.Click += (_, _) => Footswitch("Active");
            BtnRepeat.Click += (_, _) => Footswitch("Repeat");
            BtnTap.Click += (_, _) => Footswitch("Tap");
            // The knob controllers are read again after the settings dialog closes, because the
            // assignments may have been changed there.
            BtnSettings.Click += async (_, _) => { await new SettingsWindow(this).ShowDialog(this); await ReadKnobControllers(); };
            BtnHelp.Click += async (_, _) => await OpenHelp();
            BtnRename.Click += async (_, _) => await RenameSelected();
            BtnDelete.Click += async (_, _) => await DeleteSelected();
            BtnOpenFolder.Click += (_, _) => OpenFolder();
            LstPatches.DoubleTapped += async (_, _) => await LoadSelected();

            // Right-click a patch for the usual actions
            var menu = new ContextMenu();
            foreach (var (header, action) in new[]
            {
                ("Load to Pedal", (Func<Task>)(async () => await LoadSelected())),
                ("Rename...", async () => await RenameSelected()),
                ("Delete", async () => await DeleteSelected()),
                ("Open Patch Folder", async () => { OpenFolder(); await Task.CompletedTask; })
            })
            {
                var item = new MenuItem { Header = header };
                item.Click += async (_, _) => await action();
                menu.Items.Add(item);
            }
            LstPatches.ContextMenu = menu;
            ToolTip.SetTip(RbPlay, "Play mode: the pedal's three footswitches are Active (effect on/off), Repeat (hold the echoes) and Tap (tap tempo). The pedal's display shows the effect name.\n\nThe pedal can't tell the Workbench which mode it's in, so choose the one your pedal is in; the Workbench's display and lights then match it. On the pedal, hold the right footswitch to change mode.");
            ToolTip.SetTip(RbBank, "Bank mode: the left and middle footswitches load the two presets in the current bank, and the right one changes bank. The pedal's display shows the bank:preset number and name (for example 1:2 TAPECHO).\n\nThe pedal can't tell the Workbench which mode it's in, so choose the one your pedal is in. On the pedal, hold the right footswitch to change mode.");
            BtnCoffee.Click += async (_, _) => await OpenUrl(CoffeeUrl);
            SetupPresetsPanel();
            SetupFootswitchLeds();

            LstPatches.SelectionChanged += (_, _) => UpdateButtons();
            sendTimer.Tick += (_, _) => SendIfPending();
            sendTimer.Start();
            followTimer.Tick += (_, _) => FollowPedal();
            followTimer.Start();

            Opened += (_, _) =>
            {
                // The patch folder is created before the library is listed from it.
                Directory.CreateDirectory(PatchFolder);
                RefreshLibrary(null);
                RefreshPorts(true);
                ShowPatch(null);
            };
            // Timers are stopped before the MIDI connection is disposed, so no tick tries to send
            // over a closed port.
            Closing += (_, _) => { sendTimer.Stop(); followTimer.Stop(); repeatBlink.Stop(); tapBeat.Stop(); midi.Dispose(); };
        }

        // The Repeat light blinks while repeat is held in Play mode (it goes dark in
        // Bank mode and when the echoes are released), and the Tap light flashes on the
        // Workbench's own taps, at the measured tempo.
        private void SetupFootswitchLeds()
        {
            repeatBlink.Tick += (_, _) =>
            {
                // The blink timer stops itself once repeat is released or Bank mode is chosen,
                // leaving the light dark.
                if (!repeatOn || settings.BankMode) { repeatBlink.Stop(); repeatBlinkOn = false; UpdateFootswitchLeds(); return; }
                repeatBlinkOn = !repeatBlinkOn;
                UpdateFootswitchLeds();
            };
            tapBeat.Tick += (_, _) => FlashTap();
        }

        private void UpdateRepeatBlink()
        {
            if (repeatOn && !settings.BankMode)
            {
                // Starting lit makes the light respond at once rather than a blink interval later;
                // the enabled check keeps a second call from restarting the blink phase.
                if (!repeatBlink.IsEnabled) { repeatBlinkOn = true; repeatBlink.Start(); }
            }
            else
            {
                repeatBlink.Stop();
                repeatBlinkOn = false;
            }
        }

        // Tap tempo, workbench side: average the intervals between this tap and the recent
        // ones (resetting after a pause) and flash the Tap light at the result. Two taps are
        // enough to start, and the estimate settles as more come in.
        private void RegisterTap()
        {
            var now = DateTime.Now;
            // A gap of more than 2 seconds since the last tap starts a new measurement, so an old
            // tempo doesn't drag the average.
            if (taps.Count > 0 && (now - taps[^1]).TotalSeconds > 2) taps.Clear();
            taps.Add(now);
            // Only the last five taps are kept, so the estimate follows tempo changes instead of
            // averaging the whole session.
            if (taps.Count > 5) taps.RemoveAt(0);
            FlashTap();
            if (taps.Count >= 2)
            {
                // Average interval = span from oldest to newest tap divided by the gaps between
                // them; with 5 taps spanning 2000 ms that is 2000 / 4 = 500 ms, about 120 BPM.
                double intervalMs = (taps[^1] - taps[0]).TotalMilliseconds / (taps.Count - 1);
                // Stop before changing the interval so the new beat starts from this tap rather
                // than from the old timer's phase.
                tapBeat.Stop();
                // The flash interval is held to 100..2000 ms so a stray double tap or a very slow
                // pair can't set a timer that is absurdly fast or slow; the BPM in the status
                // still uses the unclamped interval.
                tapBeat.Interval = TimeSpan.FromMilliseconds(Math.Clamp(intervalMs, 100, 2000));
                tapBeat.Start();
                Status($"Tap tempo: about {60000.0 / intervalMs:0} BPM. The Tap light flashes at this tempo.");
            }
            else
                Status("Tap. Keep tapping in time to set the tempo.");
        }

        private void FlashTap()
        {
            if (LedTap == null) return;
            LedTap.Fill = LedOn;
            // The Tap light goes dark again after 90 ms, which is short enough for the minimum 100
            // ms beat to still show separate flashes.
            DispatcherTimer.RunOnce(() => { if (LedTap != null) LedTap.Fill = LedOff; }, TimeSpan.FromMilliseconds(90));
        }

        private void StopTapFlash()
        {
            tapBeat.Stop();
            // Clearing the taps means the next tap starts a fresh tempo rather than averaging
            // against old ones.
            taps.Clear();
        }

        // the MIDI controller assigned to each knob is the pedal's setting at Position 18..27;
        // where none is set the knob falls back to reloading its patch.
        private async Task ReadKnobControllers()
        {
            var setup = await RequestSetup();
            if (setup == null) return;
            var ccs = new int[10];
            for (var slot = 0; slot < 10; slot++)
            {
                // settings values are the controller number + 5
                int raw = setup.GetValue(TfSetup.RcvCtlLine, KnobControllerPosition + slot);
                // Raw values 5..132 map to controllers 0..127; anything outside that range means
                // no controller is assigned and is stored as -1.
                ccs[slot] = raw >= 5 && raw <= 132 ? raw - 5 : -1;
            }
            knobCc = ccs;
            // Forget the last values sent, so the first turn after reading the Setup always goes
            // out even if it lands on a value sent earlier.
            Array.Fill(lastKnobCcValue, -1);
            UpdateKnobLabels();
        }

        // while a knob's controller is known, its 0 to 100 percent goes out as 0 to 127
        // on that controller
        private bool SendKnobAsController(int slot, double percent)
        {
            // Returning false tells the caller to send the knob the other way, by reloading the
            // patch.
            if (knobCc == null || knobCc[slot] < 0 || !midi.IsOpen) return false;
            // Percent 0..100 is scaled to the MIDI range 0..127 and rounded; for example 50%
            // becomes round(63.5) = 64.
            int v = (int)Math.Round(Math.Clamp(percent, 0, 100) * 127 / 100);
            // An unchanged value is not sent again, but still counts as handled so the caller
            // doesn't fall back to reloading the patch.
            if (v == lastKnobCcValue[slot]) return true;
            // The last value is recorded only after a successful send, so a failed send is retried
            // on the next change. A failure still returns true, so the patch isn't reloaded as
            // well.
            try { midi.SendCC(settings.MidiChannel, knobCc[slot], v); lastKnobCcValue[slot] = v; }
            catch (Exception e) { Status("Couldn't send to the pedal: " + e.Message); }
            return true;
        }

        private string KnobSendNote(int slot)
        {
            // Null means the Setup hasn't been read yet, so there is nothing to say about
            // controllers.
            if (knobCc == null) return null;
            // The assignment code is expected to carry the knob number from its third character
            // on, as in the KB prefix shown in the note below.
            string code = TfAssignments.MidiControllers.First(a => a.Position == KnobControllerPosition + slot).Code;
            int number = int.Parse(code[2..]);
            if (knobCc[slot] < 0)
                return $"No MIDI controller is assigned to this knob (Settings > MIDI Controllers, KB{number}), " +
                       "so turning it here reloads the sound, which cuts off notes that are ringing. Assign one to turn it smoothly.";
            return $"Sent to the pedal as MIDI controller C{knobCc[slot]}, so the sound keeps playing while you turn it.";
        }

        // turn the Effect knob to the current effect and light its LED; -1 means none
        private void MarkCurrentEffect(int effect)
        {
            if (effectKnob != null)
            {
                // The Effect knob can only be turned while a patch is shown.
                effectKnob.IsEnabled = current != null;
                // The ten effects are spread evenly over the 0..100 knob range, so effect 9 is at
                // 100 and each step is about 11.1; -1 leaves the knob where it is.
                if (effect >= 0) effectKnob.Value = effect * 100.0 / 9;
                effectKnobValue.Text = effect >= 0 ? TfEffects.EffectName(effect) : " ";
            }
            for (var i = 0; i < 10; i++)
            {
                effectLeds[i].Fill = i == effect ? EffectLedOn : EffectLedOff;
                effectLeds[i].Effect = i == effect
                    ? new DropShadowEffect { Color = Color.Parse("#2BFF4A"), BlurRadius = 8, OffsetX = 0, OffsetY = 0, Opacity = 0.9 }
                    : null;
            }
        }

        public TfMidi Midi => midi;
        // DoNotVerify: a folder that isn't there yet (Documents on a new Linux account) would
        // otherwise come back empty and put the patches in the working folder.
        public static string PatchFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "SyveVo", "TimeFactor Patches");

        private static SolidColorBrush B(Color c) => new(c, 1.0);
    }
}
