namespace QuaneRa;

/// <summary>
/// A layer that answers the pointer and the keyboard as a single push button, tracking hover and press.
/// </summary>
internal abstract class LayerButton : Layer
{
	protected bool Hovered { get; private set; }
	protected bool Pressed { get; private set; }

	protected LayerButton()
	{
		// Selectable lets the control take focus. StandardClick raises Click on mouse release.
		SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
		TabStop = true;
		Cursor = Cursors.Hand;
		AccessibleRole = AccessibleRole.PushButton;
	}

	protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Hovered = true; Invalidate(); }
	/// <summary>
	/// Leaving clears Pressed, so dragging out does not stay drawn as pressed.
	/// </summary>
	protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Hovered = false; Pressed = false; Invalidate(); }
	/// <summary>
	/// Only the left button presses.
	/// </summary>
	protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { Pressed = true; Invalidate(); } }
	/// <summary>
	/// Any button release clears the press.
	/// </summary>
	protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Pressed = false; Invalidate(); }

	/// <summary>Enter or Space activates the button, so it works without a mouse.</summary>
	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		if (e.KeyCode is Keys.Enter or Keys.Space && Enabled)
		{
			// Marks the key as consumed by this control.
			e.Handled = true;
			OnClick(EventArgs.Empty);
		}
	}

	/// <summary>
	/// Repaints so FocusMark appears and disappears with focus.
	/// </summary>
	protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
	protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

	protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
	protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

	/// <summary>Routes through OnClick so a screen reader's default action is exactly a click.</summary>
	public void PerformClick() { if (Enabled) OnClick(EventArgs.Empty); }

	/// <summary>A non-colour focus cue inside the control's own box, shown only when focus cues are on.</summary>
	protected void FocusMark(Graphics g, RectangleF box, float radius)
	{
		if (!Focused || !ShowFocusCues)
			return;
		using var ink = new Pen(Draw.A(Palette.GoldLit, 0.8), Math.Max(1, Ui.F(1)));
		ink.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
		// Inset 2 so the dotted line stays inside the control's box.
		using var path = RoundedShape.Create(RectangleF.Inflate(box, -Ui.F(2), -Ui.F(2)), radius);
		g.DrawPath(ink, path);
	}
}
