using System;
using System.Collections.Generic;

namespace Northwoods.Go.PanelLayouts {
	/// <summary>
	/// Holds one position on the outline and its direction, plus the label measurements that are
	/// cached at measure time and reused when drawing.
	/// </summary>
	internal class GraduatedMark {
		public Point Pt { get; set; }

		public double Angle { get; set; }

		public string? Text { get; set; }

		public double? LabelAngle { get; set; }

		public int? LineCount { get; set; }

		public GraduatedMetrics? Lines { get; set; }

		public Rect? ActualBounds { get; set; }

		public Rect? MeasuredBounds { get; set; }

		public Rect? NaturalBounds { get; set; }

		public GraduatedMark(Point pt, double angle) {
			Pt = pt;
			Angle = angle;
			Text = null;
			LabelAngle = null;
			LineCount = null;
			Lines = null;
			ActualBounds = null;
			MeasuredBounds = null;
			NaturalBounds = null;
		}
	}  // end of GraduatedMark
	/// <summary>
	/// This is the built-in layout class that implements "Graduated" <see cref="PanelLayout">Panel Layouts</see> for use in Slices.
	/// The singleton instance of this class is <see cref="PanelLayout.Graduated"/>.
	/// </summary>
	/// <category>Panel Layout</category>
	/// <remarks>
	/// You should never need to use this class or its properties.
	/// 
	/// This layout zips around the perimeter of a Slice-enabled <c>Shape</c> (typically an ellipse with startAngle 0 and sweepAngle 90),
	/// place <c>Shapes</c> as "tick marks" on that perimeter and <c>TextBlocks</c> as "labels" along the perimeter.
	/// Every 'tick' and every 'label' can have its position, angle, and string value measured and set independently.
	/// In practice, it's up to the user unless there is a good reason to wrap the logic around a Panel.
	/// Ticks and Labels can be filtered out along the perimeter by count or by some more complicated logic.
	/// Note that this is a very special-purpose panel layout and so will not do anything generic.
	/// </remarks>
	public sealed class PanelLayoutGraduated : PanelLayout {
		private static readonly System.Lazy<PanelLayoutGraduated> _Lazy = new System.Lazy<PanelLayoutGraduated>(() => new PanelLayoutGraduated());
		private PanelLayoutGraduated() {

		}
		/// <summary>
		/// (undocumented) Returns the singleton instance of {PanelLayoutGraduated}.
		/// </summary>
		public static PanelLayoutGraduated Instance { get { return _Lazy.Value; } }
		/// <summary>
		/// This is called by <see cref="Panel.DoMeasure(double, double)"/> to get a desired size.
		/// </summary>
		/// <remarks>
		/// Elements and Shapes just ignore this.
		/// For a Shape these methods get flattened points in the mainElt.
		/// </remarks>
		/// <param name="panel"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		/// <param name="children"></param>
		/// <param name="union"></param>
		/// <param name="minw"></param>
		/// <param name="minh"></param>
		public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh) {
			Shape? main = panel.FindMainElement() as Shape;
			// Entry 0 is always the main shape's bounds. Each later entry follows child order,
			// skipping hidden, main and mark-less children, and Arrange relies on that same order.
			panel.GraduatedBounds = new List<Rect>();
			// calc main graph bounds
			Margin mainmargin = main.Margin;
			double marginw = mainmargin.Right + mainmargin.Left;
			double marginh = mainmargin.Top + mainmargin.Bottom;
			main.Measure(width, height, minw, minh);
			Rect eltbounds = main.MeasuredBounds;
			double mainw = eltbounds.Width;
			double mainh = eltbounds.Height;
			double w = Math.Max(mainw + marginw, 0);
			double h = Math.Max(mainh + marginh, 0);
			// The origin is shifted by the negative margin so the shape itself starts at 0,0.
			Rect bounds = new Rect(-mainmargin.Left, -mainmargin.Top, w, h);
			panel.GraduatedBounds.Add(bounds);
			union = bounds;
			// calc ticks and labels
			DetermineGraduatedMarks(panel, main);
			List<List<GraduatedMark>>? graduatedMarks = panel.GraduatedMarks;
			if (graduatedMarks == null) return;
			int maxIndex = children.Count;
			// calc bounds for ticks and labels
			for (int i = 0; i < maxIndex; i++) {
				GraphObject elt = children[i];
				// GraduatedMarks holds one list per child, in child order, including empty lists
				// for skipped children, so it can be indexed by i.
				List<GraduatedMark> graduatedList = graduatedMarks[i];
				if (elt.Visible && elt != main && graduatedList.Count != 0) {
					if (elt is Shape) {
						MeasureGraduatedTicks(panel, elt, graduatedList, ref union);
					} else if (elt is TextBlock graduatedTextBlock) {
						MeasureGraduatedLabels(panel, graduatedTextBlock, graduatedList, ref union);
					}
					// The child's own measure is never called, so its invalid flag is cleared here
					// to stop it being remeasured later.
					elt.InvalidMeasure = false;
				}
			}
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
		public override void Arrange(Panel panel, IList<GraphObject> children, Rect union) {
			if (panel.GraduatedBounds == null) return;  // if this was never Measured....
			GraphObject main = panel.FindMainElement();
			List<List<GraduatedMark>>? graduatedMarks = panel.GraduatedMarks;
			if (graduatedMarks == null) return;

			List<Rect> stuffBounds = panel.GraduatedBounds;
			// Bounds are consumed in exactly the order Measure appended them, so the skip
			// conditions here must match Measure's.
			int currStuffIndex = 0; Rect stuffBound = stuffBounds[currStuffIndex]; currStuffIndex++;
			if (main != null) {  // if bounds were measured for a Shape, it wasn't ignored in Measure()
				// Measured bounds can have negative origins; subtracting union.X and union.Y moves
				// them into panel coordinates.
				main.Arrange(stuffBound.X - union.X, stuffBound.Y - union.Y, stuffBound.Width, stuffBound.Height, null);
			}
			int maxIndex = children.Count;
			for (int i = 0; i < maxIndex; i++) {
				GraphObject elt = children[i];
				List<GraduatedMark> graduatedList = graduatedMarks[i];
				if (elt.Visible && elt != main && graduatedList.Count != 0) {
					stuffBound = stuffBounds[currStuffIndex]; currStuffIndex++;
					elt.Arrange(stuffBound.X - union.X, stuffBound.Y - union.Y, stuffBound.Width, stuffBound.Height, null);
				}
			}
			// Clearing this makes a further Arrange without a fresh Measure return early.
			panel.GraduatedBounds = null;
		}
		internal void MeasureGraduatedTicks(Panel panel, GraphObject elt, List<GraduatedMark> ticks, ref Rect union) {
			Spot align = elt.AlignmentFocus;
			if (align.IsNoSpot()) align = Spot.Top;  // default is Top
			// measure without rotation
			double eltAngle = elt.Angle;
			// The angle is zeroed so MeasuredBounds reflects the unrotated size. Each tick's own
			// rotation is applied per corner below.
			elt._Angle = 0;  // temporarily
			elt.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0); // just to get the max w/h so we know where to position the elements
			elt._Angle = eltAngle;
			Rect eltbounds = elt.MeasuredBounds;
			double eltw = eltbounds.Width;
			double elth = eltbounds.Height;

			// now set up each tick elt with the right transform
			Point posOffset = Point.SetSpot(new Rect(0, 0, eltw, elth), align);
			double ox = -posOffset.X;
			double oy = -posOffset.Y;
			// measure the 4 corners of each tick
			Rect eltib = default;
			for (int itickIndex = 0, imaxIndex = ticks.Count; itickIndex < imaxIndex; itickIndex++) {
				GraduatedMark graduatedMark = ticks[itickIndex];
				double pointX = graduatedMark.Pt.X;
				double pointY = graduatedMark.Pt.Y;
				double angle = graduatedMark.Angle;
				// The bounds of a rotated rectangle come from rotating its four corners around the
				// anchor and translating them to the tick point.
				for (int i = 0; i < 4; i++) { // four corners
					switch (i) {
						case 0: posOffset = new Point(ox, oy); break;
						case 1: posOffset = new Point(ox + eltw, oy); break;
						case 2: posOffset = new Point(ox, oy + elth); break;
						case 3: posOffset = new Point(ox + eltw, oy + elth); break;
					}
					posOffset = posOffset.Rotate(angle + elt.Angle);
					posOffset = posOffset.Offset(pointX, pointY);
					if (itickIndex == 0 && i == 0) {
						// The first corner seeds the rect so that a default 0,0 origin doesn't get
						// pulled into the union.
						eltib = new Rect(posOffset.X, posOffset.Y, 0, 0);  // same behavior as StuffBounds[0]
					} else {
						eltib = eltib.Union(posOffset);
					}
					// Undoing the offset and rotation is redundant, because each corner is rebuilt
					// from ox and oy on the next pass.
					posOffset = posOffset.Offset(-pointX, -pointY); // reset these we reuse them
					posOffset = posOffset.Rotate(-angle - elt.Angle);
				}
			}
			if (panel.GraduatedBounds != null) {
				panel.GraduatedBounds.Add(eltib);
			}
			union = union.UnionNoCheck(eltib.X, eltib.Y, eltib.Width, eltib.Height);
		}

		internal void MeasureGraduatedLabels(Panel panel, TextBlock elt, List<GraduatedMark> labels, ref Rect union) {
			// One shared TextBlock measures every label, so the child itself is never changed.
			if (panel.TemporaryTextBlock == null) {
				panel.TemporaryTextBlock = new TextBlock();
			}
			var textblock = panel.TemporaryTextBlock;
			_CopyGraduatedLabelProperties(elt, textblock);
			Spot align = elt.AlignmentFocus;
			if (align.IsNoSpot()) align = Spot.Top;  // default is Top
			var gotatype = elt.SegmentOrientation;
			var gotaoffset = elt.SegmentOffset;
			Rect eltib = default;
			for (int itickIndex = 0, imaxIndex = labels.Count; itickIndex < imaxIndex; itickIndex++) {
				GraduatedMark graduatedMark = labels[itickIndex];
				double pointX = graduatedMark.Pt.X;
				double pointY = graduatedMark.Pt.Y;
				double angle = graduatedMark.Angle;
				double eltAngle = elt.Angle;
				double angle1 = elt.Angle;
				switch (gotatype) {
					case Orientation.None:
						break;
					case Orientation.Along:
					case Orientation.Upright:
						angle1 = angle + elt.Angle;
						break;
					// Orientations other than None, Along and Upright base the label angle on the
					// tangent alone, ignoring the element's own angle.
					default: angle1 = angle; break;
				}
				if (gotatype != Orientation.None) eltAngle = Link.ComputeAngle(gotatype, angle1); // finds the actual angle we should render at.
				textblock._Angle = eltAngle;
				// A null text is measured as empty.
				textblock.Text = graduatedMark.Text ?? ""; // because we assume text is read only AND don't want it to be null.
				textblock.Measure(Double.PositiveInfinity, Double.PositiveInfinity, 0, 0); // just to get the max w/h so we know where to position the elements
				Rect actualb = textblock.MeasuredBounds;
				Rect ownb = textblock.NaturalBounds;
				double ownw = ownb.Width;
				double ownh = ownb.Height;

				// now that textblock is set the way we want it we can build the transform
				Transform hsin = new Transform();
				hsin.Reset();  // start our math
				// The transform mirrors the label's draw transform so the alignment spot can be
				// located in rotated space.
				hsin.Translate(-actualb.X, -actualb.Y); // moving everything to the right direction we need to
				hsin.Scale(textblock.Scale, textblock.Scale); // sizing the element to look right
				// perform rotation to whatever is defined in set angle
				hsin.Rotate(angle1, ownw / 2, ownh / 2);
				if (gotatype == Orientation.Plus90 || gotatype == Orientation.Plus90Upright) {
					hsin.Rotate(90, ownw / 2, ownh / 2);
				}
				if (gotatype == Orientation.Minus90 || gotatype == Orientation.Minus90Upright) {
					hsin.Rotate(-90, ownw / 2, ownh / 2);
				}
				if (gotatype == Orientation.Upright45) {
					// Upright45 undoes the tangent rotation only in the steep quadrants, between
					// 45 and 135 degrees and between 225 and 315.
					if (((angle > 45) && (angle < 135)) || ((angle > 225) && (angle < 315))) {
						hsin.Rotate(-angle, ownw / 2, ownh / 2);
					} // upright45
				}
				// get the offset of the align
				Point alignoffversusactual = Point.SetSpot(new Rect(0, 0, ownw, ownh), align);
				alignoffversusactual = hsin.TransformPoint(alignoffversusactual);
				double alignoffx = -alignoffversusactual.X;
				double alignoffy = -alignoffversusactual.Y;
				Point posOffset = gotaoffset;
				// A NaN offset component defaults to half the label size plus 3, placing the label
				// beside the outline. Positive y here means above the point.
				if (double.IsNaN(posOffset.X)) { posOffset.X = ownw / 2 + 3; }
				if (double.IsNaN(posOffset.Y)) { posOffset.Y = -(ownh / 2 + 3); }
				// apply segment offset and rotate
				posOffset = posOffset.Rotate(angle); // rotate the distance from the point to the border
				pointX = pointX + posOffset.X + alignoffx;
				pointY = pointY + posOffset.Y + alignoffy;

				Rect labelb = new Rect(pointX, pointY, actualb.Width, actualb.Height);
				Rect eltb = new Rect(actualb.X, actualb.Y, actualb.Width, actualb.Height);
				Rect nattb = new Rect(ownb.X, ownb.Y, ownb.Width, ownb.Height);
				// save the label measurements at the original index
				graduatedMark.LabelAngle = eltAngle;
				graduatedMark.LineCount = textblock.LineCount;
				graduatedMark.Lines = textblock.GetMetrics();
				graduatedMark.ActualBounds = labelb;
				graduatedMark.MeasuredBounds = eltb;
				graduatedMark.NaturalBounds = nattb;
				// The first label seeds the bounds rather than being unioned with an empty rect at
				// 0,0.
				if (itickIndex == 0) {
					eltib = labelb;  // same behavior as StuffBounds[0]
				} else {
					eltib = eltib.Union(labelb);
				}
			}
			if (panel.GraduatedBounds != null) {
				panel.GraduatedBounds.Add(eltib);
			}
			union = union.UnionNoCheck(eltib.X, eltib.Y, eltib.Width, eltib.Height);
		}
		// does the dirty work of going through each element, 
		internal void DetermineGraduatedMarks(Panel panel, Shape main) {
			Geometry shapegeo = main.Geometry;
			double strokewidth = main.StrokeWidth;
			List<List<double>> flatSegs = shapegeo.FlattenedSegments;
			List<List<double>> flatLens = shapegeo.FlattenedLengths;
			double flatTotalLen = shapegeo.FlattenedTotalLength;
			int figCount = flatSegs.Count;
			// calc figure segments' angles
			double currx = 0;
			double curry = 0;
			List<List<double>> flatFigsAngles = new List<List<double>>();  // collect segment end points' angles
			for (int i = 0; i < figCount; i++) {
				List<double> flatFigPts = flatSegs[i];
				List<double> flatFigAngs = new List<double>();  // collect segment points' angles
				currx = 0;
				curry = 0;
				for (int j = 0, jmax = flatFigPts.Count; j < jmax; j += 2) {
					double flatx = flatFigPts[j];
					double flaty = flatFigPts[j + 1];
					if (j == 0) {
						currx = flatx;
						curry = flaty;
					} else {
						// Each segment's direction is stored in degrees, normalized to the range 0
						// to 360. Index k is the angle of the segment that starts at point k.
						double ang = Math.Atan2(flaty - curry, flatx - currx) * 180.0 / Math.PI;
						if (ang < 0) ang += 360;
						flatFigAngs.Add(ang);
						currx = flatx;
						curry = flaty;
					}
				}
				flatFigsAngles.Add(flatFigAngs);
			}
			List<List<int>> intervals = _CollectTickIntervals(panel);
			List<GraphObject> children = panel._Elements;
			int maxIndex = children.Count;
			double currval = 0;
			double lastval = 0;
			double newlen = flatTotalLen;
			panel.GraduatedMarks = new List<List<GraduatedMark>>();
			// the meat of the algorithm
			for (int igs = 0; igs < maxIndex; igs++) {
				GraphObject child = children[igs];
				var childgs = (child as IGraduatedObject);
				List<GraduatedMark> graduatedList = new List<GraduatedMark>();
				if (!childgs.Visible || child == main) {
					panel.GraduatedMarks.Add(graduatedList);
					continue;
				}
				int myinterval = Math.Abs(childgs.Interval);
				double tickunit = panel.GraduatedTickUnit;
				// If consecutive marks would fall less than 2 units apart along the path, the
				// child is skipped entirely, unless it has a skip function.
				if ((tickunit * myinterval) * flatTotalLen / panel.GraduatedRange < 2 && childgs.GraduatedSkip == null) {
					panel.GraduatedMarks.Add(graduatedList);
					continue;
				}
				// this just finds the space that needs to be traversed, and where to start
				double currFigEnd = flatLens[0][0];  // the length of the total path we need to take
				int currFigIndex = 0;                // the number of figure segments to stop at
				int currSegIndex = 0;                // the number of segments layered in a figure segment
				// The small slack lets values at exactly 0 or the full length still pass the range
				// test.
				lastval = -0.0001;
				newlen = flatTotalLen + 0.0001;
				double labelVal = tickunit * myinterval;
				double basetick = panel.GraduatedTickBase;
				// now adjust the range starpoint to be within data range
				if ((basetick < panel.GraduatedMin)) {
					// The base is moved up to the first multiple of labelVal at or above the
					// minimum. For example, with base 0, min 25 and step 10, adjInd is 2.5, which
					// becomes 3, so the base is 30.
					double adjInd = (panel.GraduatedMin - basetick) / labelVal;
					adjInd = (adjInd % 1 == 0) ? adjInd : Math.Floor(adjInd + 1);
					basetick += (adjInd) * labelVal;
				}
				else if (basetick > panel.GraduatedMin + labelVal) {  // the min is more than the range
					double adjInd = Math.Floor((basetick - panel.GraduatedMin) / labelVal);
					basetick -= adjInd * labelVal;
				}
				List<int> unitIntervals = intervals[igs];
				double origbase = basetick;
				// A relative tolerance of one millionth of the maximum keeps a final tick that
				// floating-point rounding pushed just past the maximum.
				double rangeextension = panel.GraduatedMax * 0.000001;
				for (int tickNum = 1; basetick <= panel.GraduatedMax + rangeextension; basetick = origbase + (tickNum * labelVal), tickNum++) {
					// The test uses the offset from the original tick base so that multiples line
					// up with the larger intervals of other children.
					if (_ShouldDrawTick(panel, basetick - panel.GraduatedTickBase, unitIntervals)) {
						if (basetick > panel.GraduatedMax) basetick = panel.GraduatedMax;
						if (childgs.GraduatedSkip != null) {
							var childgs_TextBlock = childgs as TextBlock;
							// A skip function returning true keeps the value. Any other result
							// skips it, and that includes the case where the child is neither a
							// TextBlock nor a Shape.
							if (childgs_TextBlock == null || childgs.GraduatedSkip(basetick, childgs_TextBlock) == true) {
								var childShape = childgs as Shape;
								if (childShape == null || childgs.GraduatedSkip(basetick, childShape) == true) {
									continue;
								}
							}
						}
						// Values map linearly onto path length. For example, with min 0, range 100
						// and length 400, a value of 25 lands at 100.
						currval = (basetick - panel.GraduatedMin) * flatTotalLen / panel.GraduatedRange;
						if (currval > flatTotalLen) currval = flatTotalLen;
						if (lastval <= currval && currval <= newlen) {
							double lastx = flatFigsAngles[currFigIndex][currSegIndex];
							double currseglen = flatLens[currFigIndex][currSegIndex];
							// The cursor only ever moves forward, so values must increase, as the
							// loop guarantees. The path is walked until the cumulative end passes
							// currval.
							while (currFigIndex < flatLens.Count) {
								while (currval > currFigEnd && currSegIndex < flatLens[currFigIndex].Count - 1) {
									currSegIndex++;
									lastx = flatFigsAngles[currFigIndex][currSegIndex];
									currseglen = flatLens[currFigIndex][currSegIndex];
									currFigEnd += currseglen;
								}
								if (currval <= currFigEnd) break;
								currFigIndex++;
								currSegIndex = 0;
								lastx = flatFigsAngles[currFigIndex][currSegIndex];
								currseglen = flatLens[currFigIndex][currSegIndex];
								currFigEnd += currseglen;
							}
							List<double> figPts = flatSegs[currFigIndex];
							double fx = figPts[currSegIndex * 2];
							double fy = figPts[currSegIndex * 2 + 1];
							double fx2 = figPts[currSegIndex * 2 + 2];
							double fy2 = figPts[currSegIndex * 2 + 3];
							double frac = (currval - (currFigEnd - currseglen)) / currseglen;
							// Points are made relative to the geometry bounds, shifted by half the
							// stroke, and then scaled like the shape.
							Point pt = new Point(fx + (fx2 - fx) * frac + strokewidth / 2 - shapegeo.Bounds.X, fy + (fy2 - fy) * frac + strokewidth / 2 - shapegeo.Bounds.Y);
							pt = pt.Scale(main.Scale, main.Scale);
							lastx = _WeighAngle(lastx, frac, figPts, flatFigsAngles[currFigIndex], currSegIndex);
							var graduatedMark = new GraduatedMark(pt, lastx);
							var childgs_ = childgs as TextBlock;
							if (childgs_ != null) {
								var str = "";
								if (childgs_.GraduatedFunction != null) {
									str = childgs_.GraduatedFunction(basetick, childgs_)?.ToString() ?? "";
								}
								else {
									str = (Math.Round(basetick) == basetick) ? basetick.ToString("N0") : basetick.ToString("N2");
								}
								// An empty string from the formatter drops that label.
								if (str != "") {
									graduatedMark.Text = str;
									graduatedList.Add(graduatedMark);
								}
							}
							else {
								graduatedList.Add(graduatedMark);
							}
						}
					}
				}
				panel.GraduatedMarks.Add(graduatedList);
			}
		}

		private double _WeighAngle(double angle, double frac, List<double> figPts, List<double> figAngles, int currSeg) {
			// At the segment midpoint the segment's own angle is used unchanged.
			if (frac < 0.5005 && frac > 0.4995) return angle;
			double prevangle = angle;
			if (frac < 0.5) {
				if (currSeg > 0) {
					prevangle = figAngles[currSeg - 1];
				}
				else if (Geo.IsApproxEqual(figPts[0], figPts[figPts.Count - 2]) && Geo.IsApproxEqual(figPts[1], figPts[figPts.Count - 1])) {
					// only if its the last point of the list
					prevangle = figAngles[figAngles.Count - 1];
				}
			}
			else if (frac > 0.5) {
				if (currSeg + 1 < figAngles.Count) {
					prevangle = figAngles[currSeg + 1];
				}
				else if (Geo.IsApproxEqual(figPts[0], figPts[figPts.Count - 2]) && Geo.IsApproxEqual(figPts[1], figPts[figPts.Count - 1])) {
					// only if its the last point of the list
					prevangle = figAngles[0];
				}
			}
			if (angle != prevangle) {
				double angDiff = Math.Abs(angle - prevangle);
				// if the angle is a delta of 180 then set it to the absolute lower of the two values
				if (angDiff > 180) {
					if (angle < prevangle) angle += 360;
					else prevangle += 360;
					angDiff = Math.Abs(angle - prevangle);
				}
				// Very near a vertex, the angle is the plain bisector of the two segments.
				if (frac < 0.0005 || frac > 0.9995) {
					return ((angle + prevangle) / 2) % 360;
				}
				else if (angDiff < 10) {
					// if we are within 10 degrees we can conduct an average
					double weight = 1 - Math.Abs(0.5 - frac);
					return (angle * weight + prevangle * (1 - weight)) % 360;
				}
			}
			return angle;
		}
		// For each visible element, collect the larger intervals of the other visible elements of the same type,
		// so that _ShouldDrawTick can skip values where those elements already draw.
		private List<List<int>> _CollectTickIntervals(Panel panel) {
			// Intervals are cached on the panel and computed only when the cache is empty.
			if (panel.GraduatedIntervals == null) {
				List<List<int>> intervals = new List<List<int>>();
				List<GraphObject> elts = panel._Elements;  // run through all the panel elements so we can figure out their intervals
				int maxIndex = elts.Count;
				for (int i = 0; i < maxIndex; i++) {
					IGraduatedObject elt = elts[i] as IGraduatedObject;
					List<int> intervalsList = new List<int>();
					intervals.Add(intervalsList);
					if (!elt.Visible) continue;
					// simple list of intervals
					int myInterval = elt.Interval;
					// A negative interval collects no larger intervals, so that child never yields
					// to others.
					if (myInterval >= 0) {
						for (int j = 0; j < maxIndex; j++) {
							if (j != i) {
								IGraduatedObject subjectElt = elts[j] as IGraduatedObject;
								if (!subjectElt.Visible) continue;
								if (elt.GetType() != subjectElt.GetType()) continue;
								int interval = subjectElt.Interval;
								if (interval <= myInterval) continue;
								intervalsList.Add(interval);
							}
						}
					}
				}
				panel.GraduatedIntervals = intervals;
			}
			return panel.GraduatedIntervals;
		}
		// A value is not drawn if it is a multiple of any of the given larger intervals.
		private bool _ShouldDrawTick(Panel panel, double val, List<int> ints) {
			for (int i = 0, imax = (ints.Count); i < imax; i++) {
				double tint = ints[i] * panel.GraduatedTickUnit;
				// Values within one millionth of the tick unit of a multiple count as exact
				// multiples despite floating-point error.
				double mod = val % tint;
				double imprecision = panel.GraduatedTickUnit * 0.000001;
				if (mod < imprecision && mod > -imprecision) return false;
			}
			return true;
		}
		internal override void Draw(Panel panel, IDrawingContext context, Diagram diagram) {
			bool oldForeign = diagram._IsDrawingForeign;
			diagram._IsDrawingForeign = true;
			Rect ownb = panel.NaturalBounds;
			double w = ownb.Width;
			double h = ownb.Height;
			context.Save();
			// no drawing outside the range of the object provided
			context.BeginPath();
			// The clip runs from -1 to w + 1 in size from that origin, so the right and bottom
			// edges get no slack.
			context.Rect(-1, -1, w + 1, h + 1);
			context.Clip();
			// we first need to draw the shape in the center
			Shape? main = panel.FindMainElement() as Shape;
			main.Draw(context, diagram);
			double iBoundsScale = panel.GetDocumentScale() * diagram.Scale;
			// A nonpositive scale falls back to 1 so the density check below still makes sense.
			if (iBoundsScale <= 0.0) iBoundsScale = 1.0;
			Rect minibounds = main.ActualBounds;
			List<GraphObject>? children = panel._Elements;
			List<List<GraduatedMark>>? graduatedMarks = panel.GraduatedMarks;
			int maxIndex = children.Count;
			for (int igs = 0; igs < maxIndex; igs++) {
				GraphObject child = children[igs];
				List<GraduatedMark> graduatedList = graduatedMarks[igs];
				int labelMax = graduatedList.Count;
				if (!child.Visible || child == main || graduatedList.Count==0) continue;
				Shape? child_Shape = child as Shape;
				if (child_Shape!=null) {
					// just an easy error proof if a whole element isn't needed for a range of values
					if (panel.GraduatedTickUnit * child_Shape.Interval * main.Geometry.FlattenedTotalLength / panel.GraduatedRange * iBoundsScale < 2  && child_Shape.GraduatedSkip == null) {
						continue;
					}
					Rect nb = child.MeasuredBounds;
					double mysw = child_Shape.StrokeWidth * child.Scale;
					Spot align = child.AlignmentFocus;
					if (align.IsNoSpot()) align = Spot.Top;  // default is Top
					for (int itickIndex = 0; itickIndex < labelMax; itickIndex++) {
						GraduatedMark pt = graduatedList[itickIndex];
						_SetGraduatedTickTransform(child_Shape, pt.Pt, minibounds, pt.Angle, nb, mysw, align);
						child.Draw(context, diagram);
						// reset this
						child._Transform.Reset();
					}
				}
				else {
					if(child is TextBlock graduatedTextBlock) {
						if (panel.TemporaryTextBlock == null) panel.TemporaryTextBlock = new TextBlock();
						var textblock = panel.TemporaryTextBlock;
						_CopyGraduatedLabelProperties(graduatedTextBlock, textblock);
						for (int itickIndex = 0; itickIndex < labelMax; itickIndex++) {
							GraduatedMark gotalabel = graduatedList[itickIndex];
							Rect? got;
							if (gotalabel.ActualBounds == null || gotalabel.MeasuredBounds == null || gotalabel.NaturalBounds == null) continue;
							// Restoring cached measurements avoids remeasuring each label while
							// drawing.
							textblock.RestoreMeasurements(gotalabel);
							got = gotalabel.ActualBounds;
							Rect ab = got.Value;
							textblock.Arrange(ab.X, ab.Y, ab.Width, ab.Height, null);
							_SetGraduatedLabelTransform(textblock, minibounds, ab, gotalabel.MeasuredBounds.Value, gotalabel.NaturalBounds.Value);
							// Part and Panel are set only while drawing, so the shared TextBlock
							// doesn't stay attached to this child.
							textblock._Part = child.Part;
							textblock._Panel = child.Panel;
							textblock.Draw(context, diagram);
							textblock._Panel = null;
							textblock._Part = null;
						}
					}
				}
			}
			diagram._IsDrawingForeign = oldForeign;
			context.Restore();
			// Transforms were set directly during drawing, so cached context state is cleared
			// after restore.
			context.ClearContextCache(true);
		}

		private void _SetGraduatedTickTransform(Shape s, Point pt, Rect mainab, double angle, Rect mb, double sw, Spot align) {
			Transform newtrans = s._Transform;
			newtrans.Reset();  // start our math
			newtrans.Translate(pt.X + mainab.X, pt.Y + mainab.Y); // the global location is the position plus the original shape's x and y 
			// The rotation happens about the tick point, and then the align spot is moved onto
			// that point.
			newtrans.Rotate(angle + s.Angle, 0, 0); // rotate the child around 0,0 with the object's angle stuck in there with it.  a tick object, a lone shape generally, should have an angle of 0 anyway but for other objects we may need this..
			newtrans.Translate(-mb.Width * align.X + align.OffsetX + sw / 2, -mb.Height * align.Y + align.OffsetY + sw / 2);
			newtrans.Scale(s.Scale, s.Scale);
			// Clearing the invalid flags keeps the normal transform recomputation from overwriting
			// this one.
			s.InvalidTransform = false;
			s._AllTransforms.Set(s._Transform);
			s._DocumentScale = s.Scale;
			s.InvalidAllTransforms = false;
		}


		private void _SetGraduatedLabelTransform(GraphObject tb, Rect mainab, Rect ab, Rect mb, Rect nb) {
			Transform newtrans = tb._Transform;
			newtrans.Reset();  // start our math
			newtrans.Translate(ab.X + mainab.X, ab.Y + mainab.Y); // the global location is the position plus the original shape's x and y 
			newtrans.Translate(-mb.X, -mb.Y);
			tb._SetTransformAngle(newtrans, nb.X, nb.Y, nb.Width, nb.Height);
			tb.InvalidTransform = false;
			tb._AllTransforms.Set(tb._Transform);
			tb._DocumentScale = tb.Scale;
			tb.InvalidAllTransforms = false;
		}

		internal void _CopyGraduatedLabelProperties(TextBlock elt, TextBlock tempText) {
			tempText.CopyGraduatedLabelPropertiesFrom(elt);
		}
	}  // end of PanelLayoutGraduated

	internal class GradPanelSettings {
		// initial measuring happens in MeasureGraduated and uses Min, Max, and TickUnit so we don't have to do those in the Base class
		public double _GraduatedMin = 0;
		public double _GraduatedMax = 100;
		public double _GraduatedTickUnit = 10;
		// after measure happens, we calc an offset
		public double _GraduatedTickBase = 0;
		// this is how we organize all the subelements
		public List<List<GraduatedMark>>? _GraduatedMarks;
		// this is a bounds for each and every tick which is then changed to a location for each and every tick
		public List<Rect>? _GraduatedBounds;
		// cached tick intervals for the panel's elements
		public List<List<int>>? _GraduatedIntervals;
		// the temp text block we use to recalc the size of each of the labels so it doesn't have to be done for each
		public TextBlock? _TemporaryTextBlock;
		// For copy on write
		public GradPanelSettings Copy() {
			// A shallow copy: the mark, bounds and interval lists and the temporary TextBlock are
			// shared with the original, not duplicated.
			return new GradPanelSettings() {
				_GraduatedMin = _GraduatedMin,
				_GraduatedMax = _GraduatedMax,
				_GraduatedTickUnit = _GraduatedTickUnit,
				_GraduatedTickBase = _GraduatedTickBase,
				_GraduatedMarks = _GraduatedMarks,
				_GraduatedBounds = _GraduatedBounds,
				_GraduatedIntervals = _GraduatedIntervals,
				_TemporaryTextBlock = _TemporaryTextBlock
			};
		}
	}  // end of GradPanelSettings

	internal class GradElementSettings {
		public int _Interval = 1;
		public Func<double, GraphObject, bool>? _GraduatedSkip = null;
		public Func<double, TextBlock, string?>? _GraduatedFunction = null;
		public GradElementSettings Copy() {
			var re = new GradElementSettings();
			re._Interval = _Interval;
			re._GraduatedSkip = _GraduatedSkip;
			re._GraduatedFunction = _GraduatedFunction;
			return re;
		}
	}  // end of GradElementSettings
}  // end of namespace
