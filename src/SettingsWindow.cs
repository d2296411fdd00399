/*
 * Builds the pedal's settings window and sends every exchange of the pedal's system-settings block
 * through the owner window: RequestSetup reads a block and SendRawSysex sends one. A successful
 * read stores the block in setup. FillPages then copies its values into the page controls and
 * records the controller codes in loadedCodes. A send starts from a fresh read, overlays every
 * page's controls through SetupFromPages, and lets ApplyAssignments write only the controller
 * positions whose picker moved away from the loaded code. The send paths save a backup file first,
 * wait, then read the pedal back and compare what it kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;

namespace TimeFactorWorkbench
{
    /// <summary>
    /// The pedal's system settings: a status panel on top and a row of tabs below. The Backup / Restore tab
    /// reads the pedal's system settings, saves them to a file and sends them back. The Firmware tab explains
    /// whether to update and how.
    /// </summary>
    public class SettingsWindow : Window
    {
        /// <summary>
        /// Opened in the system browser by the Firmware page's button, through OpenUrl.
        /// </summary>
        public const string DownloadsUrl = "https://www.eventideaudio.com/downloads/?product=TimeFactor";

        /// <summary>
        /// The owner window holds the pedal connection; every connection check, read and send in
        /// this window goes through it.
        /// </summary>
        private readonly MainWindow main;
        /// <summary>
        /// The block the pedal last sent, or null before the first successful read. Saving, the
        /// send-back test and the tap test all act on it, and each successful read-back replaces
        /// it.
        /// </summary>
        private TfSetup? setup;
        /// <summary>
        /// Filled once with a fixed model name in the constructor; only the firmware line changes
        /// after a read.
        /// </summary>
        private readonly TextBlock txtModel;
        private readonly TextBlock txtFirmware;
        private readonly TextBlock txtBackupStatus;
        private readonly Button btnRead;
        private readonly Button btnSaveFile;
        private readonly Button btnSendBack;
        private readonly Button btnTapTest;
        private readonly Button btnRestore;
        private readonly ComboBox cboXmtCh;
        private readonly CheckBox chkCtlXmt, chkPgmXmt, chkClkIn, chkClkOut, chkClkFlt;
        private readonly Button btnMidiSend;
        private readonly Button btnMidiReload;
        private readonly TextBlock txtMidiStatus;
        private readonly ComboBox cboRcvCh;
        /// <summary>
        /// Pickers for the MIDI Controllers page, keyed by assignment. AssignmentTable fills this
        /// map; FillPages and ApplyAssignments read it.
        /// </summary>
        private readonly Dictionary<Assignment, ComboBox> ctlCombos;
        /// <summary>
        /// Pickers for the Aux Switches page, filled the same way as ctlCombos but holding switch
        /// choices.
        /// </summary>
        private readonly Dictionary<Assignment, ComboBox> auxCombos;
        /// <summary>
        /// Codes the pedal reported for each assignment at the last FillPages. ApplyAssignments
        /// compares the pickers against these, so a position the user didn't touch is left as the
        /// pedal had it.
        /// </summary>
        private readonly Dictionary<Assignment, int> loadedCodes;
        private readonly ComboBox cboBypassType;
        private readonly CheckBox chkKillDry, chkGlobalMix, chkGlobalTempo, chkGlobalIsw, chkGlobalOsw;
        private readonly ComboBox cboKnobMode;
        private readonly CheckBox chkSpill;
        private readonly ComboBox cboHighBank, cboLowBank;
        private readonly CheckBox chkPedalLock;
        /// <summary>
        /// One entry per page that has Send/Reload buttons, so FillPages can enable every page's
        /// Send button together once a block with a good checksum has been read.
        /// </summary>
        private readonly List<(Button send, Button reload, TextBlock status)> pageButtons =
            new List<(Button, Button, TextBlock)>();

        /// <summary>
        /// Static brushes shared by every Send button through the styles that AddSendStyles
        /// installs; the three shades cover the normal, hover and pressed states.
        /// </summary>
        private static readonly IBrush SendBlue = new SolidColorBrush(Color.Parse("#0067C0"));
        private static readonly IBrush SendBlueHover = new SolidColorBrush(Color.Parse("#005BA9"));
        private static readonly IBrush SendBluePressed = new SolidColorBrush(Color.Parse("#004E92"));

        /// <summary>Where settings files live.</summary>
        public static string BackupFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify),
            "SyveVo", "TimeFactor Backups");

        /// <summary>
        /// Creates every control the pages use before any page is built, because the page builders
        /// add these same field instances to their panels. A control can have only one parent, so
        /// each field appears on exactly one page.
        /// </summary>
        public SettingsWindow(MainWindow owner)
        {
            // Kept for the whole window's life; every pedal call below goes through this
            // reference.
            main = owner;
            Title = "TimeFactor Settings - SyveVo";
            Icon = owner.Icon;
            Width = 920;
            Height = 860;
            MinWidth = 640;
            MinHeight = 520;
            // Centred on the owner window, with the owner's icon and font, so it looks like part
            // of the main window.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = owner.FontFamily;

            // --- Status panel ---
            txtModel = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold };
            txtFirmware = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold };
            // Only Read and Restore start enabled; Save, Send Back and the tap test wait for a
            // read, because each of them needs a block in setup.
            btnRead = new Button { Content = "Read Setup from Pedal", MinWidth = 220 };
            btnSaveFile = new Button { Content = "Save Setup to File...", MinWidth = 220, IsEnabled = false };
            btnSendBack = new Button { Content = "Send Setup Back Unchanged (test)", MinWidth = 220, IsEnabled = false };
            // The label names the sequence TapChangeTest runs: it moves the Tap controller to C83
            // and then puts it back on C82.
            btnTapTest = new Button { Content = "Change Test: Tap C82 > C83 > C82", MinWidth = 220, IsEnabled = false };
            btnRestore = new Button { Content = "Restore Setup from File...", MinWidth = 220 };
            txtBackupStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
            // The border draws only a bottom line, which separates the status row from the tabs
            // below it.
            var statusPanel = new Border
            {
                Padding = new Thickness(16, 12),
                BorderThickness = new Thickness(0, 0, 0, 1),
                BorderBrush = new SolidColorBrush(Color.Parse("#40808080"))
            };
            statusPanel.Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 36,
                Children = { Pair("Model:", txtModel), Pair("Firmware:", txtFirmware) }
            };
            // Placeholder text until ReadSetup replaces the firmware line with the pedal's answer
            // or with a failure note.
            txtModel.Text = "Eventide TimeFactor";
            txtFirmware.Text = "(reading...)";

            // --- Tabs ---
            TabItem Tab(string header, Control content) => new TabItem { Header = header, Content = content };
            // The async lambdas let a click await the pedal exchange without blocking the UI
            // thread.
            btnRead.Click += async (_, _) => await ReadSetup(quiet: false);
            btnSaveFile.Click += async (_, _) => await SaveToFile();
            btnSendBack.Click += async (_, _) => await SendBackTest();
            btnTapTest.Click += async (_, _) => await TapChangeTest();

            // MIDI page controls.
            cboRcvCh = new ComboBox { Width = 140 };
            // Holds 16 entries, channels 1 to 16, so index 0 is channel 1 and the index goes
            // straight into the settings block.
            cboXmtCh = new ComboBox { Width = 120 };
            chkCtlXmt = new CheckBox { Content = "Knobs send MIDI CCs (CTL XMT)" };
            chkPgmXmt = new CheckBox { Content = "Send program changes when a preset loads (PGM XMT)" };
            chkClkIn = new CheckBox { Content = "Follow incoming MIDI clock (CLK IN)" };
            chkClkOut = new CheckBox { Content = "Send MIDI clock (CLK OUT)" };
            chkClkFlt = new CheckBox { Content = "Filter an unsteady MIDI clock (CLK FLT)" };
            btnMidiSend = new Button { Content = "Send to Pedal", MinWidth = 140, IsEnabled = false };
            btnMidiReload = new Button { Content = "Reload from Pedal", MinWidth = 140 };
            txtMidiStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

            // Controllers / Aux / Bypass / Global / Utility page controls.
            ctlCombos = new Dictionary<Assignment, ComboBox>();
            // Both tables start empty; AssignmentTable adds one picker per assignment when the
            // pages are built below.
            auxCombos = new Dictionary<Assignment, ComboBox>();
            // Empty until the first read, so ApplyAssignments falls back to code 0 for any
            // assignment missing here.
            loadedCodes = new Dictionary<Assignment, int>();
            cboBypassType = new ComboBox { Width = 160 };
            chkKillDry = new CheckBox { Content = "Kill Dry: no dry signal at the outputs (for effects loops)" };
            chkGlobalMix = new CheckBox { Content = "Global Mix: use the current Mix for every preset" };
            chkGlobalTempo = new CheckBox { Content = "Global Tempo: use the current tempo for every preset" };
            // Disabled here and never filled or sent; the Global page text explains why they stay
            // greyed out.
            chkGlobalIsw = new CheckBox { Content = "Global Input Swell", IsEnabled = false };
            chkGlobalOsw = new CheckBox { Content = "Global Output Swell", IsEnabled = false };
            cboKnobMode = new ComboBox { Width = 160 };
            chkSpill = new CheckBox { Content = "Spillover: let delays ring on when you change presets" };
            cboHighBank = new ComboBox { Width = 160 };
            cboLowBank = new ComboBox { Width = 160 };
            chkPedalLock = new CheckBox { Content = "Pedal lock: the expression pedal doesn't change the sound" };

            // Tab order is fixed here. Each page builder runs as its tab is added, and every
            // builder uses controls that must already exist.
            var topTabs = new TabControl { Margin = new Thickness(12, 6, 12, 12) };
            topTabs.Classes.Add("tabs");
            topTabs.Items.Add(Tab("Backup / Restore", BackupPage()));
            topTabs.Items.Add(Tab("Firmware", FirmwarePage()));
            topTabs.Items.Add(Tab("MIDI", MidiPage()));
            topTabs.Items.Add(Tab("MIDI Controllers", ControllersPage()));
            topTabs.Items.Add(Tab("Bypass", BypassPage()));
            topTabs.Items.Add(Tab("Global", GlobalPage()));
            topTabs.Items.Add(Tab("Utility", UtilityPage()));
            topTabs.Items.Add(Tab("Aux Switches", AuxPage()));
            topTabs.Items.Add(Tab("Factory Reset", FactoryResetPage()));

            // The status panel docks to the top, and the tab control, added last, fills the
            // remaining space.
            var root = new DockPanel();
            DockPanel.SetDock(statusPanel, Dock.Top);
            root.Children.Add(statusPanel);
            root.Children.Add(topTabs);
            Content = root;
            // Installed after Content is set; the styles match by class, so they reach every
            // button that AddSendButtons marks "send".
            AddSendStyles();

            // Reads the pedal as soon as the window opens, quietly, so the pages fill without a
            // message box popping up.
            Opened += async (_, _) => await ReadSetup(quiet: true);
        }

        /// <summary>
        /// Label-and-value pair for the status row; the label is dimmed so the value reads first.
        /// </summary>
        private static StackPanel Pair(string label, TextBlock value) =>
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = label, FontSize = 15, Opacity = 0.75 },
                    value
                }
            };

        /// <summary>
        /// Wrapping paragraph with a bottom margin; every page uses it for headings and body text.
        /// </summary>
        private static TextBlock Para(string text, double size = 14, FontWeight weight = FontWeight.Normal) =>
            new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = size,
                FontWeight = weight,
                Margin = new Thickness(0, 0, 0, 8)
            };

        private Control ComingPage(string name)
        {
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(Para(name + " settings", 18, FontWeight.SemiBold));
            panel.Children.Add(Para(
                "These settings will appear here once they have been mapped in the settings sessions.",
                14, FontWeight.Normal));
            return panel;
        }

        private Control BackupPage()
        {
            // Buttons and text are stacked in reading order: the three read-based actions sit
            // between Read and Restore.
            var panel = new StackPanel { Margin = new Thickness(16), Spacing = 8 };
            panel.Children.Add(Para("Backup / Restore", 18, FontWeight.SemiBold));
            panel.Children.Add(Para(
                "Read the pedal's system settings, save them to a file, or send them back to the pedal.",
                14));
            panel.Children.Add(btnRead);
            panel.Children.Add(btnSaveFile);
            panel.Children.Add(btnSendBack);
            panel.Children.Add(btnTapTest);
            panel.Children.Add(btnRestore);
            // The Restore click is wired here rather than in the constructor, because this page is
            // the only one that shows the button.
            btnRestore.Click += async (_, _) => await RestoreFromFile();
            panel.Children.Add(Para(
                "The send-back test sends the pedal's own settings back to it without any change, then reads " +
                "them again and compares. It proves the pedal accepts settings from the Workbench before any " +
                "setting is changed.", 12));
            panel.Children.Add(txtBackupStatus);
            // Each page is wrapped in a ScrollViewer so long text stays reachable at the window's
            // minimum height.
            return new ScrollViewer { Content = panel };
        }

        /// <summary>
        /// Reads the pedal's settings and fills the pages.
        /// </summary>
        private async Task ReadSetup(bool quiet)
        {
            // Without a connection it reports and returns before touching any button, so the
            // button states from an earlier read stay as they were.
            if (!main.IsPedalConnected)
            {
                txtFirmware.Text = "(pedal not connected)";
                txtBackupStatus.Text = "Connect the TimeFactor in the main window first.";
                return;
            }
            // Disabled while the request runs so a second click can't start an overlapping read;
            // it is re-enabled whatever the answer is.
            btnRead.IsEnabled = false;
            txtBackupStatus.Text = "Reading the pedal's setup...";
            // A null result means the pedal sent nothing back; that case returns below and leaves
            // setup and the pages unchanged.
            var read = await main.RequestSetup();
            btnRead.IsEnabled = true;
            if (read == null)
            {
                txtFirmware.Text = "(no answer)";
                txtBackupStatus.Text = "The pedal didn't send its setup. Check the USB connection and try again.";
                return;
            }
            // Only a real answer replaces setup, even one with a bad checksum, so Save can still
            // write what the pedal sent.
            setup = read;
            txtFirmware.Text = read.Firmware;
            txtBackupStatus.Text = $"Read the pedal's setup ({read.Raw.Length} bytes, checksum " +
                                   $"{(read.ChecksumOk ? "OK" : "does not match")}).";
            // Saving is allowed whatever the checksum, but the two tests that send a block back
            // need a good checksum, because they send setup unchanged or with one value changed.
            btnSaveFile.IsEnabled = true;
            btnSendBack.IsEnabled = read.ChecksumOk;
            btnTapTest.IsEnabled = read.ChecksumOk;
            // Fills every page from this block, which also refreshes loadedCodes and enables each
            // page's Send button.
            FillPages(read);
            // Quiet reads come from opening the window and from the Reload buttons; only the
            // explicit Read button shows a dialog.
            if (!quiet)
                await Dialogs.Message(this, $"Read the pedal's setup.\n\nFirmware: {read.Firmware}");
        }

        /// <summary>Saves the settings the pedal last sent us as a .syx file; false if it couldn't.</summary>
        private async Task<bool> SaveToFile()
        {
            // With nothing read yet it returns false and shows no message; every caller treats
            // false as "stop".
            if (setup == null) return false;
            try
            {
                // Creates the folder on demand; BackupFolder asks for the Documents path without
                // checking that it exists.
                Directory.CreateDirectory(BackupFolder);
                // The timestamp in the name runs to the second, so two saves in the same second
                // name the same file, and WriteAllBytes overwrites it.
                var path = Path.Combine(BackupFolder,
                    $"TimeFactor-Setup-{DateTime.Now:yyyy-MM-dd-HHmmss}.syx");
                // Writes the raw block exactly as the pedal sent it, so a restore can send the
                // same bytes back.
                File.WriteAllBytes(path, setup.Raw);
                txtBackupStatus.Text = "Saved to Documents > SyveVo > TimeFactor Backups > " +
                                       Path.GetFileName(path);
                return true;
            }
            catch (Exception ex)
            {
                // The error is shown in a dialog before false is returned, so a caller that aborts
                // on false doesn't need to report it again.
                await Dialogs.Message(this, "Couldn't save the file.\n\nDetails: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The system-settings round trip: sends the pedal's own settings back to it unchanged and reads
        /// them again. Nothing is changed; it only proves the pedal accepts settings from the Workbench.
        /// </summary>
        private async Task SendBackTest()
        {
            // Needs a read block with a good checksum; the button is only enabled in that state,
            // and the check guards the method as well.
            if (setup == null || !setup.ChecksumOk) return;
            if (!await Dialogs.Confirm(this,
                    "Send the pedal's own settings back to it, unchanged?\n\n" +
                    "Nothing is changed: the Workbench sends exactly what the pedal just gave it, then reads " +
                    "it back to check. A copy is saved to your TimeFactor Backups folder first.", "Send"))
                return;
            // A failed backup stops the test before anything reaches the pedal.
            if (!await SaveToFile()) return;
            // Keeps the sent block so it can be compared with the read-back after setup is
            // replaced.
            var before = setup;
            try
            {
                // Sends the same bytes the pedal gave, so the only thing tested is whether the
                // pedal accepts a block.
                main.SendRawSysex(before.Raw);
            }
            catch (Exception ex)
            {
                await Dialogs.Message(this, "Couldn't send to the pedal.\n\nDetails: " + ex.Message);
                return;
            }
            txtBackupStatus.Text = "Sent. Waiting for the pedal, then reading the setup back...";
            // Gives the pedal time to take the block before it is asked for its settings again.
            await Task.Delay(1500);
            // On no answer, setup keeps the block that was sent, and the status text tells the
            // user to read again by hand.
            var after = await main.RequestSetup();
            if (after == null)
            {
                txtBackupStatus.Text =
                    "The pedal didn't answer after the send. Wait a few seconds and click Read Setup from " +
                    "Pedal. Tell Claude what the pedal's display shows.";
                await Dialogs.Message(this, txtBackupStatus.Text);
                return;
            }
            // The read-back becomes the current block, but the pages aren't refilled; the values
            // should be the same ones.
            setup = after;
            // The first 20 differences are listed; with none, the round trip counts as a success.
            var diffs = before.Differences(after, compareData: false);
            txtBackupStatus.Text = diffs.Count == 0
                ? "SUCCESS: the pedal accepted the settings and they read back identical."
                : "The pedal answered, but some values differ:\n" + string.Join("\n", diffs.Take(20));
            await Dialogs.Message(this, txtBackupStatus.Text + "\n\nTell Claude what this says.");
        }

        /// <summary>
        /// Changes the Tap footswitch's MIDI controller, checks that the pedal kept it, then sets it back.
        /// The test expects Tap on C82; it reports anything else and stops.
        /// </summary>
        private async Task TapChangeTest()
        {
            if (setup == null || !setup.ChecksumOk) return;
            // The pedal code 87 is C82, because the code minus 5 gives the CC number.
            var current = setup.GetValue(TfSetup.RcvCtlLine, TfSetup.RcvCtlTap);
            // A code of 0 is reported as OFF; any other code is shown as C followed by the code
            // minus 5, so 90 would read C85.
            if (current != 87)   // C82
            {
                await Dialogs.Message(this,
                    $"This test expects the Tap footswitch to be on controller C82, but the pedal reports " +
                    $"{(current == 0 ? "OFF" : "C" + (current - 5))}. Tell Claude what this says.");
                return;
            }
            // Confirmation comes only after the starting value has been checked, so the user is
            // never asked to run a test that can't start.
            if (!await Dialogs.Confirm(this,
                    "Change the Tap footswitch's controller from C82 to C83, check the pedal kept it, then " +
                    "set it back to C82?\n\nA copy of your settings is saved to the TimeFactor Backups folder " +
                    "first.", "Run Test"))
                return;
            // As with the send-back test, no backup means no change is sent.
            if (!await SaveToFile()) return;
            // The untouched block is used to restore C82 afterwards, whatever the first read-back
            // says.
            var before = setup;
            string result;
            try
            {
                // Preserve the whole settings block; only the Tap value changes.
                var changed = before.WithValue(TfSetup.RcvCtlLine, TfSetup.RcvCtlTap, 88);   // C83
                // Writes code 88, which by the minus-5 rule is C83; every other byte of the block
                // is as before.
                main.SendRawSysex(changed.Raw);
                txtBackupStatus.Text = "Sent the change (Tap = C83). Reading it back...";
                await Task.Delay(1500);
                var read1 = await main.RequestSetup();
                // A missing answer becomes -1, which the message below reports as "nothing" rather
                // than as a controller number.
                var tapAfter = read1?.GetValue(TfSetup.RcvCtlLine, TfSetup.RcvCtlTap) ?? -1;
                // The switch counts only if the pedal reports exactly 88; OFF or any other
                // controller counts as not switched.
                var switched = tapAfter == 88;
                // Always put it back, whatever the pedal said.
                main.SendRawSysex(before.Raw);
                // Same wait as the first send, then a second read confirms that Tap is back on 87,
                // which is C82.
                await Task.Delay(1500);
                var read2 = await main.RequestSetup();
                var restored = read2 != null && read2.GetValue(TfSetup.RcvCtlLine, TfSetup.RcvCtlTap) == 87;
                // setup changes only if the second read answered; otherwise it keeps the block
                // from before the test.
                if (read2 != null) setup = read2;
                // Three outcomes: both steps confirmed, the change not kept (reporting whether C82
                // was confirmed), or the change kept but the return to C82 not confirmed.
                if (switched && restored)
                    result = "SUCCESS: the pedal stored the change (Tap = C83) and then went back to C82.\n\n" +
                             "The Workbench can change the pedal's settings.";
                else if (!switched)
                    result = $"The pedal did not keep the change (it reported " +
                             $"{(tapAfter < 0 ? "nothing" : tapAfter == 0 ? "OFF" : "C" + (tapAfter - 5))}). " +
                             $"Tap is {(restored ? "back on C82" : "NOT confirmed back on C82")}.";
                else
                    result = "The pedal stored the change, but did NOT confirm going back to C82. " +
                             "Click Read Setup from Pedal and tell Claude.";
            }
            catch (Exception ex)
            {
                result = "Couldn't send to the pedal.\n\nDetails: " + ex.Message;
            }
            txtBackupStatus.Text = result;
            await Dialogs.Message(this, result + "\n\nTell Claude what this says.");
        }

        /// <summary>
        /// Restores a .syx file: backs up the pedal's current settings first, sends the chosen file, then
        /// reads the pedal back to confirm. Nothing proceeds without a confirmation.
        /// </summary>
        private async Task RestoreFromFile()
        {
            // Checks the connection before the file picker opens, so a user can't choose a file
            // only to be turned away.
            if (!main.IsPedalConnected)
            {
                await Dialogs.Message(this, "Connect the TimeFactor in the main window first.");
                return;
            }
            // Creating the folder first lets the picker open in it even before the first backup
            // has ever been saved.
            Directory.CreateDirectory(BackupFolder);
            // Converts the folder path to a Uri for the storage provider; the result is only a
            // suggestion for where the picker opens.
            var start = await StorageProvider.TryGetFolderFromPathAsync(new Uri(BackupFolder));
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Restore TimeFactor Setup",
                AllowMultiple = false,
                SuggestedStartLocation = start,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("TimeFactor setup") { Patterns = new[] { "*.syx" } }
                }
            });
            // A cancelled picker returns an empty list, and nothing further happens.
            if (files.Count == 0) return;
            // The local path can be null for an item that isn't a local file; RestoreFromPath
            // treats that as an unreadable file.
            await RestoreFromPath(files[0].TryGetLocalPath());
        }

        /// <summary>The restore once a file is chosen: checks it, confirms, sends it and compares.</summary>
        internal async Task RestoreFromPath(string? path)
        {
            // Stays null unless the bytes parse as a setup block. A missing file, a null path or
            // an unparsable block all end in the same "not valid" message.
            TfSetup? file = null;
            // Any exception from reading or parsing is swallowed on purpose; the null and checksum
            // checks below give the single user-facing answer.
            try { file = TfSetup.FromSysex(File.ReadAllBytes(path!)); } catch { /* not a valid setup */ }
            if (file == null || !file.ChecksumOk)
            {
                await Dialogs.Message(this, "That file isn't a valid TimeFactor setup.");
                return;
            }
            // Names the chosen file in the question so the user can see which backup is about to
            // overwrite the pedal.
            if (!await Dialogs.Confirm(this,
                    $"Send the settings in \"{Path.GetFileName(path)}\" to the pedal?\n\n" +
                    "The pedal's current settings are saved to the TimeFactor Backups folder first.", "Restore"))
                return;
            // Reads the pedal's current settings for the backup. If the pedal doesn't answer, no
            // backup is saved, and the restore still goes ahead.
            var current = await main.RequestSetup();
            if (current != null)
            {
                setup = current;
                // A failed save stops the restore, just as it stops the other send paths.
                if (!await SaveToFile()) return;
            }
            // Sends the file's bytes as they are; none of the page values are applied to a
            // restored block.
            try { main.SendRawSysex(file.Raw); }
            catch (Exception ex) { await Dialogs.Message(this, "Couldn't send to the pedal.\n\nDetails: " + ex.Message); return; }
            // Waits for the pedal before reading back, as the other send paths do.
            await Task.Delay(1500);
            var after = await main.RequestSetup();
            string result;
            if (after == null)
            {
                result = "The pedal didn't answer after the restore. Wait a few seconds, then click Read Setup from Pedal.";
            }
            else
            {
                // A successful read-back becomes the current block, and the pages show what the
                // pedal now holds.
                setup = after;
                FillPages(after);
                // Compares the file with the read-back, with compareData set to true; up to 20
                // differences are listed.
                var diffs = file.Differences(after, compareData: true);
                result = diffs.Count == 0
                    ? "SUCCESS: the pedal's settings now match the file."
                    : "The pedal answered, but some values differ from the file:\n" + string.Join("\n", diffs.Take(20));
            }
            txtBackupStatus.Text = result;
            await Dialogs.Message(this, result);
        }

        /// <summary>The pedal's MIDI controller list: Off, then CC 0-99.</summary>
        private static List<string> ControllerChoices()
        {
            var list = new List<string> { "Off" };
            for (int c = 0; c <= 99; c++) list.Add("C" + c);
            return list;
        }

        private static int CtlToIndex(int v) => v == 0 ? 0 : (v >= 5 && v <= 104 ? v - 4 : 0);
        private static int IndexToCtl(int i) => i > 0 ? i + 4 : 0;

        /// <summary>
        /// The MIDI page.
        /// </summary>
        private Control MidiPage()
        {
            // Controls come from the fields, so FillPages and SetupFromPages work on the same
            // instances that this page displays.
            var p = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
            p.Children.Add(Para("MIDI", 18, FontWeight.SemiBold));
            p.Children.Add(Para("Change the settings, then click Send to Pedal. The Workbench reads them back to confirm.", 13));
            // 18 entries: index 0 Off, 1 Omni, then channels 1 to 16 at indexes 2 to 17. The index
            // is the pedal's raw value, so raw 5 shows as Channel 4.
            cboRcvCh.ItemsSource = new List<string>(new[] { "Off", "Omni (all)" }
                .Concat(Enumerable.Range(1, 16).Select(n => "Channel " + n)));
            p.Children.Add(Row("Receive channel (RCV CH):", cboRcvCh));
            // Index 0 is channel 1, matching the range 0 to 15 that FillPages clamps to.
            cboXmtCh.ItemsSource = Enumerable.Range(1, 16).Select(n => "Channel " + n).ToList();
            p.Children.Add(Row("Transmit channel (XMT CH):", cboXmtCh));
            p.Children.Add(chkCtlXmt);
            p.Children.Add(chkPgmXmt);
            p.Children.Add(chkClkIn);
            p.Children.Add(chkClkOut);
            p.Children.Add(chkClkFlt);
            p.Children.Add(Para(
                "Which MIDI controller does what (incl. the Workbench's Active, Repeat and Tap buttons): see " +
                "the MIDI Controllers page.", 12));
            p.Children.Add(Para(
                "Not shown: SysEx ID and MIDI output mode (XMT/THRU). Changing them would stop the Workbench " +
                "talking to the pedal, so they're left alone. The CC numbers the knobs send (XMT CC) and the " +
                "program change maps (RCV MAP / XMT MAP) aren't included in the settings the pedal shares, so " +
                "they can only be changed on the pedal (System Mode > MIDI).", 12));
            // This page uses the field buttons, so FillPages enables its Send button both through
            // pageButtons and directly.
            AddSendButtons(p, btnMidiSend, btnMidiReload, txtMidiStatus);
            return new ScrollViewer { Content = p };
        }

        /// <summary>
        /// Fixed-width label column so the pickers on one page line up under each other.
        /// </summary>
        private static StackPanel Row(string label, Control c)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            panel.Children.Add(new TextBlock { Text = label, Width = 220, VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(c);
            return panel;
        }

        // The background is pinned on the Send button's own content presenter.
        private void AddSendStyles()
        {
            // Sets the content presenter's background and foreground; white text stays readable on
            // all three blue shades.
            Style SendStyle(Func<Selector, Selector> sel, IBrush bg)
            {
                var st = new Style(sel);
                st.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, bg));
                st.Setters.Add(new Setter(ContentPresenter.ForegroundProperty, Brushes.White));
                return st;
            }
            // The selector reaches into the Button template to the part named
            // PART_ContentPresenter, and matches only buttons that carry the "send" class.
            Styles.Add(SendStyle(x => x.OfType<Button>().Class("send")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"), SendBlue));
            // The hover and pressed rules add a pseudo-class to the same selector, so they apply
            // only while the pointer is over the button or pressing it.
            Styles.Add(SendStyle(x => x.OfType<Button>().Class("send").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"), SendBlueHover));
            Styles.Add(SendStyle(x => x.OfType<Button>().Class("send").Class(":pressed")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"), SendBluePressed));
        }

        /// <summary>Greyed until the pedal has sent its settings (after "Read Setup from Pedal").</summary>
        private void AddSendButtons(StackPanel p, Button send, Button reload, TextBlock status)
        {
            // The "send" class picks up the blue styles that AddSendStyles installed on this
            // window.
            send.Classes.Add("send");
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 0) };
            row.Children.Add(send);
            row.Children.Add(reload);
            p.Children.Add(row);
            p.Children.Add(status);
            // Reload is a quiet ReadSetup, which refills every page, not only the one whose button
            // was clicked.
            reload.Click += async (_, _) => await ReadSetup(quiet: true);
            // Each page's Send sends every page's values, because SetupFromPages reads all the
            // controls; only the status text is per page.
            send.Click += async (_, _) => await SendSettings(status);
            // Registered so FillPages can enable this Send button after a read with a good
            // checksum.
            pageButtons.Add((send, reload, status));
        }

        /// <summary>
        /// A controller/switch table: code, name (with the inline info popup), and a picker.
        /// </summary>
        private Control AssignmentTable(IEnumerable<Assignment> items, Dictionary<Assignment, ComboBox> combos,
            IList<string> choices, bool aux)
        {
            // Four columns: the info mark, the code, the name and the picker. The info mark sets
            // no column, so it sits in column 0.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("28,52,280,160"),
                Margin = new Thickness(0, 4, 0, 0)
            };
            int row = 0;
            foreach (var a in items)
            {
                // One auto-height row per assignment, filled in the order the items come.
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var code = new TextBlock { Text = a.Code, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
                var name = new TextBlock { Text = a.Name + (a.Inferred ? "  *" : ""), VerticalAlignment = VerticalAlignment.Center };
                // All pickers in one table share the same choices list, so the same index means
                // the same choice on every row.
                var cb = new ComboBox { ItemsSource = choices, Width = 150, Margin = new Thickness(0, 2), MaxDropDownHeight = 320 };
                // The tooltip text comes from TfHints for the code; an inferred position gets an
                // extra note to match the asterisk added to its name.
                var tip = TfHints.Code(a.Code, aux) + (a.Inferred ? "\n\n* Position worked out from the pattern rather than tested on the pedal." : "");
                // The (i) sits before the code, so it lines up in the same place on every assignment page.
                var info = new Border
                {
                    Width = 18, Height = 18, CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1.5),
                    Background = Brushes.Transparent,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = "i", FontSize = 12, FontWeight = FontWeight.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                };
                // Bound as dynamic resources, so the ring and letter follow TfInfoBrush if the
                // resource changes later, for example when the theme switches.
                info[!Border.BorderBrushProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TfInfoBrush");
                ((TextBlock)info.Child!)[!TextBlock.ForegroundProperty] =
                    new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TfInfoBrush");
                // The tooltip goes on all three cells with a 250 ms delay, so hovering over any of
                // them explains the row.
                foreach (var c in new Control[] { info, code, name })
                {
                    ToolTip.SetTip(c, tip);
                    ToolTip.SetShowDelay(c, 250);
                }
                // A transparent background lets the whole cell respond to the mouse.
                code.Background = Brushes.Transparent;
                name.Background = Brushes.Transparent;
                // All four cells share the row index; only code, name and picker need a column
                // set.
                Grid.SetRow(info, row); Grid.SetRow(code, row); Grid.SetRow(name, row); Grid.SetRow(cb, row);
                Grid.SetColumn(code, 1); Grid.SetColumn(name, 2); Grid.SetColumn(cb, 3);
                grid.Children.Add(info); grid.Children.Add(code); grid.Children.Add(name); grid.Children.Add(cb);
                // If an assignment comes twice, the later picker replaces the earlier one in the
                // map, and only that one is read and written.
                combos[a] = cb;
                row++;
            }
            return grid;
        }

        /// <summary>
        /// The controller table uses TfAssignments' choices; its indexes map to pedal codes through
        /// ControllerToIndex and IndexToController.
        /// </summary>
        private Control ControllersPage()
        {
            var p = new StackPanel { Margin = new Thickness(16), Spacing = 6 };
            p.Children.Add(Para("MIDI Controllers (RCV CTL)", 18, FontWeight.SemiBold));
            p.Children.Add(Para(
                "A MIDI controller (CC) is a numbered remote-control message, C0 to C99. A MIDI pedalboard " +
                "(such as an FCB1010), a keyboard or your DAW sends these numbers when you press a button or " +
                "move a pedal. Here you choose which number does what on the TimeFactor. Example: set TAP to " +
                "C25, set a button on your pedalboard to send CC 25, and that button taps the tempo.", 13));
            p.Children.Add(Para(
                "The Workbench's own ACTIVE, REPEAT and TAP buttons need TOG = C80, RPT = C81 and TAP = C82. " +
                "Rest the mouse on the (i), the code or the name for a full explanation.", 13));
            // Fills ctlCombos, which FillPages and ApplyAssignments use for the RCV CTL positions.
            p.Children.Add(AssignmentTable(TfAssignments.MidiControllers, ctlCombos, TfAssignments.ControllerChoices(), aux: false));
            p.Children.Add(Para(
                "For the knobs, the range a controller covers (min/max) is set on the pedal (System Mode > " +
                "MIDI > RCV CTL).", 12));
            // Starts disabled like every Send button; FillPages enables it after a read.
            var send = new Button { Content = "Send to Pedal", MinWidth = 140, IsEnabled = false };
            var reload = new Button { Content = "Reload from Pedal", MinWidth = 140 };
            // Each page gets its own status line, so a result appears under the Send button that
            // was clicked.
            AddSendButtons(p, send, reload, Status());
            return new ScrollViewer { Content = p };
        }

        private Control AuxPage()
        {
            var p = new StackPanel { Margin = new Thickness(16), Spacing = 6 };
            p.Children.Add(Para("Aux Switches", 18, FontWeight.SemiBold));
            p.Children.Add(Para(
                "What footswitches plugged into the TimeFactor's rear Aux Switch jack do. A stereo jack takes up " +
                "to three momentary switches: Tip, Ring, and Tip+Ring (both pressed). A single footswitch on a " +
                "normal guitar cable uses Tip. Rest the mouse on the (i), the code or the name for a full " +
                "explanation.", 13));
            // Fills auxCombos. The switch choices are indexed 0 to 3, which FillPages takes as the
            // pedal's raw aux codes.
            p.Children.Add(AssignmentTable(TfAssignments.AuxSwitches, auxCombos, TfAssignments.SwitchChoices, aux: true));
            p.Children.Add(Para(
                "For the knobs, the two values a switch flips between (min/max) are set on the pedal " +
                "(System Mode > AUX SW). * = position worked out from the pattern rather than tested on the pedal.", 12));
            var send = new Button { Content = "Send to Pedal", MinWidth = 140, IsEnabled = false };
            var reload = new Button { Content = "Reload from Pedal", MinWidth = 140 };
            AddSendButtons(p, send, reload, Status());
            return new ScrollViewer { Content = p };
        }

        private Control BypassPage()
        {
            var p = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
            p.Children.Add(Para("Bypass", 18, FontWeight.SemiBold));
            // Three entries for the raw bypass type 0 to 2, matching the clamp in FillPages.
            cboBypassType.ItemsSource = new[] { "DSP", "Relay (true bypass)", "DSP+FX (effects ring on)" };
            p.Children.Add(Row("Bypass type (BYP TYP):", cboBypassType));
            p.Children.Add(chkKillDry);
            p.Children.Add(Para(
                "With Kill Dry on, the Mix knob only sets the effect level, and bypassing mutes the effect.", 12));
            var send = new Button { Content = "Send to Pedal", MinWidth = 140, IsEnabled = false };
            var reload = new Button { Content = "Reload from Pedal", MinWidth = 140 };
            AddSendButtons(p, send, reload, Status());
            return new ScrollViewer { Content = p };
        }

        /// <summary>
        /// The two swell boxes are shown but stay disabled; only Mix and Tempo are read and sent.
        /// </summary>
        private Control GlobalPage()
        {
            var p = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
            p.Children.Add(Para("Global", 18, FontWeight.SemiBold));
            p.Children.Add(chkGlobalMix);
            p.Children.Add(chkGlobalTempo);
            p.Children.Add(chkGlobalIsw);
            p.Children.Add(chkGlobalOsw);
            p.Children.Add(Para(
                "Global Input Swell and Output Swell need TimeFactor firmware 5.2 or later. They aren't on " +
                "firmware 5.0.1[3], so they're greyed out.", 12));
            var send = new Button { Content = "Send to Pedal", MinWidth = 140, IsEnabled = false };
            var reload = new Button { Content = "Reload from Pedal", MinWidth = 140 };
            AddSendButtons(p, send, reload, Status());
            return new ScrollViewer { Content = p };
        }

        private Control UtilityPage()
        {
            var p = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
            p.Children.Add(Para("Utility", 18, FontWeight.SemiBold));
            // Three knob modes, matching raw values 0 to 2 and the clamp in FillPages.
            cboKnobMode.ItemsSource = new[] { "Normal", "Catch-up", "Locked" };
            p.Children.Add(Row("Knobs (KNOBS):", cboKnobMode));
            p.Children.Add(Para(
                "Normal: a knob takes effect as soon as you turn it. Catch-up: it waits until it passes the " +
                "stored value. Locked: the knobs do nothing.", 12));
            p.Children.Add(chkSpill);
            // Index 0 is Bank 1, so the raw bank value 0 to 49 is the index; FillPages clamps to
            // that range.
            cboLowBank.ItemsSource = Enumerable.Range(1, 50).Select(n => "Bank " + n).ToList();
            cboHighBank.ItemsSource = Enumerable.Range(1, 50).Select(n => "Bank " + n).ToList();
            p.Children.Add(Row("Lowest active bank (BANKS):", cboLowBank));
            p.Children.Add(Row("Highest active bank (BANKS):", cboHighBank));
            p.Children.Add(Para("Bank Up/Down only moves between these banks.", 12));
            p.Children.Add(chkPedalLock);
            p.Children.Add(Para("Pedal calibration (PDLCAL) is done on the pedal itself: System Mode > UTILITY > PDLCAL.", 12));
            var send = new Button { Content = "Send to Pedal", MinWidth = 140, IsEnabled = false };
            var reload = new Button { Content = "Reload from Pedal", MinWidth = 140 };
            AddSendButtons(p, send, reload, Status());
            return new ScrollViewer { Content = p };
        }

        /// <summary>
        /// A fresh status line for each page that calls AddSendButtons.
        /// </summary>
        private static TextBlock Status() =>
            new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

        /// <summary>
        /// Instructions only; nothing on this page talks to the pedal.
        /// </summary>
        private Control FactoryResetPage()
        {
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(Para("Factory Reset", 18, FontWeight.SemiBold));
            panel.Children.Add(Para(
                "A factory reset is done on the pedal itself, while switching it on. Back up first:", 14));
            panel.Children.Add(Para(
                "1. On the Backup / Restore page: Read Setup from Pedal, then Save Setup to File.\n" +
                "2. Make sure the sounds you want to keep are saved in My Patches (Save Patch As).", 14));
            panel.Children.Add(Para("Reset the system settings only (your presets are kept)", 15, FontWeight.SemiBold));
            panel.Children.Add(Para(
                "Switch the pedal off. Hold the Right Footswitch and press the Encoder (the large \"hold to " +
                "save\" knob) while switching the pedal on. Keep holding until the display shows [CLEAR SETUP].", 14));
            panel.Children.Add(Para("Reset the presets AND the system settings", 15, FontWeight.SemiBold));
            panel.Children.Add(Para("CAUTION: this overwrites every preset you have saved on the pedal.", 14, FontWeight.SemiBold));
            panel.Children.Add(Para(
                "Switch the pedal off. Hold the Middle Footswitch and press the Encoder while switching the " +
                "pedal on. Keep holding until the display shows [INITIALIZING].", 14));
            panel.Children.Add(Para("Afterwards", 15, FontWeight.SemiBold));
            panel.Children.Add(Para(
                "Connect the Workbench again. To get your own settings back, use Restore Setup from File on " +
                "the Backup / Restore page. The footswitch controllers (Active, Repeat, Tap) go back to " +
                "unassigned after a reset; set them again on the MIDI page.", 14));
            return new ScrollViewer { Content = panel };
        }

        /// <summary>Puts the pedal's current settings into the pages and then enables the Send buttons.</summary>
        private void FillPages(TfSetup s)
        {
            // Turns a controller picker's index into a CC number by dropping the first entry, so
            // index 0 gives -1 and index 26 gives 25.
            int Cc(string code)
            {
                // First throws if no controller has this code, so TOG, RPT and TAP must all be in
                // the controller list.
                var a = TfAssignments.MidiControllers.First(x => x.Code == code);
                return ctlCombos[a].SelectedIndex - 1;
            }

            // Clamped to 0 to 17, the 18 receive entries, so an out-of-range raw value shows Off
            // or channel 16 instead of leaving no selection.
            cboRcvCh.SelectedIndex = Math.Clamp(s.Get(TfSetup.RcvChannel), 0, 17);
            // Transmit channel is clamped to the 16 entries, 0 to 15.
            cboXmtCh.SelectedIndex = Math.Clamp(s.GetValue(TfSetup.XmtChannelLine, TfSetup.XmtChannelIndex), 0, 15);
            // Each flag counts as on for any nonzero value, not only 1.
            chkCtlXmt.IsChecked = s.GetValue(TfSetup.FlagsLine, TfSetup.CtlXmt) != 0;
            chkPgmXmt.IsChecked = s.GetValue(TfSetup.FlagsLine, TfSetup.PgmXmt) != 0;
            chkClkIn.IsChecked = s.GetValue(TfSetup.FlagsLine, TfSetup.ClkIn) != 0;
            chkClkOut.IsChecked = s.GetValue(TfSetup.FlagsLine, TfSetup.ClkOut) != 0;
            chkClkFlt.IsChecked = s.GetValue(TfSetup.FlagsLine, TfSetup.ClkFlt) != 0;

            // Cleared first, so codes from an earlier read never survive into this one.
            loadedCodes.Clear();   // what the pedal has now, so an unchanged list is never "rewritten"
            foreach (var (a, cb) in ctlCombos)
            {
                // Reads the code at this assignment's position in the RCV CTL line and keeps it as
                // the baseline for ApplyAssignments.
                var code = s.GetValue(TfSetup.RcvCtlLine, a.Position);
                loadedCodes[a] = code;
                // Codes 1 to 4 get a tooltip; ApplyAssignments keeps such a code unless the
                // picker's index moves away from what it was loaded as.
                cb.SelectedIndex = TfAssignments.ControllerToIndex(code);
                // If the pedal has another source there it's kept.
                ToolTip.SetTip(cb, code is >= 1 and <= 4
                    ? $"The pedal has another source here (code {code}); it's kept unless you change it." : null);
            }
            foreach (var (a, cb) in auxCombos)
            {
                var code = s.GetValue(1, a.Position);
                loadedCodes[a] = code;
                // Codes 0 to 3 show as they are. A higher code shows as index 0, and
                // ApplyAssignments compares against 0 for it, so leaving the picker at 0 keeps
                // code 5 on the pedal.
                cb.SelectedIndex = code <= 3 ? code : 0;   // Off/Tip/Ring/Both or unassigned
                ToolTip.SetTip(cb, code > 3
                    ? $"The pedal has a momentary switch here (code {code}); it's kept unless you change it." : null);
            }
            // Each remaining picker is clamped to its list range, so an unexpected raw value still
            // selects an entry.
            cboBypassType.SelectedIndex = Math.Clamp(s.Get(TfSetup.BypassType), 0, 2);
            chkKillDry.IsChecked = s.Get(TfSetup.KillDry) != 0;
            chkGlobalMix.IsChecked = s.Get(TfSetup.GlobalMix) != 0;
            chkGlobalTempo.IsChecked = s.Get(TfSetup.GlobalTempo) != 0;
            cboKnobMode.SelectedIndex = Math.Clamp(s.Get(TfSetup.KnobMode), 0, 2);
            chkSpill.IsChecked = s.Get(TfSetup.Spillover) != 0;
            // Highest and lowest bank are read separately; nothing here keeps the lowest at or
            // below the highest.
            cboHighBank.SelectedIndex = Math.Clamp(s.Get(TfSetup.HighestBank), 0, 49);
            cboLowBank.SelectedIndex = Math.Clamp(s.Get(TfSetup.LowestBank), 0, 49);
            chkPedalLock.IsChecked = s.Get(TfSetup.PedalLock) != 0;

            // Send is enabled only for a block with a good checksum, so a bad read can't be edited
            // and sent back.
            foreach (var (send, _, _) in pageButtons) send.IsEnabled = s.ChecksumOk;
            btnMidiSend.IsEnabled = s.ChecksumOk;
            // Tells the main window which CCs its Active, Repeat and Tap buttons should send,
            // taken from the pickers just filled; an Off picker gives -1.
            main.UseFootswitchControllers(Cc("TOG"), Cc("RPT"), Cc("TAP"));
            // Raw receive channel values 2-17 are channels 1-16.
            var rcv = s.Get(TfSetup.RcvChannel);
            // Off (0) and Omni (1) leave the main window's channel unchanged; raw 5 makes it use
            // channel 4.
            if (rcv >= 2) main.UseMidiChannel(rcv - 1);
        }

        /// <summary>
        /// The pedal's current settings with the pages' values applied.
        /// </summary>
        private TfSetup SetupFromPages(TfSetup s) =>
            s.With(TfSetup.RcvChannel, Math.Max(0, cboRcvCh.SelectedIndex))
             .WithValue(TfSetup.XmtChannelLine, TfSetup.XmtChannelIndex, Math.Max(0, cboXmtCh.SelectedIndex))
             .WithValue(TfSetup.FlagsLine, TfSetup.CtlXmt, chkCtlXmt.IsChecked == true ? 1 : 0)
             .WithValue(TfSetup.FlagsLine, TfSetup.PgmXmt, chkPgmXmt.IsChecked == true ? 1 : 0)
             .WithValue(TfSetup.FlagsLine, TfSetup.ClkIn, chkClkIn.IsChecked == true ? 1 : 0)
             .WithValue(TfSetup.FlagsLine, TfSetup.ClkOut, chkClkOut.IsChecked == true ? 1 : 0)
             .WithValue(TfSetup.FlagsLine, TfSetup.ClkFlt, chkClkFlt.IsChecked == true ? 1 : 0)
             .With(TfSetup.BypassType, Math.Max(0, cboBypassType.SelectedIndex))
             .With(TfSetup.KillDry, chkKillDry.IsChecked == true ? 1 : 0)
             .With(TfSetup.GlobalMix, chkGlobalMix.IsChecked == true ? 1 : 0)
             .With(TfSetup.GlobalTempo, chkGlobalTempo.IsChecked == true ? 1 : 0)
             .With(TfSetup.KnobMode, Math.Max(0, cboKnobMode.SelectedIndex))
             .With(TfSetup.Spillover, chkSpill.IsChecked == true ? 1 : 0)
             .With(TfSetup.HighestBank, Math.Max(0, cboHighBank.SelectedIndex))
             .With(TfSetup.LowestBank, Math.Max(0, cboLowBank.SelectedIndex))
             .With(TfSetup.PedalLock, chkPedalLock.IsChecked == true ? 1 : 0)
             .WithAssignments(this);

        /// <summary>
        /// Sets the controller positions of a prepared settings block from the Controllers and Aux pages,
        /// writing only what is actually changed, so anything the pedal has that the lists don't cover
        /// is carried over untouched.
        /// </summary>
        internal TfSetup ApplyAssignments(TfSetup s)
        {
            // Controllers are compared as picker indexes, not codes, so a code the list can't show
            // stays as long as the picker still shows its loaded index.
            foreach (var (a, cb) in ctlCombos)
            {
                // An assignment missing from the baseline counts as code 0.
                var loaded = loadedCodes.TryGetValue(a, out var l) ? l : 0;
                // An empty selection (-1) counts as index 0.
                var now = Math.Max(0, cb.SelectedIndex);
                // Only a moved picker writes, through IndexToController; an untouched one leaves
                // the block's value alone.
                if (now != TfAssignments.ControllerToIndex(loaded))
                    s = s.WithValue(TfSetup.RcvCtlLine, a.Position, TfAssignments.IndexToController(now));
            }
            // Aux switches keep the raw index 0 to 3 as the pedal code, so a changed picker writes
            // its index as it is.
            foreach (var (a, cb) in auxCombos)
            {
                var loaded = loadedCodes.TryGetValue(a, out var l) ? l : 0;
                var now = Math.Max(0, cb.SelectedIndex);
                // The baseline applies the same rule as FillPages: a loaded code above 3 counts as
                // 0, so it is overwritten only when the user picks something else.
                if (now != (loaded <= 3 ? loaded : 0))
                    s = s.WithValue(1, a.Position, now);
            }
            // Returns the changed block; each WithValue result is reassigned, so the block passed
            // in is not used after the first change.
            return s;
        }

        /// <summary>
        /// Sends the pages' settings, applied onto the pedal's current block, and reads them back.
        /// </summary>
        private async Task SendSettings(TextBlock status)
        {
            // Checks the connection before anything else, including the Off confirmation below.
            if (!main.IsPedalConnected)
            {
                status.Text = "Connect the TimeFactor in the main window first.";
                return;
            }
            // Off on the receive channel means the pedal ignores the Workbench's ACTIVE/REPEAT/TAP
            // buttons, so confirm first.
            if (cboRcvCh.SelectedIndex == 0 &&
                !await Dialogs.Confirm(this,
                    "Receive channel is set to Off.\n\nThe pedal will then ignore the Workbench's Active, " +
                    "Repeat and Tap buttons (sounds and settings still work over USB). Send anyway?", "Send"))
                return;
            // Starts from a fresh read, so settings changed on the pedal since the pages were
            // filled aren't overwritten with old values.
            var latest = await main.RequestSetup();   // don't send stale data
            if (latest == null)
            {
                status.Text = "The pedal didn't answer. Check the connection and try again.";
                return;
            }
            // The fresh block becomes setup so that SaveToFile backs up what the pedal has now.
            setup = latest;
            // Backs up the pedal's settings as read just now; a failed save stops the send.
            if (!await SaveToFile()) return;
            // Overlays every page's controls onto the fresh block. Empty pickers send 0, and a
            // checkbox counts as on only when checked.
            var toSend = SetupFromPages(latest);
            // The count of differences is what the success message reports; with none, nothing is
            // sent and no read-back happens.
            var changes = latest.Differences(toSend, compareData: false);
            if (changes.Count == 0)
            {
                status.Text = "Nothing to send: the pedal already has these settings.";
                return;
            }
            // A send error ends here with the message in this page's status line; the backup
            // already made is kept.
            try { main.SendRawSysex(toSend.Raw); }
            catch (Exception ex) { status.Text = "Couldn't send to the pedal: " + ex.Message; return; }
            status.Text = "Sent. Reading the pedal back...";
            // Waits for the pedal before reading back, like the other send paths.
            await Task.Delay(1500);
            var after = await main.RequestSetup();
            if (after == null)
            {
                status.Text = "The pedal didn't answer after the send. Click Reload from Pedal in a few seconds.";
                return;
            }
            // The read-back becomes setup, so the next send or save starts from what the pedal
            // kept.
            setup = after;
            // Compares what was sent with what came back; every difference is listed, with no
            // limit.
            var issues = toSend.Differences(after, compareData: true);
            // Refills the pages from the pedal's answer, which also resets loadedCodes, so the
            // next ApplyAssignments compares against the new values.
            FillPages(after);
            // The change count comes from the earlier comparison: one change gets the singular
            // word, any other count gets "changes".
            status.Text = issues.Count == 0
                ? $"Done: the pedal has the new settings ({changes.Count} change{(changes.Count == 1 ? "" : "s")})."
                : "The pedal didn't keep everything:\n" + string.Join("\n", issues);
        }

        /// <summary>
        /// Advice and steps only; the button's one action is opening the downloads page.
        /// </summary>
        private Control FirmwarePage()
        {
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(Para("Firmware", 18, FontWeight.SemiBold));
            panel.Children.Add(Para("Your pedal's firmware version is shown at the top of this window.", 14));
            panel.Children.Add(Para("Recommendation", 15, FontWeight.SemiBold));
            panel.Children.Add(Para(
                "Stay on version 5.0.1[3] unless you need something a newer version adds. Eventide staff have described " +
                "5.0.1[3] as the latest release (marked beta, with no reported problems). The TimeFactor " +
                "Workbench was built and tested with 5.0.1[3]; a newer version could change how the pedal " +
                "sends its sounds and settings.", 14));
            panel.Children.Add(Para("Risks", 15, FontWeight.SemiBold));
            panel.Children.Add(Para(
                "Owners on Eventide's forum have reported pedals left stuck in update mode after an update " +
                "failed, including with version 5.2.0[6]. Update only if you need to, and back up first.", 14));
            panel.Children.Add(Para("What you need", 15, FontWeight.SemiBold));
            panel.Children.Add(Para(
                "• An Eventide account, with your TimeFactor registered to it.\n" +
                "• The Eventide Direct Updater (from Eventide's TimeFactor downloads page; it also comes with " +
                "H9 Control).\n" +
                "• A standard USB cable.", 14));
            var open = new Button { Content = "Open Eventide's TimeFactor downloads page", Margin = new Thickness(0, 4, 0, 12) };
            // A failure to open the browser is swallowed inside OpenUrl, so the click then does
            // nothing visible.
            open.Click += (_, _) => OpenUrl(DownloadsUrl);
            panel.Children.Add(open);
            panel.Children.Add(Para("Steps (from the TimeFactor User Guide)", 15, FontWeight.SemiBold));
            panel.Children.Add(Para(
                "1. Back up first: on the Backup / Restore page, read the setup and save it to a file. Save " +
                "your sounds in My Patches.\n" +
                "2. Close the TimeFactor Workbench, H9 Control and any other program that uses the pedal.\n" +
                "3. Install and start the Eventide Direct Updater, and sign in with your Eventide account.\n" +
                "4. Connect the TimeFactor to the computer by USB.\n" +
                "5. If the updater doesn't find the pedal, power the pedal up while holding the Middle Footswitch " +
                "until the display shows [UPDATE].\n" +
                "6. Follow the updater's steps. Don't unplug or switch off the pedal until it says the update is " +
                "complete.\n" +
                "7. Afterwards, open the Workbench and check the firmware version at the top of this window.", 14));
            return new ScrollViewer { Content = panel };
        }

        /// <summary>
        /// Opens a URL in the system's default handler, and ignores any failure to start it.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                // macOS goes through the "open" command; other systems use shell execute, which
                // hands the URL to the default browser.
                if (OperatingSystem.IsMacOS())
                    System.Diagnostics.Process.Start("open", url);
                else
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }
    }
}
