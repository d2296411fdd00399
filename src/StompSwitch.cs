/*
 * Draws a footswitch entirely in Render from the control's current size and two private flags,
 * pressed and hover. The pointer handlers set those flags and call InvalidateVisual, so the next
 * paint shows the new state. A press captures the pointer and sinks the cap. The matching release
 * clears the flag, releases the capture and raises Click only if the pointer is still inside the
 * bounds. Keyboard activation raises Click straight from the key handler without going through the
 * pressed state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace TimeFactorWorkbench;

/// <summary>A chrome footswitch drawn in code: a hex nut around a ribbed
/// bezel and a domed cap that sinks while held. Raises Click when released
/// over the switch, or on Space / Enter.</summary>
public class StompSwitch : Control
{
    /// <summary>
    /// Set only by a press while enabled and cleared by the next release; while it is true, Render
    /// shrinks the cap, centres its highlight and drops the glint.
    /// </summary>
    private bool pressed;
    /// <summary>
    /// Tracks whether the pointer is over the control; its only visible effect is a lighter middle
    /// stop in the resting cap's gradient.
    /// </summary>
    private bool hover;

    public event EventHandler? Click;

    static StompSwitch()
    {
        // Without these, disabling the switch would not repaint the dimmed state, nor focus the ring.
        AffectsRender<StompSwitch>(IsEnabledProperty, IsFocusedProperty);
        // Lets the switch take keyboard focus, which both the Space / Enter path in OnKeyDown and
        // the dashed focus ring depend on.
        FocusableProperty.OverrideDefaultValue<StompSwitch>(true);
    }

    public StompSwitch()
    {
        // Default size only; Render works from the smaller of width and height, so other bounds
        // still give a round switch centred in them.
        Width = 86;
        Height = 86;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    private static Color C(string hex) => Color.Parse(hex);

    /// <summary>
    /// Builds a radial gradient whose origin is pulled toward (lightX, lightY) in the filled
    /// shape's relative space, so the brightest stop sits off-centre like a reflected light; the
    /// three stops run highlight, midtone, shadow.
    /// </summary>
    private static IBrush Chrome(double lightX, double lightY, string hi, string mid, string lo)
    {
        var brush = new RadialGradientBrush
        {
            GradientOrigin = new RelativePoint(lightX, lightY, RelativeUnit.Relative),
            Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            RadiusX = new RelativeScalar(0.6, RelativeUnit.Relative),
            RadiusY = new RelativeScalar(0.6, RelativeUnit.Relative),
        };
        brush.GradientStops.Add(new GradientStop(C(hi), 0));
        brush.GradientStops.Add(new GradientStop(C(mid), 0.5));
        brush.GradientStops.Add(new GradientStop(C(lo), 1));
        return brush;
    }

    public override void Render(DrawingContext dc)
    {
        // For the default 86 x 86 size this gives outer = 41, bezel ≈ 28.7 and capRadius ≈ 21.3;
        // every radius below scales from outer.
        double size = Math.Min(Bounds.Width, Bounds.Height);
        var centre = new Point(Bounds.Width / 2, Bounds.Height / 2);
        double outer = size / 2 - 2;
        double bezel = outer * 0.7;
        double capRadius = outer * 0.52;

        using (dc.PushOpacity(IsEnabled ? 1 : 0.55))
        {
            // Drop shadow
            dc.DrawEllipse(new SolidColorBrush(C("#55000000")), null,
                new Point(centre.X + 2, centre.Y + 3), outer, outer);

            // Hex nut
            var nut = new StreamGeometry();
            using (StreamGeometryContext ctx = nut.Open())
            {
                for (int i = 0; i < 6; i++)
                {
                    // Corners fall at 30, 90 … 330 degrees, so with screen y pointing down the nut
                    // has one vertex straight below the centre and one straight above.
                    double angle = (60 * i + 30) * Math.PI / 180;
                    var corner = new Point(centre.X + outer * Math.Cos(angle),
                                           centre.Y + outer * Math.Sin(angle));
                    if (i == 0) ctx.BeginFigure(corner, true);
                    else ctx.LineTo(corner);
                }
                ctx.EndFigure(true);
            }
            dc.DrawGeometry(Chrome(0.3, 0.25, "#FFFFFF", "#B8BCC2", "#5E636A"),
                new Pen(new SolidColorBrush(C("#3E4247")), 1.2), nut);

            var edgePen = new Pen(new SolidColorBrush(C("#40FFFFFF")), 1);
            // Short light strokes from 80% of the radius out to each corner mark the nut's ridges.
            for (int i = 0; i < 6; i++)
            {
                double angle = (60 * i + 30) * Math.PI / 180;
                dc.DrawLine(edgePen,
                    new Point(centre.X + outer * 0.8 * Math.Cos(angle), centre.Y + outer * 0.8 * Math.Sin(angle)),
                    new Point(centre.X + outer * Math.Cos(angle), centre.Y + outer * Math.Sin(angle)));
            }

            // Ribbed bezel
            dc.DrawEllipse(Chrome(0.35, 0.3, "#E6E8EB", "#8D9298", "#4A4E54"),
                new Pen(new SolidColorBrush(C("#33373C")), 1), centre, bezel, bezel);
            var ribPen = new Pen(new SolidColorBrush(C("#50000000")), 0.8);
            // Concentric rings every 2.5 units between cap and bezel rim; at the default size r
            // takes 23.8 and 26.3, then 28.8 fails the test against 27.7, so two rings are drawn.
            for (double r = capRadius + 2.5; r < bezel - 1; r += 2.5)
                dc.DrawEllipse(null, ribPen, centre, r, r);

            // Cap
            double cap = pressed ? capRadius * 0.96 : capRadius;
            // The cap shadow uses the already shrunk radius, so a held cap is about 20.5 across
            // instead of 21.3 at the default size.
            dc.DrawEllipse(new SolidColorBrush(C("#60000000")), null,
                new Point(centre.X + 1, centre.Y + 2), cap, cap);
            IBrush capBrush = pressed
                ? Chrome(0.5, 0.5, "#C9CCD0", "#9DA2A8", "#6B7076")
                : Chrome(0.32, 0.28, "#FFFFFF", hover ? "#DADDE1" : "#CDD1D6", "#7E838A");
            dc.DrawEllipse(capBrush, new Pen(new SolidColorBrush(C("#4A4E54")), 1.2), centre, cap, cap);

            // The glint is dropped while held, which together with the centred gradient origin
            // makes the cap look pushed in.
            if (!pressed)
            {
                dc.DrawEllipse(new SolidColorBrush(C("#AAFFFFFF")), null,
                    new Point(centre.X - cap * 0.32, centre.Y - cap * 0.36), cap * 0.22, cap * 0.14);
            }

            if (IsFocused)
            {
                // Radius outer + 1 equals half the size minus one, so the dashed ring stays just
                // inside the bounds.
                dc.DrawEllipse(null, new Pen(Brushes.White, 1, new DashStyle(new double[] { 2, 2 }, 0)),
                    centre, outer + 1, outer + 1);
            }
        }
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        hover = true;
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        hover = false;
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!IsEnabled) return;
        pressed = true;
        // Capturing routes the release here even if the pointer has left the switch, so the
        // handler that clears pressed still runs.
        e.Pointer.Capture(this);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release with no matching enabled press is ignored.
        if (!pressed) return;
        pressed = false;
        e.Pointer.Capture(null);
        InvalidateVisual();
        Point pos = e.GetPosition(this);
        // The test is against the rectangular bounds, not the drawn circle; releasing outside them
        // cancels the click.
        if (IsEnabled && pos.X >= 0 && pos.Y >= 0 &&
            pos.X <= Bounds.Width && pos.Y <= Bounds.Height)
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Fires on key down without showing the sunken cap, since pressed is never set on this
        // path.
        if (IsEnabled && (e.Key == Key.Space || e.Key == Key.Enter))
        {
            Click?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }
}
