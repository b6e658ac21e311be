/*
 * Draws a media strip for a list of items: a header with a section label and a position counter, a
 * rounded player frame with the current item's still, a caption row with an optional link, and a
 * three-column grid of thumbnails when there is more than one item. Every rectangle is derived
 * from Screen, so painting and hit testing through PartAt use the same geometry. The hover field
 * holds the part code PartAt last returned, and painting reads it for highlights. The owner calls
 * SetItems, handles PlayRequested, WatchRequested and SelectionChanged, sets Playing while its
 * video runs, and can use ScreenBounds to place that video.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace QuaneRa;

/// A player frame for the selection's media - a video and its still frames. Custom-drawn: the frame shows
/// the still and a play disc until the video plays; PlayRequested is raised on a click, Enter or Space.
internal sealed class MediaView : Layer
{
   /// <summary>
   /// SetItems stores the caller's list itself, so later changes to that list show up here at the
   /// next paint.
   /// </summary>
   private List<MediaItem> items = [];
   private int selected;
   /// <summary>
   /// Holds a PartAt code: -1 for nothing, 0 for the player, 1 for the link, 10+i for thumbnail i.
   /// </summary>
   private int hover = -1;
   private bool playing;

   /// Section headings.
   [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
   public string VideoLabel { get; set; } = "VIDEO";

   [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
   public string PicturesLabel { get; set; } = "PICTURES";

   /// The link beneath the player.
   [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
   public string WatchText { get; set; } = "YOUTUBE  ↗";

   /// The player's caption, beneath it on the left.
   [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)] 
      public string Caption { get; set; } = "";

   public event EventHandler? PlayRequested;
   public event EventHandler? WatchRequested;
   public event EventHandler? SelectionChanged;

   /// Supplies the still for each item.
   [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
   public Func<MediaItem, Image?>? Picture { get; set; }

   /// Set by the owner while the video plays; cleared on every change of selection.
   [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
   public bool Playing
   {
      get => playing;
      // The setter repaints even when the value is unchanged, so the still, dimming and disc
      // appear or vanish at once.
      set { playing = value; Invalidate(); }
   }

   public MediaView()
   {
      // Making the control selectable lets it take focus, which the arrow, Enter and Space
      // handling in OnKeyDown depends on.
      SetStyle(ControlStyles.Selectable, true);
      TabStop = true;
      AccessibleRole = AccessibleRole.List;
   }

   public static int Pad => Ui.S(10f);

   public int Count => items.Count;

   /// <summary>
   /// With an empty list, selected is still 0, so the bounds check is what makes Current null.
   /// </summary>
   public MediaItem? Current => selected >= 0 && selected < items.Count ? items[selected] : null;

   /// <summary>
   /// Resets selection, hover and playing, but raises no SelectionChanged, unlike the SelectedIndex
   /// setter.
   /// </summary>
   public void SetItems(List<MediaItem> value)
   {
      items = value;
      selected = 0;
      hover = -1;
      playing = false;
      Invalidate();
   }

   /// The selected item, clamped to the run.
   [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
   public int SelectedIndex
   {
      get => selected;
      set
      {
         // Clamps to the valid range; with no items Math.Max keeps the upper bound at 0. With 5
         // items, 7 becomes 4 and -1 becomes 0.
         var index = Math.Clamp(value, 0, Math.Max(0, items.Count - 1));

         // Setting the same index is a no-op: no event, and a playing video is not stopped; this
         // also makes Left on the first item do nothing.
         if (index == selected) return;

         selected = index;
         playing = false;
         Invalidate();
         SelectionChanged?.Invoke(this, EventArgs.Empty);
      }
   }

   private float HeaderHeight => Ui.F(12f);

   /// <summary>
   /// The player sits below the header (12 plus a 10 gap), spans the width inside Pad, and has a
   /// fixed scaled height of 216.
   /// </summary>
   public RectangleF Screen
      => new(Pad, Pad + HeaderHeight + Ui.F(10f), Width - (2 * Pad), Ui.F(216f));

   /// The player frame in the parent's coordinates — the position the video window is pinned over while playing.
   public Rectangle ScreenBounds
   {
      get
      {
         var rect = Rectangle.Round(Screen);
         // Shifting by Location turns the control-relative Screen into the parent's coordinates.
         rect.Offset(Location);
         return rect;
      }
   }

   private float CaptionY => Screen.Bottom + Ui.F(12f);
   /// <summary>
   /// The caption row is laid out when there is caption text or when the current item has a video,
   /// since that row also carries the link.
   /// </summary>
   private bool HasCaption => Caption.Length > 0 || Current?.VideoId is not null;

   private RectangleF Watch
   {
      get
      {
         // An empty rectangle gives zero width and contains no point, so the link is neither
         // clickable nor drawn and the caption gets the full width.
         if (Current?.VideoId is null) return RectangleF.Empty;

         const float TrackingEm = 0.16f;
         var width = Draw.SpacedWidth(WatchText, Ui.Font(13.0f), TrackingEm);

         // Right-aligned to the player's right edge, on the caption row.
         return new RectangleF(Screen.Right - width, CaptionY, width, Ui.F(19f));
      }
   }

   private RectangleF Thumb(int index)
   {
      var gap = Ui.F(8f);
      // Three columns share the player width minus two gaps. With a 300 wide player and gap 8,
      // each is (300-16)/3 ≈ 94.7; index 4 lands in column 1, row 1, at x = Screen.X + 102.7 and
      // top + 76.
      var width = (Screen.Width - (gap * 2f)) / 3f;
      // Thumbnails start below the caption row (18.2 tall plus a 12 gap) when it exists, otherwise
      // 12 below the player.
      var top = (HasCaption ? CaptionY + Ui.F(18.2f) + Ui.F(12f) : Screen.Bottom + Ui.F(12f));

      return new RectangleF(
         Screen.X + ((index % 3) * (width + gap)),
         top + ((index / 3) * (Ui.F(68f) + gap)),
         width, Ui.F(68f));
   }

   /// <summary>
   /// Tall enough for the last thumbnail, or for the caption row or the player when no grid is
   /// shown, plus Pad.
   /// </summary>
   public int PreferredHeight
      => (int)MathF.Ceiling((items.Count > 1 ? Thumb(items.Count - 1).Bottom
         : (HasCaption ? CaptionY + Ui.F(18.2f) : Screen.Bottom)) + Pad);

   private RectangleF Disc
   {
      get
      {
         var rect = Screen;
         // The disc grows 8% while the pointer is over the player.
         var diameter = Ui.F(68f) * (hover == 0 ? 1.08f : 1f);

         return new RectangleF(rect.X + ((rect.Width - diameter) / 2f), rect.Y + ((rect.Height - diameter) / 2f), diameter, diameter);
      }
   }

   /// 0 = the player, 1 = the link, 10+i = the still frames — only the ones on offer.
   private int PartAt(Point p)
   {
      // The player is a hit target only while a video is available and not playing; it is tested
      // before the link and the grid.
      if (Current?.VideoId is not null && !playing && Screen.Contains(p)) return 0;
      if (Watch.Contains(p)) return 1;

      if (items.Count > 1)
      {
         // Thumbnails are tested only when the grid is painted, that is with more than one item.
         for (var i = 0; i < items.Count; i++) if (Thumb(i).Contains(p)) return 10 + i;
      }

      return -1;
   }

   protected override void OnMouseMove(MouseEventArgs e)
   {
      base.OnMouseMove(e);

      var part = PartAt(e.Location);

      Cursor = part >= 0 ? Cursors.Hand : Cursors.Default;

      // Repaints only when the hovered part changes, not on every move.
      if (part != hover) { hover = part; Invalidate(); }
   }

   protected override void OnMouseLeave(EventArgs e)
   {
      base.OnMouseLeave(e);
      if (hover >= 0) { hover = -1; Invalidate(); }
   }

   protected override void OnMouseDown(MouseEventArgs e)
   {
      base.OnMouseDown(e);

      if (e.Button != MouseButtons.Left) return;

      var part = PartAt(e.Location);

      if (part == 0) PlayRequested?.Invoke(this, EventArgs.Empty);
      else if (part == 1) WatchRequested?.Invoke(this, EventArgs.Empty);
      else if (part >= 10) SelectedIndex = part - 10;
   }

   protected override bool IsInputKey(Keys key)
      => key is Keys.Left or Keys.Right || base.IsInputKey(key);

   protected override void OnKeyDown(KeyEventArgs e)
   {
      base.OnKeyDown(e);

      // Steps through the clamping setter, so the ends of the list stop navigation.
      if (e.KeyCode == Keys.Left) { SelectedIndex = selected - 1; return; }
      if (e.KeyCode == Keys.Right) { SelectedIndex = selected + 1; return; }

      if (e.KeyCode is Keys.Enter or Keys.Space)
      {
         if (Current?.VideoId is not null && !playing) PlayRequested?.Invoke(this, EventArgs.Empty);
      }
   }

   protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
   protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

   protected override void OnPaint(PaintEventArgs e)
   {
      var current = Current;

      // With no items nothing is drawn at all.
      if (current is null) return;

      var g = Draw.Prepare(e.Graphics);
      var pen = MathF.Max(1f, Ui.F(1f));

      // header: kicker — counter rule
      const float KickerEm = 0.22f;
      var kickerFont = Ui.Font(12.0f);
      var kicker = current.VideoId is not null ? VideoLabel : PicturesLabel;
      var kickerWidth = Draw.SpacedWidth(kicker, kickerFont, KickerEm);

      Draw.Spaced(g, kicker, kickerFont, Palette.Gold, Pad, Draw.CentreTop(kickerFont, 12f, Pad + Ui.F(6f)), KickerEm);

      // The counter is blank with a single item; a zero width then lets the rule below run to the
      // right padding.
      var counter = items.Count > 1 ? $"{selected + 1} / {items.Count}" : "";
      var counterFont = Ui.Font(11.0f);
      var counterWidth = Draw.Measure(counter, counterFont, 100000f).Width;

      Draw.Text(g, counter, counterFont, Palette.Faint, new RectangleF(
         Width - Pad - counterWidth - Ui.F(2f), Draw.CentreTop(counterFont, 11f, Pad + Ui.F(6f)), counterWidth + Ui.F(4f), Draw.LineHeight(counterFont)));

      var ruleRight = Width - Pad - (counterWidth > 0f ? counterWidth + Ui.F(12f) : 0f);

      // A half-opacity hairline at mid-header joins the end of the label to the counter.
      Draw.Hairline(g, Pad + kickerWidth + Ui.F(12f), ruleRight, Pad + (HeaderHeight / 2f), Palette.GoldDeep, 0.5);

      // player
      var rect = Screen;
      var corner = Ui.F(8f);

      Draw.Shadow(g, rect, corner, Ui.F(18f), Ui.F(14f), 0.6);

      // The dark trim is a rounded shape 3 larger than the frame, drawn before clipping so it
      // rings the player.
      using (var inner = RoundedShape.Create(RectangleF.Inflate(rect, Ui.F(3f), Ui.F(3f)), corner + Ui.F(3f)))
      using (var trim = new SolidBrush(Color.FromArgb(0xB2, 4, 12, 15)))
         g.FillPath(trim, inner);

      using var outer = RoundedShape.Create(rect, corner);
      // The clip is saved here and restored below so the border, disc, caption and thumbnails are
      // not cut to the frame.
      using var clipBefore = g.Clip;

      g.SetClip(outer, CombineMode.Intersect);

      using (var dark = new SolidBrush(Color.Black))
         g.FillRectangle(dark, rect);

      // The still shows only until the video plays.
      if (!playing)
      {
         // Without a provider or an image the black fill stays visible.
         var image = Picture?.Invoke(current);
         if (image is not null) Draw.Cover(g, image, rect, 0.5f, 0.5f);

         if (current.VideoId is not null)
         {
            using var shade = new GraphicsPath();
            // The ellipse is inflated past the frame so the gradient darkens toward the corners:
            // alpha 0x1A at the centre, 0x96 at the rim.
            shade.AddEllipse(RectangleF.Inflate(rect, rect.Width * 0.25f, rect.Height * 0.35f));
            using var dim = new PathGradientBrush(shade)
            {
               CenterColor = Color.FromArgb(0x1A, 0, 0, 0),
               SurroundColors = [Color.FromArgb(0x96, 0, 0, 0)]
            };
            g.FillRectangle(dim, rect);
         }
      }

      g.Clip = clipBefore;

      using (var border = new Pen(Draw.A(Palette.Gold, 0.6), pen))
         g.DrawPath(border, outer);

      // Drawn after the clip is restored, so the disc's glow can spread past the frame.
      if (current.VideoId is not null && !playing) PaintDisc(g);

      // caption + YouTube link, beneath the player
      var captionFont = Ui.Font(14.0f);
      var linkWidth = Watch.Width;

      // The caption width is reduced by the link width plus 12 so the two texts do not overlap.
      Draw.ShadowText(g, Caption, captionFont, Palette.White, new RectangleF(rect.X, Draw.CentreTop(captionFont, 14f, CaptionY + Ui.F(9f)),
         rect.Width - (linkWidth > 0f ? linkWidth + Ui.F(12f) : 0f), Draw.LineHeight(captionFont)), strength: 0.9);

      if (linkWidth > 0f)
      {
         const float LinkEm = 0.16f;
         var linkFont = Ui.Font(13.0f);
         var area = Watch;
         var linkColor = hover == 1 ? Palette.GoldLit : Palette.Gold;

         Draw.Spaced(g, WatchText, linkFont, linkColor, area.X, Draw.CentreTop(linkFont, 13f, CaptionY + Ui.F(9f)), LinkEm);

         if (hover == 1)
         {
            using var underline = new Pen(linkColor, pen);
            // The underline sits just below the link text, shown only while it is hovered.
            var under = CaptionY + Ui.F(18.5f);

            g.DrawLine(underline, area.X, under, area.Right, under);
         }
      }

      // the rest of the run
      if (items.Count > 1)
         for (var i = 0; i < items.Count; i++) PaintThumb(g, i);

      // The dotted focus ring is inset 4 inside the player and appears only when focus cues are
      // on.
      if (Focused && ShowFocusCues)
      {
         using var glow = new Pen(Draw.A(Palette.GoldLit, 0.8), pen) { DashStyle = DashStyle.Dot };
         using var outline = RoundedShape.Create(RectangleF.Inflate(rect, -Ui.F(4f), -Ui.F(4f)), corner);

         g.DrawPath(glow, outline);
      }
   }

   private void PaintDisc(Graphics g)
   {
      var rect = Disc;
      using var bowl = new GraphicsPath();

      bowl.AddEllipse(rect);
      Draw.Glow(g, bowl, Palette.GoldLit, Ui.F(11f), 0.45);

      using (var fill = new PathGradientBrush(bowl)
      {
         CenterPoint = new PointF(rect.X + (rect.Width / 2f), rect.Y + (rect.Height * 0.35f)),
         CenterColor = Color.FromArgb(0x2A, 0x5B, 0x68),
         SurroundColors = [Color.FromArgb(0x0B, 0x20, 0x26)]
      })
         g.FillPath(fill, bowl);

      using (var rim = new Pen(Palette.Gold, Ui.F(2f)))
         g.DrawEllipse(rim, rect);

      var radius = rect.Width * 0.19f;
      // The triangle's centre is shifted right by 0.22 of its radius; with a 68 disc the radius is
      // 12.92 and the shift about 2.8.
      var cx = rect.X + (rect.Width / 2f) + (radius * 0.22f);
      var cy = rect.Y + (rect.Height / 2f);

      using var play = new SolidBrush(Palette.GoldLit);

      g.FillPolygon(play,
      [
         new PointF(cx - (radius * 0.8f), cy - radius), new PointF(cx + radius, cy), new PointF(cx - (radius * 0.8f), cy + radius)
      ]);
   }

   private void PaintThumb(Graphics g, int i)
   {
      var rect = Thumb(i);
      var corner = Ui.F(6f);
      var pen = MathF.Max(1f, Ui.F(1f));
      // Here "current" means highlighted: the selected thumbnail or the one under the pointer.
      var current = i == selected || hover == 10 + i;

      using var path = RoundedShape.Create(rect, corner);
      using var clipBefore = g.Clip;

      g.SetClip(path, CombineMode.Intersect);

      using (var bed = new SolidBrush(Palette.Night))
         g.FillRectangle(bed, rect);

      var image = Picture?.Invoke(items[i]);

      if (image is not null)
      {
         // Thumbnails that are not highlighted draw their still at 70% opacity.
         using var faded = Draw.Opacity(current ? 1f : 0.7f);

         Draw.Cover(g, image, rect, 0.5f, 0.5f, faded);
      }

      // Items with a video get a small play mark, drawn inside the clip.
      if (items[i].VideoId is not null)
      {
         var half = Ui.F(9f);
         var cx = rect.X + (rect.Width / 2f) + Ui.F(2f);
         var cy = rect.Y + (rect.Height / 2f);

         using var brush = new SolidBrush(Draw.A(Palette.GoldLit, 0.95));

         g.FillPolygon(brush, [new PointF(cx - (half * 0.8f), cy - half), new PointF(cx + half, cy), new PointF(cx - (half * 0.8f), cy + half)]);
      }

      g.Clip = clipBefore;

      // The selected thumbnail gets a solid gold border; the others a faint one.
      using var border = new Pen(i == selected ? Palette.Gold : Draw.A(Palette.GoldDeep, 0.35), pen);

      g.DrawPath(border, path);

      if (i == selected)
      {
         using var halo = new Pen(Draw.A(Palette.Gold, 0.45), pen);
         // The halo is one pen width outside the border, its corner grown by the same amount to
         // stay parallel.
         using var outline = RoundedShape.Create(RectangleF.Inflate(rect, pen, pen), corner + pen);

         g.DrawPath(halo, outline);
      }
   }
}
