using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace QuaneRa;

/// <summary>The crest at the top left: the house mark, lit on hover, that opens the website.</summary>
internal sealed class CrestButton : LayerButton
{
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Image? Image { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Draw.Prepare(e.Graphics);
        RectangleF area = new(0, 0, Width, Height);
        if (Hovered)
            using (GraphicsPath ring = new())
            {
                ring.AddEllipse(RectangleF.Inflate(area, -Ui.F(8), -Ui.F(8)));
                Draw.Glow(g, ring, Palette.Gold, Ui.F(6), Pressed ? 0.2 : 0.3);
            }
        if (Image is not null)
        {
            // The crest keeps its own aspect inside the box, inset so the glow shows round it.
            RectangleF box = RectangleF.Inflate(area, -Ui.F(3), -Ui.F(3));
            float scale = Math.Min(box.Width / Image.Width, box.Height / Image.Height);
            SizeF size = new(Image.Width * scale, Image.Height * scale);
            g.DrawImage(Image, new RectangleF(box.X + (box.Width - size.Width) / 2, box.Y + (box.Height - size.Height) / 2,
                                              size.Width, size.Height));
        }
        FocusMark(g, area, Ui.F(6));
    }
}

/// <summary>
/// A tab in the top bar: spaced caps, the chosen view marked in gold. An external tab carries its
/// site's icon before the label and a small arrow after it, since it leaves the launcher.
/// </summary>
internal sealed class TabButton : LayerButton
{
    private const float Em = 0.16f;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Selected { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool External { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Image? Icon { get; set; }

    private string Label => Text.ToUpper(LauncherText.Culture);
    private float Pad => Ui.F(12);
    private float IconSize => Icon is null ? 0 : Ui.F(16);
    private float Arrow => Ui.F(6);

    /// <summary>
    /// This must mirror OnPaint: F(12) each side, the spaced label, and for an external tab the
    /// icon and F(7) before it and F(5) and the arrow after it.
    /// </summary>
    public int PreferredWidth => (int)MathF.Ceiling(Pad * 2 + Draw.SpacedWidth(Label, Ui.Font(14), Em)
        + (External ? (IconSize > 0 ? IconSize + Ui.F(7) : 0) + Ui.F(5) + Arrow : 0));

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Draw.Prepare(e.Graphics);
        RectangleF area = new(0.5f, 0.5f, Width - 1, Height - 1);
        if (Hovered && !Selected)
            using (GraphicsPath wash = RoundedShape.Create(area, Ui.F(4)))
            using (SolidBrush b = new(Draw.A(Palette.Gold, Pressed ? 0.12 : 0.07)))
                g.FillPath(b, wash);

        Color ink = Selected ? Palette.GoldLit : Hovered ? Palette.White : Palette.Body;
        Font font = Ui.Font(14);
        float x = Pad, middle = Height / 2f;
        if (External && Icon is not null)
        {
            g.DrawImage(Icon, new RectangleF(x, middle - IconSize / 2, IconSize, IconSize));
            x += IconSize + Ui.F(7);
        }
        // Capitals sit above the middle of the font's line box, so they are lowered by F(1).
        Draw.Spaced(g, Label, font, ink, x, Draw.CentreTop(font, 14, middle) + Ui.F(1), Em);
        x += Draw.SpacedWidth(Label, font, Em);
        if (External)
        {
            // A north-east arrow raised to cap height, the mark of a link that leaves the launcher.
            float left = x + Ui.F(5), top = middle - Ui.F(6);
            using Pen line = new(Draw.A(ink, 0.8), Math.Max(1, Ui.F(1.3f))) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawLine(line, left, top + Arrow, left + Arrow, top);
            g.DrawLine(line, left + Arrow * 0.35f, top, left + Arrow, top);
            g.DrawLine(line, left + Arrow, top, left + Arrow, top + Arrow * 0.65f);
        }
        if (Selected)
            using (SolidBrush mark = new(Palette.Gold))
                g.FillRectangle(mark, Pad, Height - Ui.F(4), Width - Pad * 2, Math.Max(1, Ui.F(2)));
        FocusMark(g, area, Ui.F(4));
    }
}

/// <summary>The short upright divider between the launcher's tabs and the external ones.</summary>
internal sealed class Rule : Layer
{
    /// <summary>
    /// A disabled control takes no mouse input, so a press here still drags the window.
    /// </summary>
    public Rule() => Enabled = false;

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Draw.Prepare(e.Graphics);
        float width = Math.Max(1, Ui.F(1));
        RectangleF line = new((Width - width) / 2, 0, width, Height);
        // Faded at both ends, as the bar's hairline is.
        using LinearGradientBrush ink = Draw.Vertical(line, (0, Draw.A(Palette.GoldDeep, 0.15)),
            (0.5f, Draw.A(Palette.GoldDeep, 0.8)), (1, Draw.A(Palette.GoldDeep, 0.15)));
        g.FillRectangle(ink, line);
    }
}

/// <summary>
/// Minimize or close at the top right. The mark is stroked rather than typed, so it sits exactly
/// in the middle whatever the face's own glyph metrics.
/// </summary>
internal sealed class ChromeButton : LayerButton
{
    private readonly bool cross;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool IsClose { get; set; }

    /// <summary>"×" strokes a cross; any other glyph a bar.</summary>
    public ChromeButton(string glyph) => cross = glyph == "×";

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Draw.Prepare(e.Graphics);
        RectangleF area = new(0.5f, 0.5f, Width - 1, Height - 1);
        if (Hovered)
            // Close gets a red wash of its own, so the one button that ends things reads apart.
            using (GraphicsPath wash = RoundedShape.Create(area, Ui.F(6)))
            using (SolidBrush b = new(IsClose ? Color.FromArgb(Pressed ? 230 : 200, 150, 38, 34)
                                              : Draw.A(Palette.Gold, Pressed ? 0.18 : 0.11)))
                g.FillPath(b, wash);

        float cx = Width / 2f, cy = Height / 2f, half = Ui.F(cross ? 5.5f : 6);
        using Pen line = new(Hovered ? Palette.White : Palette.Body, Math.Max(1, Ui.F(1.6f))) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        if (cross)
        {
            g.DrawLine(line, cx - half, cy - half, cx + half, cy + half);
            g.DrawLine(line, cx - half, cy + half, cx + half, cy - half);
        }
        else g.DrawLine(line, cx - half, cy, cx + half, cy);
        FocusMark(g, area, Ui.F(6));
    }
}

/// <summary>A link in spaced gold caps over a hairline that brightens on hover.</summary>
internal sealed class TextLink : LayerButton
{
    private const float Em = 0.16f;

    private string Label => Text.ToUpper(LauncherText.Culture);

    /// <summary>
    /// This must mirror OnPaint: the spaced label from the left edge, rounded up so the whole
    /// label always fits.
    /// </summary>
    public int PreferredWidth => (int)MathF.Ceiling(Draw.SpacedWidth(Label, Ui.Font(13), Em));

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Draw.Prepare(e.Graphics);
        Font font = Ui.Font(13);
        float middle = Height / 2f;
        Draw.Spaced(g, Label, font, Hovered ? Palette.GoldLit : Palette.Gold, 0, Draw.CentreTop(font, 13, middle) + Ui.F(1), Em);
        // The hairline stays inside a row of 24 at any scale: F(9) below the middle.
        float underline = Math.Min(middle + Ui.F(9), Height - Math.Max(1, Ui.F(1)));
        using (SolidBrush b = new(Draw.A(Palette.Gold, Hovered ? 0.9 : 0.35)))
            g.FillRectangle(b, 0, underline, Math.Min(Width, Draw.SpacedWidth(Label, font, Em)), Math.Max(1, Ui.F(1)));
        FocusMark(g, new RectangleF(0, 0, Width, Height), Ui.F(3));
    }
}

/// <summary>
/// The home view's lead: the game's logo, the article's category and date, its title and an
/// excerpt, centred above the links row. Arrange fits them to the room; OnPaint draws what it fitted.
/// </summary>
internal sealed class HeroView : Layer
{
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Image? Logo { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Category { get; set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Date { get; set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Title { get; set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Excerpt { get; set; } = "";

    /// <summary>Where the links row starts, from the hero's top; the hero's own height.</summary>
    public int LinksTop { get; private set; }
    public int LinkHeight { get; private set; }

    private static float TitleLine => Ui.F(32);
    private static float ExcerptLine => Ui.F(21);

    private RectangleF logo;
    private string meta = "";
    private float metaY, titleY, excerptY, textWidth;
    private int titleLines, excerptLines;

    /// <summary>
    /// OnPaint reads the fields set here, so call this again after any text, the logo or the size
    /// changes. When the room is short the excerpt loses lines first, down to none, then the title
    /// keeps one line, then the logo shrinks and, below F(24), goes.
    /// </summary>
    public void Arrange(int width, int height)
    {
        Font titleFont = Ui.Font(28), excerptFont = Ui.Font(15);
        // F(4) each side keeps the shadowed text clear of the edges.
        textWidth = width - Ui.F(8);
        LinkHeight = Ui.S(28);
        meta = string.Join("  ·  ", new[] { Category, Date }.Where(s => s.Length > 0)).ToUpper(LauncherText.Culture);
        meta = Draw.FitSpaced(meta, Ui.Font(12), 0.18f, textWidth);
        float metaHeight = meta.Length > 0 ? Ui.F(16) + Ui.F(10) : 0;
        float room = height - LinkHeight - Ui.F(16);

        // The logo keeps its aspect within 118 high and 340 wide.
        SizeF logoSize = SizeF.Empty;
        if (Logo is not null)
        {
            float scale = Math.Min(Ui.F(118) / Logo.Height, Math.Min(Ui.F(340), width) / Logo.Width);
            logoSize = new SizeF(Logo.Width * scale, Logo.Height * scale);
        }
        titleLines = Math.Max(1, Draw.LineCount(Title, titleFont, textWidth, 2));
        excerptLines = Draw.LineCount(Excerpt, excerptFont, textWidth, 4);
        float Need() => (logoSize.Height > 0 ? logoSize.Height + Ui.F(14) : 0) + metaHeight
            + titleLines * TitleLine + (excerptLines > 0 ? Ui.F(10) + excerptLines * ExcerptLine : 0);
        while (excerptLines > 0 && Need() > room) excerptLines--;
        if (Need() > room) titleLines = 1;
        if (Need() > room && logoSize.Height > 0)
        {
            float shrunk = logoSize.Height - (Need() - room);
            logoSize = shrunk < Ui.F(24) ? SizeF.Empty : new SizeF(logoSize.Width * shrunk / logoSize.Height, shrunk);
        }

        // The block is centred in the room, so spare height falls evenly above and below.
        float y = Math.Max(0, (room - Need()) / 2);
        logo = new RectangleF((width - logoSize.Width) / 2, y, logoSize.Width, logoSize.Height);
        if (logoSize.Height > 0) y += logoSize.Height + Ui.F(14);
        metaY = y;
        titleY = y += metaHeight;
        excerptY = (y += titleLines * TitleLine) + Ui.F(10);
        if (excerptLines > 0) y = excerptY + excerptLines * ExcerptLine;
        // The links row never runs past the height given, even when a single title line overflows.
        LinksTop = Math.Max(0, Math.Min((int)MathF.Ceiling(y + Ui.F(16)), height - LinkHeight));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Draw.Prepare(e.Graphics);
        if (Logo is not null && logo.Height > 0)
            g.DrawImage(Logo, logo);
        Font caps = Ui.Font(12);
        Draw.Spaced(g, meta, caps, Palette.Gold, (Width - Draw.SpacedWidth(meta, caps, 0.18f)) / 2,
                    Draw.CentreTop(caps, 12, metaY + Ui.F(8)), 0.18f);
        float left = (Width - textWidth) / 2;
        // The same line counts and heights that Arrange reserved, so nothing reaches the links.
        Draw.Lines(g, Title, Ui.Font(28), Palette.White, new RectangleF(left, titleY, textWidth, titleLines * TitleLine),
                   TitleLine, titleLines, StringAlignment.Center, 0.55);
        if (excerptLines > 0)
            Draw.Lines(g, Excerpt, Ui.Font(15), Palette.Body, new RectangleF(left, excerptY, textWidth, excerptLines * ExcerptLine),
                       ExcerptLine, excerptLines, StringAlignment.Center, 0.4);
    }
}

/// <summary>
/// The date chip on cards, in the reader and in the list: the day large and the month small
/// beneath it, in the launcher's culture.
/// </summary>
internal static class Badge
{
    /// <summary>
    /// Unscaled; callers scale it with Ui.F. 42 wide leaves the list's chip, set 10 in, clear of the
    /// text column at 62.
    /// </summary>
    public static readonly SizeF Size = new(42, 46);

    /// <summary>
    /// The strong chip sits over pictures, so it is nearly opaque; the quiet one in list rows only
    /// outlines. A date that is not yyyy-MM-dd draws nothing.
    /// </summary>
    public static void Paint(Graphics g, PointF at, string date, bool strong = true)
    {
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day))
            return;
        RectangleF box = new(at.X, at.Y, Ui.F(Size.Width), Ui.F(Size.Height));
        using (GraphicsPath shape = RoundedShape.Create(box, Ui.F(6)))
        {
            using (SolidBrush fill = new(Draw.A(Palette.Night, strong ? 0.85 : 0.35)))
                g.FillPath(fill, shape);
            using Pen ring = new(strong ? Draw.A(Palette.Gold, 0.7) : Draw.A(Palette.GoldDeep, 0.4), Math.Max(1, Ui.F(1)));
            g.DrawPath(ring, shape);
        }
        CultureInfo culture = LauncherText.Culture;
        Font dayFont = Ui.Font(20), monthFont = Ui.Font(10);
        // Both lines are centred by their own spaced widths.
        string number = day.Day.ToString(culture);
        Draw.Spaced(g, number, dayFont, strong ? Palette.White : Palette.Body,
                    box.X + (box.Width - Draw.SpacedWidth(number, dayFont, 0.02f)) / 2,
                    Draw.CentreTop(dayFont, 20, box.Y + Ui.F(18)), 0.02f);
        // Some cultures end the abbreviation with a full stop, which the chip has no room for.
        string month = culture.DateTimeFormat.GetAbbreviatedMonthName(day.Month).TrimEnd('.').ToUpper(culture);
        month = Draw.FitSpaced(month, monthFont, 0.12f, box.Width - Ui.F(6));
        Draw.Spaced(g, month, monthFont, strong ? Palette.Gold : Palette.Muted,
                    box.X + (box.Width - Draw.SpacedWidth(month, monthFont, 0.12f)) / 2,
                    Draw.CentreTop(monthFont, 10, box.Y + Ui.F(35)) + Ui.F(1), 0.12f);
    }
}
