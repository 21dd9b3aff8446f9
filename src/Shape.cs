using System;
using System.Collections.Generic;
using System.Linq;

namespace Northwoods.Go
{
    /// <summary>
    /// Shapes are GraphObjects that have to do with Geometries.
    /// The <see cref="Figure"/> property determines the built-in <see cref="Geometry"/> used for the shape.
    /// Set various other properties to affect the appearance of the shape, such as <see cref="Fill"/> and <see cref="Stroke"/> as with other GraphObjects,
    /// as well as <see cref="StrokeWidth"/>, <see cref="StrokeJoin"/>, <see cref="StrokeCap"/>, <see cref="StrokeMiterLimit"/>, and <see cref="StrokeDashArray"/>.
    /// 
    /// To draw an arrowhead, set <see cref="FromArrow"/> or <see cref="ToArrow"/>.
    /// By default the arrowhead "points" will be exactly at the GraphObject.Position of the GraphObject's location,
    /// which is normally at the very edge of the GraphObject.MeasuredBounds.
    /// Use <see cref="Spot1"/> to indicate where the "primary" arrowhead position should be and <see cref="Spot2"/>
    /// to indicate where the "opposite" position should be in relative coordinates.
    /// When <see cref="Spot1"/> is not equal to <see cref="Spot2"/> the arrowhead (whether on the middle node or on a port) will be aligned
    /// based on the displayed angle between those two spots.
    /// 
    /// Use <see cref="Spot1"/> and <see cref="Spot2"/> to position the shape both for shapes drawn within panels
    /// such as a <see cref="Picture"/> drawn within a <see cref="Panels.Spot"/> and for link arrowheads.
    /// 
    /// Most Shape figures may be parameterized via setting <see cref="Parameter1"/> and/or <see cref="Parameter2"/>.
    /// For example, a Shape with its <see cref="Figure"/> property set to "RoundedRectangle" can have the radii of the rounded corners set by setting <see cref="Parameter1"/>.
    /// 
    /// You can change the resulting geometry of a shape to have it be anything you wish.
    /// The <see cref="Geometry"/> can be the result of calling <see cref="Geometry.Parse"/>.
    /// Set the geometry just once, sharing the resulting Geometry object, because a new instance of <see cref="Geometry"/>
    /// will be created whenever the desired size is different.
    /// 
    /// You can extend the library of built-in figure geometries with your own custom figures using <see cref="DefineFigureGenerator"/>.
    /// </summary>
    public class Shape : GraphObject, PanelLayouts.IGraduatedObject
    {
        /// <summary>
        /// Construct an empty Shape.
        /// </summary>
        public Shape()
            : base()
        {
            // Built-in figure generators and arrowheads are registered once per process, on first
            // construction, so lookups by name succeed.
            if (!Geometry._FiguresInit)
            {
                FigureGenerator.Init();
                Geometry._FiguresInit = true;
            }
            if (!Geometry._ArrowheadsInit)
            {
                Arrowheads.Init();
                Geometry._ArrowheadsInit = true;
            }
        }

        /// <summary>
        /// Construct a Shape of the given figure.
        /// </summary>
        /// <param name="fig"></param>
        public Shape(string fig)
            : this()
        {
            Figure = fig;
        }

        // Static private

        private static readonly Dictionary<String, Geometry> ArrowheadGeometries = new Dictionary<String, Geometry>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<String, Geometry> PresetGeometries = new Dictionary<String, Geometry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A bit in _Flags that stores IsGeometryPositioned.
        /// </summary>
        private const int IsGeometryPositionedFlag = 1048576;

        // Protected

        /// <summary>
        /// This is used by <see cref="Copy"/>.
        /// </summary>
        /// <param name="c"></param>
        [Undocumented]
        protected override void CloneProtected(GraphObject c)
        {
            base.CloneProtected(c);
            Shape copy = (Shape)c;
            // Stroke and graduated settings are copied so the clone can change them independently.
            if (_StrokeSettings != null) copy._StrokeSettings = _StrokeSettings.Copy();
            if (_StrokeDashArray != null) Array.Copy(_StrokeDashArray, copy._StrokeDashArray, _StrokeDashArray.Length);
            if (_GradElementSettings != null) copy._GradElementSettings = _GradElementSettings.Copy();
        }

        /// <summary>
        /// This returned string includes the Shape figure name.
        /// </summary>
        [Undocumented]
        public override string ToString()
        {
            // A shape with no figure is labeled by its arrowhead instead.
            return "Shape(" + (Figure != "None" ? Figure : (ToArrow != "None" ? ToArrow : FromArrow)) + ")#" + GetHashCode().ToString();
        }

        // Non-public

        internal Geometry _Geometry = null;
        private Geometry _SuppliedGeometry = null;  // a Geometry directly supplied by the user as a shape
        private string _Figure = "None";
        private GeometryStretch _GeometryStretch = GeometryStretch.Default;
        private Brush _Fill = "black";
        private Brush _Stroke = "black";
        private double _StrokeWidth = 1;
        private StrokeSettings _StrokeSettings;
        private float[] _StrokeDashArray = null;
        private Spot _Spot1 = Spot.Default;
        private Spot _Spot2 = Spot.Default;
        private double _Parameter1 = double.NaN;
        private double _Parameter2 = double.NaN;

        private Northwoods.Go.PanelLayouts.GradElementSettings _GradElementSettings = null;

        /// <summary>
        /// Draws PathPattern along the outline by flattening the geometry into polylines and
        /// passing each to DrawAlong. Curves are flattened with tolerance 0.5. Each Move starts a
        /// new polyline so separate subpaths are not joined.
        /// </summary>
        private void DrawPathPattern(IDrawingContext context, Diagram diagram)
        {
            // Set up the PathPattern once per draw
            GraphObject pattern = PathPattern;
            // The pattern is measured and arranged once, at its natural size, before drawing all
            // its copies.
            pattern.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
            var mb = pattern.MeasuredBounds;
            pattern.Arrange(0, 0, mb.Width, mb.Height);

            var geo = Geometry;
            context.Save();  // reduce risk of perturbing the diagram rendering state
            context.BeginPath();

            List<Double> arr = new List<Double>();

            if (geo.Type == GeometryType.Line)
            {
                arr.Add(geo.StartX);
                arr.Add(geo.StartY);
                arr.Add(geo.EndX);
                arr.Add(geo.EndY);
                DrawAlong(context, diagram, arr, pattern);
            }
            else if (geo.Type == GeometryType.Path)
            {
                foreach (var pfig in geo.Figures)
                {
                    arr.Clear();
                    arr.Add(pfig.StartX);
                    arr.Add(pfig.StartY);
                    double px = pfig.StartX;
                    double py = pfig.StartY;
                    double nex = px;
                    // nex and ney hold the subpath start, which a closed segment returns to.
                    double ney = py;  // for the closing segement (if any), record the next point, which is the end of the first segment
                    var segs = pfig.Segments;
                    int n = segs.Count;
                    for (int i = 0; i < n; i++)
                    {
                        PathSegment seg = segs[i];
                        SegmentType type = seg.Type;
                        switch (type)
                        {
                            case SegmentType.Move:
                                DrawAlong(context, diagram, arr, pattern);
                                arr.Clear();
                                arr.Add(seg.EndX);
                                arr.Add(seg.EndY);
                                px = seg.EndX;
                                py = seg.EndY;
                                nex = px;
                                ney = py;
                                break;
                            case SegmentType.Line:
                                arr.Add(seg.EndX);
                                arr.Add(seg.EndY);
                                px = seg.EndX;
                                py = seg.EndY;
                                break;
                            case SegmentType.Bezier:
                                Geo.BezierLines(px, py, seg.Point1X, seg.Point1Y, seg.Point2X, seg.Point2Y, seg.EndX, seg.EndY, 0.5, ref arr);
                                px = seg.EndX;
                                py = seg.EndY;
                                break;
                            case SegmentType.QuadraticBezier:
                                Geo.QuadraticBezierLines(px, py, seg.Point1X, seg.Point1Y, seg.EndX, seg.EndY, 0.5, ref arr);
                                px = seg.EndX;
                                py = seg.EndY;
                                break;
                            case SegmentType.Arc:
                                List<List<double>> coords = seg.BuildBeziers(pfig);
                                int len = coords.Count;
                                // When no Bezier pieces are produced, the arc degenerates to its
                                // center point, and the pen moves there.
                                if (len == 0)
                                {
                                    arr.Add(seg.CenterX);
                                    arr.Add(seg.CenterY);
                                    px = seg.CenterX;
                                    py = seg.CenterY;
                                }
                                else
                                {
                                    for (int j = 0; j < len; j++)
                                    {
                                        List<double> crds = coords[j];
                                        Geo.BezierLines(px, py, crds[2], crds[3], crds[4], crds[5], crds[6], crds[7], 0.5, ref arr);
                                        px = crds[6];
                                        py = crds[7];
                                    }
                                }
                                break;
                            case SegmentType.SvgArc:
                                List<List<double>> coordsx = seg.BuildSvgBeziers(pfig, px, py);
                                int lenx = coordsx.Count;
                                if (lenx == 0)
                                {
                                    arr.Add(seg.EndX);
                                    arr.Add(seg.EndY);
                                    px = seg.EndX;
                                    py = seg.EndY;
                                }
                                else
                                {
                                    for (int j = 0; j < lenx; j++)
                                    {
                                        List<double> crds = coordsx[j];
                                        Geo.BezierLines(px, py, crds[2], crds[3], crds[4], crds[5], crds[6], crds[7], 0.5, ref arr);
                                        px = crds[6];
                                        py = crds[7];
                                    }
                                }
                                break;
                        }
                        // A closed segment adds the line back to the subpath start, and the
                        // subpath is drawn immediately. The final DrawAlong then redraws the same
                        // points unless a Move follows.
                        if (seg.IsClosed)
                        {
                            arr.Add(nex);
                            arr.Add(ney);
                            DrawAlong(context, diagram, arr, pattern);
                        }
                    }
                    DrawAlong(context, diagram, arr, pattern);
                }
            }
            else if (geo.Type == GeometryType.Rectangle)
            {
                arr.Add(geo.StartX);
                arr.Add(geo.StartY);
                arr.Add(geo.EndX);
                arr.Add(geo.StartY);
                arr.Add(geo.EndX);
                arr.Add(geo.EndY);
                arr.Add(geo.StartX);
                arr.Add(geo.EndY);
                arr.Add(geo.StartX);
                arr.Add(geo.StartY);
                DrawAlong(context, diagram, arr, pattern);
            }
            else if (geo.Type == GeometryType.Ellipse)
            {
                // Ellipse geometries are converted to one full 360-degree arc so the same Bezier
                // flattening applies. The start point is the rightmost point, at angle 0.
                var pfig = new PathFigure(0, 0, true, true);
                pfig.StartX = geo.EndX;
                pfig.StartY = (geo.StartY + geo.EndY) / 2;
                var seg = new PathSegment(SegmentType.Arc, 0, 0, 0, 0, 0, 0);
                seg.StartAngle = 0;
                seg.SweepAngle = 360;
                seg.CenterX = (geo.StartX + geo.EndX) / 2;
                seg.CenterY = (geo.StartY + geo.EndY) / 2;
                seg.RadiusX = Math.Abs(geo.StartX - geo.EndX) / 2;
                seg.RadiusY = Math.Abs(geo.StartY - geo.EndY) / 2;
                pfig.Add(seg);
                List<List<double>> coords = seg.BuildBeziers(pfig);
                int len = coords.Count;
                if (len == 0)
                {
                    arr.Add(seg.CenterX);
                    arr.Add(seg.CenterY);
                }
                else
                {
                    double px = pfig.StartX;
                    double py = pfig.StartY;
                    for (int j = 0; j < len; j++)
                    {
                        List<double> crds = coords[j];
                        Geo.BezierLines(px, py, crds[2], crds[3], crds[4], crds[5], crds[6], crds[7], 0.5, ref arr);
                        px = crds[6];
                        py = crds[7];
                    }
                }
                DrawAlong(context, diagram, arr, pattern);
            }
            context.Restore();  // revert to original saved 
            // The pattern's drawing may leave state in the context cache, so it is cleared after
            // drawing the copies.
            context.ClearContextCache(false);  // avoid accumulating garbage
        }


        private double ComputeDashLength(GraphObject obj)
        {
            double len = obj.MeasuredBounds.Width;
            Shape shape = obj as Shape;
            if (shape != null) len -= shape.StrokeWidth;
            if (len < 1) len = 1;
            return len;
        }

        // General function for placing a dash or something based on a line path.
        // dashPattern is an array representing line segments, i.e. {x, y, x1, y1, ...}
        private void DrawAlong(IDrawingContext context, Diagram diagram, List<double> arr, GraphObject obj)
        {
            // dashPattern is a list of pairs of numbers - each pair represents a point of the dash pattern in the original object
            int dashPatternLen = arr.Count;

            // dashPattern must have at least 2 points (4 elements) in it!
            if (dashPatternLen < 4) return;

            Rect dashSize = obj.MeasuredBounds;

            // The dash length is at least 1.
            double dashLength = Math.Max(1, dashSize.Width);
            double dashCenterY = dashSize.Height;

            double prevX = arr[0];  // This is the first coord of the dash pattern, but we use it to record the previous coordinate
            double prevY = arr[1];  //  - and likewise this is the second coord

            double curX = 0;
            double curY = 0;

            double deltaX = 0;
            double deltaY = 0;
            double deltaXY = 0;
            double angle = 0;

            double hyp = 0;  // length of hypotenuse

            // table for storing precalculated angles and distances of the line
            var lineTable = new List<double[]>();

            double cumLength = 0;

            // Construct the line table with angles and dash distances for each line segment
            for (int i = 2; i < dashPatternLen; i += 2)  // step 2 twice
            {
                // Get current coordinates within the dash pattern
                curX = arr[i];
                curY = arr[i + 1];
                deltaX = curX - prevX;
                deltaY = curY - prevY;

                // Prevent deltaX from being zero to avoid NaN showing up
                if (deltaX == 0) deltaX = 0.001;

                deltaXY = deltaY / deltaX;
                angle = Math.Atan2(deltaY, deltaX) * 180 / Math.PI;
                hyp = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));

                // Data is added to the lineTable
                lineTable.Add(new double[] { deltaX, angle, deltaXY, hyp });

                // Now we add the length of this segment of the pattern to the total length
                cumLength += hyp;

                prevX = curX;
                prevY = curY;
            }

            // Reset prevX and prevY for reuse
            prevX = arr[0];
            prevY = arr[1];

            // Now distances will be laid out starting with the first line segment
            double segdist = ComputeDashLength(obj);
            double remdist = segdist;
            // hang is half the pattern length. It shifts the first copy so its center, not its
            // edge, is placed along the path.
            double hang = dashLength / 2;

            bool firstSeg = (hang != 0 ? true : false);

            // Keep track of our index in the lines table
            int lineObj = 0;

            // Get information from the current index of the lineTable
            double[] temp = lineTable[lineObj];
            deltaX = temp[0];
            angle = temp[1];
            deltaXY = temp[2];
            hyp = temp[3];

            double remhyp = 0;

            // Draw along each dash, which is always part of a segment of the larger object (the path)
            while (cumLength >= (0.1))
            {
                // remhyp == 0 means the previous step finished a whole spacing, so a fresh spacing
                // begins. The first spacing is shortened by hang.
                if (remhyp == 0) // Need a new dash draw along if-statement
                {
                    // Reset remdist with the remaining pattern portion
                    if (firstSeg)
                    {
                        remdist = segdist;  // reset remdist with the complete pattern
                        remdist -= hang;    // get to the center of the first dash
                        cumLength -= hang;
                        firstSeg = false;
                    }
                    else
                    {
                        remdist = segdist;  // get from the end of normal to the beginning of the next dash
                    }

                    // A zero spacing would never advance the loop, so it is forced to 1.
                    if (remdist == 0)
                    {
                        remdist = 1;
                    }
                }

                // If the number is zero or less this means that the pattern has completed
                if (remdist > cumLength)
                {  // if the user tries to draw more than is left, only draw the remaining part
                    remdist = cumLength;
                    return;
                }
                // When the spacing runs past the current segment, only the rest of that segment is
                // consumed. The remainder is carried onto the next segment and the copy is not
                // drawn until the full spacing is reached.
                if (remdist > hyp)  // if the whole portion must be drawn, a new remainder is calculated to draw on the next line
                {
                    remhyp = remdist - hyp;  //save the rest of the portion
                    remdist = hyp;           //draw what is left
                }
                else
                { // otherwise there is nothing left to draw after this
                    remhyp = 0;
                }

                // Calculating the changes to x and y to draw the next dash
                double changeX = Math.Sqrt((remdist * remdist) / (1 + (deltaXY * deltaXY)));
                if (deltaX < 0)
                {
                    changeX = -changeX;
                }

                // Calculating the coordinates to draw this dash at
                prevX += changeX;
                prevY += deltaXY * changeX;
                // Translate, rotate and center the pattern, then undo the same steps in reverse
                // order. This avoids a save and restore for every copy.
                context.Translate(prevX, prevY);
                context.Rotate(angle);
                context.Translate(-(dashLength / 2), -(dashCenterY / 2));

                // Only draw if there is no remaining hyp left over from last time
                if (remhyp == 0)
                {
                    // Draw the actual dash
                    obj.DrawProtected(context, diagram);
                }

                // Resetting the transform back to normal
                context.Translate((dashLength / 2), (dashCenterY / 2));
                context.Rotate(-angle);
                context.Translate(-prevX, -prevY);

                // Take off the distance of this dash from overall length
                cumLength -= remdist;

                // Take off the distance of this dash from the distance left to draw in this segment
                hyp -= remdist;

                // if there is any portion of a dash remaining, this statement will draw it
                if (remhyp != 0)
                {
                    lineObj++;  // raise the lineTable index by 1 to get to the next index

                    // The remainder ran past the last segment, so the pattern ends there.
                    if (lineObj == lineTable.Count)
                    {
                        return;  // if the object is finished, quit
                    }

                    temp = lineTable[lineObj];
                    deltaX = temp[0];
                    angle = temp[1];
                    deltaXY = temp[2];
                    hyp = temp[3];

                    remdist = remhyp;
                }
            }
        }  // DrawAlong

        /// <summary>
        /// Paints the geometry with the current fill, stroke, dash and shadow settings, then draws
        /// any path pattern over it. Nothing is drawn without a geometry or when both brushes are
        /// null.
        /// </summary>
        internal override void DrawProtected(IDrawingContext context, Diagram diagram)
        {
            Brush stroke = _Stroke;
            Brush fill = _Fill;
            if (stroke == null && fill == null) return;
            Geometry geo = _Geometry;
            if (geo == null) return;

            // The accumulated transform must be applied before setting brushes, because gradient
            // brushes are laid out relative to the natural and actual bounds.
            context.CommitTransform(); // don't lose this accumulated Transform
            Rect rect = ActualBounds;
            Rect natbnds = NaturalBounds;

            // Set up the fill (also considering the Part for gradients)
            if (fill != null) SetBrush(context, fill, true, natbnds, rect);
            Part part = Part;
            // Set up the stroke (also considering the Part for gradients)
            double sw = _StrokeWidth;
            // A zero stroke width on the part's main element is replaced by the part's logical
            // stroke width. Only other elements with width 0 stay unstroked.
            if (stroke != null && sw == 0 && part != null)
            {
                if (IsPanelMain || part.FindMainElement() == this)
                    sw = part.GetLogicalStrokeWidth();
            }
            if (sw == 0) stroke = null;
            double docScale = diagram.Scale * diagram._PixelRatio;
            if (stroke != null && sw != 0)
            {
                SetBrush(context, stroke, false, natbnds, rect);
                context.LineWidth = sw;
                context.LineJoin = StrokeJoin;
                context.LineCap = StrokeCap;
                context.MiterLimit = StrokeMiterLimit;
            }

            bool shadowed = false;
            if (part != null)
            {
                object ds = diagram.GetRenderingHint("drawShadows");
                if (ds is bool && ((bool)ds)) shadowed = part.IsShadowed;
            }

            // fillToo is true when a visible fill is also painted. Then only the fill casts the
            // shadow, and shadows are switched off while stroking so the shadow is not doubled.
            bool fillToo = true;
            if (stroke != null)
            {
                if (fill == null || fill == "transparent") fillToo = false;
            }

            // support for dashed lines
            bool dashed = false;
            float[] dash = StrokeDashArray;
            // The dash pattern is scaled by the stroke width passed here and must be disabled
            // again after drawing, so it does not leak into later elements.
            if (dash != null) { dashed = true; context.EnableDash(dash, StrokeDashOffset, (float)sw); }

            // Now combine geometry with the context
            if (geo.Type == GeometryType.Line)
            {
                context.BeginPath();
                context.MoveTo(geo.StartX, geo.StartY);
                context.LineTo(geo.EndX, geo.EndY);
                if (sw != 0 && stroke != null) context.StrokeContext();
            }
            else if (geo.Type == GeometryType.Rectangle)
            {
                double x1 = geo.StartX;
                double y1 = geo.StartY;
                double x2 = geo.EndX;
                double y2 = geo.EndY;
                // Start and end may be given in either order. Min and Abs normalize them into a
                // positive rectangle.
                double ux = Math.Min(x1, x2);
                double uy = Math.Min(y1, y2);
                double uw = Math.Abs(x2 - x1);
                double uh = Math.Abs(y2 - y1);

                context.BeginPath();
                context.Rect(ux, uy, uw, uh);
                if (fill != null) context.FillContext(fill);
                if (stroke != null)
                {
                    if (fillToo && shadowed) context.ShadowsOff();
                    context.StrokeContext();
                    if (fillToo && shadowed) context.ShadowsOn(docScale);
                }
            }
            else if (geo.Type == GeometryType.Ellipse)
            {
                double x1 = geo.StartX;
                double y1 = geo.StartY;
                double x2 = geo.EndX;
                double y2 = geo.EndY;
                double w = Math.Abs(x2 - x1) / 2;
                double h = Math.Abs(y2 - y1) / 2;
                // Each quadrant is drawn as a cubic Bezier with control points at KAPPA times the
                // radius from its ends, which approximates a quarter ellipse.
                double cx = Math.Min(x1, x2) + w;
                double cy = Math.Min(y1, y2) + h;

                context.BeginPath();
                context.MoveTo(cx, cy - h);
                context.BezierCurveTo(cx + Geo.KAPPA * w, cy - h, cx + w, cy - Geo.KAPPA * h, cx + w, cy);
                context.BezierCurveTo(cx + w, cy + Geo.KAPPA * h, cx + Geo.KAPPA * w, cy + h, cx, cy + h);
                context.BezierCurveTo(cx - Geo.KAPPA * w, cy + h, cx - w, cy + Geo.KAPPA * h, cx - w, cy);
                context.BezierCurveTo(cx - w, cy - Geo.KAPPA * h, cx - Geo.KAPPA * w, cy - h, cx, cy - h);
                context.ClosePath();
                if (fill != null) context.FillContext(fill);
                if (stroke != null)
                {
                    if (fillToo && shadowed)
                    {
                        context.ShadowsOff();
                        context.StrokeContext();
                        context.ShadowsOn(docScale);
                    }
                    else
                    {
                        context.StrokeContext();
                    }
                }
            }
            else if (geo.Type == GeometryType.Path)
            {
                var pfigs = geo.Figures;
                int n = pfigs.Count;
                for (int m = 0; m < n; m++)
                {
                    PathFigure pfig = pfigs[m];
                    context.BeginPath();
                    context.MoveTo(pfig.StartX, pfig.StartY);

                    var segs = pfig.Segments;
                    int len = segs.Count;

                    PathSegment prev = null;

                    for (int i = 0; i < len; i++)  // follow the segments
                    {
                        PathSegment seg = segs[i];
                        SegmentType type = seg.Type;

                        switch (type)
                        {
                            case SegmentType.Move: context.MoveTo(seg.EndX, seg.EndY); break;
                            case SegmentType.Line: context.LineTo(seg.EndX, seg.EndY); break;
                            case SegmentType.Bezier: context.BezierCurveTo(seg.Point1X, seg.Point1Y, seg.Point2X, seg.Point2Y, seg.EndX, seg.EndY); break;
                            case SegmentType.QuadraticBezier: context.QuadraticCurveTo(seg.Point1X, seg.Point1Y, seg.EndX, seg.EndY); break;

                            case SegmentType.Arc:
                                // we need to compute the start angle in terms of the value for a Circle, not for an Ellipse
                                if (seg.RadiusX == seg.RadiusY)
                                {
                                    double oldxa = ((prev != null) ? prev.EndX : pfig.StartX);
                                    double oldya = ((prev != null) ? prev.EndY : pfig.StartY);
                                    double da = Math.PI / 180;
                                    context.Arc(seg.Point1X, seg.Point1Y, seg.RadiusX, da * seg.StartAngle, da * (seg.StartAngle + seg.SweepAngle), seg.SweepAngle < 0, oldxa, oldya);
                                }
                                else
                                {
                                    var coords = seg.BuildBeziers(pfig);
                                    int lenc = coords.Count;
                                    if (lenc == 0)
                                    {
                                        context.LineTo(seg.CenterX, seg.CenterY);
                                    }
                                    else
                                    {
                                        for (int j = 0; j < lenc; j++)
                                        {
                                            List<double> crds = coords[j];
                                            // A line to the first piece's start joins the arc to
                                            // the current point, since the arc need not begin
                                            // where the pen is.
                                            if (j == 0) context.LineTo(crds[0], crds[1]);  // first/before point
                                            context.BezierCurveTo(crds[2], crds[3], crds[4], crds[5], crds[6], crds[7]);
                                        }
                                    }
                                }
                                break;

                            case SegmentType.SvgArc:
                                double oldx = 0;
                                double oldy = 0;
                                var coordsx = new List<List<double>>();  // start with bogus value to appease compiler
                                // After an Arc segment, the current point is the end of its last
                                // Bezier piece, not its EndX/EndY. That point is recomputed so the
                                // SVG arc starts where the previous arc ended.
                                if (prev != null && prev.Type == SegmentType.Arc)
                                {
                                    // read the last point in BuildBeziers - by definition of same path with the discovered endpoint
                                    coordsx = prev.BuildBeziers(pfig);
                                    int lenc = coordsx.Count;
                                    if (lenc == 0)
                                    {
                                        context.LineTo(seg.EndX, seg.EndY);
                                        break;
                                    }
                                    var last = coordsx[lenc - 1];
                                    if (last != null)
                                    {
                                        oldx = last[6];
                                        oldy = last[7];
                                    }
                                }
                                else
                                {
                                    oldx = ((prev != null) ? prev.EndX : pfig.StartX);
                                    oldy = ((prev != null) ? prev.EndY : pfig.StartY);
                                }
                                coordsx = seg.BuildSvgBeziers(pfig, oldx, oldy);
                                int lenx = coordsx.Count;
                                if (lenx == 0)
                                {
                                    context.LineTo(seg.EndX, seg.EndY);
                                }
                                else
                                {
                                    for (int j = 0; j < lenx; j++)
                                    {
                                        List<double> crds = coordsx[j];
                                        // ignore first/before point - should equal the startx,starty
                                        context.BezierCurveTo(crds[2], crds[3], crds[4], crds[5], crds[6], crds[7]);
                                    }
                                }
                                break;
                        }
                        if (seg.IsClosed)
                        {
                            context.ClosePath();
                        }

                        prev = seg;
                    }

                    // draw each figure
                    bool ff = pfig.IsFilled;
                    // With shadows on, figures not marked IsShadowed are painted with shadows off,
                    // and shadows are switched back on afterwards for the next figure.
                    if (shadowed)
                    {
                        if (pfig.IsShadowed)
                        {
                            if (ff && fill != "transparent" && fill != null) context.FillContext(fill);
                            if (stroke != null)
                            {
                                if (ff && fillToo) context.ShadowsOff();
                                context.StrokeContext();
                                if (ff && fillToo) context.ShadowsOn(docScale);
                            }
                        }
                        else
                        {
                            context.ShadowsOff();
                            if (ff && fill != "transparent" && fill != null) context.FillContext(fill);
                            if (stroke != null)
                            {
                                context.StrokeContext();
                            }
                            context.ShadowsOn(docScale);
                        }
                    }
                    else
                    {
                        if (ff && fill != null) context.FillContext(fill);
                        if (stroke != null)
                        {
                            context.StrokeContext();
                        }
                    }
                }
            }

            // reset any dash settings on the context
            if (dashed) context.DisableDash();

            // The path pattern is drawn last, over the fill and stroke.
            if (PathPattern != null) DrawPathPattern(context, diagram);
        }

        /// <summary>
        /// Returns the document point of the given spot of this shape, taking the stroke width into account.
        /// </summary>
        /// <param name="local"></param>
        [Undocumented]
        public override Point GetDocumentPoint(Spot local)
        {
            if (local.IsNoSpot()) Trace.Error("getDocumentPoint Spot must be a real, specific Spot, not: " + local.ToString());
            Rect nb = NaturalBounds;
            double sw = StrokeWidth;
            var pt = new Point(local.X * (nb.Width + sw) - sw / 2 + nb.X + local.OffsetX, local.Y * (nb.Height + sw) - sw / 2 + nb.Y + local.OffsetY);
            pt = AllTransforms.TransformPoint(pt);
            return pt;
        }

        /// <summary>
        /// Returns the bounds of this shape in document coordinates, including the stroke width.
        /// </summary>
        [Undocumented]
        public override Rect GetDocumentBounds()
        {
            Rect nb = NaturalBounds;
            Transform all = AllTransforms;
            var r = new Rect(nb.X, nb.Y, nb.Width, nb.Height);
            double sw = StrokeWidth;
            r = r.Inflate(sw / 2, sw / 2);
            Point pt = new Point(r.X, r.Y).Transform(all);
            var result = new Rect(pt.X, pt.Y, 0, 0);
            pt = new Point(r.Right, r.Y).Transform(all);
            result = result.UnionNoCheck(pt.X, pt.Y, 0, 0);
            pt = new Point(r.Right, r.Bottom).Transform(all);
            result = result.UnionNoCheck(pt.X, pt.Y, 0, 0);
            pt = new Point(r.X, r.Bottom).Transform(all);
            result = result.UnionNoCheck(pt.X, pt.Y, 0, 0);
            return result;
        }

        private protected override bool ContainsProtected(Point p)
        {
            return ContainsProtected(p, false);
        }

        /// <summary>
        /// Hit-tests point p in local coordinates. Only painted parts count: the fill area when
        /// Fill is set and the stroke band when Stroke is set. The precise flag removes the extra
        /// tolerance that lines get.
        /// </summary>
        private protected bool ContainsProtected(Point p, bool precise)
        {
            var geo = Geometry;
            if (geo == null) return false;
            if (Fill == null && Stroke == null) return false;

            Rect geobounds = geo.Bounds;
            double sw = StrokeWidth / 2;
            // lines get a little extra room unless precision is requested
            if (geo.Type == GeometryType.Line && !precise) sw += 2;
            // This quick reject uses the geometry bounds grown by the stroke and two more units
            // before any exact test.
            Rect r = geobounds.Inflate(sw + 2, sw + 2);
            if (!r.Contains(p)) return false;

            double eps = sw + 0.0001;
            if (geo.Type == GeometryType.Line)
            {
                if (Stroke == null) return false;
                // These dot products are negative when p lies beyond either end. Such points are
                // excluded so a line is not hit along its extension.
                double fromEnd = (geo.StartX - geo.EndX) * (p.X - geo.EndX) + (geo.StartY - geo.EndY) * (p.Y - geo.EndY);
                double fromStart = (geo.EndX - geo.StartX) * (p.X - geo.StartX) + (geo.EndY - geo.StartY) * (p.Y - geo.StartY);
                if (fromEnd < 0 || fromStart < 0) return false;
                return Geo.LineContainsPoint(geo.StartX, geo.StartY, geo.EndX, geo.EndY, sw, p.X, p.Y);
            }
            if (geo.Type == GeometryType.Rectangle)
            {
                double x1 = geo.StartX;
                double y1 = geo.StartY;
                double x2 = geo.EndX;
                double y2 = geo.EndY;
                r.X = Math.Min(x1, x2);
                r.Y = Math.Min(y1, y2);
                r.Width = Math.Abs(x2 - x1);
                r.Height = Math.Abs(y2 - y1);
                // Without a fill, the inside of the rectangle shrunk by the stroke is a miss, so
                // only the outline band hits.
                if (Fill == null)
                {
                    // without a fill, only the stroke area counts
                    r = r.Inflate(-eps, -eps);
                    if (r.Contains(p)) return false;
                    r = r.Inflate(eps, eps);
                }
                if (Stroke != null) r = r.Inflate(sw, sw);
                return r.Contains(p);
            }
            if (geo.Type == GeometryType.Ellipse)
            {
                double x1 = geo.StartX;
                double y1 = geo.StartY;
                double x2 = geo.EndX;
                double y2 = geo.EndY;
                double left = Math.Min(x1, x2);
                double top = Math.Min(y1, y2);
                double w = Math.Abs(x2 - x1);
                double h = Math.Abs(y2 - y1);
                double rx = w / 2;
                double ry = h / 2;
                double dx = p.X - (left + rx);
                double dy = p.Y - (top + ry);
                // Without a fill, points inside the ellipse shrunk by the stroke half-width are
                // misses. A shrunk radius at or below zero means the whole shape is stroke-thin
                // and is treated as a miss.
                if (Fill == null)
                {
                    rx -= eps;
                    ry -= eps;
                    if (rx <= 0 || ry <= 0) return false;
                    if ((dx * dx) / (rx * rx) + (dy * dy) / (ry * ry) <= 1) return false;
                    rx += eps;
                    ry += eps;
                }
                if (Stroke != null)
                {
                    rx += eps;
                    ry += eps;
                }
                if (rx <= 0 || ry <= 0) return false;
                return (dx * dx) / (rx * rx) + (dy * dy) / (ry * ry) <= 1;
            }
            if (geo.Type == GeometryType.Path)
            {
                // Without a fill, a path is hit only near its outline within sw. With a fill, the
                // interior also counts, and the stroke counts when wider than 1.
                if (Fill == null) return geo.PathContainsPoint(p.X, p.Y, sw);
                return geo.ContainsPoint(p, sw, StrokeWidth > 1, precise);
            }
            Trace.Error("Unknown Geometry type: " + geo.Type.ToString());
            return false;
        }

        /// <summary>
        /// Computes the geometry size and measured area for the available width and height. The
        /// stroke width sw is added around the geometry, so the geometry itself gets the available
        /// size minus sw.
        /// </summary>
        private protected override void MeasureProtected(double width, double height, double minw, double minh)
        {
            var desired = DesiredSize;
            double sw = _StrokeWidth;
            // Negative available sizes are clamped to zero so later subtractions cannot turn the
            // geometry size negative before the max with zero.
            width = Math.Max(width, 0);
            height = Math.Max(height, 0);

            Rect geobounds;
            if (_SuppliedGeometry != null)
            {
                // With a supplied geometry, its own bounds are the natural size. The built-in
                // figure table is not consulted.
                geobounds = Geometry.Bounds;
            }
            else
            {
                string fig = Figure;
                // Each figure's generator is run once at 100x100 and cached. This gives the
                // figure's natural size and its default stretch, which GetGeometryStretch reads
                // from the same table.
                if (!PresetGeometries.TryGetValue(fig, out Geometry preset))
                {
                    preset = Geo.GeometryGenerators[fig].Invoke(null, 100, 100);
                    PresetGeometries[fig] = preset;
                }
                geobounds = preset.Bounds;
            }

            double geow = geobounds.Width;
            double geoh = geobounds.Height;
            double w = geobounds.Width;
            double h = geobounds.Height;

            // Stretch decides which dimensions follow the available size. A dimension that does
            // not stretch keeps the natural geometry size and its panel minimum is dropped.
            switch (GetEffectiveStretch(true))
            {
                case Stretch.None:
                    minw = 0;
                    minh = 0;
                    break;
                case Stretch.Fill:
                    w = Math.Max(width - sw, 0);
                    h = Math.Max(height - sw, 0);
                    break;
                case Stretch.Horizontal:
                    w = Math.Max(width - sw, 0);
                    minh = 0;
                    break;
                case Stretch.Vertical:
                    minw = 0;
                    h = Math.Max(height - sw, 0);
                    break;
            }

            // An explicit desired size overrides any stretched or natural value.
            if (Util.IsFinite(desired.Width)) w = desired.Width;
            if (Util.IsFinite(desired.Height)) h = desired.Height;

            var max = MaxSize;
            var min = MinSize;
            // Minimums come in including the stroke, so sw is removed to compare them with
            // geometry sizes. Min and max size are then applied.
            minw = Math.Max(minw - sw, min.Width);
            minh = Math.Max(minh - sw, min.Height);
            w = Math.Min(max.Width, w);
            h = Math.Min(max.Height, h);
            // An infinite size (unconstrained measure with stretching) falls back to the natural
            // geometry size, bounded below by the minimum.
            w = Util.IsFinite(w) ? Math.Max(minw, w) : Math.Max(geow, minw);
            h = Util.IsFinite(h) ? Math.Max(minh, h) : Math.Max(geoh, minh);

            var gstretch = GetGeometryStretch();
            switch (gstretch)
            {
                case GeometryStretch.Fill:
                    geow = w;
                    geoh = h;
                    break;
                case GeometryStretch.Uniform:
                    // Uniform stretching scales both dimensions by the smaller ratio, preserving
                    // aspect. For example, a 100x50 geometry in 200x200 scales by 2 to 200x100. A
                    // zero-size geometry gives an infinite or NaN ratio, so the scale resets to 1.
                    double scale = Math.Min(w / geow, h / geoh);
                    if (!Util.IsFinite(scale)) scale = 1;
                    geow *= scale;
                    geoh *= scale;
                    break;
                case GeometryStretch.None:
                    break;
                default:
                    Trace.Error(gstretch.ToString() + " is not a valid geometryStretch.");
                    break;
            }

            if (_SuppliedGeometry != null)
            {
                // Zero sizes are bumped to 0.001 so scaling a supplied geometry never divides by
                // zero.
                if (geow == 0) geow = 0.001;
                if (geoh == 0) geoh = 0.001;
                Geometry scaled = _SuppliedGeometry.ComputeScaledGeometry(geow, geoh);
                // In debug builds the scaled geometry is frozen so any later mutation of it is
                // reported.
                if (Diagram.Debug) scaled.Freeze();
                _Geometry = scaled;
            }
            else if (_Geometry == null || !Geo.IsApproxEqual(_Geometry._InputWidth, width - sw) || !Geo.IsApproxEqual(_Geometry._InputHeight, height - sw))
            {
                _Geometry = MakeGeometry(this, geow, geoh);
            }

            geobounds = _Geometry.Bounds;
            // Under an unconstrained measure the measured area follows the actual geometry bounds,
            // offset by half the stroke. Otherwise it is the computed size plus the stroke,
            // starting at -sw/2.
            if (width == double.PositiveInfinity || height == double.PositiveInfinity)
            {
                _MeasureRect(geobounds.X - sw / 2, geobounds.Y - sw / 2,
                    (width == 0 && geow == 0) ? 0 : geobounds.Width + sw,
                    (height == 0 && geoh == 0) ? 0 : geobounds.Height + sw);
            }
            else
            {
                _MeasureRect(-(sw / 2), -(sw / 2), w + sw, h + sw);
            }

            // Without a real desired size, the natural bounds are the geometry's own bounds. With
            // one, they are the desired size at the origin.
            if (!desired.IsReal())
            {
                _NaturalBounds = geobounds;
                return;
            }
            _NaturalBounds = new Rect(0, 0, desired.Width, desired.Height);
        }

        /// <summary>
        /// Resolves Default into a concrete stretch. Supplied geometries fill their area, while
        /// figures use the stretch recorded in their cached preset. This requires MeasureProtected
        /// to have populated PresetGeometries for the current Figure.
        /// </summary>
        internal GeometryStretch GetGeometryStretch()
        {
            var stretch = GeometryStretch;
            if (_SuppliedGeometry != null)
            {
                if (stretch == GeometryStretch.Default) return GeometryStretch.Fill;
                return stretch;
            }
            if (stretch == GeometryStretch.Default) return PresetGeometries[Figure].DefaultStretch;
            return stretch;
        }

        /// <summary>
        /// Select an object representing the shape's geometry.
        /// </summary>
        public Geometry Geometry
        {
            get
            {
                if (_Geometry != null) return _Geometry;
                return _SuppliedGeometry;
            }
            // Setting a geometry makes it the supplied source. _Geometry then holds a scaled copy
            // after each measure. Null clears both, and the Figure takes over again.
            set
            {
                var old = _Geometry;
                var osup = _SuppliedGeometry;
                if (old == value) return;
                if (value != null)
                {
                    _Geometry = value;
                    _SuppliedGeometry = _Geometry;
                }
                else
                {
                    _Geometry = null;
                    _SuppliedGeometry = null;
                }
                var part = Part;
                // The part's cached maximum miter depends on the geometry and stroke, so it must
                // be reset whenever either changes.
                if (part != null) part.ResetMaxMiter();
                InvalidateMeasure();
                RaiseChanged("Geometry", (old != null) ? (object)old : (object)osup, value);

                // With two-way binding, GeometryString is written back to the data so the model
                // sees the new path.
                if (BindsTwoWay)
                {
                    var p = Part;
                    if (p != null) UpdateSourceBindings(p, "GeometryString");
                }
            }
        }

        /// <summary>
        /// See and set the Geometry for this Shape as a string.
        /// </summary>
        public string GeometryString
        {
            get
            {
                if (Geometry == null) return "";
                return Geometry.ToString(-1);
            }
            set
            {
                // The parsed path is normalized to the origin, and the shape's Position is moved
                // by the removed offset, so the drawing stays where the string placed it.
                Geometry geo = Geometry.Parse(value, false);
                var p = geo.Normalize();
                Geometry = geo;
                Position = new Point(-p.X, -p.Y);
            }
        }

        /// <summary>
        /// Determines whether the Shape's Geometry has been translated so the shape appears in its natural position.
        /// This only applies if the <see cref="Figure"/> has been set to "Path" or there is an explicit <see cref="Geometry"/>.
        /// Default value: false.
        /// </summary>
        public bool IsGeometryPositioned
        {
            get { return (_Flags & IsGeometryPositionedFlag) != 0; }
            set
            {
                var old = (_Flags & IsGeometryPositionedFlag) != 0;
                if (old != value)
                {
                    _Flags ^= IsGeometryPositionedFlag;
                    InvalidateMeasure();
                    RaiseChanged("IsGeometryPositioned", old, value);
                }
            }
        }

        internal void InvalidateGeometry()
        {
            _Geometry = null;
        }

        /// <summary>
        /// Gets or sets the interior Brush of this shape.  Default is Brush.Black.
        /// </summary>
        public Brush Fill
        {
            get { return _Fill; }
            set
            {
                var old = _Fill;
                if (old != value)
                {
                    _Fill = value;
                    InvalidateDraw();
                    RaiseChanged("Fill", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the Brush with which this shape will be stroked.  Default is Brush.Black.
        /// </summary>
        public Brush Stroke
        {
            get { return _Stroke; }
            set
            {
                var old = _Stroke;
                if (old != value)
                {
                    _Stroke = value;
                    InvalidateDraw();
                    RaiseChanged("Stroke", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the width to be used for stroking this shape.  Default is 1.
        /// </summary>
        public double StrokeWidth
        {
            get { return _StrokeWidth; }
            set
            {
                double old = _StrokeWidth;
                if (old != value)
                {
                    if (value >= 0)
                    {
                        _StrokeWidth = value;
                        InvalidateMeasure();
                        var part = Part;
                        if (part != null) part.ResetMaxMiter();
                        RaiseChanged("StrokeWidth", old, value);
                    }
                    else
                    {
                        Trace.RangeError(value, "value >= 0", typeof(Shape), "StrokeWidth");
                    }
                }
            }
        }
        internal override double _GetStrokeWidth()
        {
            return _StrokeWidth;
        }

        /// <summary>
        /// Gets or sets how the end of this shape's stroked lines should be drawn.  Default is LineCap.Butt.
        /// </summary>
        public LineCap StrokeCap
        {
            get
            {
                if (_StrokeSettings == null) return LineCap.Butt;
                return _StrokeSettings._StrokeCap;
            }
            set
            {
                LineCap old = StrokeCap;
                if (old != value)
                {
                    if (_StrokeSettings == null) _StrokeSettings = new StrokeSettings();
                    _StrokeSettings._StrokeCap = value;
                    InvalidateDraw();
                    RaiseChanged("StrokeCap", old, value);
                }
            }
        }
        /// <summary>
        /// Gets or sets how the joins between this shape's stroked segments should be drawn.  Default is LineJoin.Miter.
        /// </summary>
        public LineJoin StrokeJoin
        {
            get
            {
                if (_StrokeSettings == null) return LineJoin.Miter;
                return _StrokeSettings._StrokeJoin;
            }
            set
            {
                LineJoin old = StrokeJoin;
                if (old != value)
                {
                    if (_StrokeSettings == null) _StrokeSettings = new StrokeSettings();
                    _StrokeSettings._StrokeJoin = value;
                    InvalidateDraw();
                    RaiseChanged("StrokeJoin", old, value);
                }
            }
        }
        /// <summary>
        /// Gets or sets the limit on the size of a miter join expressed as a ratio of the linewidth.  Default value is 10.
        /// </summary>
        public double StrokeMiterLimit
        {
            get
            {
                if (_StrokeSettings == null) return 10;
                return _StrokeSettings._StrokeMiterLimit;
            }
            set
            {
                double old = StrokeMiterLimit;
                if (old != value)
                {
                    if (Diagram.Debug && !Util.IsFinite(value)) Trace.NumberError(value, "StrokeMiterLimit");
                    if (value >= 1)
                    {
                        if (_StrokeSettings == null) _StrokeSettings = new StrokeSettings();
                        _StrokeSettings._StrokeMiterLimit = value;
                        InvalidateDraw();
                        var part = Part;
                        if (part != null) part.ResetMaxMiter();
                        RaiseChanged("StrokeMiterLimit", old, value);
                    }
                    else
                    {
                        if (Diagram.Debug) Trace.RangeError(value, "value >= 1", "Shape.StrokeMiterLimit:value");
                    }
                }
            }
        }
        /// <summary>
        /// Gets or sets an array that determines whether the stroke of a shape should be drawn normally or dashed.  Default is null.
        /// </summary>
        /// <remarks>
        /// This array is a sequence of doubles that will be used in sequence to alternately draw opaque and transparent segments of the stroke.
        /// For example, 'stroke-dasharray="5,5,10,5"' would cause a path or shape to be drawn 
        /// with stroke segments of 5 units, blank segments of 5 units, 
        /// stroke segments of 10 units, and blank segments of 5 units; 
        /// the entire sequence would be repeated along the length of the path or shape. 
        /// All of the units are expressed in user space units of the diagram's coordinate system (and are not affected by DiagramScale).
        /// </remarks>
        public float[] StrokeDashArray
        {
            get { return _StrokeDashArray; }
            set
            {
                float[] old = _StrokeDashArray;
                if (old != value)
                {
                    // validate the array by summing up its lengths; must be all non-negative numbers
                    if (value != null)
                    {
                        int n = value.Length;
                        double sum = 0;
                        for (int i = 0; i < n; i++)
                        {
                            var d = value[i];
                            if (Diagram.Debug && d < 0 || !Util.IsFinite(d))
                                Trace.Error("StrokeDashArray:value " + d.ToString() + " at index " + i.ToString() + " must be a positive number or zero.");
                            sum += d;
                        }
                        // A dash array that sums to zero would draw nothing. It is treated as
                        // solid, the same as null, and if the value is already null no change is
                        // raised.
                        if (sum == 0)
                        {  // treat all-zeroes as the same as null
                            if (old == null) return;
                            value = null;
                        }
                    }
                    _StrokeDashArray = value;
                    InvalidateDraw();
                    RaiseChanged("StrokeDashArray", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets an offset from the beginning of the dash array pattern where the dash array is start.
        /// </summary>
        public float StrokeDashOffset
        {
            get
            {
                if (_StrokeSettings == null) return 0f;
                return _StrokeSettings._StrokeDashOffset;
            }
            set
            {
                float old = StrokeDashOffset;
                if (old != value)
                {
                    if (value >= 0)
                    {
                        if (_StrokeSettings == null) _StrokeSettings = new StrokeSettings();
                        _StrokeSettings._StrokeDashOffset = value;
                        InvalidateDraw();
                        RaiseChanged("StrokeDashOffset", old, value);
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the string naming the generator for the built-in geometric figure to be drawn by this Shape.
        /// </summary>
        /// <remarks>
        /// The default value is "None", which means an empty Geometry.
        /// For a Shape with stretch (sizing) set to something other than None, 
        /// this figure will be made to fit the desired stretch size.  The figure 
        /// may be stretched as well, usually occurs only with strings for "To..."
        /// and "From..." Arrow heads were 'pointing' is much more important than
        /// the other dimensions.  Certain figures can be adjusted with the 'Parameter1'.
        /// Right now, the figures that take this are "RoundedRectangle", "Grid", and
        /// "TriangleUp" - if a parameter other than the default is not specified, that
        /// value will be used in the adjustments.
        /// </remarks>
        public string Figure
        {
            get { return _Figure; }
            set
            {
                string old = _Figure;
                // Figure names compare case-insensitively, so a change in case alone is not a
                // change.
                if (String.Equals(old, value, StringComparison.OrdinalIgnoreCase)) return;
                // An unknown name is reported but still stored. Measuring with it will then fail
                // at the generator lookup.
                if (!Geo.GeometryGenerators.ContainsKey(value)) Trace.Error("Unknown Shape.Figure:" + value);
                var part = Part;
                if (part != null) part.ResetMaxMiter();
                _Figure = value;
                // Choosing a figure discards any supplied geometry and the current built geometry
                // so MeasureProtected rebuilds it.
                _SuppliedGeometry = null;
                InvalidateGeometry();
                InvalidateMeasure();
                RaiseChanged("Figure", old, value);
            }
        }

        /// <summary>
        /// Gets or sets the string naming the predefined figure of an arrowhead for "to" endpoints of this Shape.
        /// </summary>
        /// <remarks>
        /// The default value is "None" but many names are predefined such as "Standard".
        /// When defining your own arrowheads geometries with <see cref="DefineArrowheadGeometry"/>, the name can
        /// be any keyword that you want.
        /// 
        /// An arrowhead geometry may also be computed when given a "ArrowheadHeight" number.  
        /// If <see cref="FromArrow"/> is set with something like "OpenTriangle10" 
        /// (a string whose last characters are a number) a corresponding geometry will be created 
        /// with an ArrowheadHeight of 10 and memoized as "OpenTriangle10" for future access.
        /// The original style name, such as "OpenTriangle", should have already been defined with the path Geometry.
        /// </remarks>
        public string ToArrow
        {
            get
            {
                if (_LinkElementSettings == null) return "None";
                return _LinkElementSettings._ToArrow;
            }
            set
            {
                string old = ToArrow;
                if (String.Equals(old, value, StringComparison.OrdinalIgnoreCase)) return;
                // Arrowhead names are checked with _ArrowheadExists, which also parses and caches
                // a stock arrowhead on first use.
                if (!_ArrowheadExists(value)) Trace.Error("Unknown Shape.ToArrow: " + value);
                if (_LinkElementSettings == null) _LinkElementSettings = new LinkElementSettings();
                _LinkElementSettings._ToArrow = value;
                _SuppliedGeometry = null;
                InvalidateGeometry();
                InvalidateMeasure();
                _SetArrowheadPath();
                RaiseChanged("ToArrow", old, value);
            }
        }

        /// <summary>
        /// Gets or sets the string naming the predefined figure of an arrowhead for "from" endpoints of this Shape.
        /// </summary>
        /// <remarks>
        /// The default value is "None" but many names are predefined such as "Standard".
        /// When defining your own arrowheads geometries with <see cref="DefineArrowheadGeometry"/>, the name can
        /// be any keyword that you want.
        /// 
        /// An arrowhead geometry may also be computed when given a "ArrowheadHeight" number.  
        /// If <see cref="FromArrow"/> is set with something like "OpenTriangle10" 
        /// (a string whose last characters are a number) a corresponding geometry will be created 
        /// with an ArrowheadHeight of 10 and memoized as "OpenTriangle10" for future access.
        /// The original style name, such as "OpenTriangle", should have already been defined with the path Geometry.
        /// </remarks>
        public string FromArrow
        {
            get
            {
                if (_LinkElementSettings == null) return "None";
                return _LinkElementSettings._FromArrow;
            }
            set
            {
                string old = FromArrow;
                if (String.Equals(old, value, StringComparison.OrdinalIgnoreCase)) return;
                if (!_ArrowheadExists(value)) Trace.Error("Unknown Shape.FromArrow: " + value);
                if (_LinkElementSettings == null) _LinkElementSettings = new LinkElementSettings();
                _LinkElementSettings._FromArrow = value;
                _SuppliedGeometry = null;
                InvalidateGeometry();
                InvalidateMeasure();
                _SetArrowheadPath();
                RaiseChanged("FromArrow", old, value);
            }
        }

        /// <summary>
        /// Keeps the arrowhead's link alignment in step with its names. A ToArrow sits at the last
        /// segment aligned on its right edge. A FromArrow sits at the first segment aligned on the
        /// mirrored spot. ToArrow takes precedence when both are set.
        /// </summary>
        private void _SetArrowheadPath()
        {  // assume ArrowheadHeight has already been set; this avoids verifying that the arrowhead exists
            var diag = Diagram;
            // During undo or redo, the alignment properties are restored by their own recorded
            // changes. Recomputing them here would record extra edits.
            if (diag != null && diag.UndoManager.IsUndoingRedoing) return; // ignore if undo/redo is in progress
            // Changing these properties could affect the Shape's alignmentFocus, which ought to be kept in sync.
            // Setting the alignmentFocus could also affect the segmentOrientation.
            // Setting the segmentOrientation could also affect the segmentIndex of a link's ArrowheadPath.
            SegmentOrientationAlong();
            // get or set the alignmentFocus Spot of this Shape depending on the setting being or not being "None"
            Spot defaultAlignmentFocus = Spot.Right;
            if (!String.Equals(ToArrow, "None", StringComparison.OrdinalIgnoreCase))
            {
                SegmentIndex = -1;
                AlignmentFocus = defaultAlignmentFocus;
            }
            else if (!String.Equals(FromArrow, "None", StringComparison.OrdinalIgnoreCase))
            {
                SegmentIndex = 0;
                // This mirrors the default focus horizontally. Spot.Right becomes x = 1 - 1 = 0,
                // the left edge, so a from-arrow points backwards.
                AlignmentFocus = new Spot(1 - defaultAlignmentFocus.X, defaultAlignmentFocus.Y);
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="Spot"/> representing a location in this GraphObject's bounds that
        /// is the primary position of this Shape.
        /// </summary>
        public Spot Spot1
        {
            get { return _Spot1; }
            set
            {
                var old = _Spot1;
                if (old != value)
                {
                    _Spot1 = value;
                    InvalidateMeasure();
                    RaiseChanged("Spot1", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="Spot"/> representing a location in this GraphObject's bounds that
        /// is a secondary position of this Shape.
        /// For example, this can orient arrowheads depending on the difference between Spot1 and Spot2.
        /// </summary>
        public Spot Spot2
        {
            get { return _Spot2; }
            set
            {
                var old = _Spot2;
                if (old != value)
                {
                    _Spot2 = value;
                    InvalidateMeasure();
                    RaiseChanged("Spot2", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the first parameter used by some predefined figures to adjust the shape.
        /// For example, this is used for the radius of the corners on a "RoundedRectangle",
        /// the middle modulation of an arrowhead "BackwardTriangle", and to control the number of grid lines in a "Grid".
        /// </summary>
        public double Parameter1
        {
            get { return _Parameter1; }
            set
            {
                double old = _Parameter1;
                if (old != value)
                {
                    _Parameter1 = value;
                    InvalidateGeometry();
                    InvalidateMeasure();
                    RaiseChanged("Parameter1", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets a second parameter used by some predefined figures to adjust the shape.
        /// </summary>
        public double Parameter2
        {
            get { return _Parameter2; }
            set
            {
                double old = _Parameter2;
                if (old != value)
                {
                    _Parameter2 = value;
                    InvalidateGeometry();
                    InvalidateMeasure();
                    RaiseChanged("Parameter2", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the "natural" bounds of the graph object.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This may change during the layout/measure of the model.
        /// This may change how the framework sizes and positions the graph object
        /// when it has the opportunity to stretch to fill a preferred size.
        /// Initially this is the bounds of this object (from 0,0 to [Actual]<see cref="Width"/>,[Actual]<see cref="Height"/>).
        /// If the Width and Height are specified as NaN, the framework may change the Width or Height
        /// just for this instance.
        /// </para>
        /// <para>
        /// This should only be accessed or modified when the system is
        /// measuring/arranging the graph object or when inside
        /// <see cref="ArrangeProtected(double, double, double, double)"/> or <see cref="MeasureProtected(double, double, double, double)"/>.
        /// This should not be inspected or modified when using the API or
        /// if <see cref="MeasureValid"/> is false -- instead,
        /// inspect or modify the appropriate instance of this class in the model, such as <see cref="Panel.Elements"/>.
        /// </para></remarks>
        public override Rect NaturalBounds
        {
            get { return _NaturalBounds; }
        }
        /// <summary>
        /// This mirrors the end of MeasureProtected. Geometry bounds are used without a real
        /// desired size, and the desired size at the origin is used otherwise.
        /// </summary>
        internal void SetNaturalBounds()
        {
            var desired = DesiredSize;
            if (!desired.IsReal() && _Geometry != null)
            {
                var b = _Geometry.Bounds;
                _NaturalBounds = b;
                return;
            }
            _NaturalBounds = new Rect(0, 0, desired.Width, desired.Height);
        }

        /// <summary>
        /// Gets or sets the path pattern that will be repeated along the path (figure) of this Shape during drawing.
        /// </summary>
        /// <remarks>
        /// To use this property, you must first set the <see cref="Figure"/> to "Path" or set the <see cref="Geometry"/> to whatever Geometry you want,
        /// and then set this property to a visual element (such as a Shape and so on) that will get repeated automatically.
        /// </remarks>
        public GraphObject PathPattern
        {
            get
            {
                if (_StrokeSettings == null) return null;
                return _StrokeSettings._PathPattern;
            }
            set
            {
                var old = PathPattern;
                if (old != value)
                {
                    if (_StrokeSettings == null) _StrokeSettings = new StrokeSettings();
                    _StrokeSettings._PathPattern = value;
                    InvalidateDraw();
                    RaiseChanged("PathPattern", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the way that this shape may stretch and scale in order to fill the available space determined by the <see cref="Panel"/> type
        /// and position alignment. 
        /// </summary>
        /// <remarks>
        /// Default value is GeometryStretch.Default, which indicates "fill" for shapes whose <see cref="Figure"/> is "None" or unknown
        /// (for example, if only an explicit <see cref="Geometry"/> is supplied),
        /// and otherwise the value in that figure's Geometry (which is "fill" for most figures).
        /// The GeometryStretch will apply to any explicitly set <see cref="Geometry"/>.
        /// </remarks>
        public GeometryStretch GeometryStretch
        {
            get { return _GeometryStretch; }
            set
            {
                var old = _GeometryStretch;
                if (old != value)
                {
                    _GeometryStretch = value;
                    InvalidateMeasure();
                    RaiseChanged("GeometryStretch", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets an integer greater than zero, specifying the number of elements to jump in this <see cref="Panel"/> when trying 
        /// to graduate an object when rendering this graduated Panel.
        /// </summary>
        public int Interval
        {
            get
            {
                if (_GradElementSettings == null) return 1;
                return _GradElementSettings._Interval;
            }
            set
            {
                int old = Interval;
                if (old != value && value != 0)
                {
                    if (_GradElementSettings == null) _GradElementSettings = new PanelLayouts.GradElementSettings();
                    _GradElementSettings._Interval = value;
                    var diagram = Diagram;
                    if (diagram != null && Panel == diagram.Grid) diagram._UpdateBackgroundGrid(null);
                    InvalidateMeasure();
                    var pnl = Panel;
                    if (pnl != null) pnl.GraduatedIntervals = null;
                    RaiseChanged("Interval", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets a function used to skip elements in this <see cref="Panel"/> while trying to graduate objects when rendering a graduated Panel.
        /// </summary>
        public System.Func<double, GraphObject, bool> GraduatedSkip
        {
            get
            {
                if (_GradElementSettings == null) return null;
                return _GradElementSettings._GraduatedSkip;
            }
            set
            {
                var old = GraduatedSkip;
                if (old != value)
                {
                    if (_GradElementSettings == null) _GradElementSettings = new PanelLayouts.GradElementSettings();
                    _GradElementSettings._GraduatedSkip = value;
                    InvalidateMeasure();
                    RaiseChanged("GraduatedSkip", old, value);
                }
            }
        }

        // Protected:

        private protected override void ArrangeProtected(double fx, double fy, double fw, double fh)
        {
            CommonArrange(fx, fy, fw, fh);
        }

        // Non-public

        // Figure code

        internal static Geometry MakeGeometry(Shape shape, double w, double h)
        {
            double epsilon = 0.00001;  // geometry should not exceed requested size by more than this amount
            Geometry geo = null;
            if (shape.ToArrow != "None")
            {
                geo = ArrowheadGeometries[shape.ToArrow];
            }
            else if (shape.FromArrow != "None")
            {
                geo = ArrowheadGeometries[shape.FromArrow];
            }
            else
            {
                geo = Geo.GeometryGenerators[shape.Figure].Invoke(shape, w, h);
                geo._InputWidth = w;
                geo._InputHeight = h;
            }
            // A null result from a generator falls back to a rectangle, so callers always receive
            // a geometry.
            if (geo == null)
            {
                geo = Geo.GeometryGenerators["rectangle"].Invoke(shape, w, h);  // but return something
            }
            if (Diagram.Debug)
            {
                // Generators must stay within the requested size. epsilon allows for
                // floating-point rounding.
                if (geo.Bounds.Width > w + epsilon || geo.Bounds.Height > h + epsilon)
                {
                    Trace.Error("Geometry made with figure \"" + shape.Figure + "\" has bounds " + geo.Bounds.ToString() +
                        " that are too large for the given size (" + w.ToString() + "," + h.ToString() + "). See documentation for Shape.DefineFigureGenerator.");
                }
            }
            return geo;
        }

        /// <summary>
        /// Gets a read-only version of the internal dictionary of figure name strings and their generator functions.
        /// </summary>
        /// <returns></returns>
        public static IReadOnlyDictionary<String, Func<Shape, double, double, Geometry>> GetFigureGenerators()
        {
            // build a read-only version of the figures each time this function is called
            var copy = new Dictionary<String, Func<Shape, double, double, Geometry>>(Geo.GeometryGenerators, StringComparer.OrdinalIgnoreCase);
            // A new dictionary is returned each call, so callers cannot change the registry
            // through it, but the generators themselves are shared.
            return copy;
        }

        /// <summary>
        /// Define a named figure used when this shape has its <see cref="Figure"/> set to name.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="func"></param>
        public static void DefineFigureGenerator(string name, Func<Shape, double, double, Geometry> func)
        {
            if (name == "" || String.Equals(name, "None", StringComparison.OrdinalIgnoreCase))
            {
                // The error is reported, but registration still proceeds under that name.
                Trace.Error("Parameter 'name' must not be empty or None");
            }
            Geo.GeometryGenerators[name] = func;
        }

        /// <summary>
        /// Define a synonym name for a figure generator already registered with the library.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="synonym"></param>
        public static void DefineFigureGenerator(string name, string synonym)
        {
            if (synonym == "" || String.Equals(synonym, "None", StringComparison.OrdinalIgnoreCase))
            {
                Trace.Error("Parameter 'synonym' must not be empty or None");
            }
            if (name == "" || String.Equals(name, "None", StringComparison.OrdinalIgnoreCase))
            {
                Trace.Error("Parameter 'name' must not be empty or None");
            }
            // The synonym shares the same generator delegate. Later redefining either name does
            // not affect the other.
            var copy = Geo.GeometryGenerators[synonym];
            Geo.GeometryGenerators[name] = copy;
        }


        /// <summary>
        /// Get a read-only version of the internal dictionary of arrowhead name strings and their corresponding Geometries.
        /// </summary>
        /// <returns></returns>
        public static IReadOnlyDictionary<String, Geometry> GetArrowheadGeometries()
        {
            // make sure all stock arrow heads are available in the internal table
            foreach (var pair in Geo.ArrowheadGeometryStrings)
            {
                if (!ArrowheadGeometries.ContainsKey(pair.Key))
                {
                    Geometry g = Geometry.Parse(pair.Value, false);
                    ArrowheadGeometries[pair.Key] = g;
                }
            }
            // build a read-only version of the figures each time this function is called
            var copy = new Dictionary<String, Geometry>(ArrowheadGeometries, StringComparer.OrdinalIgnoreCase);
            return copy;
        }

        /// <summary>
        /// Define an arrowhead geometry by name, so that it can be referenced by setting
        /// ToArrow or FromArrow.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="geo"></param>
        public static void DefineArrowheadGeometry(string name, Geometry geo)
        {
            if (name == "" || String.Equals(name, "None", StringComparison.OrdinalIgnoreCase))
            {
                Trace.Error("Parameter 'name' must not be empty or None");
            }
            ArrowheadGeometries[name] = geo;
        }

        /// <summary>
        /// Define an arrowhead geometry from a string by name, so that it can be referenced by setting
        /// ToArrow or FromArrow.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="pathstr"></param>
        public static void DefineArrowheadGeometry(string name, string pathstr)
        {
            if (name == "" || String.Equals(name, "None", StringComparison.OrdinalIgnoreCase))
            {
                Trace.Error("Parameter 'name' must not be empty or None");
            }
            ArrowheadGeometries[name] = Geometry.Parse(pathstr, false);
        }

        /// <summary>
        /// Returns true for "None", for a registered geometry, or for a stock arrowhead string,
        /// which is parsed and registered on first lookup.
        /// </summary>
        private static bool _ArrowheadExists(string name)
        {
            if (String.Equals(name, "None", StringComparison.OrdinalIgnoreCase)) return true;
            Geometry g = null;
            if (!ArrowheadGeometries.TryGetValue(name, out g))
            {
                string pathstr = null;
                if (Geo.ArrowheadGeometryStrings.TryGetValue(name, out pathstr))
                {
                    g = Geometry.Parse(pathstr, false);
                    ArrowheadGeometries[name] = g;
                    return true;
                }
            }
            if (g != null) return true;
            return false;
        }

        /// <summary>
        /// This is half the stroke width times the miter limit, scaled to the document. For
        /// example, width 2, limit 10 and scale 1 give 10.
        /// </summary>
        internal double ComputeMiterLength()
        {
            return _StrokeWidth / 2 * StrokeMiterLimit * GetDocumentScale();
        }


        /// <summary>
        /// Finds the intersection of the document-space segment p1-p2 with this shape's outline,
        /// nearest to p1, and returns it in document coordinates. The inverse of Transform is built
        /// by hand so the segment can be tested in local geometry coordinates.
        /// </summary>
        internal override bool GetNearestIntersectionPoint2(double p1x, double p1y, double p2x, double p2y, out Point result)
        {
            var mat = Transform;
            // This is the inverse of a 2x3 affine matrix. det is the reciprocal of the 2x2
            // determinant, so a singular transform (zero scale) produces infinities here.
            double det = 1 / (mat.M11 * mat.M22 - mat.M12 * mat.M21);
            double a11 = mat.M22 * det;
            double a12 = -mat.M12 * det;
            double a21 = -mat.M21 * det;
            double a22 = mat.M11 * det;
            // b1 and b2 are the translation part of the inverse, equal to -A^-1 * (Dx,Dy).
            double b1 = det * (mat.M21 * mat.Dy - mat.M22 * mat.Dx);
            double b2 = det * (mat.M12 * mat.Dx - mat.M11 * mat.Dy);
            // here is the transformed segment endpoints in local coordinates
            var start_x = p1x * a11 + p1y * a21 + b1;
            var start_y = p1x * a12 + p1y * a22 + b2;
            var end_x = p2x * a11 + p2y * a21 + b1;
            var end_y = p2x * a12 + p2y * a22 + b2;

            double w2 = _StrokeWidth / 2;
            var geo = _Geometry;
            // The geometry may not have been built yet when this is queried before layout. An
            // unconstrained measure creates it at its natural size.
            if (geo == null)
            {
                Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
                geo = _Geometry;
            }
            Rect geobounds = geo.Bounds;
            bool answered = false;
            result = new Point();

            if (geo.Type == GeometryType.Line)
            {
                // A thin line is treated as one-dimensional. A wider stroke is tested as the four
                // edges of a rectangle around the line, so a hit on the stroke's outer edge is
                // found.
                if (StrokeWidth <= 1.5)
                {
                    answered = Geo.NearestIntersectionOnLine(geo.StartX, geo.StartY, geo.EndX, geo.EndY, start_x, start_y, end_x, end_y, out result);
                }
                else
                {
                    // because 1-D line may not intersect when stroke-width is wide. Draw a rect around line to check
                    double offx = 0;  // x value to offset the polygon parallel to the line
                    double offy = 0;  // y value to offset the polygon parallel to the line
                    if (geo.StartX == geo.EndX)
                    {  // special case a vertical line
                        offx = w2; offy = 0;
                    }
                    else
                    {  // all other cases
                        // The offset (offx,offy) has length w2. offy = w2/sqrt(1+m^2) and offx =
                        // offy*m give a vector of length w2 along (m,1). For a horizontal line
                        // (m=0) the offset is (0,w2), straight up and down.
                        double slope = (geo.EndY - geo.StartY) / (geo.EndX - geo.StartX);
                        offy = w2 / Math.Sqrt(1 + slope * slope);
                        offx = offy * slope;
                    }
                    // now check intersection in directions away from line
                    var points = new List<Point>();
                    var temp = new Point();
                    if (Geo.NearestIntersectionOnLine(geo.StartX + offx, geo.StartY + offy, geo.EndX + offx, geo.EndY + offy, start_x, start_y, end_x, end_y, out temp))
                    {
                        points.Add(temp);
                    }
                    temp = new Point();
                    if (Geo.NearestIntersectionOnLine(geo.StartX - offx, geo.StartY - offy, geo.EndX - offx, geo.EndY - offy, start_x, start_y, end_x, end_y, out temp))
                    {
                        points.Add(temp);
                    }
                    temp = new Point();
                    if (Geo.NearestIntersectionOnLine(geo.StartX + offx, geo.StartY + offy, geo.StartX - offx, geo.StartY - offy, start_x, start_y, end_x, end_y, out temp))
                    {
                        points.Add(temp);
                    }
                    temp = new Point();
                    if (Geo.NearestIntersectionOnLine(geo.EndX + offx, geo.EndY + offy, geo.EndX - offx, geo.EndY - offy, start_x, start_y, end_x, end_y, out temp))
                    {
                        points.Add(temp);
                    }
                    // Of the up to four edge hits, the one closest to the segment start is kept,
                    // compared by squared distance.
                    int len = points.Count;
                    if (len == 0) return false;
                    answered = true;
                    var mindist = double.PositiveInfinity;
                    for (int i = 0; i < len; i++)
                    {
                        var p = points[i];
                        var dist = (p.X - start_x) * (p.X - start_x) + (p.Y - start_y) * (p.Y - start_y);
                        if (dist < mindist)
                        {
                            mindist = dist;
                            result.X = p.X;
                            result.Y = p.Y;
                        }
                    }
                }
            }
            else if (geo.Type == GeometryType.Rectangle)
            {
                // The rectangle is inflated by half the stroke width so the intersection lands on
                // the outer edge of the stroke.
                answered = Geo.GetNearestLineRectIntersection(geobounds.X - w2, geobounds.Y - w2, geobounds.X + geobounds.Width + w2, geobounds.Y + geobounds.Height + w2, start_x, start_y, end_x, end_y, out result);
            }
            else if (geo.Type == GeometryType.Ellipse)
            {
                var rect = new Rect(geobounds.X, geobounds.Y, geobounds.Width, geobounds.Height).Inflate(w2, w2);
                answered = NearestIntersectionOnEllipse(rect, start_x, start_y, end_x, end_y, ref result);
            }
            else if (geo.Type == GeometryType.Path)
            {
                var lastx = 0.0;
                var lasty = 0.0;
                var x = 0.0;
                var y = 0.0;
                Point temp = default;

                // endpoints are relative to bounds.
                var sx = end_x - start_x;
                var sy = end_y - start_y;
                // Reset the sqrDist to the mindist to avoid having to sort
                var dist = sx * sx + sy * sy;
                // For a geo to be filled the startpoint must be within the shape
                var fstart_x = start_x;
                var fstart_y = start_y;

                // If the segment starts inside a filled path, rays cast from there would hit inner
                // edges first. The start is instead moved backwards along the segment direction
                // until it leaves the geometry bounds.
                if (dist > 0 && geobounds.Contains(fstart_x, fstart_y))
                {
                    //We now maybe have a case to go outside the shape to find a good sx and sy
                    temp.X = fstart_x;
                    temp.Y = fstart_y;
                    if (Contains(temp))
                    {
                        // the cast ray to get direction based on is from outside shape to end of link 
                        // the length of sx and sy < 1 don't produce good results so we need to increase them
                        if (sx != 0 && Math.Abs(sx) < 0.5)
                        {
                            sy *= 0.5 / sx;
                            sx = 0.5;
                        }
                        else if (sy != 0 && Math.Abs(sy) < 0.5)
                        {
                            sx *= 0.5 / sy;
                            sy = 0.5;
                        }
                        // Calculate the fStart by continously increase the value with a factor until we are outside the shape
                        fstart_x -= sx;
                        fstart_y -= sy;
                        // This terminates only because (sx,sy) is nonzero, which is guaranteed by
                        // dist > 0 above.
                        while (geobounds.Contains(fstart_x, fstart_y))
                        {
                            fstart_x -= sx;
                            fstart_y -= sy;
                        }
                    }
                }

                // A good value that should be smaller than 1 to not cause extra increments to be well safe
                const double btolerance = .6;

                // Set the result to default to the end of the path
                result.X = end_x;
                result.Y = end_y;
                foreach (var fig in geo.Figures)
                {
                    // Only filled figures use the start point moved outside the shape. Unfilled
                    // figures are intersected from the real start, because only their outline
                    // matters.
                    var figstartx = (fig.IsFilled) ? fstart_x : start_x;
                    var figstarty = (fig.IsFilled) ? fstart_y : start_y;
                    // The path node looper is following the segments of a shape path

                    var nodes = fig.Segments;
                    // Need to set start to fig start or else it messes up the fig offset
                    lastx = fig.StartX;
                    lasty = fig.StartY;
                    var firstx = lastx;
                    var firsty = lasty;

                    for (int i = 0; i < nodes.Count; i++)
                    {
                        var seg = nodes[i];
                        var type = seg.Type;
                        x = seg.EndX;
                        y = seg.EndY;
                        bool inter = false;

                        // A move segment only relocates the pen. It records the new subpath start
                        // used by a later closing edge and produces no hit.
                        if (type == SegmentType.Move)
                        {
                            firstx = x;
                            firsty = y;
                        }
                        else if (type == SegmentType.Line)
                        {
                            inter = _LineIntersection(lastx, lasty, x, y, figstartx, figstarty, end_x, end_y, ref temp);
                        }
                        else if (type == SegmentType.Bezier)
                        {
                            inter = Geo.BezierNearestIntersectionOnLine(lastx, lasty, seg.Point1X, seg.Point1Y, seg.Point2X, seg.Point2Y, x, y, figstartx, figstarty, end_x, end_y, btolerance, ref temp);

                        }
                        else if (type == SegmentType.QuadraticBezier)
                        {
                            inter = Geo.BezierNearestIntersectionOnLine(lastx, lasty, lastx + 2.0 / 3.0 * (seg.Point1X - lastx), lasty + 2.0 / 3.0 * (seg.Point1Y - lasty), x + 2.0 / 3.0 * (seg.Point1X - x), y + 2.0 / 3.0 * (seg.Point1Y - y), x, y, figstartx, figstarty, end_x, end_y, btolerance, ref temp);
                        }
                        else if (type == SegmentType.Arc || type == SegmentType.SvgArc)
                        {
                            // For arcs we'll zig zag it as we may have to draw the arc ourself if not uniform
                            var coords = seg.Type == SegmentType.Arc ? seg.BuildBeziers(fig) : seg.BuildSvgBeziers(fig, lastx, lasty);
                            int len = coords.Count;
                            if (len == 0)
                            {
                                inter = _LineIntersection(lastx, lasty, seg.Type == SegmentType.Arc ? seg.CenterX : seg.EndX, seg.Type == SegmentType.Arc ? seg.CenterY : seg.EndY, figstartx, figstarty, end_x, end_y, ref temp);
                            }
                            else
                            {
                                List<double> crds = null;
                                for (int j = 0; j < len; j++)
                                {
                                    crds = coords[j];
                                    // The first coord is next to the last coordinate, but we need to check it
                                    if (j == 0 && _LineIntersection(lastx, lasty, crds[0], crds[1], figstartx, figstarty, end_x, end_y, ref temp))
                                    {
                                        // current closest distance squared
                                        double d = _TestDist(figstartx, figstarty, temp, dist, ref result);
                                        if (d < dist)
                                        {
                                            dist = d;
                                            answered = true;
                                        }
                                    }
                                    if (Geo.BezierNearestIntersectionOnLine(crds[0], crds[1], crds[2], crds[3], crds[4], crds[5], crds[6], crds[7], figstartx, figstarty, end_x, end_y, btolerance, ref temp))
                                    {
                                        double d = _TestDist(figstartx, figstarty, temp, dist, ref result);
                                        if (d < dist)
                                        {
                                            dist = d;
                                            answered = true;
                                        }
                                    }
                                }
                                // After an arc, the current point becomes the end of the last
                                // Bezier piece rather than seg.EndX/EndY, which an Arc segment may
                                // not carry.
                                if (crds != null)
                                {
                                    x = crds[6];
                                    y = crds[7];
                                }
                            }
                        }
                        else
                        {
                            Trace.Error("Unknown Segment type: " + type.ToString());
                        }
                        lastx = x;
                        lasty = y;
                        if (inter)
                        {
                            double d = _TestDist(figstartx, figstarty, temp, dist, ref result);
                            if (d < dist)
                            {
                                dist = d;
                                answered = true;
                            }
                        }

                        // A closed segment adds an implicit edge back to the subpath start,
                        // recorded at the last Move or at the figure start.
                        if (seg.IsClosed)
                        {
                            x = firstx;
                            y = firsty;
                            if (_LineIntersection(lastx, lasty, x, y, figstartx, figstarty, end_x, end_y, ref temp))
                            {
                                double d = _TestDist(figstartx, figstarty, temp, dist, ref result);
                                if (d < dist)
                                {
                                    dist = d;
                                    answered = true;
                                }
                            }
                        }
                    }
                }  // Here ends the fig in geo.Figures looper

                // Account for stroke width, along the direction of the original segment
                double dirx = p2x - p1x;
                double diry = p2y - p1y;
                double nsz = Math.Sqrt(dirx * dirx + diry * diry);
                // A zero-length segment has no direction, so no stroke adjustment is applied.
                if (nsz != 0)
                {
                    dirx /= nsz;
                    diry /= nsz;
                }
                result.X -= dirx * w2; // StrokeWidth / 2;
                result.Y -= diry * w2; // StrokeWidth / 2;
            }  // GeometryType.Path
            else
            {
                Trace.Error("Unknown Geometry type: " + geo.Type.ToString());
            }

            if (!answered) return false;

            // Results are computed in local coordinates and mapped back to the caller's space
            // through Transform.
            result = Transform.TransformPoint(result);
            return true;
        }

        // does not take the geometry stroke width into account
        private double _TestDist(double q1x, double q1y, Point intp, double min, ref Point result)
        {
            double x = intp.X - q1x;
            double y = intp.Y - q1y;
            double dist = x * x + y * y;
            if (dist < min)
            {
                result.X = intp.X;
                result.Y = intp.Y;
                return dist;
            }
            else
            {
                return min;
            }
        }

        /// <summary>
        /// Intersects the segment (sx,sy)-(ex,ey) with the infinite line through
        /// (q1x,q1y)-(q2x,q2y) and keeps only hits that lie within the first segment. A degenerate
        /// segment or line (both ends approximately equal) yields false. Parallel lines give a zero
        /// denominator and also yield false.
        /// </summary>
        private bool _LineIntersection(double sx, double sy, double ex, double ey, double q1x, double q1y, double q2x, double q2y, ref Point intp)
        {
            // does not do anything about possible parallel lines
            if ((Geo.IsApproxEqual(sx, ex) && Geo.IsApproxEqual(sy, ey)) || (Geo.IsApproxEqual(q1x, q2x) && Geo.IsApproxEqual(q1y, q2y))) return false;
            bool answered = false;
            // This denominator is the 2D cross product of the two direction vectors. The closed
            // form below is the standard two-line intersection using determinants.
            double deno = ((q1x - q2x) * (sy - ey) - (q1y - q2y) * (sx - ex));
            if (deno == 0) return false;
            intp.X = ((q1x * q2y - q1y * q2x) * (sx - ex) - (q1x - q2x) * (sx * ey - sy * ex)) / deno;
            intp.Y = ((q1x * q2y - q1y * q2x) * (sy - ey) - (q1y - q2y) * (sx * ey - sy * ex)) / deno;
            // The bounds test uses the segment's longer extent. For a steep segment, x barely
            // changes, so testing y is the reliable check. For example, from (0,0) to (1,10), y is
            // checked against 0..10. IsApproxEqual accepts endpoint hits despite floating-point
            // error.
            if (((sx > ex) ? sx - ex : ex - sx) < ((sy > ey) ? sy - ey : ey - sy))
            {
                double ymin = (sy < ey) ? sy : ey;
                double ymax = (sy < ey) ? ey : sy;
                if ((intp.Y > ymin || Geo.IsApproxEqual(intp.Y, ymin)) && (intp.Y < ymax || Geo.IsApproxEqual(intp.Y, ymax)))
                {
                    answered = true;
                }
            }
            else
            {
                double xmin = (sx < ex) ? sx : ex;
                double xmax = (sx < ex) ? ex : sx;
                if ((intp.X > xmin || Geo.IsApproxEqual(intp.X, xmin)) && (intp.X < xmax || Geo.IsApproxEqual(intp.X, xmax)))
                {
                    answered = true;
                }
            }
            return answered;
        }

        /// <summary>
        /// The element's transform is folded into the passed transform before testing, and
        /// non-pickable shapes never match.
        /// </summary>
        internal bool FindElementInPath(Rect r, bool partialInclusion, Transform transform)
        {
            // update the bounds and transform
            if (!Pickable) return false;
            transform.Multiply(Transform);
            if (partialInclusion)
            {
                return IntersectsRectPath(r, transform);
            }
            return ContainedInRect(r, transform);
        }

        /// <summary>
        /// With a transform, all four stroke-inflated geometry corners must map inside r. Without
        /// one, the actual bounds are compared directly.
        /// </summary>
        private protected override bool ContainedInRect(Rect r, Transform transform = null)
        {
            if (transform == null)
            {
                return r.Contains(ActualBounds);
            }

            var geo = _Geometry;
            if (geo == null)
            {
                Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
                geo = _Geometry;
            }
            Rect geobnds = geo.Bounds;

            double sw = StrokeWidth / 2;

            bool answer = false;
            var pt = new Point(geobnds.X - sw, geobnds.Y - sw);
            if (r.Contains(transform.TransformPoint(pt)))
            {
                pt = new Point(geobnds.X - sw, geobnds.Y + geobnds.Height + sw);
                if (r.Contains(transform.TransformPoint(pt)))
                {
                    pt = new Point(geobnds.X + geobnds.Width + sw, geobnds.Y + geobnds.Height + sw);
                    if (r.Contains(transform.TransformPoint(pt)))
                    {
                        pt = new Point(geobnds.X + geobnds.Width + sw, geobnds.Y - sw);
                        if (r.Contains(transform.TransformPoint(pt)))
                        {
                            answer = true;
                        }
                    }
                }
            }
            return answer;
        }

        /// <summary>
        /// This tests containment first, then any rectangle corner inside the shape, then any
        /// rectangle edge crossing the shape outline.
        /// </summary>
        private protected override bool IntersectsRect(Rect rect, Transform transform = null)
        {
            if (ContainedInRect(rect, transform)) return true;

            if (transform == null)
            {
                transform = Transform;
                if (rect.Contains(ActualBounds)) return true;
            }

            // convert document coordinates to shape element local coordinates
            Transform mat = new Transform();
            mat.Set(transform);
            mat.Invert();

            var left = rect.Left;
            var right = rect.Right;
            var top = rect.Top;
            var bottom = rect.Bottom;

            // Case 1: test four corners
            Point p = mat.TransformPoint(new Point(left, top));
            if (ContainsProtected(p, true)) return true;

            p = mat.TransformPoint(new Point(right, top));
            if (ContainsProtected(p, true)) return true;

            p = mat.TransformPoint(new Point(left, bottom));
            if (ContainsProtected(p, true)) return true;

            p = mat.TransformPoint(new Point(right, bottom));
            if (ContainsProtected(p, true)) return true;

            // Case 2: test if any segment of rectangle boundary passes through element

            // the corners of the rectangle are in the diagram's local coordinates for rect and the element can then transform itself
            Point p2 = new Point(0, 0);
            // The edge test maps rectangle corners through the inverse of
            // transform-without-Transform. GetNearestIntersectionPoint applies this shape's own
            // Transform itself.
            mat.Set(transform);
            mat.MultiplyInverted(Transform);
            mat.Invert();
            p2.X = right;
            p2.Y = top;
            p2 = p2.Transform(mat);
            p.X = left;
            p.Y = top;
            p = p.Transform(mat);

            bool answered = false;
            if (_IntersectsSegment(p, p2))
            {
                answered = true;
            }
            else
            {
                p.X = right;
                p.Y = bottom;
                p = p.Transform(mat);
                if (_IntersectsSegment(p, p2))
                {
                    answered = true;
                }
                else
                {
                    p2.X = left;
                    p2.Y = bottom;
                    p2 = p2.Transform(mat);
                    if (_IntersectsSegment(p, p2))
                    {
                        answered = true;
                    }
                    else
                    {
                        p.X = left;
                        p.Y = top;
                        p = p.Transform(mat);
                        if (_IntersectsSegment(p, p2))
                        {
                            answered = true;
                        }
                    }
                }
            }

            return answered;
        }

        /// <summary>
        /// The nearest intersection is computed along the infinite line, so the hit is rejected
        /// unless it lies between p1 and p2. The test uses x, or y when the segment is vertical.
        /// </summary>
        private bool _IntersectsSegment(Point p1, Point p2)
        {
            if (!GetNearestIntersectionPoint(p1, p2, out Point i)) return false;

            double x1 = p1.X, y1 = p1.Y, x2 = p2.X, y2 = p2.Y, x3 = i.X, y3 = i.Y;
            if (x1 == x2)
            {
                double min2 = 0, max2 = 0;
                if (y1 < y2)
                {
                    min2 = y1; max2 = y2;
                }
                else
                {
                    min2 = y2; max2 = y1;
                }
                return (y3 >= min2 && y3 <= max2);
            }
            else
            {
                double min1 = 0, max1 = 0;
                if (x1 < x2)
                {
                    min1 = x1; max1 = x2;
                }
                else
                {
                    min1 = x2; max1 = x1;
                }
                return (x3 >= min1 && x3 <= max1);
            }
        }


        // Test if the stroke of the element intersects with given argument
        private bool IntersectsRectPath(Rect rect, Transform transform = null)
        {
            // Like IntersectsRect, but without the corner-in-shape step, so only the outline
            // crossing a rectangle edge counts.
            if (ContainedInRect(rect, transform)) return true;

            if (transform is null)
            {
                transform = Transform;
                if (rect.Contains(ActualBounds)) return true;
            }

            double left = rect.Left;
            double right = rect.Right;
            double top = rect.Top;
            double bottom = rect.Bottom;

            // now we need to get the start and end to the rectangle in the elements coordinates
            // construct a rectangle and send it to the element to transform itself
            Point p = default;
            Point q = default;

            var mat = new Transform();
            mat.Set(transform);
            mat.MultiplyInverted(Transform);
            mat.Invert();

            q.X = right;
            q.Y = top;
            q = q.Transform(mat);
            p.X = left;
            p.Y = top;
            p = p.Transform(mat);

            bool answered = false;
            if (_IntersectsSegment(p, q))
            {
                answered = true;
            }
            else
            {
                p.X = right;
                p.Y = bottom;
                p = p.Transform(mat);
                if (_IntersectsSegment(p, q))
                {
                    answered = true;
                }
                else
                {
                    q.X = left;
                    q.Y = bottom;
                    q = q.Transform(mat);
                    if (_IntersectsSegment(p, q))
                    {
                        answered = true;
                    }
                    else
                    {
                        p.X = left;
                        p.Y = top;
                        p = p.Transform(mat);
                        if (_IntersectsSegment(p, q))
                        {
                            answered = true;
                        }
                    }
                }
            }

            return answered;
        }

        /// <summary>
        /// Tests whether the shape lies within the distance from p to distp. With partialInclusion,
        /// any part near enough counts. Otherwise the whole outline must be near. Squared distances
        /// avoid square roots.
        /// </summary>
        internal override bool FindElementNear(Point p, Point distp, bool partialInclusion)
        {
            if (partialInclusion && Fill != null && ContainsProtected(p, true)) return true;


            double dist2 = p.DistanceSquared(distp);

            // test if any point of the flattened curve is farther away than the allowed distance
            bool testCurve(List<double> arr, Point p2)
            {
                int len = arr.Count;
                for (int i = 0; i < len; i += 2)
                {
                    if (p2.DistanceSquared(arr[i], arr[i + 1]) > dist2)
                    {
                        return true;
                    }
                }
                return false;
            }
            //currenty only supports stroke
            var dist2b = dist2;
            // Strokes wider than 1.5 extend the allowed radius by half their width. For example,
            // radius 10 with width 4 becomes 12, squared to 144. dist2b keeps the original radius
            // for line ends.
            if (StrokeWidth > 1.5)
            {
                dist2 = StrokeWidth / 2 + Math.Sqrt(dist2);
                dist2 = dist2 * dist2;
            }
            var geo = _Geometry;
            if (geo == null)
            {
                Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
                geo = _Geometry;
                if (geo == null) return false;
            }

            // Test if inside the shape, if it outside the bounds we know the answer
            if (!partialInclusion)
            {
                // If all four bounds corners are within range, the whole geometry is too, so no
                // per-type test is needed.
                var r = geo.Bounds;
                var tlx = r.X;
                var tly = r.Y;
                var brx = r.X + r.Width;
                var bry = r.Y + r.Height;
                if (Point.DistanceSquared(p.X, p.Y, tlx, tly) <= dist2 && Point.DistanceSquared(p.X, p.Y, brx, tly) <= dist2 && Point.DistanceSquared(p.X, p.Y, tlx, bry) <= dist2 && Point.DistanceSquared(p.X, p.Y, brx, bry) <= dist2)
                {
                    return true;
                }
            }

            var startx = geo.StartX;
            var starty = geo.StartY;
            var endx = geo.EndX;
            var endy = geo.EndY;


            if (geo.Type == GeometryType.Line)
            {
                //px,py on line around x1,y1 x2,y2
                var distl = Point.DistanceLineSegmentSquared(p.X, p.Y, startx, starty, endx, endy);
                // Line: Check if the px py is within the bounds of the line so a normal line search is correctly performed
                // and not wrongly considered to return false as it would be when looking along an extended 1 dimensional line
                var steep = (endx - startx) * (p.X - startx) + (endy - starty) * (p.Y - starty);
                var neep = (startx - endx) * (p.X - endx) + (starty - endy) * (p.Y - endy);
                // A point beside the line body uses the stroke-extended radius. A point beyond
                // either end uses the plain radius, because the butt ends add no width there.
                var dl = (steep >= 0 && neep >= 0) ? dist2 : dist2b;
                if (distl <= dl)
                {
                    return true;
                }
                return false;
            }

            else if (geo.Type == GeometryType.Rectangle)
            {
                var found = false;
                if (partialInclusion) // Test segments
                {
                    found = Point.DistanceLineSegmentSquared(p.X, p.Y, startx, starty, startx, endy) <= dist2 || Point.DistanceLineSegmentSquared(p.X, p.Y, startx, starty, endx, starty) <= dist2 || Point.DistanceLineSegmentSquared(p.X, p.Y, endx, starty, endx, endy) <= dist2 || Point.DistanceLineSegmentSquared(p.X, p.Y, startx, endy, endx, endy) <= dist2;
                }
                return found;
            }
            else if (geo.Type == GeometryType.Ellipse)
            {
                var distcx = (startx + endx) / 2;
                var distcy = (starty + endy) / 2;
                // distance to each of the four extremities
                var eps1x = p.X - distcx;
                var eps1y = p.Y - distcy;
                var radiusx = Math.Abs(endx - startx) / 2;
                var radiusy = Math.Abs(endy - starty) / 2;
                // A flat ellipse degenerates to the segment between its ends.
                if (radiusx == 0 || radiusy == 0) // Degenerate check
                {
                    if (Point.DistanceLineSegmentSquared(p.X, p.Y, startx, starty, endx, endy) <= dist2)
                    {
                        return true;
                    }
                    return false;
                }

                if (partialInclusion)
                {
                    var dist = Geo.DistancePointEllipse(radiusx, radiusy, eps1x, eps1y);
                    if (dist * dist <= dist2)
                    {
                        return true;
                    }
                    return false;
                }

                // Test if any of the 4 extremities are within the stroke band
                if (Point.DistanceSquared(eps1x, eps1y, -radiusx, 0) >= dist2) return false;
                if (Point.DistanceSquared(eps1x, eps1y, 0, -radiusy) >= dist2) return false;
                if (Point.DistanceSquared(eps1x, eps1y, 0, radiusy) >= dist2) return false;
                if (Point.DistanceSquared(eps1x, eps1y, radiusx, 0) >= dist2) return false;
                return true;
            }
            else if (geo.Type == GeometryType.Path)
            {
                var nbnds = geo.Bounds;
                var tlx = nbnds.X;
                var tly = nbnds.Y;
                var brx = nbnds.X + nbnds.Width;
                var bry = nbnds.Y + nbnds.Height;

                // Case where the point is outside the shape, we'll just do a rough bbox check
                if (p.X > brx && p.X < tlx && p.Y > bry && p.Y < tly && Point.DistanceLineSegmentSquared(p.X, p.Y, tlx, tly, tlx, bry) > dist2 && Point.DistanceLineSegmentSquared(p.X, p.Y, tlx, tly, brx, tly) > dist2 && Point.DistanceLineSegmentSquared(p.X, p.Y, brx, bry, tlx, bry) > dist2 && Point.DistanceLineSegmentSquared(p.X, p.Y, brx, bry, brx, tly) > dist2)
                {
                    return false;
                }

                var searchdist = Math.Sqrt(dist2);
                bool found;
                if (partialInclusion)
                {
                    // Shape fill
                    found = Fill == null ? geo.PathContainsPoint(p.X, p.Y, searchdist) : geo.ContainsPoint(p, searchdist, true, false);

                    if (found) return found;
                }
                else
                {
                    var figs = geo.Figures;
                    int figslen = figs.Count;
                    for (int f = 0; f < figslen; f++)
                    {
                        var fig = figs[f];
                        var pfigsx = fig.StartX;
                        var pfigsy = fig.StartY;
                        // Just return if the path start is outside our test region, our testpoint is within the original dist2
                        if (p.DistanceSquared(pfigsx, pfigsy) > dist2)
                        {
                            return false;
                        }

                        var nodes = fig.Segments;
                        int nlen = nodes.Count;
                        for (int n = 0; n < nlen; n++)
                        {
                            var node = nodes[n];
                            switch (node.Type)
                            {
                                case SegmentType.Move:
                                case SegmentType.Line:
                                    pfigsx = node.EndX;
                                    pfigsy = node.EndY;
                                    if (p.DistanceSquared(pfigsx, pfigsy) > dist2)
                                    {
                                        return false;
                                    }
                                    break;
                                case SegmentType.Bezier:
                                    var pbl = new List<double>();
                                    Geo.BezierLines(pfigsx, pfigsy, node.Point1X, node.Point1Y, node.Point2X, node.Point2Y, node.EndX, node.EndY, 0.8, ref pbl);
                                    if (testCurve(pbl, p)) return false;
                                    pfigsx = node.EndX;
                                    pfigsy = node.EndY;
                                    if (p.DistanceSquared(pfigsx, pfigsy) > dist2)
                                    {
                                        return false;
                                    }
                                    break;
                                case SegmentType.QuadraticBezier:
                                    var pbl2 = new List<double>();
                                    Geo.QuadraticBezierLines(pfigsx, pfigsy, node.Point1X, node.Point1Y, node.EndX, node.EndY, 0.8, ref pbl2);
                                    if (testCurve(pbl2, p)) return false;
                                    pfigsx = node.EndX;
                                    pfigsy = node.EndY;
                                    if (p.DistanceSquared(pfigsx, pfigsy) > dist2)
                                    {
                                        return false;
                                    }
                                    break;
                                case SegmentType.Arc:
                                case SegmentType.SvgArc:
                                    var coords = (node.Type == SegmentType.Arc ? node.BuildBeziers(fig) : node.BuildSvgBeziers(fig, pfigsx, pfigsy));
                                    var coordslen = coords.Count;
                                    if (coordslen == 0)
                                    {
                                        pfigsx = node.Type == SegmentType.Arc ? node.CenterX : node.EndX;
                                        pfigsy = node.Type == SegmentType.Arc ? node.CenterY : node.EndY;
                                        if (p.DistanceSquared(pfigsx, pfigsy) > dist2)
                                        {
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        List<double> crds = null;
                                        var pbs = new List<double>();
                                        for (int j = 0; j < coordslen; j++)
                                        {
                                            crds = coords[j];
                                            pbs.Clear();
                                            Geo.BezierLines(crds[0], crds[1], crds[2], crds[3], crds[4], crds[5], crds[6], crds[7], 0.8, ref pbs);
                                            if (testCurve(pbs, p)) return false;
                                        }
                                        if (crds != null)
                                        {
                                            pfigsx = crds[6];
                                            pfigsy = crds[7];
                                        }
                                    }
                                    break;
                                default:
                                    Trace.Error("Unknown Segment type: " + node.Type.ToString());
                                    break;
                            }
                        }
                    }
                    return true;
                }


            }  // Geometry type: path
            return false;
        }

        /// <summary>
        /// Intersects the line through p1 and p2 with the ellipse inscribed in rect and returns the
        /// crossing nearer to p1. A zero width or height falls back to a line-segment test along
        /// the collapsed side.
        /// </summary>
        private bool NearestIntersectionOnEllipse(Rect rect, double p1x, double p1y, double p2x, double p2y, ref Point result)
        {
            // ellipse equation is x^2/a^2 + y^2/b^2 = 1; slope of line between p1 and p2 is (p1.y-p2.y)/(p1.x-p2.x)
            // this may give NaN or Infinity results if the radii are not positive
            if (rect.Width == 0)
            {
                return Geo.NearestIntersectionOnLine(rect.X, rect.Y, rect.X, rect.Y + rect.Height, p1x, p1y, p2x, p2y, out result);
            }
            if (rect.Height == 0)
            {
                return Geo.NearestIntersectionOnLine(rect.X, rect.Y, rect.X + rect.Width, rect.Y, p1x, p1y, p2x, p2y, out result);
            }
            double a = rect.Width / 2; // x radius
            double b = rect.Height / 2; // y radius
            double cx = rect.X + a;
            double cy = rect.Y + b;
            // 9999 stands for "vertical". Any slope at or above it, including a truly vertical
            // line, uses the branch that solves for y directly.
            double slope = 9999; // infinite slope means test WIDTH/2 along the vertical, do not actually divide by zero
            if (p1x != p2x)
            {
                slope = (p1y - p2y) / (p1x - p2x);
            }
            if (Math.Abs(slope) < 9999) // can't handle infinite slopes
            {
                // The line is rewritten relative to the ellipse center as y = slope*x + yi.
                // Substituting into x^2/a^2 + y^2/b^2 = 1 gives a quadratic in x whose
                // discriminant is a^2*m^2 + b^2 - yi^2.
                double yi = p1y - cy - slope * (p1x - cx); // y-intercept
                // A negative discriminant means the line misses the ellipse. The result is set to
                // NaN and false is returned.
                if (a * a * (slope * slope) + b * b - yi * yi < 0) // if no intersection...
                {
                    result.X = double.NaN;
                    result.Y = double.NaN;
                    return false;
                }
                double sqrt = Math.Sqrt(a * a * (slope * slope) + b * b - yi * yi);
                double x1 = (-a * a * slope * yi + a * b * sqrt) / (b * b + a * a * (slope * slope)) + cx;
                double x2 = (-a * a * slope * yi - a * b * sqrt) / (b * b + a * a * (slope * slope)) + cx;
                double y1 = slope * (x1 - cx) + yi + cy;
                double y2 = slope * (x2 - cx) + yi + cy;
                // Both roots are compared by squared distance to p1, and the nearer one becomes
                // the result. Math.Abs has no effect on the squares.
                var temp1 = (Math.Abs((p1x - x1) * (p1x - x1))) + (Math.Abs((p1y - y1) * (p1y - y1))); // "add back in" the ellipsis origin
                var temp2 = (Math.Abs((p1x - x2) * (p1x - x2))) + (Math.Abs((p1y - y2) * (p1y - y2)));
                if (temp1 < temp2)
                {
                    result.X = x1;
                    result.Y = y1;
                }
                else
                {
                    result.X = x2;
                    result.Y = y2;
                }
            }
            else
            { // help with line drawings directly vertical, do not go THROUGH the ellipsis
                // For a vertical line x = p1x, y = cy ± b*sqrt(1 - xx^2/a^2). For example, a=b=10
                // at xx=6 gives y = cy ± 8.
                double aa = b * b;
                double bb = a * a;
                double xx = p1x - cx;
                double sqrtb = aa - (aa / bb) * (xx * xx);
                if (sqrtb < 0)
                {
                    result.X = double.NaN;
                    result.Y = double.NaN;
                    return false;
                }
                double sqrt = Math.Sqrt(sqrtb);
                double y1 = cy + sqrt;
                double y2 = cy - sqrt;
                double temp1 = Math.Abs(y1 - p1y);
                double temp2 = Math.Abs(y2 - p1y);
                if (temp1 < temp2)
                {
                    result.X = p1x;
                    result.Y = y1;
                }
                else
                {
                    result.X = p1x;
                    result.Y = y2;
                }
            }
            return true;
        }

        // Fluent binding, setting and trigger helpers

        [Undocumented]
        public Shape Bind(params Models.Binding[] bindings)
        {
            return _Bind<Shape>(bindings);
        }

        [Undocumented]
        public Shape Bind(IEnumerable<Models.Binding> bindings)
        {
            return _Bind<Shape>(bindings);
        }

        [Undocumented]
        public Shape Bind(string prop, Models.TargetConversion conv = null, Models.BackConversion backconv = null)
        {
            return _Bind<Shape>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Shape Bind(string prop, Models.TargetConversion conv, Models.SimpleConversion backconv)
        {
            return _Bind<Shape>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Shape Bind(string prop, Models.SimpleConversion conv, Models.BackConversion backconv = null)
        {
            return _Bind<Shape>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Shape Bind(string prop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
        {
            return _Bind<Shape>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Shape BindTwoWay(string prop, Models.TargetConversion conv = null, Models.BackConversion backconv = null)
        {
            return _BindTwoWay<Shape>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Shape BindTwoWay(string prop, Models.TargetConversion conv, Models.SimpleConversion backconv)
        {
            return _BindTwoWay<Shape>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Shape BindTwoWay(string prop, Models.SimpleConversion conv, Models.BackConversion backconv = null)
        {
            return _BindTwoWay<Shape>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Shape BindTwoWay(string prop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
        {
            return _BindTwoWay<Shape>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Shape BindModel(string prop, Models.TargetConversion conv = null, Models.BackConversion backconv = null)
        {
            return _BindModel<Shape>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Shape BindModel(string prop, Models.TargetConversion conv, Models.SimpleConversion backconv)
        {
            return _BindModel<Shape>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Shape BindModel(string prop, Models.SimpleConversion conv, Models.BackConversion backconv = null)
        {
            return _BindModel<Shape>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Shape BindModel(string prop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
        {
            return _BindModel<Shape>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public Shape BindElement(string prop, Models.TargetConversion conv = null, Models.BackConversion backconv = null, string elementSrcName = "")
        {
            return _BindElement<Shape>(prop, prop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public Shape BindElement(string prop, Models.TargetConversion conv, Models.SimpleConversion backconv, string elementSrcName = "")
        {
            return _BindElement<Shape>(prop, prop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public Shape BindElement(string prop, Models.SimpleConversion conv, Models.BackConversion backconv = null, string elementSrcName = "")
        {
            return _BindElement<Shape>(prop, prop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public Shape BindElement(string prop, Models.SimpleConversion conv, Models.SimpleConversion backconv, string elementSrcName = "")
        {
            return _BindElement<Shape>(prop, prop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public Shape Bind(string targetprop, string sourceprop, Models.TargetConversion conv = null, Models.BackConversion backconv = null)
        {
            return _Bind<Shape>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Shape Bind(string targetprop, string sourceprop, Models.TargetConversion conv, Models.SimpleConversion backconv)
        {
            return _Bind<Shape>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Shape Bind(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.BackConversion backconv = null)
        {
            return _Bind<Shape>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Shape Bind(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
        {
            return _Bind<Shape>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Shape BindTwoWay(string targetprop, string sourceprop, Models.TargetConversion conv = null, Models.BackConversion backconv = null)
        {
            return _BindTwoWay<Shape>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Shape BindTwoWay(string targetprop, string sourceprop, Models.TargetConversion conv, Models.SimpleConversion backconv)
        {
            return _BindTwoWay<Shape>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Shape BindTwoWay(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.BackConversion backconv = null)
        {
            return _BindTwoWay<Shape>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Shape BindTwoWay(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
        {
            return _BindTwoWay<Shape>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Shape BindModel(string targetprop, string sourceprop, Models.TargetConversion conv = null, Models.BackConversion backconv = null)
        {
            return _BindModel<Shape>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Shape BindModel(string targetprop, string sourceprop, Models.TargetConversion conv, Models.SimpleConversion backconv)
        {
            return _BindModel<Shape>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Shape BindModel(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.BackConversion backconv = null)
        {
            return _BindModel<Shape>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Shape BindModel(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
        {
            return _BindModel<Shape>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public Shape BindElement(string targetprop, string sourceprop, Models.TargetConversion conv = null, Models.BackConversion backconv = null, string elementSrcName = "")
        {
            return _BindElement<Shape>(targetprop, sourceprop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public Shape BindElement(string targetprop, string sourceprop, Models.TargetConversion conv, Models.SimpleConversion backconv, string elementSrcName = "")
        {
            return _BindElement<Shape>(targetprop, sourceprop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public Shape BindElement(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.BackConversion backconv = null, string elementSrcName = "")
        {
            return _BindElement<Shape>(targetprop, sourceprop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public Shape BindElement(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.SimpleConversion backconv, string elementSrcName = "")
        {
            return _BindElement<Shape>(targetprop, sourceprop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public Shape Set(string propertyname, object value)
        {
            return _Set<Shape>(propertyname, value);
        }

        [Undocumented]
        public Shape Set(Shape obj)
        {
            return _Set<Shape>(obj);
        }

        [Undocumented]
        public Shape Set(object props)
        {
            return _Set<Shape>(props);
        }

        [Undocumented]
        public Shape Apply(Action<Shape> func)
        {
            return _Apply<Shape>(func);
        }

        [Undocumented]
        public Shape Trigger(params AnimationTrigger[] triggers)
        {
            return _Trigger<Shape>(triggers);
        }

        [Undocumented]
        public Shape Trigger(IEnumerable<AnimationTrigger> triggers)
        {
            return _Trigger<Shape>(triggers);
        }

        [Undocumented]
        public Shape Trigger(string propertyName, (int?, Action<Animation>, EasingFunction)? animationSettings = default, StartCondition? startCondition = default)
        {
            return _Trigger<Shape>(propertyName, animationSettings, startCondition);
        }
    }
}
