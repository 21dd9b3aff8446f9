namespace Northwoods.Go.PanelLayouts;

using System;
using System.Collections.Generic;
using Northwoods.Go;

/// <summary>
/// This kind of <see cref="PanelLayout"/> positions all of its children along a <see cref="Part.Link"/>.
/// The child elements are usually <see cref="Shape"/>s that are in the shape of arrowheads.
/// These are often at the start and end of the link.
/// The <see cref="Part.Link"/>'s path itself should be a child element, probably at index 0,
/// in a panel of this kind of layout.
/// </summary>
/// <remarks>
/// <para>
/// Each part of the link, such as an arrowhead, can be positioned relative
/// to the link's route by setting <see cref="GraphObject.SegmentIndex"/>,
/// <see cref="GraphObject.SegmentFraction"/>, and/or <see cref="GraphObject.SegmentOffset"/>.
/// </para>
/// </remarks>
/// <category>Layout</category>
public sealed class PanelLayoutLink : PanelLayout {
    /// <summary>
    /// Constructor for link panel layouts.
    /// </summary>
    private PanelLayoutLink()
    {}

    private static readonly Lazy<PanelLayoutLink> _Lazy = new Lazy<PanelLayoutLink>(
        () => new PanelLayoutLink());

    /// <summary>Gets the singleton instance of this link <see cref="PanelLayout"/>.</summary>
    public static PanelLayoutLink Instance => _Lazy.Value;

    /// <inheritdoc/>
    public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh) {
        int elements = children.Count;
        Part? part = panel as Part;

        Adornment? ad = part as Adornment;
        Link? link = (ad != null) ? ad.AdornedPart as Link : part as Link;
        // Only a Link or an Adornment of a Link can be measured by this layout.
        if (link == null) return;  // must be a Link part

        // update ChildrenBounds only on Adornments, just temporary storage on Links
        if (part is Adornment) ad._ChildrenBounds ??= new List<Rect>();

        if (elements == 0) {
            Rect nr = part.NaturalBounds;
            nr.Width = 0;
            nr.Height = 0;
            // With no children the measured bounds become empty and nothing else is computed.
            part.MeasuredBounds = new Rect();  // reset to all 0s
            return;
        }

        // An Adornment has no main path of its own, so every child is positioned along the adorned
        // link instead.
        Shape? mainElement = (part is Adornment) ? null : link.Path;

        Rect routeBounds = link.RouteBounds;
        Rect newBounds = new Rect(0, 0, routeBounds.Width, routeBounds.Height);

        IList<Point> points = link.Points;
        int pointslen = link.PointsCount;
        if (ad != null) {
            // The geometry must be built before the path is measured and before points along it
            // are queried below.
            ad.MakeShapeGeometry(false);  // should assume not stretching
        } else {
            link.MakeShapeGeometry(false);  // should assume not stretching
        }
        double lw = routeBounds.Width;   // stretchable link
        double lh = routeBounds.Height;   // stretchable link

        List<Rect> cb = (ad != null) ? ad._ChildrenBounds : link._ChildrenBounds;
        cb.Clear();

        // The main path is added first so it is always cb[0], which Arrange assumes when a main
        // element exists.
        if (mainElement != null) {
            MeasureLinkPath(part, lw, lh, mainElement);
            Rect mea = mainElement.MeasuredBounds;
            newBounds = newBounds.Union(mea);
            cb.Add(mea);
        }

        Transform t = new Transform();

        Point op = default;
        Point sp = default;
        for (int i = 0; i < elements; i++) {
            GraphObject child = children[i];
            if (child == mainElement) {
                continue;
            }
            Rect mea = child.MeasuredBounds;
            if (child.IsPanelMain) {
                Shape? shape = child as Shape;
                if (shape != null) {
                    MeasureLinkPath(part, lw, lh, shape);
                    mea = child.MeasuredBounds;
                    newBounds = newBounds.Union(mea);
                    cb.Add(mea);
                    continue;
                }
            }

            // With fewer than two points there is no route to place along, so the child is
            // measured on its own.
            if (pointslen < 2) {
                // measure the element independently from the Link
                child.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
                mea = child.MeasuredBounds;
                newBounds = newBounds.Union(mea);
                cb.Add(mea);
                continue;
            }

            double si = child.SegmentIndex;     // segment index, defaulting to NaN == MidAngle
            double sf = child.SegmentFraction;
            Spot sa = child.AlignmentFocus;  // where on the element is the spot
            if (sa.IsNoSpot()) sa = Spot.Center;
            Orientation so = child.SegmentOrientation;  // tangential or perpendicular to link
            Point off = child.SegmentOffset;        // measured in element's coordinates

            double ox = 0, oy = 0;
            double nx = 0, ny = 0;
            double allotangle = 0;
            // A NaN segment index means the child is placed at fraction sf along the whole
            // geometry.
            if (double.IsNaN(si)) {
                Geometry? geo = link._Geometry;
                // inlined link.GetMidPointAndAlongPath(sf) to avoid allocations
                (Point f, double ft) = geo.GetPointAndAngleAlongPath(sf);
                Point e = f;
                double at = ft;
                allotangle = at;
                // The geometry point is relative to the geometry start; adding the first route
                // point and subtracting the figure start moves it to document coordinates.
                e = e.Add(link.GetPoint(0));
                if (geo.Type == GeometryType.Line) {
                    e = e.Offset(-geo.StartX, -geo.StartY);
                }
                else {
                    PathFigure? pf = geo.Figures[0]!;
                    if (pf != null) {
                        e = e.Offset(-pf.StartX, -pf.StartY);
                    }
                }
                if (so != Orientation.None) {
                    nx = Link.ComputeAngle(so, allotangle);
                    child._Angle = nx;
                }
                // compute child's offsets relative to the link path
                ox = e.X - routeBounds.X;  // the *new* routeBounds
                oy = e.Y - routeBounds.Y;  // the *new* routeBounds
            }
            else if (si < -pointslen || si >= pointslen) {
                // if alpha segment is out of range, use midpoint
                Point e = link.MidPoint;
                allotangle = link.MidAngle;
                if (so != Orientation.None) {
                    nx = Link.ComputeAngle(so, allotangle);
                    child._Angle = nx;
                }
                // compute child's offsets relative to the link path
                ox = e.X - routeBounds.X;  // the *new* routeBounds
                oy = e.Y - routeBounds.Y;  // the *new* routeBounds
            }
            else {
                Point p0;
                Point p1; int d = 0;
                if (si >= 0) {
                    // If integral, use that indexed point in link.
                    // Otherwise, interpolation distance from index point to next point.
                    p0 = points[(int)si];
                    p1 = si < pointslen - 1 ? points[(int)si + 1] : p0;
                }
                else {
                    // A negative index counts from the end, so -1 is the last point, and the
                    // neighbor used is the one before it, toward the start.
                    d = pointslen + ((int)si);
                    p0 = points[d];
                    p1 = d > 0 ? points[d - 1] : p0;
                }
                // Coincident points give no direction, so the angle comes from the nearest longer
                // neighbor segment; the margin of 10 in squared distance avoids flipping between
                // nearly equal segments.
                if (p0.EqualsApprox(p1)) {
                    Point pB, pA;
                    if (si >= 0) {
                        pB = si > 0 ? points[(int)si - 1] : p0;
                        pA = si < pointslen - 2 ? points[(int)si + 2] : p1;
                    }
                    else {
                        pB = d < pointslen - 1 ? points[d + 1] : p0;
                        pA = d > 1 ? points[d - 2] : p1;
                    }
                    double ds0 = pB.DistanceSquared(p0);
                    double ds1 = p1.DistanceSquared(pA);
                    if (ds0 > ds1 + 10) {
                        allotangle = si >= 0 ? pB.Direction(p0) : p0.Direction(pB);
                    }
                    else if (ds1 > ds0 + 10) {
                        allotangle = si >= 0 ? p1.Direction(pA) : pA.Direction(p1);
                    }
                    else {
                        allotangle = si >= 0 ? pB.Direction(pA) : pA.Direction(pB);
                    }
                }
                else {
                    allotangle = si >= 0 ? p0.Direction(p1) : p1.Direction(p0);
                }
                if (so != Orientation.None) {
                    nx = Link.ComputeAngle(so, allotangle);
                    child._Angle = nx;
                }
                // The fraction interpolates between the indexed point and its neighbor, relative
                // to the route bounds.
                ox = p0.X + (p1.X - p0.X) * sf - routeBounds.X;
                oy = p0.Y + (p1.Y - p0.Y) * sf - routeBounds.Y;
            }

            // Now that we've measured the child and we have the spot it wants to be placed by,
            // we have to compensate the position for being rotated.
            // In case the element is rotated, we need to find the *transformed* offset,
            // caused by pivoting about the non-origin upper left corner.
            // The formula is quite simple when computing the offsets for the opposite rotation.
            child.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);  // recompute measured bounds
            mea = child.MeasuredBounds;
            // Now we see where the offset relative to unrotated object goes when rotated around origin.
            Rect dr = child.NaturalBounds;
            double extra = 0;
            if (child is Shape childShape) extra = childShape.StrokeWidth;
            double dw = dr.Width + extra;
            double dh = dr.Height + extra;
            t.Reset();
            t.Translate(-mea.X, -mea.Y);  // NOTE: these are supposed to match _Polygon method in Shape where 'extra' is added
            t.Scale(child.Scale, child.Scale);
            // The rotation pivots about the center of the stroke-inclusive box, and Upright45
            // undoes the rotation for angles between 45 and 135 or 225 and 315 so the child stays
            // level.
            t.Rotate(so == Orientation.None ? child.Angle : allotangle, dw / 2, dh / 2);
            // handle Orientation.Plus90 and Orientation.Plus90Upright specifically
            if (so == Orientation.Plus90 || so == Orientation.Plus90Upright) {
                t.Rotate(90, dw / 2, dh / 2);
            }
            if (so == Orientation.Minus90 || so == Orientation.Minus90Upright) {
                t.Rotate(-90, dw / 2, dh / 2);
            }
            if (so == Orientation.Upright45) {
                if (allotangle is > 45 and < 135 || allotangle > 225 && allotangle < 315) {
                    t.Rotate(-allotangle, dw / 2, dh / 2);
                }
            }
            Rect r = new Rect(0, 0, dw, dh);
            sp = Point.SetSpot(r, sa);
            sp = t.TransformPoint(sp);
            // the spot should be zero, but computing a proper Spot would preclude negative angles
            double spx = -sp.X + extra / 2 * child.Scale;
            double spy = -sp.Y + extra / 2 * child.Scale;

            // handle the segment offset
            // Position now relative to the computed link midPoint
            op = off;
            bool isOpx = double.IsNaN(off.X);
            bool isOpy = double.IsNaN(off.Y);
            if (isOpx || isOpy) {  // either or both is NaN, thus not specified
                // Default offsets keep a label 3 units clear of the line beyond half its size.
                double defX = dw / 2 + 3;
                double defY = dh / 2 + 3;
                bool above = allotangle is >= 45 and <= 135;
                bool below = allotangle is >= 225 and <= 315;
                // For a non-rotating child on a steep segment, the X and Y offsets swap so the
                // label sits beside the line instead of on it.
                if (so == Orientation.None && (above || below)) {  // special default offsets
                    // place NaN X or Y offset above or below the link line
                    op.X = isOpy ? defX : off.Y;
                    op.Y = isOpx ? defY : off.X;
                    if (above) {
                        // offset above the line
                        if (!(si >= 0 || double.IsNaN(si) && sf < 0.5)) {
                            if (isOpx) {
                                op.Y = -defY;
                            }
                        }
                    }
                    else if (below) {
                        // offset below the line
                        if (si >= 0 || (double.IsNaN(si) && sf < 0.5)) {
                            if (isOpx) {
                                op.Y = -defY;
                            }
                            if (isOpy) {
                                op.X = -defX;
                            }
                        }
                        else {
                            if (isOpy) {
                                op.X = -defX;
                            }
                        }
                    }
                }
                else {
                    // offset the child label perpendicular to the line
                    if (isOpx) {
                        // Children near the start go forward along the line and those near the end
                        // go backward, so the label stays over the route.
                        if (si >= 0 || (double.IsNaN(si) && sf < 0.5)) {
                            op.X = defX;
                        }
                        else {
                            op.X = -defX;
                        }
                    }
                    if (isOpy) op.Y = -defY;
                    // The offset is given in the child's frame and turned to follow the segment
                    // direction.
                    op = op.Rotate(allotangle);
                }
            }
            else {
                op = op.Rotate(allotangle);
            }
            ox += op.X;
            oy += op.Y;

            // the new measure bounds of the child label
            r = new Rect(ox + spx, oy + spy, mea.Width, mea.Height);
            // Arrange consumes these rects in child order, so every child that reaches here must
            // add exactly one entry.
            cb.Add(r);  // saved for use in Arrange
            newBounds = newBounds.Union(r);
        }

        // check the measured bounds of any label nodes
        if (ad == null) {  // don't need to do this if part is an Adornment
            foreach (Node child in link.LabelNodes) {
                child.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);  // recomputes child.measuredBounds
            }
        }

        // anything that's NaN just gets changed to 0 (avoid NaN for Arrange offset calculations)
        part._Position = new Point(routeBounds.X + newBounds.X, routeBounds.Y + newBounds.Y);
        union = newBounds;  // not necessarily starting at 0,0
        union.Width = double.IsNaN(newBounds.Width) ? 0 : newBounds.Width;
        union.Height = double.IsNaN(newBounds.Height) ? 0 : newBounds.Height;
        panel._Union = union;
    }


    /// <inheritdoc/>
    public override void Arrange(Panel panel, IList<GraphObject> children, Rect union) {
        int elements = children.Count;

        if (!(panel is Adornment) && !(panel is Link)) return;

        Part? part = panel as Part;

        Adornment? ad = part as Adornment;
        Link? link = (ad != null) ? ad.AdornedPart as Link : part as Link;
        if (link == null) return;  // must be a Link part

        // Must match Measure's choice so cb[0] is applied to the same main element.
        Shape? mainElement = (part as Adornment != null) ? null : link.Path;

        List<Rect> cb = (ad != null) ? ad._ChildrenBounds : link._ChildrenBounds;
        if (cb.Count != 0) {
            int idx = 0;
            if (mainElement != null && idx < cb.Count) {
                Rect r = cb[idx];
                idx++;
                mainElement.Arrange(r.X - part._Union.X, r.Y - part._Union.Y, r.Width, r.Height);
            }
            for (int i = 0; i < elements; i++) {
                GraphObject child = children[i];
                if (child == mainElement) continue;
                if (idx < cb.Count) {
                    Rect r = cb[idx];
                    idx++;
                    child.Arrange(r.X - part._Union.X, r.Y - part._Union.Y, r.Width, r.Height);
                }
            }
        }

        // Report on locations of label nodes
        IList<Point> points = link.Points;
        int pointslen = points.Count;
        // Label nodes need a route of at least two points to be placed.
        if (pointslen >= 2) {  // if not well-enough defined, don't bother arranging label nodes
            Link? lab = part as Link;
            if (lab != null) {
                foreach (Node child in lab.LabelNodes) {
                    lab._ArrangeLabelNode(child, pointslen, points);
                }
            }
        }

        // make sure the link's geometry is defined, since the position of the link changed
        if (ad != null) {
            ad.MakeShapeGeometry(false);
        }
        else {
            link.MakeShapeGeometry(false);
        }

        // determine the position, so that computed Bounds are correct
        Point det = part.DetermineOffset(); // probably 0,0
        // The location is recomputed now that the position changed, so computed bounds agree.
        part._Location = new Point(panel.Position.X + det.X, panel.Position.Y + det.Y);
    }


    /// <summary>
    /// Sizes the link path from its geometry bounds, grown by half the stroke width on each side;
    /// does nothing if the measure is still valid.
    /// </summary>
    internal void MeasureLinkPath(Part panel, double width, double height, Shape linkpath) {
        // This could be special-cased on the type of element being measured,
        // since we know object's bounds should be stroke-centered, not fill-centered.

        // But unlike the PanelLayoutPosition positioning,
        // we don't want to include the stroke width for elements in this link position panel.
        // This is because otherwise we'd have to do too many corrections.
        if (!linkpath.InvalidMeasure) return;

        double sw = linkpath.StrokeWidth;
        if (sw == 0) {
            // try to get stroke width information from the adorned object's GetElementOf path
            if (panel is Adornment) {
                Adornment ad = (Adornment)panel;
                // Only an adornment using this same link layout borrows the adorned shape's stroke
                // width when its own is zero.
                if (panel.Type == Instance) {
                    var mainElt = ad.AdornedElement as Shape;
                    if (mainElt != null) sw = mainElt.StrokeWidth;
                }
            }
        }
        sw *= linkpath._Scale;

        // If we have geometry, just use it.
        Link? link = panel as Link;
        if (link != null && link._Geometry != null) {
            Rect r = link.Geometry.Bounds;
            linkpath._MeasureRect(r.X - sw / 2, r.Y - sw / 2, r.Width + sw, r.Height + sw);
        }
        else {
            // might be an Adornment on a "secondary" element of a link, need the link's geometry
            Adornment? ad = panel as Adornment;
            if (ad != null && (ad.AdornedPart as Link)._Geometry != null) {
                Rect r = (ad.AdornedPart as Link)._Geometry.Bounds;
                linkpath._MeasureRect(r.X - sw / 2, r.Y - sw / 2, r.Width + sw, r.Height + sw);
            }
            else {
                // Without geometry the path is sized to the given width and height, still widened
                // by the stroke.
                linkpath._MeasureRect(-(sw / 2), -(sw / 2), width + sw, height + sw);
            }
        }

        linkpath.SetNaturalBounds();
        linkpath.InvalidMeasure = false;
    }
} // end PanelLayoutLink class
