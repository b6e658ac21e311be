/*
 * Paints up to three story cards under a header line that has a spaced heading on the left and a
 * state text on the right, joined by a hairline. SetEntries keeps only the first three entries and
 * clears selection and hover. Mouse movement hit-tests the card rectangles from Card to track
 * hover; a left click focuses the control and selects a card; Left and Right step the selection.
 * Only the SelectedIndex setter raises SelectedIndexChanged, while SetSelected changes the
 * selection silently. Card images come from the Picture callback at paint time.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Telredor.Patching;

namespace QuaneRa
{
    /// <summary>
    /// The three story cards under the lead, selectable by mouse and by the keyboard.
    /// </summary>
    internal sealed class NewsCards : Layer
    {
        /// <summary>
        /// Holds at most three entries, because SetEntries takes only the first three; starts
        /// empty, so nothing is drawn or hit-tested until entries are set.
        /// </summary>
        private IReadOnlyList<NewsEntry> entries
            = Array.Empty<NewsEntry>();
        /// <summary>
        /// Both use -1 for no card; hover only affects painting and the cursor.
        /// </summary>
        private int selected = -1, hover = -1;

        /// <summary>
        /// Raised from the SelectedIndex setter only, so clicks and arrow keys fire it but
        /// SetSelected and SetEntries do not.
        /// </summary>
        public event EventHandler? SelectedIndexChanged;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Func<NewsEntry, Image?>? Picture { get; set; }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Heading { get; set; } = "";
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string State { get; set; } = "";

        public NewsCards()
        {
            // Selectable plus TabStop let the control take focus, which keyboard selection and the
            // focus cue in PaintCard need.
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            AccessibleRole = AccessibleRole.List;
        }

        public static Padding Pad => new(Ui.S(12), Ui.S(6), Ui.S(12), Ui.S(22));
        public int Count => entries.Count;

        public void SetEntries(IReadOnlyList<NewsEntry> value)
        {
            // ToList builds a new list, so later changes to the caller's list are not seen;
            // selection is reset without raising the event or clearing AccessibleDescription.
            entries = value.Take(3).ToList();
            selected = hover = -1;
            Invalidate();
        }

        public void SetSelected(int index)
        {
            // Out-of-range input becomes -1 here, unlike the clamping setter, and no event is
            // raised.
            selected = index >= 0 && index < entries.Count ? index : -1;
            AccessibleDescription = selected >= 0 ? entries[selected].Title : null;
            Invalidate();
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int SelectedIndex
        {
            get => selected;
            set
            {
                // Clamps rather than rejects: with three entries, 5 becomes 2 and -2 becomes 0, so
                // Left from no selection picks the first card, and Left on the first card clamps
                // to 0, matches, and returns without an event.
                value = entries.Count == 0 ? -1 : Math.Clamp(value, 0, entries.Count - 1);
                if (value == selected)
                    return;
                selected = value;
                AccessibleDescription = value >= 0 ? entries[value].Title : null;
                Invalidate();
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private static float HeaderHeight => Ui.F(13);
        private static float CardHeight => Ui.F(178);
        /// <summary>
        /// Header, the gap below it and one card, rounded up to whole pixels; it leaves out Pad and
        /// matches the top offset used in Card.
        /// </summary>
        public static int InnerHeight => (int)MathF.Ceiling(HeaderHeight + Ui.F(12) + CardHeight);

        private RectangleF Card(int index)
        {
            Padding p = Pad;
            // Three columns share the width after padding and two gaps: if the horizontal padding
            // came to 24 and the gap to 16, a width of 600 gives cards (600 - 24 - 32) / 3 ≈ 181.3
            // wide.
            float gap = Ui.F(16), width = (Width - p.Horizontal - gap * 2) / 3;
            return new RectangleF(p.Left + index * (width + gap),
                                   p.Top + HeaderHeight + Ui.F(12), width, CardHeight);
        }

        /// <summary>The width a headline may use; the panel lays out from it.</summary>
        public float TitleWidth => Card(0).Width - Ui.F(28);
        /// <summary>
        /// The right edge that the state text is drawn against.
        /// </summary>
        public float StateRight => Width - Pad.Right;

        /// <summary>
        /// Tests the unshifted rectangles, so the hover lift in PaintCard moves the drawing only,
        /// not the hit area; gaps between cards return -1.
        /// </summary>
        private int IndexAt(Point p)
        {
            for (int i = 0; i < entries.Count; i++)
                if (Card(i).Contains(p))
                    return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int index = IndexAt(e.Location);
            // The hand cursor shows over any card, whether or not it is selected.
            Cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
            if (index != hover)
            {
                hover = index;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hover >= 0)
            {
                hover = -1;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int index = IndexAt(e.Location);
            // Other buttons and clicks in the gaps are ignored; Focus comes first so the repaint
            // from selection already shows the focus cue.
            if (e.Button == MouseButtons.Left && index >= 0)
            {
                Focus();
                SelectedIndex = index;
            }
        }

        /// <summary>
        /// Declaring Left and Right as input keys makes them reach OnKeyDown instead of being used
        /// for focus navigation.
        /// </summary>
        protected override bool IsInputKey(Keys key)
            => key is Keys.Left or Keys.Right || base.IsInputKey(key);

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.KeyCode)
            {
                case Keys.Left:
                    SelectedIndex = selected - 1;
                    break;
                case Keys.Right:
                    SelectedIndex = selected + 1;
                    break;
            }
        }

        /// <summary>
        /// Repaints so the dashed focus ring in PaintCard appears or disappears.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Draw.Prepare(e.Graphics);
            Padding p = Pad;
            Font labelFont = Ui.Font(13), stateFont = Ui.Font(12);
            // The heading is measured with the same 0.22 letter spacing it is drawn with, so the
            // hairline starts just past it.
            float heading = Draw.SpacedWidth(Heading, labelFont, 0.22f);
            float state = Draw.Measure(State, stateFont).Width;
            Draw.Spaced(g, Heading, labelFont, Palette.Gold, p.Left,
                        Draw.CentreTop(labelFont, 13, p.Top + HeaderHeight / 2), 0.22f);
            Draw.Text(g, State, stateFont, Palette.Muted,
                      new RectangleF(Width - p.Right - state - Ui.F(2),
                                     Draw.CentreTop(stateFont, 12, p.Top + HeaderHeight / 2),
                                     state + Ui.F(4), Draw.LineHeight(stateFont)));
            float y = p.Top + HeaderHeight / 2;
            // The hairline runs along the header's vertical centre, keeping a margin of 14 from
            // both the heading and the state text.
            Draw.Hairline(g, p.Left + heading + Ui.F(14), Width - p.Right - state - Ui.F(14), y,
                          Palette.GoldDeep, 0.5);
            for (int i = 0; i < entries.Count; i++)
                PaintCard(g, i);
        }

        private void PaintCard(Graphics g, int i)
        {
            NewsEntry entry = entries[i];
            bool isSelected = i == selected, isHover = i == hover;
            RectangleF card = Card(i);
            // A hovered card is drawn raised, with a larger and slightly darker shadow.
            if (isHover)
                card.Offset(0, -Ui.F(3));
            float corner = Ui.F(8), line = Math.Max(1, Ui.F(1));
            Draw.Shadow(g, card, corner, Ui.F(isHover ? 20 : 16), Ui.F(isHover ? 14 : 12),
                        isHover ? 0.55 : 0.5);
            using GraphicsPath shape = RoundedShape.Create(card, corner);
            if (isSelected)
                Draw.Glow(g, shape, Palette.Gold, Ui.F(9), 0.2);
            using (LinearGradientBrush fill = Draw.Vertical(card,
                (0, Color.FromArgb(235, 18, 44, 53)), (1, Color.FromArgb(242, 9, 25, 30))))
                g.FillPath(fill, shape);

            RectangleF image = new(card.X, card.Y, card.Width, Ui.F(104));
            using Region saved = g.Clip;
            // Clipping to the rounded card makes the image and scrim follow its corners; the saved
            // clip is restored afterwards.
            g.SetClip(shape, CombineMode.Intersect);
            Image? picture = Picture?.Invoke(entry);
            if (picture is not null)
                Draw.Cover(g, picture, image, 0.5f, 0.5f);
            // Stays transparent over the top 55% of the image and darkens toward its bottom edge,
            // where the text area begins.
            using (LinearGradientBrush scrim = Draw.Vertical(image,
                (0, Color.Transparent), (0.55f, Color.Transparent),
                (1, Color.FromArgb(217, 9, 25, 30))))
                g.FillRectangle(scrim, image);
            g.Clip = saved;

            Badge.Paint(g, new PointF(card.X + Ui.F(10), card.Y + Ui.F(10)), entry.Date);

            Font categoryFont = Ui.Font(10.5f), titleFont = Ui.Font(15);
            float textX = card.X + Ui.F(14), textWidth = card.Width - Ui.F(28);
            float y = image.Bottom + Ui.F(10);
            // The category is uppercased with LauncherText.Culture and fitted to the text width at
            // the spacing used to draw it.
            string category = Draw.FitSpaced(entry.Category.ToUpper(LauncherText.Culture),
                                             categoryFont, 0.18f, textWidth);
            Draw.Spaced(g, category, categoryFont, Palette.Gold, textX,
                        Draw.CentreTop(categoryFont, 10.5f, y + Ui.F(5.25f)), 0.18f);
            y += Ui.F(14.5f);
            // The headline wraps to at most two lines of 18.75 inside a 37.5-high box.
            Draw.Lines(g, entry.Title, titleFont, Palette.White,
                       new RectangleF(textX, y, textWidth, Ui.F(37.5f)),
                       Ui.F(18.75f), 2, StringAlignment.Near);

            using (Pen sheen = new(Color.FromArgb(15, 255, 240, 210), line))
                g.DrawLine(sheen, card.X + corner, card.Y + line,
                           card.Right - corner, card.Y + line);
            // Outline strength shows state: full gold when selected, softer gold on hover,
            // otherwise faint deep gold.
            using (Pen ring = new(isSelected ? Palette.Gold
                                    : isHover ? Draw.A(Palette.Gold, 0.7) : Draw.A(Palette.GoldDeep, 0.32), line))
                g.DrawPath(ring, shape);

            // The dashed inner ring needs all three: this card selected, the control focused, and
            // focus cues enabled.
            if (isSelected && Focused && ShowFocusCues)
            {
                using Pen focus = new(Draw.A(Palette.GoldLit, 0.8), line)
                { DashStyle = DashStyle.Dash };
                using GraphicsPath inner = RoundedShape.Create(
                    RectangleF.Inflate(card, -Ui.F(3), -Ui.F(3)), corner - Ui.F(2));
                g.DrawPath(focus, inner);
            }
        }
    }
}
