/*
 * Draws a scrollable list of news entries and keeps one selection, driven by the mouse and the
 * keyboard. Rows have a fixed height with a gap between them. IndexAt, EnsureSelectedVisible and
 * OnPaint all convert between a row index and a pixel position through Step and the inherited
 * Offset. Each change to SelectedIndex clamps the value, scrolls the row into view, updates the
 * accessible description, repaints and raises SelectedIndexChanged. SetEntries clears the
 * selection and hover without raising that event.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Telredor.Patching;

namespace QuaneRa;

/// <summary>What's New's rows: a date badge, a title wrapped to at most two lines, then its
/// category beneath it.</summary>
sealed class NewsList : ScrollSurface
{
    public const int RowHeight = 66;
    public const int RowGap = 8;
    public event EventHandler SelectedIndexChanged;

    IReadOnlyList<NewsEntry> entries = Array.Empty<NewsEntry>();
    /// <summary>
    /// A value of -1 means nothing is selected or hovered.
    /// </summary>
    int selected = -1;
    int hover = -1;

    public NewsList() { ForeColor = Palette.White; AccessibleRole = AccessibleRole.List; }

    public int Count => entries.Count;

    int Row => S(RowHeight);
    int Step => S(RowHeight + RowGap);

    /// <summary>
    /// The last row has no gap after it: with Step 74 and a gap of 8, three rows need 3*74-8 = 214.
    /// </summary>
    protected override int ContentHeight =>
        entries.Count == 0 ? 0 : entries.Count * Step - S(RowGap);

    public void SetEntries(IReadOnlyList<NewsEntry> value)
    {
        entries = value; selected = hover = -1;
        ScrollTo(0);
        Invalidate();
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SelectedIndex
    {
        get => selected;
        set
        {
            // Clamping turns Up on the first row, or Down on the last, into a no-op that raises no
            // event. Up with nothing selected picks row 0.
            value = entries.Count == 0 ? -1 : Math.Clamp(value, 0, entries.Count - 1);
            if (value == selected) return;
            selected = value;
            EnsureSelectedVisible();
            AccessibleDescription = value < 0 ? null : entries[value].Title;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    void EnsureSelectedVisible()
    {
        if (selected < 0) return;
        int top = selected * Step;
        // A row above the view, or any row when the control is shorter than a row, is aligned to
        // the top; a row below the view is aligned to the bottom. With Row 66, Step 74, Height
        // 300, Offset 0 and row 5 selected, top is 370 and 436 > 300, so the list scrolls to 136.
        if (top < Offset || Height < Row) ScrollTo(top);
        else if (top + Row > Offset + Height) ScrollTo(top + Row - Height);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Shrinking the control can push the selected row out of view, so it is brought back.
        EnsureSelectedVisible();
    }

    int IndexAt(Point p)
    {
        // Points on the scrollbar select no row.
        if (OnScrollbar(p)) return -1;
        int y = p.Y + Offset;
        int index = y / Step;
        // A point in the gap between rows hits nothing. With Step 74 and Row 66, y = 70 gives
        // index 0 but a remainder of 70 ≥ 66, so the result is -1.
        return index >= entries.Count || y % Step >= Row ? -1 : index;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // While a button is held, the hover row stays fixed and only the cursor is updated.
        int over = e.Button == MouseButtons.None ? IndexAt(e.Location) : hover;
        Cursor = over >= 0 ? Cursors.Hand : Cursors.Default;
        if (over == hover) return;
        hover = over;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (hover < 0) return;
        hover = -1;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        int index = IndexAt(e.Location);
        if (e.Button == MouseButtons.Left && index >= 0) SelectedIndex = index;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (entries.Count == 0) return;
        // Page keys move by as many whole steps as fit in the height, at least one. Other keys
        // leave the selection as it is.
        SelectedIndex = e.KeyCode switch
        {
            Keys.Up => selected - 1,
            Keys.Down => selected + 1,
            Keys.Home => 0,
            Keys.End => entries.Count - 1,
            Keys.PageUp => selected - Math.Max(1, Height / Step),
            Keys.PageDown => selected + Math.Max(1, Height / Step),
            _ => selected,
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = Draw.Prepare(e.Graphics);
        g.Clear(BackColor);
        // The gutter is kept clear only when there is something to scroll.
        int width = Width - (MaxOffset > 0 ? Gutter : 0);
        // Painting starts at the first row the view can reach and stops at the first row that
        // begins below the view.
        for (int i = Math.Max(0, Offset / Step); i < entries.Count; i++)
        {
            Rectangle row = new(0, i * Step - Offset, width, Row);
            if (row.Top >= Height) break;
            DrawRow(g, entries[i], row, i == selected, i == hover);
        }
        PaintScrollbar(g);
        // The focused selection is marked by a dashed ring inset within its row, drawn over the
        // scrollbar pass.
        if (Focused && selected >= 0)
        {
            using var pen = new Pen(Draw.A(Palette.GoldLit, 0.8), MathF.Max(1, Ui.F(1)))
            { DashStyle = DashStyle.Dash };
            using GraphicsPath path = RoundedShape.Create(RectangleF.Inflate(
                new Rectangle(0, selected * Step - Offset, width, Row), -Ui.F(3), -Ui.F(3)), Ui.F(4));
            g.DrawPath(pen, path);
        }
    }

    void DrawRow(Graphics g, NewsEntry entry, Rectangle row, bool isSelected, bool isHover)
    {
        float line = MathF.Max(1, Ui.F(1));
        // The half-pixel inset keeps the border stroke inside the row.
        RectangleF bounds = new(row.Left + 0.5F, row.Top + 0.5F, row.Width - 1, row.Height - 1);
        if (isSelected || isHover)
        {
            using GraphicsPath path = RoundedShape.Create(bounds, Ui.F(6));
            if (isSelected)
            {
                using LinearGradientBrush fill = Draw.Vertical(bounds,
                    (0, Color.FromArgb(29, 70, 82)), (1, Color.FromArgb(20, 50, 60)));
                g.FillPath(fill, path);
                using var border = new Pen(Draw.A(Palette.Gold, 0.55), line);
                g.DrawPath(border, path);
            }
            else using (var wash = new SolidBrush(Draw.A(Palette.Gold, 0.06))) g.FillPath(wash, path);
        }

        float badgeHeight = Ui.F(Badge.Size.Height);
        Badge.Paint(g, new PointF(row.Left + Ui.F(10), row.Top + (row.Height - badgeHeight) / 2),
            entry.Date, strong: false);

        float textLeft = row.Left + Ui.F(62);
        float textWidth = row.Right - textLeft - Ui.F(8);
        Font titleFont = Ui.Font(14);
        Font meta = Ui.Font(10);
        // The title gets at least one line and at most two, so an empty title still reserves a
        // line.
        int lines = Math.Max(1, Draw.LineCount(entry.Title, titleFont, textWidth, 2));
        float lineHeight = Ui.F(16.8F);
        float category = Ui.F(14);
        float titleHeight = lines * lineHeight;
        float contentHeight = titleHeight + Ui.F(3) + category;
        // Title and category are centred as one block. Before Ui.F, two lines measure 2*16.8+3+14
        // = 50.6, which starts 7.7 below the top of a 66-high row.
        float top = row.Top + (row.Height - contentHeight) / 2;
        Draw.Lines(g, entry.Title, titleFont, isSelected || isHover ? Palette.White : Palette.Body,
            new RectangleF(textLeft, top, textWidth, titleHeight), lineHeight, lines,
            StringAlignment.Near);
        top += titleHeight + Ui.F(3);
        // The category is upper-cased under the chosen language's culture, then drawn
        // letter-spaced within the text width.
        Draw.Spaced(g, Draw.FitSpaced(entry.Category.ToUpper(LauncherText.Culture), meta, 0.16F, textWidth),
            meta, Palette.Gold, textLeft, Draw.CentreTop(meta, 10, top + category / 2), 0.16F);
    }
}
