/*
 * Draws the app's dark teal and gold widgets and supplies their shared helpers: a footer note, a
 * named palette, a gear popup menu, an embedded font loader, rounded outlines and clip regions, a
 * scrolling base class with a drawn scrollbar, a scrolling text view and a language button.
 * RoundedShape.Create gives the outline for the menu region and frame, row highlights, the
 * scrollbar and the button's hover outline. ScrollSurface owns the scroll offset and scrollbar. A
 * subclass supplies ContentHeight and calls PaintFades and then PaintScrollbar from its own
 * OnPaint. GearMenu.Show must set the items before measuring, and it sets the region only after
 * the dropdown is shown.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuaneRa;

/// <summary>A footer note: a spaced prefix and, when set, its value beside it.</summary>
internal sealed class FooterText : Layer
{
    /// <summary>
    /// Both texts are hidden from designer serialization. Prefix is always drawn, and Value only
    /// when it is non-empty.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Prefix { get; set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Value { get; set; } = "";

    /// <summary>
    /// Starts disabled, so the note is display only.
    /// </summary>
    public FooterText() => Enabled = false;

    /// <summary>
    /// Must match OnPaint: the prefix's width at spacing 0.16, and when Value is non-empty, a
    /// Ui.F(6) gap plus the value's width at spacing 0.06. With an empty Value this is the prefix
    /// width alone.
    /// </summary>
    public float TextWidth => Draw.SpacedWidth(Prefix, Ui.Font(11), 0.16f) + (Value.Length > 0
        ? Ui.F(6) + Draw.SpacedWidth(Value, Ui.Font(11), 0.06f) : 0);

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Draw.Prepare(e.Graphics);
        Font f = Ui.Font(11);
        // Both parts share this y, so they sit on one line. It is the centred top from
        // Draw.CentreTop, moved down by Ui.F(1).
        float y = Draw.CentreTop(f, 11, Height / 2f) + Ui.F(1);
        Draw.Spaced(g, Prefix, f, Palette.Faint, 0, y, 0.16f);
        // The value starts after the prefix's spaced width plus the same Ui.F(6) gap that
        // TextWidth counts.
        if (Value.Length > 0)
            Draw.Spaced(g, Value, f, Palette.Muted, Draw.SpacedWidth(Prefix, f, 0.16f) + Ui.F(6), y, 0.06f);
    }
}

internal static class Palette
{
    /// <summary>
    /// Color.FromArgb with three components gives an opaque colour, and each component must be 0 to
    /// 255.
    /// </summary>
    private static Color C(int r, int g, int b) => Color.FromArgb(r, g, b);

    public static readonly Color Night = C(7, 18, 23);
    public static readonly Color Teal = C(12, 35, 41);
    public static readonly Color Card = C(18, 44, 53);
    public static readonly Color TealHi = C(29, 70, 82);
    public static readonly Color Gold = C(233, 184, 94);
    public static readonly Color GoldLit = C(240, 209, 139);
    public static readonly Color GoldDeep = C(199, 149, 67);
    public static readonly Color Bronze = C(138, 99, 38);
    public static readonly Color GoldPale = C(251, 231, 176);
    public static readonly Color White = C(242, 238, 228);
    public static readonly Color Body = C(217, 214, 204);
    public static readonly Color Muted = C(152, 170, 172);
    public static readonly Color Faint = C(112, 130, 132);
    public static readonly Color ListColumn = C(14, 36, 43);
    public static readonly Color Well = C(4, 12, 15);
    public static readonly Color PlayText = C(251, 233, 189);
    public static readonly Color Divider = C(96, 92, 64);
    public static readonly Color Active = C(23, 58, 68);
    /// <summary>
    /// Hover has the same RGB as TealHi.
    /// </summary>
    public static readonly Color Hover = C(29, 70, 82);
}

/// <summary>The menu's panel. ToolStrip does the windowing; this is the gold frame and the rows.</summary>
internal sealed class GearMenu : ToolStripDropDown
{
    /// <summary>
    /// The panel draws the rows and hit-tests them. The host wraps the panel so the dropdown can
    /// hold it as its single item.
    /// </summary>
    private readonly MenuPanel panel;
    private readonly ToolStripControlHost host;

    public GearMenu()
    {
        panel = new MenuPanel(this);
        // AutoSize is off so the size Show assigns from the panel is kept rather than recomputed.
        host = new ToolStripControlHost(panel) { Padding = Padding.Empty, Margin = Padding.Empty, AutoSize = false };
        Padding = Padding.Empty; Margin = Padding.Empty; DropShadowEnabled = true;
        AutoSize = true;
        // The colour table supplies the dropdown background and the gold border. The background
        // matches the bottom colour of the panel's gradient.
        Renderer = new ToolStripProfessionalRenderer(new Colors()) { RoundedEdges = false };
        Items.Add(host);
    }

    /// <summary>
    /// The anchor is in the owner's client coordinates. The menu opens upward, with its right edge
    /// on anchor.Right and its bottom Ui.F(12) above anchor.Y. With anchor Right 500, Y 400, a 280
    /// by 170 panel and a gap of 12, the client point is (220, 218), and that point is converted to
    /// the screen.
    /// </summary>
    public void Show(Control owner, RectangleF anchor, IReadOnlyList<Item> items)
    {
        // Items must be assigned before Measure, because the height is the sum of the row heights.
        panel.Items = items;
        panel.Size = panel.Measure();
        host.Size = panel.Size;
        Size size = panel.Size;
        Point at = owner.PointToScreen(new Point((int)(anchor.Right - size.Width), (int)(anchor.Y - Ui.F(12) - size.Height)));
        Show(at);
        // Mono's host centres the panel while the host is still empty, leaving it half a panel up.
        panel.Location = Point.Empty;
        using GraphicsPath p = RoundedShape.Create(new RectangleF(0, 0, Width, Height), Ui.F(8));
        // The rounded region is built from the shown dropdown's Width and Height, with the same
        // Ui.F(8) radius as the frame the panel paints.
        Region = new Region(p);
    }

    /// <summary>
    /// Title is drawn on one line and Description wraps. Enabled decides the highlight, the hand
    /// cursor, the dimming and whether a click runs Run.
    /// </summary>
    public sealed record Item(string Title, string Description, bool Enabled, Action Run);

    private sealed class Colors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Color.FromArgb(11, 32, 38);
        public override Color MenuBorder => Palette.Gold;
    }

    private sealed class MenuPanel : Control
    {
        private readonly GearMenu menu;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IReadOnlyList<Item> Items { get; set; } = [];
        /// <summary>
        /// Index of the row under the mouse, or -1 for none.
        /// </summary>
        private int hover = -1;

        public MenuPanel(GearMenu menu)
        {
            this.menu = menu;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        private float ItemWidth => Ui.F(264);
        private float DescriptionWidth => ItemWidth - Ui.F(52);
        /// <summary>
        /// Row height is a 9 top pad, the title line height, a 2 gap, the description wrapped at
        /// DescriptionWidth, and a 9 bottom pad. DescriptionWidth is 264 minus 52, or 212. Text
        /// starts 38 into the row (a 10 pad, an 18 icon and a 10 gap), so it ends 14 short of the
        /// row's right edge.
        /// </summary>
        private float ItemHeight(Item item)
            => Ui.F(9) + Draw.LineHeight(Ui.Font(14)) + Ui.F(2) + Draw.Measure(item.Description, Ui.Font(12), DescriptionWidth, true).Height + Ui.F(9);

        /// <summary>
        /// Width is 8 + 264 + 8 = 280. Height is 16 for the top and bottom margins, plus every row,
        /// plus a 2 gap between each adjacent pair. Three rows of 50 give 16 + 150 + 4 = 170. With
        /// no items, Max keeps the gap term at zero.
        /// </summary>
        public Size Measure()
            => new(Ui.S(280),
                   (int)MathF.Ceiling(Ui.F(16) + Items.Sum(ItemHeight) + Ui.F(2) * Math.Max(0, Items.Count - 1)));

        /// <summary>
        /// Walks the rows above index from the top margin of 8, adding each height plus the 2 gap.
        /// This must stay in step with Measure or hit tests drift.
        /// </summary>
        private RectangleF Box(int index)
        {
            float y = Ui.F(8);
            for (int i = 0; i < index; i++) y += ItemHeight(Items[i]) + Ui.F(2);
            return new RectangleF(Ui.F(8), y, ItemWidth, ItemHeight(Items[index]));
        }

        private int IndexAt(Point p)
        {
            // Points in the gaps or margins match no row and return -1.
            for (int i = 0; i < Items.Count; i++) if (Box(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int at = IndexAt(e.Location);
            // Repaints only when the hovered row changes.
            if (at != hover)
            {
                hover = at;
                Invalidate();
            }
            // The hand cursor shows only over an enabled row.
            Cursor = at >= 0 && Items[at].Enabled ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hover = -1;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            int at = IndexAt(e.Location);
            // Clicks on disabled rows, gaps and margins do nothing.
            if (at >= 0 && Items[at].Enabled)
            {
                // Close before running, so the menu is gone when the action returns.
                menu.Close(ToolStripDropDownCloseReason.ItemClicked);
                Items[at].Run();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Draw.Prepare(e.Graphics);
            RectangleF all = new(0, 0, Width, Height);
            float width = Math.Max(1, Ui.F(1));

            // The wash runs from a lighter teal at the top to the dropdown's background colour at
            // the bottom.
            using (LinearGradientBrush wash = Draw.Vertical(all, new(0, Color.FromArgb(20, 50, 59)), new(1, Color.FromArgb(11, 32, 38))))
                g.FillRectangle(wash, all);

            for (int i = 0; i < Items.Count; i++)
            {
                Item item = Items[i];
                RectangleF box = Box(i);
                // Disabled rows never get the gold highlight.
                if (i == hover && item.Enabled)
                    using (GraphicsPath lit = RoundedShape.Create(box, Ui.F(5)))
                    using (SolidBrush b = new(Draw.A(Palette.Gold, 0.10)))
                        g.FillPath(b, lit);

                // Every colour in a disabled row is drawn at 0.45 instead of 1, which dims it.
                float alpha = item.Enabled ? 1f : 0.45f;
                RectangleF icon = new(box.X + Ui.F(10), box.Y + Ui.F(10), Ui.F(18), Ui.F(18));
                using Pen line = new(Draw.A(Palette.Gold, alpha), Ui.F(1.8f)) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
                // The icon depends on position, not on the item. Row 0 always gets the lens, so
                // reordering the items changes which row shows it.
                if (i == 0)                                          // first row: a lens and its handle
                {
                    g.DrawEllipse(line, icon.X + icon.Width * 0.45f, icon.Y, icon.Width * 0.55f, icon.Height * 0.55f);
                    g.DrawLine(line, icon.X + icon.Width * 0.5f, icon.Y + icon.Height * 0.5f, icon.X, icon.Bottom);
                }
                else                                                // the others: a play triangle
                    g.DrawPolygon(line, new PointF[] { new(icon.X + icon.Width * 0.2f, icon.Y),
                                                       new(icon.Right, icon.Y + icon.Height / 2),
                                                       new(icon.X + icon.Width * 0.2f, icon.Bottom) });

                // The title's y is the same 9 top pad that ItemHeight counts. It then advances by
                // the same line height and 2 gap, so the description fills the rest of the
                // measured row.
                float x = icon.Right + Ui.F(10), y = box.Y + Ui.F(9);
                Draw.Spaced(g, item.Title, Ui.Font(14), Draw.A(Palette.White, alpha), x, y, 0.10f);
                y += Draw.LineHeight(Ui.Font(14)) + Ui.F(2);
                Draw.Text(g, item.Description, Ui.Font(12), Draw.A(Palette.Muted, alpha),
                          new RectangleF(x, y, DescriptionWidth, box.Bottom - y), StringAlignment.Near, StringAlignment.Near, true);
            }

            using Pen frame = new(Draw.A(Palette.Gold, 0.55), width);
            using GraphicsPath edge = RoundedShape.Create(new RectangleF(width / 2, width / 2, Width - width, Height - width), Ui.F(8));
            // The frame is inset by half the pen width so the whole stroke stays inside the
            // rounded region set in Show.
            g.DrawPath(frame, edge);
        }
    }
}

/// <summary>The embedded Grenze face, loaded once and drawn regular, or bold where regular is missing.</summary>
internal static class Fonts
{
    /// <summary>
    /// The collection keeps the loaded font alive, and family caches the result of the first load.
    /// </summary>
    private static readonly PrivateFontCollection collection = new();
    private static FontFamily? family;

    [DllImport("gdi32.dll")] private static extern IntPtr AddFontMemResourceEx(IntPtr font, uint length, IntPtr reserved, ref uint fonts);

    /// <summary>
    /// On first access this reads the one manifest resource whose name ends with
    /// Grenze-SemiBold.ttf. Single throws if there is none or more than one. The bytes are copied
    /// into unmanaged memory, which is then registered with the GDI+ collection and with GDI
    /// through AddFontMemResourceEx.
    /// </summary>
    private static FontFamily Family
    {
        get
        {
            if (family is not null) return family;
            Assembly assembly = Assembly.GetExecutingAssembly();
            using Stream stream = assembly.GetManifestResourceStream(
                assembly.GetManifestResourceNames().Single(n => n.EndsWith("Grenze-SemiBold.ttf", StringComparison.Ordinal)))!;
            byte[] bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            IntPtr pointer = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
            collection.AddMemoryFont(pointer, bytes.Length);
            uint installed = 0;
            AddFontMemResourceEx(pointer, (uint)bytes.Length, IntPtr.Zero, ref installed);
            return family = collection.Families[0];
        }
    }

    /// <summary>
    /// Re-evaluated on every access: the first of Regular and Bold that the family supports. First
    /// throws if neither is available.
    /// </summary>
    private static FontStyle Style => new FontStyle[] { FontStyle.Regular, FontStyle.Bold }.First(Family.IsStyleAvailable);

    /// <summary>
    /// Size in points.
    /// </summary>
    public static Font Grenze(float points) => new(Family, points, Style);
    /// <summary>Sized in pixels rather than points.</summary>
    public static Font GrenzePixels(float pixels) => new(Family, pixels, Style, GraphicsUnit.Pixel);
}

/// <summary>A rounded bounds path and its mask, so an empty one never becomes an invalid region.</summary>
internal static class RoundedShape
{
    /// <summary>
    /// The corner diameter is twice the radius, capped at the shorter side so the arcs never
    /// overlap. For example, a 100 by 10 bounds with radius 8 gets diameter 10 and fully round
    /// ends. A zero or negative diameter, such as empty bounds, yields a plain rectangle. Arcs go
    /// clockwise from the top-left corner.
    /// </summary>
    public static GraphicsPath Create(RectangleF bounds, float radius)
    {
        GraphicsPath path = new();
        float diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        if (diameter <= 0) { path.AddRectangle(bounds); return path; }
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Controls with no area are skipped. The previous region is disposed only after the new one is
    /// assigned.
    /// </summary>
    public static void Clip(Control control, float radius)
    {
        if (control.Width <= 0 || control.Height <= 0) return;
        using GraphicsPath p = Create(control.ClientRectangle, radius);
        Region? old = control.Region;
        control.Region = new Region(p);
        old?.Dispose();
    }
}

/// <summary>A scrolling surface: wheel, keys and a drawn scrollbar move it.</summary>
internal abstract class ScrollSurface : Control
{
    /// <summary>
    /// The press's y and the offset at that moment. A drag scrolls relative to these two values.
    /// </summary>
    private bool dragging;
    private int dragStart, dragOffset;

    /// <summary>
    /// Pixels of content scrolled off the top, kept within 0 to MaxOffset by ScrollTo.
    /// </summary>
    protected int Offset { get; private set; }
    protected int MaxOffset => Math.Max(0, ContentHeight - Height);
    protected abstract int ContentHeight { get; }
    protected static int S(float value) => Ui.S(value);
    protected int Gutter => S(10);

    protected ScrollSurface()
    {
        // Selectable together with TabStop lets the surface take focus for keys. ResizeRedraw
        // repaints on every resize.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        TabStop = true;
        BackColor = Palette.Card;
    }

    public void ScrollTo(int value)
    {
        // Repaints only when the clamped value differs from the current offset.
        int clamped = Math.Clamp(value, 0, MaxOffset);
        if (clamped != Offset) { Offset = clamped; Invalidate(); }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Re-clamps because MaxOffset shrinks as the height grows.
        ScrollTo(Offset);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // One notch (delta 120) moves S(48). A positive delta scrolls toward the top, so a delta
        // of 240 subtracts 2 × S(48).
        ScrollTo(Offset - e.Delta * S(48) / 120);
    }

    /// <summary>
    /// The track is the height less S(2) at each end. The thumb's length is the visible fraction of
    /// the track, at least S(28), and its position follows Offset/MaxOffset. With S as identity,
    /// height 200 and content 800: the track is 196 and the size is max(28, 49) = 49. At offset 300
    /// of 600, the top is 2 + 147 × 300 / 600 = 75.
    /// </summary>
    private Rectangle Thumb()
    {
        if (MaxOffset == 0) return Rectangle.Empty;
        int track = Height - S(4);
        int size = Math.Max(S(28), track * Height / Math.Max(1, ContentHeight));
        return new Rectangle(Width - S(5), S(2) + (track - size) * Offset / MaxOffset, Math.Max(2, S(3)), size);
    }

    /// <summary>
    /// The scrollbar counts only when there is something to scroll and the point is inside the
    /// right gutter.
    /// </summary>
    protected bool OnScrollbar(Point p) => MaxOffset > 0 && p.X >= Width - Gutter;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Any press takes focus so the keys work afterward.
        Focus();
        if (!OnScrollbar(e.Location)) return;
        Rectangle thumb = Thumb();
        // A press in the channel above or below the thumb pages by 90% of the height toward that
        // side.
        if (e.Y < thumb.Top || e.Y > thumb.Bottom)
        {
            ScrollTo(Offset + (e.Y < thumb.Top ? -Height : Height) * 9 / 10);
            return;
        }
        // Capture keeps mouse moves coming while the pointer is outside the control.
        dragging = true; dragStart = e.Y; dragOffset = Offset; Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!dragging) return;
        // Travel is the track less the thumb. With travel 147 and MaxOffset 600, a 49 px drag adds
        // 200 to the starting offset.
        int travel = Height - S(4) - Thumb().Height;
        if (travel > 0) ScrollTo(dragOffset + (e.Y - dragStart) * MaxOffset / travel);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        dragging = false; Capture = false;
    }

    /// <summary>
    /// Marking the navigation keys as input sends them to OnKeyDown instead of letting them move
    /// focus.
    /// </summary>
    protected override bool IsInputKey(Keys key) => key
        is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End || base.IsInputKey(key);

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected void PaintScrollbar(Graphics g)
    {
        Rectangle thumb = Thumb();
        if (thumb.IsEmpty) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A translucent black channel spans the full track under the thumb, with ends rounded at
        // half the thumb's width.
        using (GraphicsPath channel = RoundedShape.Create(new RectangleF(thumb.Left, S(2), thumb.Width, Height - S(4)), thumb.Width / 2f))
        using (SolidBrush b = new(Color.FromArgb(110, 0, 0, 0))) g.FillPath(b, channel);
        using GraphicsPath p = RoundedShape.Create(thumb, thumb.Width / 2f);
        using SolidBrush brush = new(Color.FromArgb(dragging ? 230 : 170, Palette.Gold));
        g.FillPath(brush, p);
    }

    /// <summary>
    /// Blends the content into BackColor at the top when scrolled down and at the bottom when more
    /// lies below. Right stops the fades before the scrollbar gutter.
    /// </summary>
    protected void PaintFades(Graphics g, int right)
    {
        int fade = S(22);
        if (Offset > 0)
        {
            Rectangle top = new(0, 0, right, fade);
            using LinearGradientBrush b = new(new Rectangle(0, -1, right, fade + 1), BackColor, Color.FromArgb(0, BackColor), 90f);
            g.FillRectangle(b, top);
        }
        if (Offset < MaxOffset)
        {
            Rectangle bottom = new(0, Height - fade, right, fade);
            using LinearGradientBrush b = new(new Rectangle(0, Height - fade - 1, right, fade + 1), Color.FromArgb(0, BackColor), BackColor, 90f);
            g.FillRectangle(b, bottom);
        }
    }
}

/// <summary>A scrolling block of word-wrapped text, drawn with GDI.</summary>
internal sealed class ArticleView : ScrollSurface
{
    /// <summary>
    /// The same flags are used to measure and to draw, so the cached height matches what is
    /// painted. NoPrefix shows ampersands literally.
    /// </summary>
    private const TextFormatFlags Flags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
    private string text = "";
    /// <summary>
    /// The cache starts with width -1, which never equals TextWidth (at least 1), so the first read
    /// always measures.
    /// </summary>
    private (string Text, int Width, Font Font, int Height) measured = ("", -1, null!, 0);

    public ArticleView()
    {
        ForeColor = Palette.Body;
        AccessibleRole = AccessibleRole.Text;
    }

    public override string Text
    {
        get => text;
        // Newlines are normalised to CRLF.
        [param: AllowNull]
        set
        {
            // CRLF becomes LF first, then LF becomes CRLF, so existing pairs are not doubled:
            // "a\r\nb\nc" becomes "a\r\nb\r\nc". Null becomes empty.
            text = (value ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            AccessibleDescription = text;
            ScrollTo(0);
            Invalidate();
        }
    }

    /// <summary>
    /// The text leaves the scrollbar gutter and S(4) free on the right, and the width is never
    /// below 1.
    /// </summary>
    private int TextWidth => Math.Max(1, Width - Gutter - S(4));

    protected override int ContentHeight
    {
        get
        {
            // Remeasures when the text, width or font changes, with unlimited height, then adds
            // S(6) of bottom room.
            if (measured.Text != text || measured.Width != TextWidth || measured.Font != Font)
                measured = (text, TextWidth, Font, TextRenderer.MeasureText(text, Font, new Size(TextWidth, int.MaxValue), Flags).Height + S(6));
            return measured.Height;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The arrow keys step by one font line. The page keys step by 90% of the height, matching
        // a click in the scrollbar channel.
        int line = Font.Height;
        int to = e.KeyCode switch
        {
            Keys.Up => Offset - line, Keys.Down => Offset + line,
            Keys.PageUp => Offset - Height * 9 / 10, Keys.PageDown => Offset + Height * 9 / 10,
            Keys.Home => 0, Keys.End => MaxOffset,
            _ => Offset
        };
        ScrollTo(to);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        // The text is drawn shifted up by Offset inside a rectangle as tall as the measured
        // content.
        TextRenderer.DrawText(e.Graphics, text, Font, new Rectangle(0, -Offset, TextWidth, ContentHeight), ForeColor, BackColor, Flags);
        // The fades stop at the gutter, and the scrollbar is painted last so it stays on top.
        PaintFades(e.Graphics, Width - Gutter);
        PaintScrollbar(e.Graphics);
    }
}

/// <summary>The language control: a hover outline, a globe, the name and an arrow.</summary>
internal sealed class LanguageAction : LayerButton
{
    private float Globe => Ui.F(14);
    /// <summary>
    /// Must match OnPaint: an 8 pad, the globe, a 7 gap, the text with "  ▾" measured unwrapped at
    /// an effectively unlimited width, and a 10 pad, rounded up.
    /// </summary>
    public int PreferredWidth => (int)MathF.Ceiling(Ui.F(8) + Globe + Ui.F(7) + Draw.Measure(Text + "  ▾", Ui.Font(13), 100000, false).Width + Ui.F(10));

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Draw.Prepare(e.Graphics);
        // A half-pixel inset places the one-pixel outline on whole pixels inside the bounds.
        RectangleF area = new(0.5f, 0.5f, Width - 1, Height - 1);
        if (Hovered)
            using (GraphicsPath rounded = RoundedShape.Create(area, Ui.F(4)))
            using (Pen outline = new(Draw.A(Palette.Gold, 0.4), Math.Max(1, Ui.F(1))))
                g.DrawPath(outline, rounded);

        float globe = Globe, x = Ui.F(8);
        // The globe is centred vertically and drawn as a circle, an inner meridian ellipse and an
        // equator line.
        RectangleF icon = new(x, (Height - globe) / 2f, globe, globe);
        using (Pen line = new(Palette.Gold, Ui.F(1.3f)))
        {
            g.DrawEllipse(line, icon);
            g.DrawEllipse(line, icon.Left + icon.Width * 0.28f, icon.Top, icon.Width * 0.44f, icon.Height);
            g.DrawLine(line, icon.Left, icon.Top + icon.Height / 2f, icon.Right, icon.Top + icon.Height / 2f);
        }
        Font font = Ui.Font(13);
        Draw.Text(g, Text + "  ▾", font, Palette.White,
                  new RectangleF(icon.Right + Ui.F(7), 0, Width - icon.Right - Ui.F(7), Height), StringAlignment.Near, StringAlignment.Center, false);
        // The focus mark uses the same area and radius as the hover outline.
        FocusMark(g, area, Ui.F(4));
    }
}
