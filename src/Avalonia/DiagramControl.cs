using System;
using System.Collections.Generic;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Northwoods.Go.Tools;
using SkiaSharp;

namespace Northwoods.Go.Avalonia
{
	/// <summary>
	/// The Avalonia control that shows a <see cref="Diagram"/>, a <see cref="Palette"/> or an <see cref="Overview"/>
	/// and passes the user's pointer and keyboard input on to it.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Once attached to a window and given a size, the control becomes the diagram's <see cref="Diagram.Control"/>:
	/// the diagram records each frame into a picture that the control draws.
	/// When detached, the diagram is cleaned up.
	/// </para>
	/// <para>
	/// The control has no scrollbars: the diagram scrolls with the mouse wheel, panning and autoscrolling.
	/// It is also the host of the default text editor, a TextBox shown over the edited TextBlock.
	/// </para>
	/// </remarks>
	public class DiagramControl : global::Avalonia.Controls.Control
	{
		#region Construction

		/// <summary>
		/// Defines the <see cref="Background"/> property.
		/// </summary>
		public static readonly global::Avalonia.StyledProperty<IBrush?> BackgroundProperty =
			global::Avalonia.AvaloniaProperty.Register<DiagramControl, IBrush?>(nameof(Background), Brushes.White);

		/// <summary>
		/// The controls that are attached and showing their diagrams, for finding the diagram under the pointer while dragging out.
		/// </summary>
		private static readonly List<DiagramControl> _Shown = new();
		private static readonly Dictionary<StandardCursorType, Cursor> _Cursors = new();

		private readonly Diagram _Diagram;
		private readonly DiagramTextEditor _Editor;
		private bool _Hooked;
		private bool _DraggingOut;
		private IPointer? _Pointer;
		private double _PressClickCount;
		private global::Avalonia.Controls.TextBox? _EditBox;
		private global::Avalonia.Point _EditPos;

		/// <summary>
		/// Makes a control that shows the given diagram.
		/// </summary>
		public DiagramControl(Diagram diagram)
		{
			_Diagram = diagram ?? throw new ArgumentNullException(nameof(diagram));
			_Editor = new DiagramTextEditor(this);
			Focusable = true;
			ClipToBounds = true;
		}

		/// <summary>
		/// Gets the diagram shown by this control.
		/// </summary>
		public Diagram Diagram => _Diagram;

		/// <summary>
		/// Gets or sets the brush whose colour fills the diagram behind its parts; white by default.
		/// </summary>
		/// <remarks>
		/// Only solid colour brushes are used; any other brush gives white.
		/// </remarks>
		public IBrush? Background
		{
			get => GetValue(BackgroundProperty);
			set => SetValue(BackgroundProperty, value);
		}

		#endregion

		#region Attaching

		/// <inheritdoc/>
		protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
		{
			base.OnAttachedToVisualTree(e);
			if (!_Shown.Contains(this)) _Shown.Add(this);
			_TryHook();
		}

		/// <inheritdoc/>
		protected override void OnDetachedFromVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
		{
			base.OnDetachedFromVisualTree(e);
			_Shown.Remove(this);
			if (!_Hooked) return;
			_Hooked = false;
			_DraggingOut = false;
			_Pointer = null;
			HideEditor();
			_Diagram._DetachHost();
		}

		/// <inheritdoc/>
		protected override void OnSizeChanged(global::Avalonia.Controls.SizeChangedEventArgs e)
		{
			base.OnSizeChanged(e);
			if (_Hooked) _Diagram.MaybeResize();
			else _TryHook();
		}

		/// <inheritdoc/>
		protected override void OnPropertyChanged(global::Avalonia.AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (!_Hooked) return;
			if (change.Property == BackgroundProperty)
			{
				_Diagram._ResetHostContext(Background);
			}
			else if (change.Property == IsKeyboardFocusWithinProperty)
			{
				if (IsKeyboardFocusWithin) _Diagram.RaiseGainedFocus();
				else _Diagram.RaiseLostFocus();
			}
		}

		/// <summary>
		/// Links the diagram to this control, once the control is in a window and has a size,
		/// so that the first layout and alignment see the real size.
		/// </summary>
		private void _TryHook()
		{
			if (_Hooked || !_Shown.Contains(this)) return;
			if (Bounds.Width <= 0 || Bounds.Height <= 0) return;
			_Hooked = true;
			_Diagram._AttachHost(this, Background);
			var tet = _Diagram.ToolManager.TextEditingTool;
			if (tet != null && tet.DefaultTextEditor == null) tet.DefaultTextEditor = _Editor;
			SetCursor(_Diagram.CurrentCursor);
		}

		#endregion

		#region Drawing

		/// <summary>
		/// Asks for this control to be rendered again, showing the diagram's latest frame.
		/// </summary>
		internal void Refresh()
		{
			InvalidateVisual();
		}

		/// <inheritdoc/>
		public override void Render(DrawingContext context)
		{
			var r = new global::Avalonia.Rect(Bounds.Size);
			// a transparent fill makes the whole area take pointer input, even before the first frame
			context.FillRectangle(Brushes.Transparent, r);
			if (!_Hooked || _Diagram._Ctx is not ContextSkiaSharp ctx) return;
			var pic = ctx._Picture;
			if (pic == null) return;
			context.Custom(new PictureDrawOperation(r, pic, 1 / _Diagram._PixelRatio, ctx._BackColor.Alpha == 255));
		}

		/// <inheritdoc/>
		protected override global::Avalonia.Size MeasureOverride(global::Avalonia.Size availableSize)
		{
			// the editor takes the size of its text
			_EditBox?.Measure(global::Avalonia.Size.Infinity);
			return new global::Avalonia.Size();
		}

		/// <inheritdoc/>
		protected override global::Avalonia.Size ArrangeOverride(global::Avalonia.Size finalSize)
		{
			var box = _EditBox;
			if (box != null && box.Parent == this) box.Arrange(new global::Avalonia.Rect(_EditPos, box.DesiredSize));
			return finalSize;
		}

		/// <summary>
		/// Draws a recorded frame onto the Skia canvas that Avalonia renders with.
		/// </summary>
		private sealed class PictureDrawOperation : ICustomDrawOperation
		{
			private readonly SKPicture _Picture;
			private readonly float _Scale;
			private readonly bool _Opaque;

			public PictureDrawOperation(global::Avalonia.Rect bounds, SKPicture picture, double scale, bool opaque)
			{
				Bounds = bounds;
				_Picture = picture;
				_Scale = (float)scale;
				_Opaque = opaque;
			}

			public global::Avalonia.Rect Bounds { get; }

			public bool HitTest(global::Avalonia.Point p) => Bounds.Contains(p);

			public bool Equals(ICustomDrawOperation? other)
			{
				return other is PictureDrawOperation op && op._Picture == _Picture && op.Bounds == Bounds && op._Scale == _Scale;
			}

			public void Render(ImmediateDrawingContext context)
			{
				if (context.TryGetFeature(typeof(ISkiaSharpApiLeaseFeature)) is not ISkiaSharpApiLeaseFeature feature) return;
				using var lease = feature.Lease();
				var canvas = lease.SkCanvas;
				var count = canvas.Save();
				canvas.ClipRect(new SKRect(0, 0, (float)Bounds.Width, (float)Bounds.Height));
				// each frame starts by clearing to its background colour: a see-through background is
				// cleared within a layer, so that it does not wipe out what is behind this control
				if (!_Opaque) canvas.SaveLayer();
				if (_Scale != 1) canvas.Scale(_Scale);
				canvas.DrawPicture(_Picture);
				canvas.RestoreToCount(count);
			}

			public void Dispose()
			{
			}
		}

		#endregion

		#region Cursor and capture

		/// <summary>
		/// Shows the Avalonia cursor for the given CSS cursor name.
		/// </summary>
		internal void SetCursor(string name)
		{
			var type = name switch
			{
				"pointer" or "grab" or "grabbing" => StandardCursorType.Hand,
				"move" or "all-scroll" => StandardCursorType.SizeAll,
				"copy" => StandardCursorType.DragCopy,
				"alias" => StandardCursorType.DragLink,
				"no-drop" or "not-allowed" => StandardCursorType.No,
				"wait" => StandardCursorType.Wait,
				"progress" => StandardCursorType.AppStarting,
				"crosshair" => StandardCursorType.Cross,
				"text" => StandardCursorType.Ibeam,
				"help" => StandardCursorType.Help,
				"n-resize" or "s-resize" or "ns-resize" or "row-resize" => StandardCursorType.SizeNorthSouth,
				"w-resize" or "e-resize" or "ew-resize" or "col-resize" => StandardCursorType.SizeWestEast,
				"nw-resize" or "nwse-resize" => StandardCursorType.TopLeftCorner,
				"se-resize" => StandardCursorType.BottomRightCorner,
				"ne-resize" or "nesw-resize" => StandardCursorType.TopRightCorner,
				"sw-resize" => StandardCursorType.BottomLeftCorner,
				"none" => StandardCursorType.None,
				_ => StandardCursorType.Arrow
			};
			if (!_Cursors.TryGetValue(type, out var cursor))
			{
				cursor = new Cursor(type);
				_Cursors[type] = cursor;
			}
			Cursor = cursor;
		}

		/// <summary>
		/// Captures or releases the pointer that last acted on this control.
		/// </summary>
		internal void SetCapture(bool capture)
		{
			var p = _Pointer;
			if (p == null) return;
			if (capture) p.Capture(this);
			else if (p.Captured == this) p.Capture(null);
		}

		/// <summary>
		/// Until the pointer is released, pointer events name the diagram under the pointer as their target.
		/// </summary>
		internal void BeginDragOut()
		{
			_DraggingOut = true;
		}

		/// <summary>
		/// Returns the diagram of the shown control under the pointer in this window, or null if there is none.
		/// </summary>
		private Diagram? _FindDiagramAt(PointerEventArgs e)
		{
			if (_IsOver(this, e)) return _Diagram;
			var top = global::Avalonia.Controls.TopLevel.GetTopLevel(this);
			foreach (var c in _Shown)
			{
				if (c == this || !c._Hooked || !c.IsEffectivelyVisible) continue;
				if (global::Avalonia.Controls.TopLevel.GetTopLevel(c) != top) continue;
				if (_IsOver(c, e)) return c._Diagram;
			}
			return null;
		}

		private static bool _IsOver(DiagramControl c, PointerEventArgs e)
		{
			var p = e.GetPosition(c);
			return p.X >= 0 && p.Y >= 0 && p.X < c.Bounds.Width && p.Y < c.Bounds.Height;
		}

		#endregion

		#region Input

		private static int _Modifiers(KeyModifiers m)
		{
			var mods = 0;
			if ((m & KeyModifiers.Control) != 0) mods |= 1;
			if ((m & KeyModifiers.Alt) != 0) mods |= 2;
			if ((m & KeyModifiers.Shift) != 0) mods |= 4;
			if ((m & KeyModifiers.Meta) != 0) mods |= 8;
			return mods;
		}

		/// <summary>
		/// True if the event comes from the text editor, whose input is its own.
		/// </summary>
		private bool _IsFromEditor(object? source)
		{
			var box = _EditBox;
			return box != null && source is global::Avalonia.Visual v &&
				(v == box || global::Avalonia.VisualTree.VisualExtensions.IsVisualAncestorOf(box, v));
		}

		/// <summary>
		/// Fills the diagram's LastInput with what all pointer events have in common, after saving it as PreviousInput.
		/// </summary>
		/// <returns>the LastInput, or null if the diagram ignores this event</returns>
		private InputEvent? _BeginPointer(PointerEventArgs e, string type)
		{
			var d = _Diagram;
			if (!_Hooked || !d.IsEnabled || _IsFromEditor(e.Source)) return null;
			_Pointer = e.Pointer;
			d.PreviousInput = d.LastInput!.Clone(d.PreviousInput!);
			var ev = d.LastInput;
			ev.Diagram = d;
			ev.TargetDiagram = (_DraggingOut ? _FindDiagramAt(e) : d)!;
			// the event is set first, so that setting Button leaves Buttons alone
			ev.Event = e;
			ev.EventType = type;
			var p = e.GetPosition(this);
			ev.ViewPoint = new Point(p.X, p.Y);
			ev.DocumentPoint = d.TransformViewToDoc(ev.ViewPoint);
			ev.Modifiers = _Modifiers(e.KeyModifiers);
			var props = e.GetCurrentPoint(this).Properties;
			ev.Button = 0;
			ev.Buttons = (props.IsLeftButtonPressed ? 1 : 0) | (props.IsRightButtonPressed ? 2 : 0) | (props.IsMiddleButtonPressed ? 4 : 0);
			ev.Key = "";
			ev.Down = false;
			ev.Up = false;
			ev.ClickCount = 0;
			ev.Delta = 0;
			ev.Timestamp = DateTime.Now;
			ev.Handled = false;
			ev.Bubbles = false;
			return ev;
		}

		/// <inheritdoc/>
		protected override void OnPointerPressed(PointerPressedEventArgs e)
		{
			base.OnPointerPressed(e);
			var ev = _BeginPointer(e, "pointerdown");
			if (ev == null) return;
			var d = _Diagram;
			ev.Button = e.GetCurrentPoint(this).Properties.PointerUpdateKind switch
			{
				PointerUpdateKind.MiddleButtonPressed => 1,
				PointerUpdateKind.RightButtonPressed => 2,
				_ => 0
			};
			ev.Down = true;
			ev.ClickCount = e.ClickCount;
			_PressClickCount = e.ClickCount;
			d.FirstInput = ev.Clone(d.FirstInput!);
			d.Focus();
			e.Pointer.Capture(this);
			d.DoMouseDown();
			e.Handled = !ev.Bubbles;
		}

		/// <inheritdoc/>
		protected override void OnPointerMoved(PointerEventArgs e)
		{
			base.OnPointerMoved(e);
			var ev = _BeginPointer(e, "pointermove");
			if (ev == null) return;
			_Diagram.IsMouseOverDiagram = _IsOver(this, e);
			_Diagram.DoMouseMove();
			e.Handled = !ev.Bubbles;
		}

		/// <inheritdoc/>
		protected override void OnPointerReleased(PointerReleasedEventArgs e)
		{
			base.OnPointerReleased(e);
			var ev = _BeginPointer(e, "pointerup");
			if (ev == null) return;
			ev.Button = e.InitialPressMouseButton switch
			{
				MouseButton.Middle => 1,
				MouseButton.Right => 2,
				_ => 0
			};
			ev.Up = true;
			// release events have no click count of their own
			ev.ClickCount = _PressClickCount;
			_Diagram.DoMouseUp();
			_DraggingOut = false;
			if (e.Pointer.Captured == this) e.Pointer.Capture(null);
			e.Handled = !ev.Bubbles;
		}

		/// <inheritdoc/>
		protected override void OnPointerEntered(PointerEventArgs e)
		{
			base.OnPointerEntered(e);
			var ev = _BeginPointer(e, "pointerenter");
			if (ev == null) return;
			_Diagram.IsMouseOverDiagram = true;
			_Diagram.MouseEnter?.Invoke(ev);
		}

		/// <inheritdoc/>
		protected override void OnPointerExited(PointerEventArgs e)
		{
			base.OnPointerExited(e);
			var ev = _BeginPointer(e, "pointerleave");
			if (ev == null) return;
			_Diagram.IsMouseOverDiagram = false;
			_Diagram.DoMouseMove();
			_Diagram.MouseLeave?.Invoke(ev);
		}

		/// <inheritdoc/>
		protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
		{
			base.OnPointerWheelChanged(e);
			var ev = _BeginPointer(e, "wheel");
			if (ev == null) return;
			// positive when the wheel turns away from the user: zoom in or scroll up
			ev.Delta = e.Delta.Y;
			ev.DeltaX = 0;
			ev.DeltaY = 0;
			_Diagram.DoMouseWheel();
			e.Handled = !ev.Bubbles;
		}

		/// <inheritdoc/>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			_DoKey(e, true);
		}

		/// <inheritdoc/>
		protected override void OnKeyUp(KeyEventArgs e)
		{
			base.OnKeyUp(e);
			_DoKey(e, false);
		}

		private void _DoKey(KeyEventArgs e, bool down)
		{
			var d = _Diagram;
			if (!_Hooked || !d.IsEnabled || _IsFromEditor(e.Source)) return;
			d.PreviousInput = d.LastInput!.Clone(d.PreviousInput!);
			var ev = d.LastInput;
			ev.Diagram = d;
			ev.TargetDiagram = d;
			ev.Event = e;
			ev.EventType = down ? "keydown" : "keyup";
			ev.Key = _KeyName(e);
			ev.Modifiers = _Modifiers(e.KeyModifiers);
			ev.Down = down;
			ev.Up = !down;
			ev.Timestamp = DateTime.Now;
			ev.Handled = false;
			ev.Bubbles = false;
			if (down) d.DoKeyDown();
			else d.DoKeyUp();
			e.Handled = !ev.Bubbles;
		}

		/// <summary>
		/// Returns the upper-case key name that the tools and the CommandHandler compare with,
		/// such as "C", "0", "DELETE", "ARROWUP", " " or "F2".
		/// </summary>
		private static string _KeyName(KeyEventArgs e)
		{
			var k = e.Key;
			if (k >= Key.A && k <= Key.Z) return k.ToString();
			if (k >= Key.D0 && k <= Key.D9) return ((char)('0' + (k - Key.D0))).ToString();
			if (k >= Key.NumPad0 && k <= Key.NumPad9) return ((char)('0' + (k - Key.NumPad0))).ToString();
			if (k >= Key.F1 && k <= Key.F24) return "F" + (k - Key.F1 + 1);
			switch (k)
			{
				case Key.Insert: return "INSERT";
				case Key.Delete: return "DELETE";
				case Key.Back: return "BACKSPACE";
				case Key.Escape: return "ESCAPE";
				case Key.Up: return "ARROWUP";
				case Key.Down: return "ARROWDOWN";
				case Key.Left: return "ARROWLEFT";
				case Key.Right: return "ARROWRIGHT";
				case Key.PageUp: return "PAGEUP";
				case Key.PageDown: return "PAGEDOWN";
				case Key.Home: return "HOME";
				case Key.End: return "END";
				case Key.Space: return " ";
				case Key.Enter: return "ENTER";
				case Key.Tab: return "TAB";
				case Key.Apps: return "APPS";
				case Key.Add:
				case Key.OemPlus: return "+";
				case Key.Subtract:
				case Key.OemMinus: return "-";
				case Key.LeftCtrl:
				case Key.RightCtrl: return "CONTROL";
				case Key.LeftShift:
				case Key.RightShift: return "SHIFT";
				case Key.LeftAlt:
				case Key.RightAlt: return "ALT";
				case Key.LWin:
				case Key.RWin: return "META";
			}
			var sym = e.KeySymbol;
			if (sym != null && sym.Length == 1 && !char.IsControl(sym[0])) return sym.ToUpperInvariant();
			return k.ToString().ToUpperInvariant();
		}

		#endregion

		#region Text editor

		/// <summary>
		/// Shows the editor's TextBox with its top-left corner at the given point of this control.
		/// </summary>
		internal void ShowEditor(global::Avalonia.Controls.TextBox box, global::Avalonia.Point pos)
		{
			_EditPos = pos;
			if (_EditBox != box)
			{
				HideEditor();
				_EditBox = box;
			}
			if (box.Parent != this)
			{
				LogicalChildren.Add(box);
				VisualChildren.Add(box);
			}
			InvalidateMeasure();
			InvalidateArrange();
		}

		/// <summary>
		/// Removes the editor's TextBox, giving the focus back to this control if the TextBox had it.
		/// </summary>
		internal void HideEditor()
		{
			var box = _EditBox;
			if (box == null || box.Parent != this) return;
			var hadFocus = box.IsKeyboardFocusWithin;
			VisualChildren.Remove(box);
			LogicalChildren.Remove(box);
			if (hadFocus) Focus();
		}

		#endregion
	}

	/// <summary>
	/// The default text editor of a diagram shown in a <see cref="DiagramControl"/>:
	/// a TextBox over the edited TextBlock, at its scale and in its font.
	/// </summary>
	/// <remarks>
	/// Enter accepts the text unless the TextBlock is multi-line, Tab accepts it, Escape cancels,
	/// and moving the focus elsewhere accepts it.
	/// </remarks>
	internal class DiagramTextEditor : IHostInfo
	{
		private readonly DiagramControl _Control;
		private global::Avalonia.Controls.TextBox? _Box;
		private TextBlock? _TextBlock;
		private TextEditingTool? _Tool;

		public DiagramTextEditor(DiagramControl control)
		{
			_Control = control;
		}

		private global::Avalonia.Controls.TextBox _GetBox()
		{
			if (_Box != null) return _Box;
			var box = new global::Avalonia.Controls.TextBox
			{
				MinHeight = 0,
				Padding = new global::Avalonia.Thickness(2, 0),
				BorderThickness = new global::Avalonia.Thickness(1),
			};
			// tunnelling, so that the TextBox does not take Enter and Tab first
			box.AddHandler(global::Avalonia.Input.InputElement.KeyDownEvent, _OnKeyDown, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
			box.LostFocus += _OnLostFocus;
			_Box = box;
			return box;
		}

		/// <summary>
		/// Shows the TextBox over the TextBlock, holding its text; a second call for the same TextBlock keeps the text typed so far.
		/// </summary>
		public void Show(GraphObject obj, Diagram diagram, Tool tool)
		{
			if (obj is not TextBlock tb || tool is not TextEditingTool tet) return;
			var box = _GetBox();
			if (_TextBlock == tb && box.Parent == _Control)
			{
				box.Focus();
				return;
			}
			_TextBlock = tb;
			_Tool = tet;
			var scale = Math.Max(tb.GetDocumentScale() * diagram.Scale, tet.MinimumEditorScale);
			var pos = diagram.TransformDocToView(tb.GetDocumentPoint(Spot.TopLeft));
			var font = tb.Font;
			var face = font.SysFont;
			box.FontFamily = face.FontFamily;
			box.FontWeight = face.Weight;
			box.FontStyle = face.Style;
			box.FontSize = font.SkFont.Size * scale;
			box.TextAlignment = tb.TextAlign switch
			{
				TextAlign.Center => global::Avalonia.Media.TextAlignment.Center,
				TextAlign.Right or TextAlign.End => global::Avalonia.Media.TextAlignment.Right,
				_ => global::Avalonia.Media.TextAlignment.Left
			};
			box.AcceptsReturn = tb.IsMultiline;
			box.MinWidth = tb.NaturalBounds.Width * scale + 6;
			box.Text = tb.Text;
			// the text inside the TextBox starts past its border and padding
			_Control.ShowEditor(box, new global::Avalonia.Point(pos.X - 3, pos.Y - 1));
			box.Focus();
			if (tet.SelectsTextOnActivate) box.SelectAll();
		}

		/// <summary>
		/// Removes the TextBox.
		/// </summary>
		public void Hide(Diagram diagram, Tool tool)
		{
			_TextBlock = null;
			_Tool = null;
			_Control.HideEditor();
		}

		/// <summary>
		/// Returns the text in the TextBox.
		/// </summary>
		public object Value()
		{
			return _Box?.Text ?? "";
		}

		private void _OnKeyDown(object? sender, KeyEventArgs e)
		{
			var tool = _Tool;
			if (tool == null) return;
			switch (e.Key)
			{
				case Key.Enter:
					// a multi-line TextBlock takes Enter as a new line
					if (_TextBlock != null && _TextBlock.IsMultiline) return;
					e.Handled = true;
					tool.AcceptText(TextEditingAccept.Enter);
					break;
				case Key.Tab:
					e.Handled = true;
					tool.AcceptText(TextEditingAccept.Tab);
					break;
				case Key.Escape:
					e.Handled = true;
					tool.DoCancel();
					break;
			}
		}

		private void _OnLostFocus(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
		{
			_Tool?.AcceptText(TextEditingAccept.LostFocus);
		}
	}
}
