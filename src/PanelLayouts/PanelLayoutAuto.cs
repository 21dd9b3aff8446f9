using System;
namespace Northwoods.Go.PanelLayouts
{
	/// <summary>
	///  This is the built-in layout class that implements "Auto" <see cref="PanelLayout">Panel Layouts</see>.
	///  The singleton instance of this class is <see cref='PanelLayout.Auto'/>.
	/// </summary>
	/// <category>Panel Layout</category>
	/// <remarks>
	/// You should never need to use this class or its properties.
	/// The panel's main element determines the bounds of the panel.
	/// All other elements are positioned and sized relative to the main element.
	/// </remarks>
	public sealed class PanelLayoutAuto : PanelLayout {
		private static readonly System.Lazy<PanelLayoutAuto> _Lazy = new System.Lazy<PanelLayoutAuto>(() => new PanelLayoutAuto());
		private PanelLayoutAuto() {

		}
		/// <summary>
		/// (undocumented) Returns the singleton instance of {PanelLayoutAuto}.
		/// </summary>
		public static PanelLayoutAuto Instance { get { return _Lazy.Value; } }
		/// <summary>
		/// This is called by <see cref="Panel.DoMeasure(double, double)"/> to get a desired size.
		/// </summary>
		/// <remarks>
		/// Elements and Shapes just ignore this.
		/// </remarks>
		/// <param name="panel"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		/// <param name="children"></param>
		/// <param name="union">(undocumented)</param>
		/// <param name="minw"></param>
		/// <param name="minh"></param>
		public override void Measure(Panel panel,
															double width, double height,
															System.Collections.Generic.IList<GraphObject> children,
															ref Rect union,
															double minw, double minh) {
			// get interesting properties of the panel
			int maxIndex = children.Count;
			// The main element is measured first because its spots define the space every other
			// element is measured into.
			GraphObject mainElt = panel.FindMainElement();
			Margin mainmargin = mainElt.Margin;
			double marginw = mainmargin.Right + mainmargin.Left;
			double marginh = mainmargin.Top + mainmargin.Bottom;

			// measure the main element first
			mainElt.Measure(width, height, minw, minh);
			Rect eltbounds = mainElt.MeasuredBounds;

			// determine stroke width of main element
			double strokewidth = 0;
			// Only a Shape has a stroke; its scaled width is subtracted from the spot span so
			// other elements fit inside the outline rather than over it.
			Shape? stroke = mainElt as Shape;
			if (stroke != null) {
				strokewidth = stroke.StrokeWidth * stroke.Scale;
			}

			// now we know the main element's size
			double w = Math.Max(eltbounds.Width + marginw, 0);
			double h = Math.Max(eltbounds.Height + marginh, 0);

			// ...and figure out this panel's span in absolute terms
			Spot sctl1 = Panel.ComputeSpot1(mainElt);
			// Spot1 and Spot2 are fractions of the main element's size plus absolute offsets. For
			// example, with w = 100 and Spot(0.1, 0, 5, 0), the x position is 0.1 * 100 + 5 = 15.
			double panelctl1x = sctl1.X * w + sctl1.OffsetX;
			double panelctl1y = sctl1.Y * h + sctl1.OffsetY;
			Spot sct2 = Panel.ComputeSpot2(mainElt);
			double panelct2x = sct2.X * w + sct2.OffsetX;
			double panelct2y = sct2.Y * h + sct2.OffsetY;

			// determine available size for remaining elements
			double availw = width;
			double availh = height;
			// Infinite constraints pass through unchanged, so an unconstrained panel lets the
			// other elements size themselves freely.
			if (Util.IsFinite(width)) {
				availw = Math.Max(Math.Abs(panelctl1x - panelct2x) - strokewidth, 0);
			}
			if (Util.IsFinite(height)) {
				availh = Math.Max(Math.Abs(panelctl1y - panelct2y) - strokewidth, 0);
			}

			// measure all the other (visible) elements  (with zero as minimums), computing their collective hull size
			Size hull = new Size();
			GraphObject? loceltreal = panel.GetLocationElement();
			for (int i = 0; i < maxIndex; i++) {
				GraphObject elt = children[i];
				if (elt != mainElt) {
					// The location element is measured even when hidden, so that its size is known
					// when the panel is positioned.
					if (elt.Visible || elt == loceltreal) {
						mainmargin = elt.Margin;
						double eltmarginw = mainmargin.Right + mainmargin.Left;
						double eltmarginh = mainmargin.Top + mainmargin.Bottom;
						// Zero minimums are passed so that none of these elements is forced larger
						// than its own content.
						elt.Measure(availw, availh, 0, 0);
						eltbounds = elt.MeasuredBounds;
						w = Math.Max(eltbounds.Width + eltmarginw, 0);
						h = Math.Max(eltbounds.Height + eltmarginh, 0);
						hull = new Size(Math.Max(w, hull.Width), Math.Max(h, hull.Height));
					}
				}
			}

			// if there is only one element, we're done
			if (maxIndex == 1) {
				eltbounds = mainElt.MeasuredBounds;
				union.Width = w;
				union.Height = h;
				return;
			}

			// now we know how big all the other elements are

			// get the spot values again, needed later
			sctl1 = Panel.ComputeSpot1(mainElt);
			sct2 = Panel.ComputeSpot2(mainElt);

			// determine the main element's actual size
			double totalw = 0;
			double totalh = 0;
			// If either pair of spot fractions is equal, the span is zero and dividing by it would
			// give infinity. The sizes are then left at zero, so only the offsets and stroke
			// contribute.
			if (sct2.X != sctl1.X && sct2.Y != sctl1.Y) {
				// The hull is scaled up by the spot span. For example, a hull 50 wide between
				// spots at x 0.25 and 0.75 needs a main element 50 / 0.5 = 100 wide.
				totalw = hull.Width / Math.Abs(sct2.X - sctl1.X);
				totalh = hull.Height / Math.Abs(sct2.Y - sctl1.Y);
			}

			// as determined above, but also including sizes of all the other (visible) elements collectively
			strokewidth = 0;
			Shape? strokesh = mainElt as Shape;
			if (strokesh != null) {
				strokewidth = strokesh.StrokeWidth * strokesh.Scale;
				// Uniform stretch forces equal width and height so the geometry keeps its aspect
				// ratio.
				if (strokesh.GetGeometryStretch() == GeometryStretch.Uniform) {  // to preserve the initial aspect ratio
					totalw = totalh = Math.Max(totalw, totalh);
				}
			}
			// Offsets count as absolute size, so their magnitudes are added whatever their sign,
			// along with the stroke.
			totalw += Math.Abs(sctl1.OffsetX) + Math.Abs(sct2.OffsetX) + strokewidth;
			totalh += Math.Abs(sctl1.OffsetY) + Math.Abs(sct2.OffsetY) + strokewidth;

			// and measure the main element (again) with the actual desired essential size, using the desired Stretch,
			// but allowing a desired width or height to override the computed panel width or height
			Stretch meltstretch = mainElt.Stretch;
			// A Default stretch is resolved to an effective one so that the switch below sees a
			// concrete value.
			if (meltstretch == Stretch.Default) meltstretch = mainElt.GetEffectiveStretch(false);
			switch (meltstretch) {
				case Stretch.None:
					minw = 0;
					minh = 0;
					break;
				case Stretch.Fill:
					if (Util.IsFinite(width)) totalw = width;
					if (Util.IsFinite(height)) totalh = height;
					break;
				case Stretch.Horizontal:
					if (Util.IsFinite(width)) totalw = width;
					minh = 0;
					break;
				case Stretch.Vertical:
					minw = 0;
					if (Util.IsFinite(height)) totalh = height;
					break;
			}
			// Cached child measurements must be dropped before the second measure, or the first
			// result may be reused.
			mainElt.InvalidateMeasureChildren();
			mainElt.Measure(totalw, totalh, minw, minh);

			// and finally determine this panel's actual size
			union.Width = mainElt.MeasuredBounds.Width + marginw;
			union.Height = mainElt.MeasuredBounds.Height + marginh;
		}
		/// <summary>
		/// This is called by <see cref="Panel.DoArrange(double, double)"/>.
		/// </summary>
		/// <remarks>
		/// Elements and Shapes just ignore this.
		/// </remarks>
		/// <param name="panel"></param>
		/// <param name="children"></param>
		/// <param name="union"></param>
		public override void Arrange(Panel panel, System.Collections.Generic.IList<GraphObject> children, Rect union) {
			// now apply placement of elements in this panel

			int maxIndex = children.Count;
			GraphObject mainElt = panel.FindMainElement();
			Rect eltbounds = mainElt.MeasuredBounds;
			// This is a placeholder whose size is overwritten once the spot corners are computed.
			Rect hb = new Rect(0, 0, 1, 1);

			// arrange main element at union location normalized to panel position and margin
			Margin mainmargin = mainElt.Margin;
			double mx = mainmargin.Left;
			double my = mainmargin.Top;
			Margin panelpadding = panel.Padding;
			double px = panelpadding.Left;
			double py = panelpadding.Top;

			double x = mx;
			double y = my;
			double w = eltbounds.Width;
			double h = eltbounds.Height;

			// arrange the main element
			mainElt.Arrange(px + x, py + y, w, h, null);

			// figure out the bounds for all other elements by this panel's main element spots
			Spot sctl1 = Panel.ComputeSpot1(mainElt);
			Spot sct2 = Panel.ComputeSpot2(mainElt);

			// The spots are evaluated against the measured bounds without margin; margin and
			// padding are added afterwards.
			double left = 0 + (sctl1.X * eltbounds.Width) + sctl1.OffsetX;
			double top = 0 + (sctl1.Y * eltbounds.Height) + sctl1.OffsetY;
			double right = 0 + (sct2.X * eltbounds.Width) + sct2.OffsetX;
			double bottom = 0 + (sct2.Y * eltbounds.Height) + sct2.OffsetY;
			hb.X = left;
			hb.Y = top;
			// Building the rect as a union of two corners keeps it well formed even if Spot2 lies
			// left of or above Spot1.
			hb = hb.UnionNoCheck(right, bottom, 0, 0);
			// also normalize to panel position + margin of main element
			hb.X += mx + px;
			hb.Y += my + py;

			// now we know the holding bounds for the rest of the elements
			// all will be aligned with respect to this holding bounds

			for (int i = 0; i < maxIndex; i++) {
				GraphObject elt = children[i];
				if (elt != mainElt) {
					Rect eltb = elt.MeasuredBounds;
					mainmargin = elt.Margin;
					double elw = Math.Max(eltb.Width + mainmargin.Right + mainmargin.Left, 0);
					double elh = Math.Max(eltb.Height + mainmargin.Top + mainmargin.Bottom, 0);

					Spot locAlign = elt.Alignment;
					// An element's own alignment wins, then the panel default, and Center when
					// neither is a real spot.
					if (locAlign.IsDefault())
						locAlign = panel.DefaultAlignment;
					if (!locAlign.IsSpot())
						locAlign = Spot.Center;
					// The alignment point of the holding bounds is matched to the same fractional
					// point of the element. For example, with hb 100 wide, element 20 wide and X =
					// 1, posx is 100 - 20 = 80 plus margin and hb.X.
					double posx = ((hb.Width * locAlign.X) + locAlign.OffsetX)
								- (elw * locAlign.X) + mainmargin.Left + hb.X;
					double posy = ((hb.Height * locAlign.Y) + locAlign.OffsetY)
								- (elh * locAlign.Y) + mainmargin.Top + hb.Y;
					double ew = hb.Width;
					double eh = hb.Height;
					if (elt.Visible) {
						// A clip rect is passed only when the element extends beyond the holding
						// bounds.
						if (Rect.Contains(hb.X, hb.Y, hb.Width, hb.Height, posx, posy, eltb.Width, eltb.Height)) {
							elt.Arrange(posx, posy, eltb.Width, eltb.Height, null);
						} else {
							elt.Arrange(posx, posy, eltb.Width, eltb.Height, new Rect(hb.X, hb.Y, hb.Width, hb.Height));
						}
					}
				}
			}
		}
	} // end of PanelLayoutAuto
} // end of namespace
