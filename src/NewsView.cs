/*
 * Lays out and paints the news panel: a rounded panel inset by ShadowPad, with the List child on
 * the left and a reader column on the right holding banner, date badge, meta line, title, the Body
 * text control and the Link. Arrange computes metaY, titleY and titleLines, which OnPaint reuses,
 * and positions the children, so it has to run again after Title, Link.Visible or the size
 * changes. Until it runs, painting uses zero positions and one title line. The height left to Body
 * depends on how many lines the title takes and whether Link is shown.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Telredor.Patching;

namespace QuaneRa
{
    /// <summary>
    /// The news panel: a list of stories on the left, and the reader's column with
    /// banner, title and article text on the right.
    /// </summary>
    internal sealed class NewsView : Layer
    {
        /// <summary>
        /// Margin around the panel on every side, leaving room for its drop shadow.
        /// </summary>
        public static int ShadowPad => Ui.S(16);
        /// <summary>
        /// The three children are created once and added in the constructor; only their bounds
        /// change in Arrange.
        /// </summary>
        public readonly NewsList List = new();
        public readonly ArticleView Body = new();
        public readonly TextLink Link = new();
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Image? Banner { get; set; }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Heading { get; set; } = "";
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Meta { get; set; } = "";
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Title { get; set; } = "";
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Date { get; set; } = "";

        public NewsView()
        {
            List.BackColor = Palette.ListColumn;
            Body.BackColor = Palette.Well;
            Controls.AddRange(new Control[] { List, Body, Link });
        }

        private RectangleF Panel => new(ShadowPad, ShadowPad, Width - 2 * ShadowPad,
                                         Height - 2 * ShadowPad);
        /// <summary>
        /// The reader column starts 252 in from the panel's left, beyond the list's 12 offset plus
        /// its 228 width.
        /// </summary>
        private float ReaderLeft => Panel.X + Ui.F(252);
        private float BannerBottom => Panel.Y + Ui.F(156);
        public float TextLeft => ReaderLeft + Ui.F(32);
        public float TextWidth => Panel.Right - TextLeft - Ui.F(32);

        private float metaY, titleY;
        private int titleLines = 1;

        public void Arrange()
        {
            RectangleF p = Panel;
            Body.Font = Ui.Font(15);
            List.SetBounds((int)p.X + Ui.S(12), (int)p.Y + Ui.S(44), Ui.S(228),
                           Math.Max(1, (int)p.Height - Ui.S(56)));
            Font titleFont = Ui.Font(26);
            metaY = BannerBottom + Ui.F(26);
            titleY = metaY + Ui.F(12) + Ui.F(10);
            // The title wraps to at most two lines and counts as at least one even when empty;
            // OnPaint uses the same 28.6 line height, so the body starts just below the last title
            // line.
            titleLines = Math.Max(1, Draw.LineCount(Title, titleFont, TextWidth, 2));
            float bodyTop = titleY + titleLines * Ui.F(28.6f) + Ui.F(12);
            int linkHeight = Ui.S(24);
            int linkY = (int)(p.Bottom - Ui.F(18)) - linkHeight;
            // With the link hidden, the body takes the space the link and its 8 gap would have
            // used.
            float bodyBottom = Link.Visible ? linkY - Ui.F(8) : p.Bottom - Ui.F(18);
            Body.SetBounds((int)TextLeft, (int)bodyTop, (int)TextWidth + Ui.S(12),
                           Math.Max(Ui.S(24), (int)(bodyBottom - bodyTop)));
            // The link's width is its preferred width, capped at the text column width.
            Link.SetBounds((int)TextLeft, linkY, Math.Min(Link.PreferredWidth, (int)TextWidth),
                           linkHeight);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Draw.Prepare(e.Graphics);
            RectangleF p = Panel;
            float corner = Ui.F(10), line = Math.Max(1, Ui.F(1));
            Draw.Shadow(g, p, corner, Ui.F(18), Ui.F(14), 0.55);
            using GraphicsPath shape = RoundedShape.Create(p, corner);
            using (SolidBrush panel = new(Palette.ListColumn))
                g.FillPath(panel, shape);

            using Region saved = g.Clip;
            g.SetClip(shape, CombineMode.Intersect);

            RectangleF image = new(ReaderLeft, p.Y, p.Right - ReaderLeft,
                                   BannerBottom - p.Y);
            // Without a banner the image area gets a plain card-coloured fill.
            if (Banner is not null)
                Draw.Cover(g, Banner, image, 0.5f, 0.4f);
            else
                using (SolidBrush fallback = new(Palette.Card))
                    g.FillRectangle(fallback, image);
            // Darkens the top of the banner and fades to transparent by 40% of its height.
            using (LinearGradientBrush protect = Draw.Vertical(image,
                (0, Color.FromArgb(64, 4, 12, 15)), (0.4f, Color.Transparent),
                (1, Color.Transparent)))
                g.FillRectangle(protect, image);

            // Below the banner the column fades in from near black to the well's colour.
            RectangleF columnTop = new(ReaderLeft, BannerBottom, image.Width, p.Bottom - BannerBottom);
            // The middle stop sits 40 below the banner, as a fraction of the column height:
            // Math.Max avoids dividing by zero, and Math.Min keeps the stop at 1 when the column
            // is shorter than 40, for example 40 / 20 = 2 becomes 1.
            using (LinearGradientBrush column = Draw.Vertical(columnTop,
                (0, Color.FromArgb(3, 10, 12)),
                (MathF.Min(1, Ui.F(40) / Math.Max(1, columnTop.Height)), Palette.Well),
                (1, Palette.Well)))
                g.FillRectangle(column, columnTop);

            // A 14-high shadow under the banner edge.
            RectangleF mark = new(columnTop.X, columnTop.Y, columnTop.Width, Ui.F(14));
            using (LinearGradientBrush shadow = Draw.Vertical(mark,
                (0, Color.FromArgb(150, 0, 0, 0)), (1, Color.Transparent)))
                g.FillRectangle(shadow, mark);
            // A deep-gold rule ending at the banner's bottom, with a black rule directly beneath
            // it.
            using (SolidBrush bannerRule = new(Palette.GoldDeep))
                g.FillRectangle(bannerRule, image.X, BannerBottom - line, image.Width, line);
            using (SolidBrush ruleShadow = new(Color.Black))
                g.FillRectangle(ruleShadow, image.X, BannerBottom, image.Width, line);
            // The clip is restored before the column divider, badge and text are drawn.
            g.Clip = saved;
            using (SolidBrush marker = new(Draw.A(Palette.GoldDeep, 0.3)))
                g.FillRectangle(marker, ReaderLeft - line, p.Y, line, p.Height);

            // The badge is drawn only for a non-empty date, placed inside the banner just above
            // its bottom edge.
            if (Date.Length > 0)
                Badge.Paint(g, new PointF(ReaderLeft + Ui.F(16),
                                          BannerBottom - Ui.F(14) - Ui.F(Badge.Size.Height)), Date);

            Font caps = Ui.Font(12);
            Draw.Spaced(g, Heading, caps, Palette.Gold, p.X + Ui.F(20),
                        Draw.CentreTop(caps, 12, p.Y + Ui.F(24)), 0.22f);
            // The meta line is uppercased and fitted to the text width at the spacing used to draw
            // it, on the metaY computed in Arrange.
            Draw.Spaced(g, Draw.FitSpaced(Meta.ToUpper(LauncherText.Culture), caps, 0.18f,
                                          TextWidth), caps, Palette.Gold, TextLeft,
                        Draw.CentreTop(caps, 12, metaY + Ui.F(6)), 0.18f);
            Font titleFont = Ui.Font(26);
            // Draws the title at titleY, using the titleLines value from Arrange, so the title and
            // Body line up.
            Draw.Lines(g, Title, titleFont, Palette.White,
                       new RectangleF(TextLeft, titleY, TextWidth, titleLines * Ui.F(28.6f)),
                       Ui.F(28.6f), titleLines, StringAlignment.Near);

            using (Pen sheen = new(Color.FromArgb(15, 255, 240, 210), line))
                g.DrawLine(sheen, p.X + corner, p.Y + line, p.Right - corner, p.Y + line);
            using (Pen ring = new(Draw.A(Palette.GoldDeep, 0.42), line))
                g.DrawPath(ring, shape);
        }
    }
}
