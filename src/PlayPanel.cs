using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace QuaneRa;

/// <summary>
/// The centrepiece of the main screen: the status line with the installed-version tag at its
/// right, the detail notice beneath it, the progress track, and the button row — the primary
/// button, the alternate button and the gear.
///
/// A panel, not three controls, because the row is one composition: the panel handles hover,
/// press, keyboard focus and the primary's sheen for all three buttons and raises a click event
/// for each.
/// </summary>
internal sealed class PlayPanel : Layer
{
    private readonly Dictionary<(int W, int H, int Col, int Blur), (Bitmap Shadow, PointF Offset)> soft = new();
    private ((string Text, int Point, int Look) Key, Bitmap Glow, PointF Offset)? labelGlow;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Status { get; set; } = "";
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Installed { get; set; } = "";
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Detail { get; set; } = "";
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Primary { get; set; } = "";
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Alt { get; set; } = "";
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Sub { get; set; } = "";
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool AltEnabled { get; set; } = true;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public PrimaryLook Look { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool AltVisible { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public double Fraction { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string GearName { get; set; } = "";
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public BarLook Bar { get; set; }

    public event EventHandler? PrimaryClick;
    public event EventHandler? AltClick;
    public event EventHandler? GearClick;
    public event EventHandler? HoverChanged;

    /// <summary>-1 for none. The page names what is being hovered in its own words.</summary>
    public int HoverButton => hover;
    private int hover = -1;

    /// <summary>The button held beneath the mouse: -1 for none. Pressed ink is drawn only while
    /// the cursor is still inside — dragging off darkens back, so nothing is clicked by accident.</summary>
    private int pressed = -1;

    /// <summary>The primary's sheen, -0.4..1.3 across its width. Starts ended.</summary>
    private float sheen = 2f;
    /// <summary>
    /// Stays −1 until a sheen starts. Sheen begins at 2, so Advance never looks this up while it is
    /// −1.
    /// </summary>
    private int sheenButton = -1;

    /// <summary>Frames elapsed — drives the sheen's cycle, the track's travel and the running pulse.</summary>
    private int tick;

    /// <summary>Which button keyboard focus sits in when the form tabs here (0 primary, 1 alt, 2 gear).</summary>
    private int focusIndex;

    public PlayPanel()
    {
        // Selectable and TabStop make the whole row one tab stop, with arrows moving between the
        // buttons inside it.
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.Grouping;
    }

    /// <summary>Draws a button's soft drop shadow, cached per size, colour and blur.</summary>
    private void PaintSoft(Graphics g, RectangleF box, Color color, float blur, float dy)
    {
        // Width and height are truncated and blur kept to tenths, so boxes a fraction of a pixel
        // apart share one bitmap. Entries go away only in ForgetSoft.
        var key = ((int)box.Width, (int)box.Height, color.ToArgb(), (int)(blur * 10f));
        if (!soft.TryGetValue(key, out var shape))
        {
            // Built at the origin so the bitmap does not depend on where the box sits; the
            // position is added when drawing.
            using var path = Draw.Chamfer(new RectangleF(0, 0, box.Width, box.Height), Ui.F(14));
            soft[key] = shape = Draw.SoftShape(path, color, Ui.F(blur));
        }
        g.DrawImage(shape.Shadow, box.X + shape.Offset.X, box.Y + shape.Offset.Y + dy,
            shape.Shadow.Width, shape.Shadow.Height);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A new size makes new keys, so the old bitmaps are disposed here rather than left to pile
        // up.
        ForgetSoft();
    }

    private void ForgetSoft()
    {
        // Clearing the dictionary does not dispose the bitmaps, so each one is disposed first.
        foreach (var (shadow, _) in soft.Values) shadow.Dispose();
        soft.Clear();
        labelGlow?.Glow.Dispose();
        labelGlow = null;
    }

    protected override void Dispose(bool disposing)
    {
        // Bitmaps are released only on an explicit Dispose, not on the finalizer path.
        if (disposing) ForgetSoft();
        base.Dispose(disposing);
    }

    /// <summary>The breathing room between the panel's edge and its content, so hover glow can bloom.</summary>
    public static int GlowPad => Ui.S(16);

    /// <summary>The content box, inset by <see cref="GlowPad"/> on every side.</summary>
    private RectangleF Inner => new(GlowPad, GlowPad, Width - 2 * GlowPad, Height - 2 * GlowPad);

    private static float StatusHeight => Ui.F(22);    // 20px type held in a whole number of rows
    private static float DetailLine => Ui.F(16.9f);   // the detail/panel 13px type's leading at 1.3
    /// <summary>The detail's line count at 13px in the panel's text width: one or two lines.</summary>
    public static int DetailLines(string detail) =>
        Math.Max(1, Draw.LineCount(detail, Ui.Font(13), Ui.F(384), 2));
    private float DetailHeight => DetailLines(Detail) * DetailLine;
    /// <summary>
    /// The panel height for this content. The shell grows the panel by whole lines, so the three
    /// band controls below it keep their position instead of being recentred each time the detail
    /// wraps differently.
    /// </summary>
    public static int InnerHeightFor(string detail) =>
        (int)MathF.Ceiling(StatusHeight + Ui.F(8) + DetailLines(detail) * DetailLine
            + Ui.F(10) + Ui.F(14) + Ui.F(10) + Ui.F(66));
    private float DetailY => Inner.Y + StatusHeight + Ui.F(8);
    private RectangleF Track => new(Inner.X, DetailY + DetailHeight + Ui.F(10) + Ui.F(2), Inner.Width, Ui.F(6));
    private float RowY => Track.Bottom + Ui.F(6) + Ui.F(10);

    public RectangleF GearRect => new(Inner.Right - Ui.F(66), RowY, Ui.F(66), Ui.F(66));
    /// <summary>
    /// When hidden this is Empty; ButtonAt and PaintButton skip any box of zero width.
    /// </summary>
    public RectangleF AltRect => AltVisible ? new RectangleF(GearRect.X - Ui.F(10) - Ui.F(132), RowY, Ui.F(132), Ui.F(66)) : RectangleF.Empty;
    /// <summary>
    /// The primary takes what is left of the gear, and of the alt when shown, after a 10px gap. At
    /// 400px inner width the gear sits 334 in and the alt 192 in, leaving the primary 182 wide, or
    /// 324 without the alt.
    /// </summary>
    public RectangleF PrimaryRect => new(Inner.X, RowY, (AltVisible ? AltRect.X : GearRect.X) - Ui.F(10) - Inner.X, Ui.F(66));

    /// <summary>The width of the installed-version tag at the right of the status line.</summary>
    public float TagWidth => Draw.SpacedWidth(Installed, Ui.Font(11), 0.14f);
    /// <summary>The width the STATUS draw gets, the installed-version tag kept clear of it.</summary>
    public float StatusWidth => Inner.Width - (TagWidth > 0 ? TagWidth + Ui.F(12) : 0);
    /// <summary>The detail notice's width: the panel's full inner width.</summary>
    public float DetailWidth => Inner.Width;

    private bool IsEnabled(int index) => index switch
    {
        0 => Look is PrimaryLook.Lit or PrimaryLook.Pause or PrimaryLook.Running,
        1 => AltVisible && AltEnabled,
        2 => true,
        _ => false
    };

    /// <summary>
    /// Any index other than 0 and 1, −1 included, gives the gear.
    /// </summary>
    private RectangleF Button(int index) => index switch
    {
        0 => PrimaryRect,
        1 => AltRect,
        _ => GearRect
    };

    /// <summary>Ticks one frame: animates the track, the sheen and the running pulse.</summary>
    public void Advance()
    {
        tick++;
        // Only animated bars repaint the track. The 4px margin covers the glow band and the head's
        // 3px overhang above and below.
        if (Bar is BarLook.Sweep or BarLook.Stripes)
            Invalidate(Rectangle.Inflate(Rectangle.Round(Track), Ui.S(4), Ui.S(4)));
        // The lit primary's sheen starts again every 110 frames.
        if (Look == PrimaryLook.Lit && sheen >= 1.3f && tick % 110 == 0)
        {
            sheen = -0.4f;
            sheenButton = 0;
        }
        // At 0.07 per frame the sheen goes from −0.4 to 1.3 in 25 frames. The increment comes
        // before the invalidate, so the frame that ends the sweep still repaints and erases the
        // band.
        if (sheen < 1.3f)
        {
            sheen += 0.07f;
            Invalidate(Rectangle.Inflate(Rectangle.Round(Button(sheenButton)), Ui.S(2), Ui.S(2)));
        }
        // The pulse repaints every other frame.
        if (Look == PrimaryLook.Running && tick % 2 == 0)
            Invalidate(Rectangle.Round(PrimaryRect));
    }

    /// <summary>
    /// The bounding box is a cheap first test; the chamfered path then rejects the cut corners.
    /// Buttons are tried in order 0, 1, 2, and −1 means none.
    /// </summary>
    private int ButtonAt(Point p)
    {
        for (var i = 0; i < 3; i++)
        {
            var box = Button(i);
            if (box.Width <= 0 || !box.Contains(p)) continue;
            using var path = Draw.Chamfer(box, Ui.F(14));
            if (path.IsVisible(p)) return i;
        }
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var index = ButtonAt(e.Location);
        Cursor = index >= 0 && IsEnabled(index) ? Cursors.Hand : Cursors.Default;
        // Hover records disabled buttons too, and HoverChanged still fires for them. PaintButton
        // shows hover only on enabled ones.
        if (index != hover)
        {
            hover = index;
            // Entering any enabled button, alt and gear included, restarts the sheen there and
            // replaces one already running.
            if (index >= 0 && IsEnabled(index)) { sheen = -0.4f; sheenButton = index; }
            Invalidate();
            HoverChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (hover >= 0)
        {
            hover = -1;
            pressed = -1;
            Invalidate();
            HoverChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var index = ButtonAt(e.Location);
        if (e.Button == MouseButtons.Left && index >= 0 && IsEnabled(index))
        {
            pressed = index;
            // A click also moves the keyboard position, so arrows continue from the clicked
            // button.
            focusIndex = index;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var index = ButtonAt(e.Location);
        var was = pressed;
        pressed = -1;
        Invalidate();
        // Activates only when released over the same button it went down on. The press is cleared
        // either way.
        if (e.Button == MouseButtons.Left && index >= 0 && index == was) Activate(index);
    }

    private void Activate(int index)
    {
        // Rechecked because Look or AltEnabled can change between press and release, and keyboard
        // focus may rest on a button that has since been disabled.
        if (!IsEnabled(index)) return;
        switch (index)
        {
            case 0: PrimaryClick?.Invoke(this, EventArgs.Empty); break;
            case 1: AltClick?.Invoke(this, EventArgs.Empty); break;
            default: GearClick?.Invoke(this, EventArgs.Empty); break;
        }
    }

    /// <summary>Arrows move within the three-button composition; Enter and Space activate it.</summary>
    protected override bool IsInputKey(Keys key) =>
        key is Keys.Left or Keys.Right || base.IsInputKey(key);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var step = e.KeyCode switch { Keys.Left => -1, Keys.Right => 1, _ => 0 };
        if (step != 0)
        {
            for (var offset = 1; offset <= 3; offset++)
            {
                // C#'s % keeps the dividend's sign, hence the +3 and second %: from 0 with step
                // −1, (−1 % 3 + 3) % 3 = 2. Offset 3 lands back on the current button, so focus
                // stays put when nothing else is enabled. The gear is always enabled, so the loop
                // always settles.
                var candidate = ((focusIndex + step * offset) % 3 + 3) % 3;
                if (IsEnabled(candidate)) { focusIndex = candidate; break; }
            }
            // The group's accessible name follows the focused button, so each move is announced.
            AccessibleName = ButtonName(focusIndex);
            Invalidate();
        }
        else if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            // Only Enter and Space are marked handled; arrows are not.
            e.Handled = true;
            Activate(focusIndex);
        }
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        if (!IsEnabled(focusIndex))
            focusIndex = Enumerable.Range(0, 3).FirstOrDefault(IsEnabled, 2);
        AccessibleName = ButtonName(focusIndex);
        Invalidate();
    }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    private string ButtonName(int index) => index switch { 0 => Primary, 1 => Alt, _ => GearName };

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = Draw.Prepare(e.Graphics);
        var inner = Inner;

        var statusFont = Ui.Font(20);
        Draw.ShadowText(g, Status, statusFont, Palette.White,
            new RectangleF(inner.X, Draw.CentreTop(statusFont, 20, inner.Y + StatusHeight / 2), StatusWidth,
                Draw.LineHeight(statusFont)), StringAlignment.Near, StringAlignment.Near, false, 0.8);
        if (Installed.Length > 0)
        {
            var tag = Ui.Font(11);
            // The tag's 0.14em tracking.
            Draw.Spaced(g, Installed, tag, Palette.Muted, inner.Right - TagWidth,
                Draw.CentreTop(tag, 11, inner.Y + StatusHeight - Ui.F(7)), 0.14f);
        }
        Draw.Lines(g, Detail, Ui.Font(13), Palette.Muted,
            new RectangleF(inner.X, DetailY, inner.Width, DetailHeight), DetailLine, 2, StringAlignment.Near, 0.7);

        PaintTrack(g);

        PaintButton(g, PrimaryRect, 0);
        if (AltVisible) PaintButton(g, AltRect, 1);
        PaintButton(g, GearRect, 2);
    }

    private void PaintTrack(Graphics g)
    {
        var track = Track;
        var radius = track.Height / 2;
        // At least 1px even when the scale would make it thinner.
        var border = Math.Max(1f, Ui.F(1));
        using var path = RoundedShape.Create(track, radius);
        using (var fill = new SolidBrush(Color.FromArgb(140, 0, 0, 0))) g.FillPath(fill, path);
        using (var frame = new Pen(Draw.A(Palette.GoldDeep, 0.28), border))
        using (var inner = RoundedShape.Create(RectangleF.Inflate(track, -border / 2, -border / 2), radius))
            g.DrawPath(frame, inner);

        var x = track.X;
        // Clamped so a fraction outside 0..1 cannot draw past the track.
        var width = (float)(track.Width * Math.Clamp(Fraction, 0, 1));
        // Sweep draws the indeterminate travel — a 30% segment gliding along the track and
        // wrapping round.
        if (Bar == BarLook.Sweep)
        {
            var len = track.Width * 0.3f;
            var cycle = track.Width * 1.3f;
            // Multiplication and % share precedence, so this is (tick × 9px) mod cycle. The
            // segment starts fully left of the track and ends fully right of it. At 400px wide,
            // len is 120 and cycle 520, so x runs from X−120 to X+400 before wrapping. Fraction
            // plays no part here.
            x = track.X - len + tick * Ui.F(9) % cycle;
            width = len;
        }
        // At zero nothing is drawn: no beam, stripes or head.
        if (width <= 0) return;

        var beam = new RectangleF(x, track.Y, width, track.Height);
        using var display = g.Clip;
        // Confines the beam and its glow to the rounded track. The clip is restored before the
        // head, so the head can spill past the track.
        g.SetClip(path, CombineMode.Intersect);
        // Bronze -> gold at 70% -> cream, held at 55% while the bar is static.
        var heat = Bar == BarLook.Calm ? 0.55 : 1;
        if (Bar != BarLook.Calm)
        {
            using var glow = new SolidBrush(Draw.A(Palette.Gold, 0.25));
            g.FillRectangle(glow, RectangleF.Inflate(beam, 0, Ui.F(2)));
        }
        // The brush rectangle is 1px wider on each side. That keeps it non-empty and keeps the
        // brush's wrap-around colour off the beam's end pixels.
        using var fillBrush = new LinearGradientBrush(
            new RectangleF(beam.X - 1, beam.Y, beam.Width + 2, beam.Height), Color.Black, Color.Black, 0f)
        { InterpolationColors = new ColorBlend
            {
                Colors = [Draw.A(Color.FromArgb(0xA8, 0x77, 0x2F), heat), Draw.A(Palette.Gold, heat),
                    Draw.A(Palette.GoldLit, heat)],
                Positions = [0, 0.7f, 1]
            } };
        using (var beamPath = RoundedShape.Create(beam, radius))
            g.FillPath(fillBrush, beamPath);

        if (Bar == BarLook.Stripes)
        {
            g.SetClip(beam, CombineMode.Intersect);
            using var stripe = new Pen(Color.FromArgb(46, 255, 255, 255), Ui.F(6));
            var spacing = Ui.F(16);
            var offset = tick * Ui.F(1.4f) % spacing;
            // The stripes drift 1.4px a frame and wrap every 16px, so the pattern repeats without
            // a jump. Starting two beam heights plus a spacing to the left covers the slant at the
            // beam's left end.
            for (float xx = beam.X - beam.Height * 2 + offset - spacing; xx < beam.Right + spacing; xx += spacing)
                g.DrawLine(stripe, xx, beam.Bottom + 2, xx + beam.Height * 1.8f, beam.Y - 2);
        }
        g.Clip = display;

        if (Bar is BarLook.Active or BarLook.Sweep)
        {
            // The instrument's head riding the beam's leading edge.
            var head = new RectangleF(beam.Right - Ui.F(9), track.Y - Ui.F(3), Ui.F(18), track.Height + Ui.F(6));
            using var headPath = new GraphicsPath();
            headPath.AddEllipse(head);
            using var headGlow = new PathGradientBrush(headPath)
            {
                CenterColor = Color.FromArgb(240, 255, 240, 200),
                SurroundColors = [Color.FromArgb(0, 255, 240, 200)]
            };
            g.FillPath(headGlow, headPath);
        }
    }

    private void PaintButton(Graphics g, RectangleF box, int index)
    {
        if (box.Width <= 0) return;
        var on = IsEnabled(index);
        var isHover = hover == index && on;
        var isPressed = pressed == index && hover == index;

        var corner = Ui.F(14);
        var border = Math.Max(1f, Ui.F(1));
        using var outer = Draw.Chamfer(box, corner);
        var hairline = RectangleF.Inflate(box, -Ui.F(2), -Ui.F(2));
        // The aperture is the box inset 2px, with a chamfer 1px smaller. Once the aperture is
        // filled over it, the rim shows only in that 2px band.
        using var inner = Draw.Chamfer(hairline, corner - Ui.F(1));

        // Drawn first so every other layer sits on it, 3px lower than the box.
        PaintSoft(g, box, Color.FromArgb(130, 0, 0, 0), 8, Ui.F(3));
        var rim = !on && index != 2   // the gear keeps its rim; the others go matte when disabled
            ? new[]
            {
                (0f, Color.FromArgb(143, 138, 122)),
                (0.6f, Color.FromArgb(95, 90, 76)),
                (1f, Color.FromArgb(122, 116, 100))
            }
            : index == 0
                ? new[]
                {
                    (0f, Palette.GoldPale),
                    (0.28f, Palette.Gold),
                    (0.66f, Color.FromArgb(0xA8, 0x77, 0x2F)),
                    (1f, Color.FromArgb(0xD9, 0xA9, 0x57))
                }
                : new[] { (0f, Draw.A(Palette.GoldLit, 0.75)), (1f, Draw.A(Palette.Bronze, 0.8)) };
        using (var rimBrush = Draw.Vertical(box, rim))
            g.FillPath(rimBrush, outer);

        // Glyphs never reach the chrome: the content path is the aperture alone.
        using var display = g.Clip;
        // Everything up to the restore stays inside the aperture, so fills can be plain
        // rectangles.
        g.SetClip(inner, CombineMode.Intersect);
        var fill = index switch
        {
            0 when Look == PrimaryLook.Lit && isHover => new[]
            {
                (0f, Color.FromArgb(46, 108, 122)), (0.5f, Color.FromArgb(24, 64, 75)), (1f, Color.FromArgb(11, 34, 41))
            },
            0 when Look == PrimaryLook.Lit => new[]
            {
                (0f, Color.FromArgb(36, 90, 103)), (0.5f, Color.FromArgb(19, 53, 63)), (1f, Color.FromArgb(9, 28, 34))
            },
            0 when Look == PrimaryLook.Pause => new[]
            {
                (0f, Color.FromArgb(26, 65, 75)), (0.55f, Color.FromArgb(16, 41, 47)), (1f, Color.FromArgb(10, 30, 36))
            },
            0 => new[] { (0f, Color.FromArgb(26, 44, 49)), (1f, Color.FromArgb(14, 27, 31)) },
            1 => new[] { (0f, Color.FromArgb(21, 56, 64)), (1f, Color.FromArgb(11, 32, 38)) },
            _ => new[] { (0f, Color.FromArgb(21, 54, 62)), (1f, Color.FromArgb(10, 29, 35)) }
        };
        using (var fillBrush = Draw.Vertical(hairline, fill))
            g.FillRectangle(fillBrush, hairline);

        // While paused, a gold wash across the aperture shows progress behind the label.
        if (index == 0 && Look == PrimaryLook.Pause && Fraction > 0)
            using (var working = new SolidBrush(Draw.A(Palette.Gold, 0.22)))
                g.FillRectangle(working, hairline.X, hairline.Y,
                    (float)(hairline.Width * Math.Clamp(Fraction, 0, 1)), hairline.Height);

        using (var shade = Draw.Vertical(new RectangleF(hairline.X, hairline.Bottom - Ui.F(12), hairline.Width, Ui.F(12)),
                   (0f, Color.Transparent), (1f, Color.FromArgb(90, 0, 0, 0))))
            g.FillRectangle(shade, hairline.X, hairline.Bottom - Ui.F(12), hairline.Width, Ui.F(12));

        if (isPressed)
            using (var hold = new SolidBrush(Color.FromArgb(50, 0, 0, 0)))
                g.FillRectangle(hold, hairline);

        // The shine: a cream band 40% of the width, sweeping from -40% to 130%.
        if (sheenButton == index && sheen < 1.3f && on)
        {
            var bandWidth = hairline.Width * 0.4f;
            // The band is 40% wide and centred on the sheen's fraction of the width. At −0.4 it
            // ends at −20%, and at 1.3 it starts at 110%, so both ends lie off the aperture. At
            // 200px the band is 80px and starts out spanning X−120..X−40.
            var bandX = hairline.X + hairline.Width * sheen - bandWidth / 2;
            var band = new RectangleF(bandX, hairline.Y, bandWidth, hairline.Height);
            // The band is sheared about its centre; the clip keeps it inside the aperture.
            using var sheenBrush = new LinearGradientBrush(
                new RectangleF(band.X - 1, band.Y, band.Width + 2, band.Height), Color.Black, Color.Black, 0f)
            { InterpolationColors = new ColorBlend
                {
                    Colors =
                    [
                        Color.FromArgb(0, 255, 240, 200),
                        Color.FromArgb(index == 0 ? 78 : 56, 255, 240, 200),
                        Color.FromArgb(0, 255, 240, 200)
                    ],
                    Positions = [0, 0.5f, 1]
                } };
            var state = g.Save();
            // Shear moves x by y × shear, so the band is taken to the origin first and back after;
            // otherwise it would drift sideways by its distance from the control's top.
            // Save/Restore keeps the skew off the highlight and labels drawn later.
            g.TranslateTransform(band.X + band.Width / 2, band.Y + band.Height / 2);
            using (var skew = new Matrix())
            {
                skew.Shear(-0.36f, 0); // -20deg
                g.MultiplyTransform(skew);
            }
            g.TranslateTransform(-(band.X + band.Width / 2), -(band.Y + band.Height / 2));
            g.FillRectangle(sheenBrush, band);
            g.Restore(state);
        }

        // Inset by the corner at both ends so the line stays off the chamfers.
        using (var highlight = new Pen(Color.FromArgb(90, 255, 235, 190), border))
            g.DrawLine(highlight, hairline.X + corner, hairline.Y + border / 2, hairline.Right - corner,
                hairline.Y + border / 2);

        g.Clip = display;
        if (index == 0)
        {
            // The core's inner bezel line.
            using var jewel = Draw.Chamfer(RectangleF.Inflate(hairline, -Ui.F(4), -Ui.F(4)), corner - Ui.F(3));
            using var rule = new Pen(on ? Draw.A(Palette.Gold, isHover ? 0.7 : 0.5) : Color.FromArgb(70, 143, 138, 122),
                border);
            g.DrawPath(rule, jewel);
        }

        if (index == 0)
            PaintPrimaryLabel(g, hairline, isHover);
        else if (index == 1)
        {
            var subFont = Ui.Font(13);
            var width = hairline.Width - Ui.F(20);
            var step = Ui.F(14.95f); // the 13px type's leading at 1.15
            // Upper-cased with the launcher's culture, the same call AltFits measures with.
            var lines = SplitTwo(Alt.ToUpper(LauncherText.Culture), subFont, 0.14f, width);
            var top = hairline.Y + (hairline.Height - lines.Length * step) / 2 + Draw.Lead(subFont, step) + Ui.F(1);
            foreach (var line in lines)
            {
                var w = Draw.SpacedWidth(line, subFont, 0.14f);
                Draw.Spaced(g, line, subFont, on ? Palette.GoldLit : Palette.Faint, hairline.X + (hairline.Width - w) / 2,
                    top, 0.14f);
                top += step;
            }
        }
        else
            PaintGear(g, hairline, isHover || isPressed);

        // The keyboard's own mark: a dotted ring where Space or Enter would land.
        if (Focused && ShowFocusCues && focusIndex == index)
        {
            // The primary's ring sits 7px in to clear its bezel at 4px.
            var margin = index == 0 ? Ui.F(7f) : Ui.F(4f);
            using var ring = Draw.Chamfer(RectangleF.Inflate(hairline, -margin, -margin), corner - margin);
            using var pen = new Pen(Draw.A(Palette.GoldLit, 0.8), border) { DashStyle = DashStyle.Dot };
            g.DrawPath(pen, ring);
        }
    }

    // The primary button's label block: 30px while lit, 24px for the pause decision, 22px
    // otherwise, shrunk to fit, tracked 0.2em and set over a dark offset shadow. While running,
    // a pulsing working dot precedes the label.
    private void PaintPrimaryLabel(Graphics g, RectangleF coreBox, bool isHover)
    {
        var live = Look is PrimaryLook.Lit or PrimaryLook.Running;
        var point = Look switch { PrimaryLook.Lit => 30, PrimaryLook.Pause => 24, _ => 22 };
        const float em = 0.2f; // the 0.2em label tracking
        var leading = Look == PrimaryLook.Running ? Ui.F(20) : 0; // the working dot sits 12px off
        var available = coreBox.Width - Ui.F(24) - leading;
        // Steps the size down by whole points until the label fits, never below 14. FitSpaced then
        // shortens whatever is still too wide.
        for (; point > 14 && Draw.SpacedWidth(Primary, Ui.Font(point), em) > available; point--) { }

        var font = Ui.Font(point);
        var text = Draw.FitSpaced(Primary, font, em, available);
        // Includes the dot's 20px, so dot and label are centred as one block.
        var textWidth = Draw.SpacedWidth(text, font, em) + leading;
        var x = coreBox.X + (coreBox.Width - textWidth) / 2;
        // The label is centred on the core and nudged down a pixel for optical balance.
        var y = Draw.CentreTop(font, point, coreBox.Y + coreBox.Height / 2) + Ui.F(1);
        if (Look == PrimaryLook.Pause && Sub.Length > 0) y -= Ui.F(4); // the label rises 4px over its second row
        if (Look == PrimaryLook.Running)
        {
            // Brightness swings between 0.3 and 1.0, with a period of about 22 frames (2π ÷ 0.28).
            var pulse = 0.65 + 0.35 * Math.Sin(tick * 0.28);
            var box = new RectangleF(x, coreBox.Y + coreBox.Height / 2 - Ui.F(4), Ui.F(8), Ui.F(8));
            using (var glowPath = new GraphicsPath())
            {
                glowPath.AddEllipse(RectangleF.Inflate(box, Ui.F(4), Ui.F(4)));
                using var glow = new PathGradientBrush(glowPath)
                {
                    CenterColor = Draw.A(Color.FromArgb(127, 211, 138), 0.6 * pulse),
                    SurroundColors = [Color.FromArgb(0, 127, 211, 138)]
                };
                g.FillPath(glow, glowPath);
                using var dot = new SolidBrush(Draw.A(Color.FromArgb(127, 211, 138), pulse));
                g.FillEllipse(dot, box);
            }
            x += leading;
        }
        // The lit label's arrows: a gold line and diamond head on either side of the label,
        // drawn only where there is room for them.
        if (live)
        {
            var reach = Ui.F(16);
            var arm = Ui.F(26);
            var peak = Ui.F(4);
            var baseline = coreBox.Y + coreBox.Height / 2 + Ui.F(1);
            // Clearance is tested on the left only. The label is centred and Lit has no dot
            // offset, so the right side has the same room. The 16 + 26 + 4 = 46px of arrow plus a
            // 14px margin must fit left of the text.
            if (Look == PrimaryLook.Lit && x - (reach + arm + peak) > coreBox.X + Ui.F(14))
            {
                var after = x + textWidth;
                using var open = new Pen(Draw.A(Palette.Gold, isHover ? 0.9 : 0.7), Math.Max(1, Ui.F(1)));
                using var chevron = new SolidBrush(isHover ? Palette.GoldLit : Palette.Gold);
                foreach (var (edge, dir) in new[] { (x - reach, -1f), (after + reach, 1f) })
                {
                    var tip = edge + dir * arm;
                    g.DrawLine(open, edge, baseline, tip, baseline);
                    var head = tip + dir * peak;
                    g.FillPolygon(chevron, [new PointF(tip, baseline), new PointF((tip + head) / 2, baseline - peak),
                        new PointF(head, baseline), new PointF((tip + head) / 2, baseline + peak)]);
                }
            }
        }
        if (live)
        {
            Draw.Spaced(g, text, font, Color.FromArgb(150, 0, 0, 0), x, y + Ui.F(2), em);
            Draw.Spaced(g, text, font, Palette.PlayText, x, y, em);
        }
        else
        {
            Draw.Spaced(g, text, font, Color.FromArgb(150, 0, 0, 0), x, y + Ui.F(2), em);
            Draw.Spaced(g, text, font, Palette.Faint, x, y, em);
        }
        // The pause button's second row — the page's `pause.sub`, 10px gold, centred near the
        // core's bottom edge.
        if (Look == PrimaryLook.Pause && Sub.Length > 0)
        {
            var dim = Ui.Font(10);
            var dimWidth = Draw.SpacedWidth(Sub, dim, 0.18f);
            Draw.Spaced(g, Sub, dim, Palette.Gold, coreBox.X + (coreBox.Width - dimWidth) / 2,
                Draw.CentreTop(dim, 10, coreBox.Bottom - Ui.F(12)), 0.18f);
        }
    }

    // The gear icon: an eight-toothed outline and a hub, brighter when lit.
    private static void PaintGear(Graphics g, RectangleF box, bool lit)
    {
        var size = Ui.F(24);
        float cx = box.X + box.Width / 2, cy = box.Y + box.Height / 2;
        using var stroke = new Pen(lit ? Palette.GoldLit : Palette.Gold, Ui.F(1.8f))
            { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Sixteen flats alternating between the outer and the inner radius: eight teeth.
        var points = new List<PointF>();
        var outer = size * 0.46f;
        var inner = size * 0.34f;
        // Even steps use the outer radius and odd ones the inner; joining each flat to the next
        // forms the tooth flanks. At size 24 the radii are about 11 and 8.2, and the hub is 3.4.
        for (var i = 0; i < 16; i++)
        {
            var start = (i - 0.32) * Math.PI / 8;
            var end = (i + 0.32) * Math.PI / 8; // 7.2deg a side
            var r = i % 2 == 0 ? outer : inner;
            points.Add(new PointF(cx + r * (float)Math.Cos(start), cy + r * (float)Math.Sin(start)));
            points.Add(new PointF(cx + r * (float)Math.Cos(end), cy + r * (float)Math.Sin(end)));
        }
        g.DrawPolygon(stroke, [.. points]);
        var hub = size * 0.14f;
        g.DrawEllipse(stroke, cx - hub, cy - hub, hub * 2, hub * 2);
    }

    /// <summary>Splits the alt button's 13px caps across two rows, each fitted to the button's
    /// inner width with the same single-line ellipsis — so the prose can never strike the rim.</summary>
    public static string[] SplitTwo(string text, Font font, float em, float width)
    {
        if (Draw.SpacedWidth(text, font, em) <= width || !text.Contains(' '))
            return [Draw.FitSpaced(text, font, em, width)];
        // Empty entries are dropped so repeated spaces give no empty words.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var first = text;
        var second = "";
        var worst = float.MaxValue;
        for (var i = 1; i < words.Length; i++)
        {
            var a = string.Join(' ', words.Take(i));
            var b = string.Join(' ', words.Skip(i));
            var wider = Math.Max(Draw.SpacedWidth(a, font, em), Draw.SpacedWidth(b, font, em));
            // Keeps the split whose wider row is narrowest; strict < keeps the earliest on a tie.
            if (wider < worst) (worst, first, second) = (wider, a, b);
        }
        // Each row is shortened on its own, so one over-long row does not cut the other.
        return [Draw.FitSpaced(first, font, em, width), Draw.FitSpaced(second, font, em, width)];
    }

    /// <summary>True when the button's own two-row split of <paramref name="text"/> (the exact
    /// <see cref="SplitTwo"/> OnPaint runs) fits without its per-row ellipsis firing.</summary>
    public bool AltFits(string text)
    {
        // 108 is the alt button's width less its aperture inset and the paint's side padding: 132
        // − 2 × 2 − 20. It has to move with AltRect's width and the padding in PaintButton. The
        // upper-casing matches PaintButton, so the split measured is the one drawn.
        var lines = SplitTwo(text.ToUpper(LauncherText.Culture), Ui.Font(13), 0.14f, Ui.F(108));
        // A row counts as cut when it ends in '…'.
        return lines.All(l => !l.EndsWith('…'));
    }
}
