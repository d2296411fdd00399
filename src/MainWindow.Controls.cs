/*
 * Builds and colours the big pedal drawn on a Canvas: knobs with their value and labels,
 * footswitches with their LEDs, and a tiled grid brush for the lower panel. PlaceKnob and
 * PlaceFootswitch centre each element on a given x by subtracting half its width. PlaceKnob adds
 * its text to the shared panelLabels and panelSub lists, and PlaceFootswitch adds its dash to
 * panelLines. ApplyPedalColours later walks those lists, so it recolours only what was registered
 * before it runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace TimeFactorWorkbench;

// The big pedal drawn on a Canvas.
public partial class MainWindow
{
    /// <summary>
    /// FullFace paints the theme face over both panels and the stripe, and takes the text colours
    /// from FaceText. Otherwise the panels are dark grey, and only the stripe takes the face
    /// colour, with a 2-unit border above and below.
    /// </summary>
    private void ApplyPedalColours(TfTheme t)
    {
        IBrush label;
        IBrush smallLabel;
        IBrush subLabel;
        if (t.FullFace)
        {
            var faceGradient = Gradient(t.Face, 0.10, 0.18, false);
            label = new SolidColorBrush(t.FaceText);
            // Alpha 192 of 255 gives the small labels about 75% of the main label's opacity.
            smallLabel = new SolidColorBrush(Color.FromArgb(192, t.FaceText.R, t.FaceText.G, t.FaceText.B));
            // Dark face text (red below 128) is taken to mean a light face, so the accent colour
            // is used. Otherwise a fixed light blue is used.
            subLabel = new SolidColorBrush(t.FaceText.R < 128 ? t.Accent : Color.Parse("#BFE6FF"));
            TopPanel.Background = faceGradient;
            BottomPanel.Background = faceGradient;
            Stripe.Background = faceGradient;
            Stripe.BorderThickness = new Thickness(0);
        }
        else
        {
            label = LabelBrush;
            smallLabel = SmallLabelBrush;
            subLabel = new SolidColorBrush(Color.Parse("#7FC4FF"));
            TopPanel.Background = Gradient(Color.Parse("#3A3A3A"), 0.10, 0.18, false);
            BottomPanel.Background = Gradient(Color.Parse("#3A3A3A"), 0.10, 0.18, false);
            Stripe.Background = Gradient(t.Face, 0.12, 0.18, false);
            Stripe.BorderThickness = new Thickness(0, 2);
        }
        foreach (var tb in panelLabels) tb.Foreground = label;
        foreach (var tb in panelSmall) tb.Foreground = smallLabel;
        foreach (var tb in panelSub) tb.Foreground = subLabel;
        foreach (var r in panelLines) r.Fill = smallLabel;
        // Stripe texts always use FaceText in either mode.
        foreach (var tb in stripeTexts) tb.Foreground = new SolidColorBrush(t.FaceText);
    }

    /// <summary>The grid pattern of the lower panel, as one tiled brush.</summary>
    private static IBrush DotGrid()
    {
        // Each bar spans the whole 6-unit tile edge, so tiling joins them into continuous
        // 1.5-thick lines with 4.5-unit gaps.
        GeometryGroup plus = new();
        plus.Children.Add(new RectangleGeometry(new Rect(0, 0, 6, 1.5)));
        plus.Children.Add(new RectangleGeometry(new Rect(0, 0, 1.5, 6)));
        return new DrawingBrush
        {
            TileMode = TileMode.Tile,
            SourceRect = new RelativeRect(0, 0, 6, 6, RelativeUnit.Absolute),
            DestinationRect = new RelativeRect(0, 0, 6, 6, RelativeUnit.Absolute),
            Stretch = Stretch.None,
            Drawing = new GeometryDrawing
            {
                Brush = new SolidColorBrush(Color.Parse("#B0000000")),
                Geometry = plus
            }
        };
    }

    /// <summary>A knob: its current value above it, its name below, and a
    /// few words about it underneath that.</summary>
    private void PlaceKnob(int slot, double cx, double cy)
    {
        // The single-space text keeps the line's height before any value arrives. At width 160, cx
        // - 80 centres it, and its top sits 36 above the knob's top edge (cy - 58).
        knobValues[slot] = new TextBlock
        {
            FontSize = 24, FontWeight = FontWeight.Bold, Foreground = LabelBrush,
            Width = 160, TextAlignment = TextAlignment.Center, Text = " "
        };
        panelLabels.Add(knobValues[slot]);
        At(knobValues[slot], cx - 80, cy - 58 - 36);

        // The knob is 116 across, so 58 is its radius. It starts disabled.
        knobs[slot] = new Knob { Width = 116, Height = 116, IsEnabled = false };
        knobs[slot].UserChanged += _ => OnKnobMoved(slot);
        At(knobs[slot], cx - 58, cy - 58);

        knobLabels[slot] = new TextBlock
        {
            FontSize = 21, FontWeight = FontWeight.SemiBold, Foreground = LabelBrush,
            Width = 200, TextAlignment = TextAlignment.Center, Text = TfEffects.KnobNames[slot]
        };
        panelLabels.Add(knobLabels[slot]);
        // Placed one unit below the knob's bottom edge; the sub-label goes 24 units lower.
        At(knobLabels[slot], cx - 100, cy + 58 + 1);

        knobSubLabels[slot] = new TextBlock
        {
            FontSize = 14, Foreground = new SolidColorBrush(Color.Parse("#7FC4FF")),
            Width = 200, TextAlignment = TextAlignment.Center, Text = " "
        };
        panelSub.Add(knobSubLabels[slot]);
        At(knobSubLabels[slot], cx - 100, cy + 58 + 25);
    }

    /// <summary>
    /// Stacks LED, name, dash, symbol and switch at fixed heights centred on cx, and hands the LED
    /// and switch back to the caller.
    /// </summary>
    private void PlaceFootswitch(string label, string symbol, double cx,
        out Ellipse led, out StompSwitch sw)
    {
        led = new Ellipse
        {
            Width = 22, Height = 22, Fill = LedOff,
            Stroke = new SolidColorBrush(Color.Parse("#80000000")), StrokeThickness = 1
        };
        At(led, cx - 11, 580);

        var name = Label(label, 26, FontWeight.Bold, null);
        name.Width = 200;
        name.TextAlignment = TextAlignment.Center;
        At(name, cx - 100, 612);

        var dash = new Rectangle { Width = 70, Height = 2, Fill = SmallLabelBrush };
        panelLines.Add(dash);
        At(dash, cx - 35, 648);

        var s = Label(symbol, 18, FontWeight.Normal, SmallLabelBrush);
        s.Width = 40;
        s.TextAlignment = TextAlignment.Center;
        At(s, cx - 20, 652);

        sw = new StompSwitch { Width = 120, Height = 120 };
        At(sw, cx - 60, 682);
    }
}
