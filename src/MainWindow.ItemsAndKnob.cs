/*
 * Holds the window's list-entry types and a custom rotary control. PatchItem shows a file path by
 * its bare name, and PresetItem labels a numbered preset with a bank:slot pair and its patch name.
 * Knob stores a 0–100 value as a styled property and draws it as a 270-degree arc with a pointer.
 * Drag, wheel and keys all change the value through SetFromUser, which rounds the value, skips
 * unchanged values and raises UserChanged; code that sets Value directly raises no event.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace TimeFactorWorkbench;

public partial class MainWindow : Window
{
    private sealed class PatchItem
    {
        public string Path;
        /// <summary>
        /// Lists only the file name without its folder or extension, so a path ending in Echo.syx
        /// shows as Echo.
        /// </summary>
        public override string ToString() => System.IO.Path.GetFileNameWithoutExtension(Path);
    }

    private sealed class PresetItem
    {
        public int Number;
        public int ProgramChange;
        public TfPatch Patch;

        /// <summary>
        /// Pairs consecutive numbers into one bank: 1 gives "1:1", 2 gives "1:2" and 3 gives "2:1".
        /// Number 0 gives "0:0", because the C# remainder of -1 is -1.
        /// </summary>
        public string Slot => $"{(Number + 1) / 2}:{(Number - 1) % 2 + 1}";
        public override string ToString() => $"{Slot}  {Patch.Name}";
    }
}

public class Knob : Control
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<Knob, double>(nameof(Value), 0.0);

    public static readonly StyledProperty<IBrush?> TrackBrushProperty =
        AvaloniaProperty.Register<Knob, IBrush?>(nameof(TrackBrush), new SolidColorBrush(Color.Parse("#80FFFFFF")));

    public static readonly StyledProperty<IBrush?> ValueBrushProperty =
        AvaloniaProperty.Register<Knob, IBrush?>(nameof(ValueBrush), Brushes.White);

    public static readonly StyledProperty<IBrush?> BodyBrushProperty =
        AvaloniaProperty.Register<Knob, IBrush?>(nameof(BodyBrush), new SolidColorBrush(Color.Parse("#1F1F1F")));

    public static readonly StyledProperty<IBrush?> PointerBrushProperty =
        AvaloniaProperty.Register<Knob, IBrush?>(nameof(PointerBrush), Brushes.White);

    /// <summary>
    /// Each move recomputes the value from the press point and the value at press time, so rounding
    /// in SetFromUser never builds up across moves.
    /// </summary>
    private bool dragging;
    private Point dragStart;
    private double valueAtStart;

    /// <summary>
    /// Values outside 0–100 assigned through this setter are pinned to the nearest end.
    /// </summary>
    public double Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, Math.Clamp(value, 0, 100)); }
    public IBrush? TrackBrush { get => GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }
    public IBrush? ValueBrush { get => GetValue(ValueBrushProperty); set => SetValue(ValueBrushProperty, value); }
    public IBrush? BodyBrush { get => GetValue(BodyBrushProperty); set => SetValue(BodyBrushProperty, value); }
    public IBrush? PointerBrush { get => GetValue(PointerBrushProperty); set => SetValue(PointerBrushProperty, value); }

    /// <summary>
    /// Raised only for user input through SetFromUser, not when code assigns Value.
    /// </summary>
    public event Action<Knob>? UserChanged;

    /// <summary>
    /// A change to any listed property repaints the knob, and Focusable is forced on so the knob
    /// can take key input after a click.
    /// </summary>
    static Knob()
    {
        AffectsRender<Knob>(ValueProperty, TrackBrushProperty, ValueBrushProperty,
                            BodyBrushProperty, PointerBrushProperty, IsEnabledProperty, IsFocusedProperty);
        FocusableProperty.OverrideDefaultValue<Knob>(true);
    }

    public Knob()
    {
        Width = 64;
        Height = 64;
        Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
    }

    // 270-degree sweep anchored at 135 degrees.
    private const double StartAngle = 135.0, Sweep = 270.0;

    private static Point OnCircle(Point c, double r, double deg)
    {
        double a = deg * Math.PI / 180.0;
        // Angles are in degrees with Y pointing down, so a larger angle turns clockwise on screen:
        // 135 is lower left, 270 is straight up and 405 (45) is lower right.
        return new Point(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
    }

    private static StreamGeometry Arc(Point c, double r, double fromDeg, double sweepDeg)
    {
        var g = new StreamGeometry();
        // A near-zero sweep returns an empty geometry, so Value 0 draws no fill instead of a dot
        // from the round caps.
        if (sweepDeg <= 0.01) return g;
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(OnCircle(c, r, fromDeg), false);
            // The large-arc flag is needed past 180 degrees, or ArcTo would take the short way
            // between the endpoints; the full 270-degree track needs it.
            ctx.ArcTo(OnCircle(c, r, fromDeg + sweepDeg), new Size(r, r), 0, sweepDeg > 180,
                      SweepDirection.Clockwise);
            ctx.EndFigure(false);
        }
        return g;
    }

    public override void Render(DrawingContext dc)
    {
        // Uses the smaller side so the knob stays round in a non-square box; at 64x64, arcR is 28
        // and bodyR is 21.
        double side = Math.Min(Bounds.Width, Bounds.Height);
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        double arcR = side / 2 - 4;
        double bodyR = arcR - 7;       // the body sits well inside the track
        // A disabled knob draws at 45% opacity.
        double alpha = IsEnabled ? 1.0 : 0.45;

        using (dc.PushOpacity(alpha))
        {
            // Track: the empty sweep the fill builds along.
            dc.DrawGeometry(null, new Pen(TrackBrush, 4, null, PenLineCap.Round, PenLineJoin.Miter, 10),
                            Arc(center, arcR, StartAngle, Sweep));

            // Value fill.
            double filled = Sweep * Value / 100.0;
            dc.DrawGeometry(null, new Pen(ValueBrush, 4, null, PenLineCap.Round, PenLineJoin.Miter, 10),
                            Arc(center, arcR, StartAngle, filled));

            // Body: a solid disc with a faint outline.
            dc.DrawEllipse(BodyBrush, new Pen(new SolidColorBrush(Color.Parse("#40000000")), 1),
                           center, bodyR, bodyR);

            // Pointer inside the body: a radial line from near the center to near the body edge.
            double ptr = StartAngle + Sweep * Value / 100.0;
            // The pointer angle matches the end of the fill: Value 50 gives 135 + 135 = 270, which
            // points straight up.
            dc.DrawLine(new Pen(PointerBrush, 3, null, PenLineCap.Round, PenLineJoin.Miter, 10),
                        OnCircle(center, bodyR * 0.25, ptr),
                        OnCircle(center, bodyR * 0.85, ptr));

            // Focus ring: own circle just outside the track, never on the value arc.
            if (IsFocused)
                dc.DrawEllipse(null,
                    new Pen(ValueBrush, 1, new DashStyle(new double[] { 2, 2 }, 0),
                            PenLineCap.Flat, PenLineJoin.Miter, 10),
                    center, arcR + 3, arcR + 3);
        }
    }

    private void SetFromUser(double v)
    {
        // Rounds to whole units, so drag and wheel input always land on integers.
        v = Math.Round(Math.Clamp(v, 0, 100));
        // An unchanged value stops here, so UserChanged fires only on a real change.
        if (Math.Abs(v - Value) < 0.001) return;
        Value = v;
        UserChanged?.Invoke(this);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!IsEnabled) return;
        Focus();
        dragging = true;
        dragStart = e.GetPosition(this);
        valueAtStart = Value;
        // Capture keeps move and release events coming even when the pointer leaves the control
        // mid-drag.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!dragging) return;
        var p = e.GetPosition(this);
        double step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 0.1 : 0.5;
        // Moving up raises the value: 40 pixels up adds 20, or 4 with Shift held, before rounding.
        SetFromUser(valueAtStart + (dragStart.Y - p.Y) * step);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        dragging = false;
        // The drag ends and capture is released even while disabled, so a drag cannot stay stuck
        // on.
        e.Pointer.Capture(null);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (!IsEnabled) return;
        // Only the sign of the wheel delta counts, so each wheel event moves exactly one unit
        // whatever its size.
        SetFromUser(Value + Math.Sign(e.Delta.Y));
        e.Handled = true;
    }

    /// <summary>
    /// Arrow keys step by 1 and Page keys by 10; other keys stay unhandled for the parent.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!IsEnabled) return;
        switch (e.Key)
        {
            case Key.Right: case Key.Up:
                SetFromUser(Value + 1); e.Handled = true; break;
            case Key.Left: case Key.Down:
                SetFromUser(Value - 1); e.Handled = true; break;
            case Key.PageUp: SetFromUser(Value + 10); e.Handled = true; break;
            case Key.PageDown: SetFromUser(Value - 10); e.Handled = true; break;
        }
    }
}
