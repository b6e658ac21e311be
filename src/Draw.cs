using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace QuaneRa;

/// <summary>The raster vocabulary — every panel, rule, ornament, letterform and glow.</summary>
internal static class Draw
{
	/// <summary>
	/// Returns the same Graphics so it can be set up and stored in one expression, as the shared
	/// measuring surface below is.
	/// </summary>
	public static Graphics Prepare(Graphics g)
	{
		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
		g.InterpolationMode = InterpolationMode.HighQualityBicubic;
		g.PixelOffsetMode = PixelOffsetMode.HighQuality;
		g.CompositingQuality = CompositingQuality.HighQuality;
		return g;
	}

	/// <summary>
	/// Alpha runs 0 to 1 and replaces the colour's own alpha. Out-of-range values clamp, so 0.55
	/// gives 140 and 1.3 gives 255.
	/// </summary>
	public static Color A(Color color, double alpha) => Color.FromArgb(Math.Clamp((int)Math.Round(alpha * 255), 0, 255), color);

	#region Text
	/// <summary>
	/// One off-screen surface, set up like a paint surface, that every measurement in this class
	/// shares, so sizes match what is drawn.
	/// </summary>
	private static readonly Bitmap probe = new(1, 1);
	private static readonly Graphics measure = Prepare(Graphics.FromImage(probe));

	private static StringFormat Format(bool wrap, StringAlignment h, StringAlignment v)
	{
		// GenericTypographic is a shared instance, so it is cloned before changing it. Callers
		// dispose the clone.
		var format = (StringFormat)StringFormat.GenericTypographic.Clone();
		// Trailing spaces count toward width. Wrapped text shows only whole lines; unwrapped text
		// stays on one line.
		format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | (wrap ? StringFormatFlags.LineLimit : StringFormatFlags.NoWrap);
		format.Trimming = StringTrimming.EllipsisCharacter;
		// libgdiplus lays a line out taller than the font's height and drops one that its box cannot
		// hold whole, so an unwrapped line is clipped to its box instead.
		if (!wrap) format.FormatFlags &= ~(StringFormatFlags.LineLimit | StringFormatFlags.NoClip);
		format.Alignment = h;
		format.LineAlignment = v;
		return format;
	}

	/// <summary>The metric every line box on the launcher is built from: one font's own line height.</summary>
	public static float LineHeight(Font font) => font.GetHeight(measure);

	public static SizeF Measure(string text, Font font, float width = 100000, bool wrap = false)
	{
		using var format = Format(wrap, StringAlignment.Near, StringAlignment.Near);
		// Trimming is off so the size reported is the full text, not an ellipsised version.
		format.Trimming = StringTrimming.None;
		return measure.MeasureString(text, font, new SizeF(width, 100000), format);
	}

	/// <summary>
	/// Empty text has 0 lines and anything else at least 1. A wrapped height of 47.6 over a line
	/// height of 16 gives 2.97, which rounds to 3.
	/// </summary>
	public static int Lines(string text, Font font, float width) =>
		string.IsNullOrEmpty(text) ? 0 : Math.Max(1, (int)MathF.Round(Measure(text, font, width, true).Height / LineHeight(font)));

	public static void Text(Graphics g, string text, Font font, Color color, RectangleF box, StringAlignment h = StringAlignment.Near, StringAlignment v = StringAlignment.Near, bool wrap = false)
	{
		if (string.IsNullOrEmpty(text) || box.Width <= 0 || box.Height <= 0)
			return;
		using var format = Format(wrap, h, v);
		using var brush = new SolidBrush(color);
		g.DrawString(text, font, brush, box, format);
	}

	/// <summary>Crown and accent text, which is drawn over the image: a dark cast below, a dark rim all round, then the text in its own colour.</summary>
	public static void ShadowText(Graphics g, string text, Font font, Color color, RectangleF box,
		StringAlignment h = StringAlignment.Near, StringAlignment v = StringAlignment.Near, bool wrap = false, double strength = 0.55)
	{
		// Never less than one pixel, so the cast still shows when Ui.F gives a fraction.
		var shift = Math.Max(1f, Ui.F(1.5f));
		// Order matters because each pass covers the one before: the cast, then an eight-point
		// rim, then the text. At the default strength, the cast alpha is 0.30 and the rim alpha is
		// 0.68.
		var cast = A(Color.Black, strength * 0.55);
		Text(g, text, font, cast, Offset(box, 0, shift * 1.4f), h, v, wrap);
		Text(g, text, font, cast, Offset(box, shift * 0.7f, shift), h, v, wrap);
		Text(g, text, font, cast, Offset(box, -shift * 0.7f, shift), h, v, wrap);
		var rim = Math.Max(1f, Ui.F(1.2f));
		// 0.72 is close to 1/√2, so the diagonal offsets sit about as far out as the straight
		// ones.
		var diagonal = rim * 0.72f;
		var ink = A(Color.FromArgb(3, 9, 11), Math.Min(1.0, 0.35 + strength * 0.6));
		(float x, float y)[] ring = [(rim, 0), (-rim, 0), (0, rim), (0, -rim), (diagonal, diagonal), (-diagonal, diagonal), (diagonal, -diagonal), (-diagonal, -diagonal)];
		foreach (var (x, y) in ring)
			Text(g, text, font, ink, Offset(box, x, y), h, v, wrap);
		Text(g, text, font, color, box, h, v, wrap);
	}

	private static RectangleF Offset(RectangleF box, float x, float y)
	{
		// RectangleF is a struct, so only this copy moves and the caller's box is untouched.
		box.Offset(x, y);
		return box;
	}

	/// <summary>
	/// Greedy word wrap onto at most <paramref name="maxLines"/>, the last of them ellipsised to fit <paramref name="width"/>.
	/// Line breaks fold into spaces; an over-long single word yields one ellipsised line.
	/// </summary>
	public static List<string> Wrap(string text, Font font, float width, int maxLines)
	{
		var lines = new List<string>();
		if (string.IsNullOrEmpty(text) || maxLines <= 0)
			return lines;
		// Runs of spaces collapse because empty entries are dropped. Tabs are not separators.
		var words = text.Replace("\r", "").Replace('\n', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var line = "";
		for (var w = 0; w < words.Length; w++)
		{
			var probe = line.Length == 0 ? words[w] : line + " " + words[w];
			// An empty line always takes the next word, so a word wider than the box is never
			// dropped or looped on.
			if (Measure(probe, font).Width <= width || line.Length == 0)
				line = probe;
			else
			{
				lines.Add(line);
				line = words[w];
				if (lines.Count == maxLines) // out of lines with words still going: the last one carries the ellipsis
				{
					line = "";
					// All remaining words, the current one included, are joined onto the last line
					// before it is cut to fit.
					lines[^1] = Ellipsis(lines[^1] + " " + string.Join(' ', words.Skip(w)), font, width);
					return lines;
				}
			}
		}
		// A word that overflows on its own is ellipsised here.
		if (line.Length > 0)
			lines.Add(Measure(line, font).Width <= width ? line : Ellipsis(line, font, width));
		return lines;
	}

	private static string Ellipsis(string text, Font font, float width)
	{
		if (Measure(text, font).Width <= width)
			return text;
		// Drops one character at a time, which costs one measurement per step. Trailing space and
		// punctuation go, so "…" never follows a comma. If nothing fits, it returns "…" alone.
		for (var n = text.Length - 1; n > 0; n--)
		{
			var candidate = text[..n].TrimEnd([' ', ',', '.', ';', ':']) + "…";
			if (Measure(candidate, font).Width <= width)
				return candidate;
		}
		return "…";
	}

	/// <summary>How many lines <see cref="Lines"/> would draw — sizes a reading surface without the card hardcoding a height per style.</summary>
	public static int LineCount(string text, Font font, float width, int maxLines) => Wrap(text, font, width, maxLines).Count;

	/// <summary>The half of a line box's height that a font set inside leaves free above its own line: a line at the pixel
	/// height <paramref name="lineHeight"/> sits centred when offset by this much.</summary>
	public static float Lead(Font font, float lineHeight) => (lineHeight - font.GetHeight(measure)) / 2;

	/// <summary>Where a <paramref name="px"/>-tall line box centred on <paramref name="y"/> must begin for the text inside to sit
	/// centred in it.</summary>
	public static float CentreTop(Font font, float px, float y) => y - Ui.F(px) / 2 + Lead(font, Ui.F(px));

	/// <summary>The same wrapped lines at a fixed rhythm: each a <paramref name="lineHeight"/> box of its own, the ink centred in it.</summary>
	public static void Lines(Graphics g, string text, Font font, Color color, RectangleF box, float lineHeight,
		int maxLines, StringAlignment h = StringAlignment.Near, double shadow = 0)
	{
		var lines = Wrap(text, font, box.Width, maxLines);
		// Lead is negative when the font is taller than the line, which moves text up.
		var top = box.Y + Lead(font, lineHeight);
		foreach (var line in lines)
		{
			// The box has two pixels of slack over the font's height. Wrap has already split the
			// text, so each line is drawn unwrapped.
			var area = new RectangleF(box.X, top, box.Width, font.GetHeight(measure) + 2);
			if (shadow > 0)
				ShadowText(g, line, font, color, area, h, wrap: false, strength: shadow);
			else
				Text(g, line, font, color, area, h, wrap: false);
			// The step is always lineHeight, whatever the font's own height.
			top += lineHeight;
		}
	}

	// One DrawString per glyph, each advanced by its own measured width plus the tracking step, so only the space between
	// letters grows. Measuring a glyph is costly, so each (font, character) width is read once and kept.
	private static readonly Dictionary<(Font Font, char Ch), float> widths = [];

	private static float CharWidth(char ch, Font font)
	{
		if (widths.TryGetValue((font, ch), out var width))
			return width;
		// A lone space measures as zero with GenericTypographic because trailing spaces are
		// excluded, so it gets a fixed 0.26 em.
		width = ch == ' ' ? font.Size * 0.26f : measure.MeasureString(ch.ToString(), font, PointF.Empty, StringFormat.GenericTypographic).Width;
		// The whole cache is dropped at once and then refills.
		if (widths.Count > 4000) // a handful of fonts at a handful of sizes in any one reading — unbounded only in a pathological resize
			widths.Clear();
		return widths[(font, ch)] = width;
	}

	public static float SpacedWidth(string text, Font font, float em)
	{
		if (string.IsNullOrEmpty(text))
			return 0;
		var total = 0f;
		foreach (var ch in text)
			total += CharWidth(ch, font);
		// There are n glyph widths and n−1 gaps, each gap em × size. For 5 letters at em 0.1 and
		// size 12, the gaps add 4.8.
		return total + (text.Length - 1) * em * font.Size;
	}

	public static void Spaced(Graphics g, string text, Font font, Color color, float x, float y, float em)
	{
		if (string.IsNullOrEmpty(text))
			return;
		using var brush = new SolidBrush(color);
		foreach (var ch in text)
		{
			// Spaces draw nothing but still advance.
			if (ch != ' ')
				g.DrawString(ch.ToString(), font, brush, x, y, StringFormat.GenericTypographic);
			x += CharWidth(ch, font) + em * font.Size;
		}
	}

	/// <summary>The same tracked string as one path, every letter advanced exactly as <see cref="Spaced"/> draws it.</summary>
	public static GraphicsPath SpacedPath(string text, Font font, float em, float x, float y)
	{
		var path = new GraphicsPath();
		foreach (var ch in text)
		{
			if (ch != ' ')
				path.AddString(ch.ToString(), font.FontFamily, (int)font.Style, font.Size, new PointF(x, y), StringFormat.GenericTypographic);
			x += CharWidth(ch, font) + em * font.Size;
		}
		return path;
	}

	/// <summary>Trims a tracked string character by character until it fits, else the single glyph that does.</summary>
	public static string FitSpaced(string text, Font font, float em, float width)
	{
		if (SpacedWidth(text, font, em) <= width) return text;
		for (var n = text.Length - 1; n > 0; n--)
		{
			// Only whitespace is trimmed here, unlike Ellipsis.
			var candidate = text[..n].TrimEnd() + "…";
			if (SpacedWidth(candidate, font, em) <= width) return candidate;
		}
		return "…";
	}
	#endregion

	#region Ornament
	/// <summary>A hairline that can fade to nothing at either end, as a frame does.</summary>
	public static void Hairline(Graphics g, float left, float right, float y, Color color, double alpha, float fadeLeft = 0.2f, float fadeRight = 0.2f)
	{
		// Anything narrower than 2 px draws nothing.
		if (right - left < 2)
			return;
		var box = new RectangleF(left, y, right - left, Math.Max(1, Ui.F(1)));
		// The brush box reaches one pixel past each end, so the end pixels take the end colours.
		using var brush = new LinearGradientBrush(new RectangleF(box.X - 1, box.Y, box.Width + 2, box.Height), Color.Transparent, Color.Transparent, 0f)
		{
			InterpolationColors = new ColorBlend
			{
				Colors = [A(color, fadeLeft > 0 ? 0 : alpha), A(color, alpha), A(color, alpha), A(color, fadeRight > 0 ? 0 : alpha)],
				Positions = [0f, Math.Max(0.001f, fadeLeft), Math.Min(0.999f, 1 - fadeRight), 1f]
			}
		};
		g.FillRectangle(brush, box);
	}
	#endregion

	#region Panels
	/// <summary>
	/// The cut c is taken along both axes at each corner. The caller owns the returned path.
	/// </summary>
	public static GraphicsPath Chamfer(RectangleF r, float c)
	{
		var path = new GraphicsPath();
		path.AddPolygon(
		[new PointF(r.Left + c, r.Top), new PointF(r.Right - c, r.Top), new PointF(r.Right, r.Top + c), new PointF(r.Right, r.Bottom - c),
		 new PointF(r.Right - c, r.Bottom), new PointF(r.Left + c, r.Bottom), new PointF(r.Left, r.Bottom - c), new PointF(r.Left, r.Top + c)]);
		return path;
	}

	/// <summary>A top-to-bottom gradient over the given stops; its box reaches a pixel past either edge so the edges take the end colours.</summary>
	public static LinearGradientBrush Vertical(RectangleF r, params (float, Color)[] stops) => new(
		new RectangleF(r.X, r.Y - 1, Math.Max(1, r.Width), r.Height + 2), Color.Black, Color.Black, 90f)
	{ InterpolationColors = new ColorBlend { Colors = [.. stops.Select(s => s.Item2)], Positions = [.. stops.Select(s => s.Item1)] } };
	#endregion

	#region Images
	/// <summary>
	/// Draws an image like CSS <c>background-size: cover</c>: scaled to fill the box on both axes, the overflow cropped
	/// around <paramref name="focusX"/>/<paramref name="focusY"/>.
	/// </summary>
	public static void Cover(Graphics g, Image image, RectangleF box, float focusX = .5f, float focusY = .5f, ImageAttributes? attributes = null)
	{
		if (box.Width <= 0 || box.Height <= 0)
			return;
		// The larger ratio covers both axes. For a 1000×500 image in a 200×200 box, the scale is
		// 0.4, the crop is 500×500, and at focus 0.5 the crop starts at x 250.
		var scale = Math.Max(box.Width / image.Width, box.Height / image.Height);
		var w = box.Width / scale;
		var h = box.Height / scale;
		var crop = new RectangleF((image.Width - w) * focusX, (image.Height - h) * focusY, w, h);
		// The points are the upper-left, upper-right and lower-left corners of the destination.
		var dest = new[] { new PointF(box.Left, box.Top), new PointF(box.Right, box.Top), new PointF(box.Left, box.Bottom) };
		if (attributes is null)
			g.DrawImage(image, dest, crop, GraphicsUnit.Pixel);
		else
			g.DrawImage(image, dest, crop, GraphicsUnit.Pixel, attributes);
	}

	public static ImageAttributes Opacity(float alpha)
	{
		var attributes = new ImageAttributes();
		// Identity except the alpha scale. The caller disposes the attributes.
		attributes.SetColorMatrix(new ColorMatrix { Matrix33 = alpha });
		return attributes;
	}

	/// <summary>A signet is artwork by shape, so it is redrawn in the colour it is meant to carry rather than as its own artwork.</summary>
	public static void Tinted(Graphics g, Image image, RectangleF box, Color color, float alpha = 1)
	{
		using var attributes = new ImageAttributes();
		// RGB is zeroed and replaced by the tint through the translation row. Every pixel keeps
		// the image's alpha times alpha; the tint's own alpha is ignored.
		attributes.SetColorMatrix(new ColorMatrix([
			new float[5],
			new float[5],
			new float[5],
			[0f, 0f, 0f, alpha, 0f],
			[color.R / 255f, color.G / 255f, color.B / 255f, 0f, 1f]
		]));
		g.DrawImage(image, Rectangle.Round(box), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
	}
	#endregion

	#region Paint
	/// <summary>
	/// A dark penumbra under a rectangle, fading to nothing rather than a drop shadow's offset.
	/// Nested translucent rings stand in for a carried-out blur, obtained without filter effects.
	/// </summary>
	public static void Shadow(Graphics g, RectangleF box, float radius, float spread, float offsetY, double alpha)
	{
		// One ring per Ui.F(2) of spread, held to between 3 and 10 rings.
		var rings = Math.Clamp((int)(spread / Math.Max(1, Ui.F(2))), 3, 10);
		// Rings are drawn outermost first and overlap, so darkness builds toward the box. The
		// radius grows with each ring to keep the corners concentric.
		for (var i = rings; i >= 1; i--)
		{
			var grow = spread * i / rings;
			var area = RectangleF.Inflate(box, grow * .6f, grow * .6f);
			area.Offset(0, offsetY);
			using var path = RoundedShape.Create(area, radius + grow * .6f);
			using var ink = new SolidBrush(A(Color.Black, alpha / rings * 1.6));
			g.FillPath(ink, path);
		}
	}

	/// <summary>A soft pool behind something bright, as if it gave off light rather than had light shone on it.</summary>
	public static void Glow(Graphics g, GraphicsPath path, Color color, float spread, double alpha)
	{
		var rings = Math.Clamp((int)(spread / Math.Max(1, Ui.F(2))), 3, 9);
		for (var i = rings; i >= 1; i--)
		{
			// The stroke is centred on the path, so the widest ring reaches spread on each side.
			// The alpha stacks toward the path.
			using var pen = new Pen(A(color, alpha / rings * 1.5), spread * 2 * i / rings) { LineJoin = LineJoin.Round };
			g.DrawPath(pen, path);
		}
	}

	/// <summary>
	/// A path filled in one colour on a shrunken bitmap, then resampled up, down and back to full size so its edge comes out soft.
	/// The bitmap reserves room around the path for the blur to spread into; the origin is where it belongs.
	/// </summary>
	public static (Bitmap Image, PointF Origin) SoftShape(GraphicsPath path, Color color, float blur)
	{
		var box = path.GetBounds();
		// With a blur of 8, the scale is 4 and the reserve is 12.8. A 100×40 path then fills a
		// 32×17 bitmap and comes back as 126×66.
		var scale = Math.Max(2, (int)MathF.Round(blur / 2));
		var reserve = blur * 1.6f;
		var wide = Math.Max(2, (int)MathF.Ceiling((box.Width + reserve * 2) / scale));
		var tall = Math.Max(2, (int)MathF.Ceiling((box.Height + reserve * 2) / scale));
		// Premultiplied alpha keeps transparent pixels from bleeding colour into the edge when
		// resampled.
		using var shape = new Bitmap(wide, tall, PixelFormat.Format32bppPArgb);
		using (var g = Graphics.FromImage(shape))
		{
			g.SmoothingMode = SmoothingMode.AntiAlias;
			using var shrink = new Matrix();
			shrink.Scale(1f / scale, 1f / scale);
			// Translate is prepended, so it moves the path to the reserve first, and the shrink is
			// applied after.
			shrink.Translate(reserve - box.X, reserve - box.Y);
			using var small = (GraphicsPath)path.Clone();
			small.Transform(shrink);
			using var ink = new SolidBrush(color);
			g.FillPath(ink, small);
		}
		// Each resample (up 2×, down to half, up to full) softens the edge further. Intermediate
		// bitmaps are disposed even when one step throws.
		var oversampled = new Bitmap(Math.Max(2, wide * 2), Math.Max(2, tall * 2), PixelFormat.Format32bppPArgb);
		try
		{
			using (var g = Graphics.FromImage(oversampled))
			{
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.PixelOffsetMode = PixelOffsetMode.HighQuality;
				g.DrawImage(shape, 0, 0, oversampled.Width, oversampled.Height);
			}
			var half = new Bitmap(Math.Max(2, wide / 2), Math.Max(2, tall / 2), PixelFormat.Format32bppPArgb);
			try
			{
				using (var g = Graphics.FromImage(half))
				{
					g.InterpolationMode = InterpolationMode.HighQualityBilinear;
					g.DrawImage(oversampled, 0, 0, half.Width, half.Height);
				}
				var output = new Bitmap((int)MathF.Ceiling(box.Width + reserve * 2), (int)MathF.Ceiling(box.Height + reserve * 2), PixelFormat.Format32bppPArgb);
				using (var g = Graphics.FromImage(output))
				{
					g.InterpolationMode = InterpolationMode.HighQualityBicubic;
					g.PixelOffsetMode = PixelOffsetMode.HighQuality;
					g.DrawImage(half, 0, 0, output.Width, output.Height);
				}
				// The caller owns the bitmap and draws it at the origin.
				return (output, new PointF(box.X - reserve, box.Y - reserve));
			}
			finally { half.Dispose(); }
		}
		finally { oversampled.Dispose(); }
	}

	/// <summary>
	/// An image's silhouette in one colour, drawn small and scaled back up to <paramref name="size"/> so its edge comes out soft,
	/// with a margin on every side for the blur to spread into.
	/// </summary>
	public static Bitmap BlurredSilhouette(Image image, Size size, Color color, float blur)
	{
		// The scale is at least 2. With a blur of 6, the scale is 4: a 64×64 silhouette is drawn
		// 16×16 inside a 3 px clear border and comes out 88×88.
		var scale = Math.Max(2, (int)MathF.Round(blur / 1.5f));
		var width = Math.Max(2, size.Width / scale);
		var height = Math.Max(2, size.Height / scale);
		var pad = 3;
		using var small = new Bitmap(width + pad * 2, height + pad * 2, PixelFormat.Format32bppPArgb);
		using (var g = Graphics.FromImage(small))
		{
			g.InterpolationMode = InterpolationMode.HighQualityBilinear;
			using var attributes = new ImageAttributes();
			attributes.SetColorMatrix(new ColorMatrix([
				new float[5],
				new float[5],
				new float[5],
				[0f, 0f, 0f, color.A / 255f, 0f],
				[color.R / 255f, color.G / 255f, color.B / 255f, 0f, 1f]
			]));
			g.DrawImage(image, new Rectangle(pad, pad, width, height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
		}
		// The clear border, scaled up, becomes the room the blur spreads into.
		var margin = pad * scale;
		var output = new Bitmap(size.Width + margin * 2, size.Height + margin * 2, PixelFormat.Format32bppPArgb);
		using (var g = Graphics.FromImage(output))
		{
			g.InterpolationMode = InterpolationMode.HighQualityBicubic;
			g.PixelOffsetMode = PixelOffsetMode.HighQuality;
			g.DrawImage(small, new Rectangle(0, 0, output.Width, output.Height));
		}
		return output;
	}
	#endregion
}
