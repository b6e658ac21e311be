/*
 * An abstract base control that paints itself double-buffered over a transparent background.
 */
namespace QuaneRa;

internal abstract class Layer : Control
{
	protected Layer()
	{
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
		// Setting Transparent is only allowed because SupportsTransparentBackColor was enabled on
		// the line above.
		BackColor = Color.Transparent;
	}
}
