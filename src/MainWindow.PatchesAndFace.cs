/*
 * Handles the patch library on disk and draws the pedal face on the window's canvas. Saving takes
 * the pedal's live patch when it answers, or else a clone of the current patch. It then asks for a
 * name, writes a .syx file into PatchFolder, optionally sends the patch to the pedal, and
 * refreshes the library list. Load, rename and delete act on the selected list item and report
 * through dialogs or the status line. BuildPedal places every part of the face through At, while
 * Label sorts text blocks into panelLabels or panelSmall by brush. UpdateDisplay fills the LCD
 * from current, settings.BankMode and currentPreset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Path = System.IO.Path;

namespace TimeFactorWorkbench;

/// <summary>The window: a drawn, 1:1 rendering of the TimeFactor face.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Strips the platform's invalid file-name characters plus a fixed extra set, so these
    /// characters are removed on every OS. It then trims spaces and trailing dots, and falls back
    /// to "Patch" if nothing is left. Example: "My:Echo?. " loses ':' and '?' to give "MyEcho. ",
    /// then Trim gives "MyEcho.", then TrimEnd gives "MyEcho"; "???" ends empty and becomes
    /// "Patch".
    /// </summary>
    static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
        string clean = new(name.Where(c => !invalid.Contains(c)).ToArray());
        clean = clean.Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(clean) ? "Patch" : clean;
    }

    /// <summary>
    /// Prefers the patch read back from the pedal; when the port is closed or the request yields
    /// null, it falls back to a clone of current, and only when both are missing does it give up.
    /// </summary>
    async Task SavePatchAs()
    {
        TfPatch? p;
        if (midi.IsOpen)
            p = await RequestFromPedal();
        else
            p = null;
        p ??= current?.Clone();
        if (p == null)
        {
            await Dialogs.Message(this, "There's no sound to save. Connect the TimeFactor first.");
            return;
        }
        // The face shows the patch being saved while the name dialog is open.
        ShowPatch(p);
        await SaveToLibrary(p, sendToPedal: true);
    }

    /// <summary>
    /// The typed name goes into the patch unchanged, while only the file name is sanitized, so the
    /// file "MyEcho.syx" can hold the name "My:Echo?". A null answer means the dialog was
    /// cancelled.
    /// </summary>
    async Task SaveToLibrary(TfPatch p, bool sendToPedal)
    {
        string? name = await Dialogs.AskText(this, "Save Patch As",
            "Name for this patch:\n(The pedal's display shows the first 10 letters.)", p.Name);
        if (name == null) return;

        string path = Path.Combine(PatchFolder, SafeFileName(name) + ".syx");
        // Overwriting needs confirmation only when a file of that sanitized name already exists.
        if (File.Exists(path) && !await Dialogs.Confirm(this, $"\"{SafeFileName(name)}\" already exists.\n\nDo you want to replace it?", "Replace"))
            return;

        // The name is assigned only after both dialogs pass, so a cancel leaves p.Name as it was.
        p.Name = name;
        try
        {
            // Creating the folder first lets the first save work on a fresh install; any write
            // error returns before anything is sent or the list is refreshed.
            Directory.CreateDirectory(PatchFolder);
            p.Save(path);
        }
        catch (Exception e)
        {
            await Dialogs.Message(this, "Couldn't save the patch.\n\nDetails: " + e.Message);
            return;
        }
        if (sendToPedal && midi.IsOpen)
        {
            // A failed send is ignored here because the file is already written; lastSend records
            // when the pedal was last written to.
            try { midi.SendSysex(p.ToSysex()); lastSend = DateTime.Now; } catch { }
        }
        if (sendToPedal) ShowPatch(p);
        // Refreshes the list with the saved file's path and switches the left tabs to the user's
        // own patches.
        RefreshLibrary(path);
        LeftTabs.SelectedItem = TabMine;
        Status($"Saved \"{Path.GetFileNameWithoutExtension(path)}\".");
    }

    /// <summary>
    /// Needs a selected item and an open port. Read errors are turned into null so that an
    /// unreadable file and a bad checksum get the same message, and nothing is sent in either case.
    /// </summary>
    async Task LoadSelected()
    {
        if (LstPatches.SelectedItem is not PatchItem item) return;
        if (!midi.IsOpen) { await Dialogs.Message(this, "Connect the TimeFactor first."); return; }
        TfPatch? p;
        try { p = TfPatch.FromFile(item.Path); } catch { p = null; }
        if (p == null || !p.ChecksumOk) { await Dialogs.Message(this, $"\"{item}\" isn't a valid TimeFactor patch file."); return; }
        try
        {
            // The send comes first, so if it throws, the tap flash and the face are left as they
            // were and only the status line reports the error.
            midi.SendSysex(p.ToSysex());
            lastSend = DateTime.Now;
            StopTapFlash();
            ShowPatch(p);
            Status($"Loaded \"{item}\" into the pedal.");

        }
        catch (Exception e)
        {
            Status("Couldn't send to the pedal: " + e.Message);
        }
    }

    async Task RenameSelected()
    {
        if (LstPatches.SelectedItem is not PatchItem item) return;
        string? name = await Dialogs.AskText(this, "Rename Patch", "New name:", item.ToString());
        // The early exit compares the raw typed name with the item's text, not the sanitized file
        // name.
        if (name == null || name == item.ToString()) return;
        string target = Path.Combine(PatchFolder, SafeFileName(name) + ".syx");
        // A target that equals the current path ignoring case is not treated as a conflict, which
        // allows case-only renames such as "echo" to "Echo".
        if (!string.Equals(target, item.Path, StringComparison.OrdinalIgnoreCase) && File.Exists(target))
        {
            await Dialogs.Message(this, $"A patch called \"{SafeFileName(name)}\" already exists.");
            return;
        }
        try
        {
            // Rewriting through TfPatch keeps the name stored inside the file in step with the new
            // file name. If the file can't be parsed, it is only moved and its stored name stays
            // as it was.
            var p = TfPatch.FromFile(item.Path);
            if (p != null)
            {
                p.Name = name;
                // A name that differs only in case is another file where names are case-sensitive.
                bool sameFile = File.Exists(target) && string.Equals(target, item.Path, StringComparison.OrdinalIgnoreCase);
                // Saving before deleting means a failed save leaves the original file in place.
                // Where names ignore case, the "echo" to "Echo" target already exists as the same
                // file, so it is overwritten in place and not deleted.
                p.Save(target);
                if (!sameFile)
                    File.Delete(item.Path);
            }
            else
            {
                File.Move(item.Path, target);
            }
            RefreshLibrary(target);
            Status($"Renamed to \"{SafeFileName(name)}\".");
        }
        catch (Exception e) { await Dialogs.Message(this, "Couldn't rename the patch.\n\nDetails: " + e.Message); }
    }

    /// <summary>
    /// Deletion follows a confirmation; the list is refreshed with no path to select.
    /// </summary>
    async Task DeleteSelected()
    {
        if (LstPatches.SelectedItem is not PatchItem item) return;
        if (!await Dialogs.Confirm(this, $"Delete \"{item}\"?\n\nThis can't be undone.", "Delete"))
            return;
        try { File.Delete(item.Path); RefreshLibrary(null); Status($"Deleted \"{item}\"."); }
        catch (Exception e) { await Dialogs.Message(this, "Couldn't delete the patch.\n\nDetails: " + e.Message); }
    }

    /// <summary>
    /// Makes sure the folder exists, then opens it with Explorer on Windows, with "open" on macOS,
    /// and otherwise by shell-executing the folder path; failures go to the status line.
    /// </summary>
    void OpenFolder()
    {
        try
        {
            Directory.CreateDirectory(PatchFolder);
            if (OperatingSystem.IsWindows())
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{PatchFolder}\"") { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS())
                System.Diagnostics.Process.Start("open", $"\"{PatchFolder}\"");
            // Other systems hand the folder to the desktop's file manager, as OpenUrl does a page.
            else
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PatchFolder) { UseShellExecute = true });
        }
        catch (Exception e) { Status("Couldn't open the folder: " + e.Message); }
    }

    /// <summary>
    /// Returns the text blocks collected in BuildPedal for the middle stripe: the effect names, the
    /// click hint and the two brand lines.
    /// </summary>
    IEnumerable<TextBlock> StripeTexts() => stripeTexts;

    /// <summary>
    /// Positions a control by absolute canvas coordinates and adds it to PedalCanvas; controls
    /// added later are drawn over earlier ones.
    /// </summary>
    void At(Control c, double left, double top)
    {
        Canvas.SetLeft(c, left);
        Canvas.SetTop(c, top);
        PedalCanvas.Children.Add(c);
    }

    TextBlock Label(string text, double size, FontWeight weight, IBrush? brush = null)
    {
        var t = new TextBlock { Text = text, FontSize = size, FontWeight = weight, Foreground = brush ?? LabelBrush };
        // The brush is matched by reference: null or LabelBrush goes to panelLabels and
        // SmallLabelBrush to panelSmall, while any other brush, such as the red Peak label, is
        // tracked in neither list.
        if (brush == null || brush == LabelBrush) panelLabels.Add(t);
        else if (brush == SmallLabelBrush) panelSmall.Add(t);
        return t;
    }
    void TextAt(string text, double cx, double cy, double size, FontWeight weight, IBrush? brush = null, double width = 260)
    {
        var t = Label(text, size, weight, brush);
        t.Width = width;
        t.TextAlignment = TextAlignment.Center;
        // Centres the text horizontally in a fixed-width box around cx and raises it by 0.65 of
        // the font size to sit near cy. Example: "Dry" at cx 78, width 60, size 15 lands at left
        // 48, top 152.25.
        At(t, cx - width / 2, cy - size * 0.65);
    }

    /// <summary>
    /// Parts are added back to front: first the body, then the panels, screws, knobs, labels, LEDs,
    /// display, plaque and footswitches, so each later part is drawn on top.
    /// </summary>
    void BuildPedal()
    {
        PedalBody = new Border
        {
            Width = PedalWidth, Height = PedalHeight, CornerRadius = new CornerRadius(26),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse("#6C7077"), 0), new GradientStop(Color.Parse("#3F4248"), 1) }
            },
            BoxShadow = BoxShadows.Parse("0 4 14 0 #70000000")
        };
        At(PedalBody, 0, 0);

        // Builds a new brush on each call, so the top and bottom panels get separate brush
        // instances.
        IBrush BlackPanel() => new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.Parse("#24262A"), 0), new GradientStop(Color.Parse("#141518"), 0.5), new GradientStop(Color.Parse("#1C1D21"), 1) }
        };

        // Both panels are inset 14 px from the body. The top one spans from 14 to StripeTop, the
        // stripe from StripeTop to StripeBottom, and the bottom one from StripeBottom to
        // PedalHeight minus 14.
        TopPanel = new Border { Width = PedalWidth - 28, Height = StripeTop - 14, CornerRadius = new CornerRadius(18, 18, 0, 0), Background = BlackPanel() };
        At(TopPanel, 14, 14);
        Stripe = new Border
        {
            Width = PedalWidth - 28, Height = StripeBottom - StripeTop, BorderBrush = new SolidColorBrush(Color.Parse("#40000000")), BorderThickness = new Thickness(0, 2)
        };
        At(Stripe, 14, StripeTop);
        BottomPanel = new Border { Width = PedalWidth - 28, Height = PedalHeight - StripeBottom - 14, CornerRadius = new CornerRadius(0, 0, 18, 18), Background = BlackPanel() };
        At(BottomPanel, 14, StripeBottom);

        // Fixing screws: one in each corner, gripped with a screwdriver if
        // anyone ever wants to open the thing up.
        foreach (var (sx, sy) in new[] { (44.0, 150.0), (PedalWidth - 44, 150.0), (44.0, 660.0), (PedalWidth - 44.0, 660.0) })
        {
            var screw = new Ellipse
            {
                Width = 18, Height = 18, Fill = new SolidColorBrush(Color.Parse("#0A0A0A")),
                Stroke = new SolidColorBrush(Color.Parse("#555")), StrokeThickness = 2
            };
            // Subtracting half the 18 px size puts the screw's centre on (sx, sy).
            At(screw, sx - 9, sy - 9);
        }

        // Top row: six knobs.
        double[] tx = { 140, 350, 564, 776, 990, 1204 };
        for (int slot = 0; slot < 6; slot++)
            PlaceKnob(TfEffects.TopRowSlots[slot], tx[slot], 112);

        TextAt("Dry", 78, 162, 15, FontWeight.Normal, SmallLabelBrush, width: 60);
        TextAt("Wet", 202, 162, 15, FontWeight.Normal, SmallLabelBrush, width: 60);
        TextAt("A", 294, 166, 15, FontWeight.Normal, SmallLabelBrush, width: 40);
        TextAt("B", 406, 166, 15, FontWeight.Normal, SmallLabelBrush, width: 40);
        TextAt("Peak", 222, 62, 14, FontWeight.Normal, new SolidColorBrush(Color.Parse("#E05050")), width: 60);
        var peakLed = new Ellipse { Width = 12, Height = 12, Fill = new SolidColorBrush(Color.Parse("#3A0A0A")) };
        At(peakLed, 248, 56);

        // Tempo column
        TextAt("Tempo", 112, 278, 16, FontWeight.Normal, LabelBrush, width: 80);
        var tempoLed = new Ellipse { Width = 14, Height = 14, Fill = new SolidColorBrush(Color.Parse("#0E3A14")) };
        At(tempoLed, 150, 271);
        effectKnobValue = new TextBlock();

        // The effect selector knob: it snaps to one of ten positions.
        effectKnob = new Knob { Width = 118, Height = 118, IsEnabled = false };
        ToolTip.SetTip(effectKnob, "Effect selector: turn to choose the effect");
        effectKnob.UserChanged += k =>
        {
            // Maps the 0–100 knob value onto effects 0–9 and snaps the knob to that step. Example:
            // 60 becomes 5.4, which rounds to effect 5 and sets the knob to 55.56. Math.Round
            // rounds halves to even, so a value of 50 gives 4.5 and then effect 4.
            int e = (int)Math.Round(k.Value / 100.0 * 9);
            k.Value = e * 100.0 / 9;
            SelectEffect(e);
        };
        At(effectKnob, 231, 203);

        var tipLine = new Rectangle { Width = 300, Height = 2, Fill = SmallLabelBrush };
        panelLines.Add(tipLine);
        At(tipLine, 46, 344);
        At(Label("push for Tempo on/off", 13, FontWeight.Normal, SmallLabelBrush), 46, 322);
        At(Label("hold to Save", 13, FontWeight.Normal, SmallLabelBrush), 262, 322);

        // Bottom row: four knobs.
        double[] bx = { 456, 670, 884, 1096 };
        for (int slot = 0; slot < 4; slot++)
            PlaceKnob(TfEffects.BottomRowSlots[slot], bx[slot], 272);

        // The ten effects in two five-LED columns (0..4 on the left, 5..9 on
        // the right). Clicking a label shows just that effect's presets.
        for (int se = 0; se < 10; se++)
        {
            // The loop variable is copied because a for-loop variable is shared by every lambda
            // that captures it; without the copy every click would filter by 10.
            int effect = se;
            var led = new Ellipse { Width = 12, Height = 12, Fill = EffectLedOff, Stroke = new SolidColorBrush(Color.Parse("#60000000")), StrokeThickness = 1, VerticalAlignment = VerticalAlignment.Center };
            var name = new TextBlock { Text = TfEffects.Names[se], FontSize = 19, FontWeight = FontWeight.SemiBold, Foreground = LabelBrush, VerticalAlignment = VerticalAlignment.Center };
            stripeTexts.Add(name);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { led, name } };
            // The transparent background makes the whole 170×25 box respond to clicks, not just
            // the LED and the text.
            var hit = new Border { Background = Brushes.Transparent, Child = row, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand), Width = 170, Height = 25 };
            ToolTip.SetTip(hit, TfHints.Effect(se));
            hit.PointerPressed += (_, e) => { FilterPresetsByEffect(effect); e.Handled = true; };
            // Effects 0–4 sit in the column at x 40 and effects 5–9 in the column at x 212, with
            // rows 25 px apart. Example: effect 7 is placed at (212, 447).
            At(hit, se < 5 ? 40 : 212, 397 + se % 5 * 25);
            effectLeds[se] = led;
        }
        var clickHint = new TextBlock { Text = "Click a delay type to show only its presets", FontSize = 13.5, FontStyle = FontStyle.Italic, Foreground = LabelBrush, Opacity = 0.85 };
        stripeTexts.Add(clickHint);
        At(clickHint, 42, 522);

        // The display: black green-letter LCD. Its size is fixed against the
        // rest of the pedal; only the text inside shrinks when a name is long.
        Display = new Border
        {
            Width = 520, Height = 112, CornerRadius = new CornerRadius(4),
            Background = Brushes.Black,
            BorderBrush = new SolidColorBrush(Color.Parse("#0A0A0A")), BorderThickness = new Thickness(3),
            BoxShadow = BoxShadows.Parse("inset 0 2 8 0 #FF000000")
        };
        var green = new SolidColorBrush(Color.Parse("#8CFF3C"));
        var lcd = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 2) };
        TxtPatchName = new TextBlock { Text = "--------", FontSize = 60, FontWeight = FontWeight.Bold, FontFamily = new FontFamily("Consolas, Menlo, monospace"), Foreground = green, LetterSpacing = 3, HorizontalAlignment = HorizontalAlignment.Center };
        // Shrink the text to fit the display, never wider than it: the LCD's
        // size is fixed against the rest of the pedal, and a name that
        // outgrows it is shown smaller rather than shouted off.
        lcd.Children.Add(new Viewbox { Child = TxtPatchName, Height = 66, StretchDirection = StretchDirection.DownOnly, MaxWidth = 520 - 6 - 24 });

        // The second line is trimmed with an ellipsis instead of being scaled, and it shares the
        // name line's width cap.
        TxtPatchFull = new TextBlock { Text = " ", FontSize = 20, FontFamily = new FontFamily("Consolas, Menlo, monospace"), Foreground = new SolidColorBrush(Color.Parse("#B8F59A")), HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 520 - 6 - 24 };
        lcd.Children.Add(TxtPatchFull);
        Display.Child = lcd;
        ToolTip.SetTip(Display, "Play mode: the effect's name (the pedal shows its short name, e.g. DIGIDLY). Bank mode: the preset's bank:number and name. The line underneath is always the full preset name.");
        At(Display, 410, 411);

        // Brand plaque
        var brand = new StackPanel { Width = 380, Spacing = 6 };
        brand.Children.Add(new TextBlock { Text = "Sierra Digital Audio", FontSize = 34, FontWeight = FontWeight.Black, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
        var productName = new TextBlock { FontSize = 27, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, LetterSpacing = 3 };
        // At this point the brand panel holds only the brand-name TextBlock, so First picks that
        // line.
        stripeTexts.Add(brand.Children.Cast<TextBlock>().First());
        stripeTexts.Add(productName);
        productName.Inlines!.Add(new Run("TIME") { FontWeight = FontWeight.Black });
        productName.Inlines!.Add(new Run("FACTOR ") { FontWeight = FontWeight.Normal });
        productName.Inlines!.Add(new Run("WORKBENCH") { FontWeight = FontWeight.Black, FontSize = 15 });
        brand.Children.Add(productName);
        // Right-aligns the 380-px plaque with a 30-px gap from the pedal's right edge, just below
        // the stripe's top.
        At(brand, PedalWidth - 30 - 380, StripeTop + 33);

        // Footswitches, each with its LED.
        PlaceFootswitch("Active", "●", 140, out LedActive, out BtnActive);
        PlaceFootswitch("Repeat", "▶", 670, out LedRepeat, out BtnRepeat);
        PlaceFootswitch("Tap", "■", 1196, out LedTap, out BtnTap);
        ToolTip.SetTip(BtnActive, "Active / Bypass");
        ToolTip.SetTip(BtnRepeat, "Repeat (infinite repeat on/off)");
        ToolTip.SetTip(BtnTap, "Tap tempo");
        At(Label("hold for PLAY ⇄ BANK mode", 15, FontWeight.Normal, SmallLabelBrush), PedalWidth - 310, PedalHeight - 40);
    }

    void UpdateDisplay()
    {
        // The null check covers calls made before BuildPedal has created the display.
        if (TxtPatchName == null) return;
        if (current == null) { TxtPatchName.Text = "--------"; TxtPatchFull.Text = " "; return; }
        if (settings.BankMode)
        {
            // In bank mode a preset number n above 0 is shown as bank (n+1)/2 and slot (n−1)%2+1.
            // Examples: 1 gives "1:1", 2 gives "1:2", 3 gives "2:1" and 6 gives "3:2"; 0 or less
            // gets no prefix.
            string numbers = currentPreset > 0 ? $"{(currentPreset + 1) / 2}:{(currentPreset - 1) % 2 + 1} " : "";
            TxtPatchName.Text = numbers + current.Name;
            TxtPatchFull.Text = TfEffects.EffectName(current.Effect);
            return;
        }
        TxtPatchName.Text = current.Name;
        TxtPatchFull.Text = TfEffects.EffectName(current.Effect);
    }

    /// <summary>
    /// Builds three stops: Lighten(c, light) at the top, c itself at the middle and Darken(c, dark)
    /// at the end. The gradient runs vertically, or from top-left to bottom-right when diagonal is
    /// set.
    /// </summary>
    static IBrush Gradient(Color c, double light, double dark, bool diagonal = false) => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(diagonal ? 1 : 0, 1, RelativeUnit.Relative),
        GradientStops = { new GradientStop(Lighten(c, light), 0), new GradientStop(c, 0.5), new GradientStop(Darken(c, dark), 1) }
    };
}
