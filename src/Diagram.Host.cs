using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Northwoods.Go.Avalonia;

namespace Northwoods.Go
{
	/// <summary>
	/// The members of Diagram that talk to its host control, a <see cref="DiagramControl"/>:
	/// drawing each frame, frame requests, the canvas size, the cursor, pointer capture,
	/// autoscrolling, focus and dragging between diagrams.
	/// </summary>
	public partial class Diagram
	{
		#region Host link

		/// <summary>
		/// The pending autoscroll step, or null when no autoscroll is running.
		/// </summary>
		private CancellationTokenSource? _AutoScrollTimer;

		/// <summary>
		/// The last scroll extents handed to <see cref="SetScrollInfo"/>.
		/// </summary>
		private ScrollInfo _ScrollInfo;

		/// <summary>
		/// True after <see cref="_DetachHost"/>, until the diagram is shown again.
		/// </summary>
		private bool _HostCleanedUp;

		/// <summary>
		/// Gets the control that shows this diagram, or null when it is not shown.
		/// </summary>
		/// <remarks>
		/// A <see cref="DiagramControl"/> sets this when it is attached to a window.
		/// It stays set after the control is detached, so pending timers still run on the UI thread.
		/// </remarks>
		public DiagramControl? Control { get; internal set; }

		/// <summary>
		/// Makes this diagram draw into the given control: called when the control is attached and has a size.
		/// </summary>
		internal void _AttachHost(DiagramControl ctrl, global::Avalonia.Media.IBrush? background)
		{
			// the control has no scrollbars of its own, so the canvas never shrinks for them
			HasHorizontalScrollbar = false;
			HasVerticalScrollbar = false;
			Control = ctrl;
			if (_HostCleanedUp)
			{
				// shown again after _DetachHost: undo what Cleanup undid
				_HostCleanedUp = false;
				lock (_AllDiagrams) _AllDiagrams[_Uid] = new WeakReference<Diagram>(this);
				if (_Model != null)
				{
					_Model.Changed -= _ModelChangedHandler;
					_Model.Changed += _ModelChangedHandler;
					if (_ModelChangedEvent != null)
					{
						foreach (EventHandler<Models.ChangedEvent> handler in _ModelChangedEvent.GetInvocationList())
						{
							_Model.Changed -= handler;
							_Model.Changed += handler;
						}
					}
				}
			}
			SetContext(new ContextSkiaSharp(background));
			_Canvas = ctrl;
			if (!_ViewSize.IsReal())
			{
				// as the ViewSize setter does, a zero client size becomes 1
				var w = GetClientWidth();
				var h = GetClientHeight();
				_CanvasWidth = Util.IsFinite(w) && w > 0 ? w : 1;
				_CanvasHeight = Util.IsFinite(h) && h > 0 ? h : 1;
			}
			_InvalidCanvasSize = true;
			SetViewportBounds();
			InvalidateDocumentBounds();
			InvalidateScroll();
			_InvalidDraw = true;
			RequestUpdate(true);
		}

		/// <summary>
		/// Stops drawing into the control, which has been detached: calls <c>Cleanup</c>.
		/// </summary>
		/// <remarks>
		/// The diagram may be shown again later, by the same or another control.
		/// </remarks>
		internal void _DetachHost()
		{
			Cleanup();
			_HostCleanedUp = true;
		}

		/// <summary>
		/// Replaces the drawing context of the attached control, for instance when its background changes.
		/// </summary>
		internal void _ResetHostContext(global::Avalonia.Media.IBrush? background)
		{
			if (_Canvas == null) return;
			SetContext(new ContextSkiaSharp(background));
			InvalidateDraw();
		}

		/// <summary>
		/// Sets the drawing context that <see cref="Draw"/> records each frame into.
		/// </summary>
		/// <remarks>
		/// A new context starts at its own default size, so the canvas size is validated again on the next draw.
		/// </remarks>
		internal virtual void SetContext(IDrawingContext context)
		{
			_Ctx = context;
			_InvalidCanvasSize = true;
			_InvalidDraw = true;
		}

		/// <summary>
		/// Returns the number of device pixels per device independent pixel used for drawing.
		/// </summary>
		/// <remarks>
		/// This is 1: the host draws each recorded frame, which is vector data,
		/// onto a canvas that is already in device independent pixels.
		/// </remarks>
		[Undocumented]
		public virtual double ComputePixelRatio()
		{
			return 1;
		}

		/// <summary>
		/// Returns the name of the host control, used by <see cref="ToString()"/>.
		/// </summary>
		internal string GetDiagramContainer()
		{
			var ctrl = Control;
			if (ctrl == null) return "";
			return ctrl.Name ?? ctrl.GetType().Name;
		}

		/// <summary>
		/// Makes sure the shared text measurer and image cache exist; the last step of construction.
		/// </summary>
		private void _PlatformInit()
		{
			_TextInfo ??= new TextInfo();
			_ImageManager ??= new ImageManager();
		}

		/// <summary>
		/// Gives the keyboard focus to the host control.
		/// </summary>
		internal void Focus()
		{
			Control?.Focus();
		}

		#endregion

		#region Frames

		/// <summary>
		/// Runs the action once, asynchronously, before the next frame is rendered.
		/// </summary>
		internal void RequestFrame(Action action)
		{
			var ctrl = Control;
			var top = ctrl != null ? global::Avalonia.Controls.TopLevel.GetTopLevel(ctrl) : null;
			if (top != null)
			{
				top.RequestAnimationFrame(_ => action());
			}
			else
			{
				global::Avalonia.Threading.Dispatcher.UIThread.Post(action, global::Avalonia.Threading.DispatcherPriority.Render);
			}
		}

		/// <summary>
		/// Updates and draws now, rather than waiting for the next frame.
		/// </summary>
		internal void Immediate()
		{
			MaybeUpdate();
		}

		/// <summary>
		/// Draws all layers into the drawing context, if anything needs drawing.
		/// </summary>
		/// <param name="ctx">the context to record the frame into; nothing is drawn when null</param>
		/// <param name="exclusion">parts not to draw, or null to draw every part</param>
		internal virtual void Draw(IDrawingContext ctx, HashSet<Part> exclusion = null)
		{
			if (ctx == null || !_InvalidDraw) return;
			var start = Stopwatch.GetTimestamp();
			// a temporary pixel ratio lasts until it is cleared, after which the computed one is used again
			var ratio = _TempPixelRatio ?? ComputePixelRatio();
			if (ratio != _PixelRatio)
			{
				_PixelRatio = ratio;
				_InvalidCanvasSize = true;
			}
			ValidateCanvasSize();
			ctx.BeginDraw();
			ctx.ClearContextCache(true);
			ctx.SetTransform(1, 0, 0, 1, 0, 0);
			ctx.ClearRect(0, 0, _CanvasWidth, _CanvasHeight);
			// device pixels = (document point - Position) * Scale * pixel ratio
			var s = _PixelRatio * _Scale;
			ctx.Scale(s, s);
			ctx.Translate(-_Position.X, -_Position.Y);
			ctx.CommitTransform();
			CommitRenderingHints(ctx);
			ctx.GlobalAlpha = _Opacity;
			foreach (var layer in _Layers)
			{
				if (exclusion == null)
				{
					layer.Draw(ctx, this, true);
				}
				else
				{
					var parts = new HashSet<Part>(layer._Parts);
					parts.ExceptWith(exclusion);
					layer.DrawOnly(ctx, this, parts, true);
				}
			}
			ctx.EndDraw();
			Control?.Refresh();
			_InvalidViewportElements = false;
			_InvalidDraw = false;
			// the average of the last five frame times, in milliseconds
			_MovingAvgArray[_MovingAvgFrame % _MovingAvgArray.Length] = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
			_MovingAvgFrame++;
			var n = Math.Min(_MovingAvgFrame, _MovingAvgArray.Length);
			var sum = 0.0;
			for (var i = 0; i < n; i++) sum += _MovingAvgArray[i];
			_MovingAvg = sum / n;
		}

		/// <summary>
		/// Draws at a pixel ratio of 1 until <see cref="DisableTempPixelRatio"/>, to keep frames cheap while dragging or scrolling.
		/// </summary>
		internal void EnableTempPixelRatio()
		{
			if (_TempPixelRatio.HasValue) return;
			_TempPixelRatio = 1;
		}

		/// <summary>
		/// Goes back to the computed pixel ratio.
		/// </summary>
		/// <param name="now">true to redraw at the computed ratio now; false to wait until the drawing has been quiet for a while</param>
		internal void DisableTempPixelRatio(bool now = false)
		{
			if (!_TempPixelRatio.HasValue) return;
			if (now)
			{
				_TempPixelRatio = null;
				InvalidateDraw();
			}
			else
			{
				RedrawLater();
			}
		}

		#endregion

		#region Size and scrolling

		/// <summary>
		/// Gets the width of the host control in device independent pixels, or NaN without a host.
		/// </summary>
		internal double GetClientWidth()
		{
			var ctrl = Control;
			return ctrl != null ? ctrl.Bounds.Width : double.NaN;
		}

		/// <summary>
		/// Gets the height of the host control in device independent pixels, or NaN without a host.
		/// </summary>
		internal double GetClientHeight()
		{
			var ctrl = Control;
			return ctrl != null ? ctrl.Bounds.Height : double.NaN;
		}

		/// <summary>
		/// Updates the canvas size and scroll extents; returns true when nothing further changed.
		/// </summary>
		internal bool UpdateScroll()
		{
			return UpdateScrollCore();
		}

		/// <summary>
		/// Brings the view up to date after scrolling.
		/// </summary>
		/// <remarks>
		/// Every frame is recorded whole, so there is no old bitmap to shift: the view is simply drawn again.
		/// </remarks>
		internal void UpdateViewport(Rect oldv, Rect newv)
		{
			Immediate();
		}

		/// <summary>
		/// If the host control's size differs from the canvas size, schedules an update that adopts it.
		/// </summary>
		internal void MaybeResize()
		{
			if (_Canvas == null || _ViewSize.IsReal()) return;
			var w = GetClientWidth();
			var h = GetClientHeight();
			if (!Util.IsFinite(w) || !Util.IsFinite(h)) return;
			var hsbwidth = _HasVScroll ? _ScrollBarBreadth : 0;
			var vsbheight = _HasHScroll ? _ScrollBarBreadth : 0;
			if (w != _CanvasWidth + hsbwidth || h != _CanvasHeight + vsbheight)
			{
				InvalidateScroll();
				RequestUpdate();
			}
		}

		/// <summary>
		/// Gets the scroll extents last set, with the current scroll offsets.
		/// </summary>
		internal ScrollInfo GetScrollInfo()
		{
			var info = _ScrollInfo;
			return new ScrollInfo
			{
				Width = info.Width,
				Height = info.Height,
				ClientWidth = info.ClientWidth,
				ClientHeight = info.ClientHeight,
				Left = _ScrollLeft,
				Top = _ScrollTop,
				CanvasLeft = info.CanvasLeft
			};
		}

		/// <summary>
		/// Records the scroll extents and offsets; the host control shows no scrollbars.
		/// </summary>
		internal void SetScrollInfo(ScrollInfo info)
		{
			_ScrollInfo = info;
			_ScrollLeft = info.Left;
			_ScrollTop = info.Top;
		}

		#endregion

		#region Pointer

		/// <summary>
		/// Gets or sets the cursor shown over this diagram, as a CSS cursor name such as "pointer" or "move".
		/// </summary>
		/// <remarks>
		/// An empty string means the <see cref="DefaultCursor"/>.
		/// </remarks>
		public string CurrentCursor
		{
			get => _CurrentCursor;
			set
			{
				if (string.IsNullOrEmpty(value)) value = DefaultCursor;
				if (_CurrentCursor != value)
				{
					_CurrentCursor = value;
					Control?.SetCursor(value);
				}
			}
		}

		/// <summary>
		/// Gets or sets whether the host control captures the pointer, so that it keeps getting pointer events
		/// when the pointer leaves it.
		/// </summary>
		public bool IsMouseCaptured
		{
			get => _IsMouseCaptured;
			set
			{
				if (_IsMouseCaptured == value) return;
				_IsMouseCaptured = value;
				Control?.SetCapture(value);
			}
		}

		/// <summary>
		/// Returns the document point of the pointer of the given input event, as seen by this diagram's control.
		/// </summary>
		/// <remarks>
		/// The event may come from another diagram's control, as when dragging from a Palette into this diagram.
		/// </remarks>
		internal Point GetMouse(InputEvent e)
		{
			var ctrl = Control;
			if (ctrl != null && e.Event is global::Avalonia.Input.PointerEventArgs pe)
			{
				var p = pe.GetPosition(ctrl);
				return TransformViewToDoc(new Point(p.X, p.Y));
			}
			return LastInput.DocumentPoint;
		}

		/// <summary>
		/// Starts dragging out of this diagram: until the pointer is released, pointer events name the diagram under the pointer
		/// as their <see cref="InputEvent.TargetDiagram"/>.
		/// </summary>
		internal void DoDragDrop()
		{
			Control?.BeginDragOut();
		}

		#endregion

		#region Autoscroll

		/// <summary>
		/// Gets or sets the margin, inside the view, in which a drag scrolls the diagram automatically.
		/// </summary>
		/// <remarks>
		/// The default is 16 on each side. A margin of 0 turns autoscrolling off.
		/// </remarks>
		public Margin AutoScrollRegion
		{
			get => _AutoScrollRegion;
			set
			{
				var old = _AutoScrollRegion;
				if (old != value)
				{
					_AutoScrollRegion = value;
					RaiseChanged("AutoScrollRegion", old, value);
				}
			}
		}

		/// <summary>
		/// Scrolls the diagram every <c>_AutoScrollInterval</c> milliseconds while the view point is within
		/// the <see cref="AutoScrollRegion"/>, replaying the last input as a mouse move after each step.
		/// </summary>
		/// <param name="viewPnt">the pointer, in view coordinates</param>
		public void DoAutoScroll(Point viewPnt)
		{
			_AutoScrollPoint = viewPnt;
			// a step already pending uses the new point
			if (_AutoScrollTimer != null) return;
			if (_ComputeAutoScrollPosition(viewPnt) == Position) return;
			_AutoScrollTimer = Util.SetTimeout(_AutoScrollStep, (int)_AutoScrollInterval, this);
		}

		/// <summary>
		/// Stops any autoscrolling.
		/// </summary>
		public void StopAutoScroll()
		{
			var timer = _AutoScrollTimer;
			_AutoScrollTimer = null;
			if (timer != null) Util.ClearTimeout(timer);
		}

		private void _AutoScrollStep()
		{
			_AutoScrollTimer = null;
			if (_Canvas == null) return;
			var oldpos = Position;
			var newpos = _ComputeAutoScrollPosition(_AutoScrollPoint);
			if (newpos == oldpos) return;
			Position = newpos;
			// the position may be limited by the document bounds
			if (Position == oldpos) return;
			// the same view point now lies over other content; the tool normally asks for the next step
			var e = LastInput;
			e.ViewPoint = _AutoScrollPoint;
			e.DocumentPoint = TransformViewToDoc(_AutoScrollPoint);
			DoMouseMove();
		}

		/// <summary>
		/// Returns the Position after one autoscroll step for a pointer at the given view point:
		/// the deeper into the margin, the larger the step, from one to four line changes.
		/// </summary>
		private Point _ComputeAutoScrollPosition(Point viewPnt)
		{
			var pos = Position;
			var m = AutoScrollRegion;
			var w = _CanvasWidth;
			var h = _CanvasHeight;
			var x = viewPnt.X;
			var y = viewPnt.Y;
			// only a pointer inside the view scrolls it
			if (!(x >= 0 && y >= 0 && x <= w && y <= h)) return pos;
			var dx = 0.0;
			var dy = 0.0;
			if (AllowHorizontalScroll)
			{
				if (m.Left > 0 && x < m.Left) dx = -ScrollHorizontalLineChange * (1 + 3 * (m.Left - x) / m.Left);
				else if (m.Right > 0 && x > w - m.Right) dx = ScrollHorizontalLineChange * (1 + 3 * (x - (w - m.Right)) / m.Right);
			}
			if (AllowVerticalScroll)
			{
				if (m.Top > 0 && y < m.Top) dy = -ScrollVerticalLineChange * (1 + 3 * (m.Top - y) / m.Top);
				else if (m.Bottom > 0 && y > h - m.Bottom) dy = ScrollVerticalLineChange * (1 + 3 * (y - (h - m.Bottom)) / m.Bottom);
			}
			if (dx == 0 && dy == 0) return pos;
			var scale = Scale;
			return new Point(pos.X + dx / scale, pos.Y + dy / scale);
		}

		#endregion

		#region Image export

		/// <summary>
		/// Renders the diagram, or the part of it that the properties select, without any window.
		/// </summary>
		/// <param name="properties">what to draw and at what size; null for the whole document at the default scale</param>
		/// <param name="format">"png" for a base64 PNG string; "svg" or "pdf" to write that kind of file to <paramref name="path"/></param>
		/// <param name="path">the file to write for "svg" and "pdf"</param>
		/// <returns>the base64 PNG data, or null for "svg" and "pdf"</returns>
		/// <remarks>
		/// Without a host control, the diagram needs a real <see cref="ViewSize"/> to be laid out.
		/// </remarks>
		public string? GetImageData(ImageDataProperties? properties = null, string format = "png", string? path = null)
		{
			return DrawData(properties ?? new ImageDataProperties(), format, path);
		}

		/// <summary>
		/// Returns the document area of the content that <see cref="GetImageData"/> draws, before any padding:
		/// the bounds of the given <see cref="ImageDataProperties.Parts"/>, or else the document bounds without the diagram's
		/// <see cref="Padding"/>, moved to the given <see cref="ImageDataProperties.Position"/>.
		/// </summary>
		public Rect GetRenderBounds(ImageDataProperties? properties = null)
		{
			var parts = properties?.Parts;
			var r = parts != null ? ComputePartsBounds(parts) : DocumentBounds.Deflate(_Padding);
			var pos = properties?.Position;
			if (pos.HasValue && pos.Value.IsReal())
			{
				r.X = pos.Value.X;
				r.Y = pos.Value.Y;
			}
			return r;
		}

		#endregion
	}
}
