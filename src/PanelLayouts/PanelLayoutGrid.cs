namespace Northwoods.Go.PanelLayouts;

using Northwoods.Go;
using System.Collections.Generic;
using System;


/// <summary>
/// Grid lines can be drawn horizontally, vertically, or both, with or without "in between" grid lines drawn thinner.
/// One use for such a panel is to serve as a <see cref="Part.Adornment"/>
/// for a <see cref="Group"/> when you want to provide a background in the
/// grid direction that will expand as the group's member parts move or resize.
/// </summary>
/// <remarks>
/// <para>
/// Besides the <see cref="PanelLayout.Type"/> being set to <c>PanelLayoutGrid.Instance</c>,
/// you might also want to set <see cref="Panel.GridOrigin"/> and <see cref="Panel.GridCellSize"/>,
/// plus any of the pairs of properties named <see cref="Panel.SetGridInterval(string, Int32)"/> and <see cref="Panel.SetGridStroke(string, Brush)"/>,
/// where the <c>name</c> in the property is one of the grid line or bar names.
/// </para>
/// <para>
/// This particular kind of <see cref="PanelLayout"/>
/// positions all of its <see cref="Panel._Elements"/> so that they can cross both the
/// horizontal and vertical directions.
/// If you have copied the default grid panel in a <see cref="Part.Adornment"/> for a
/// <see cref="Group"/>, you may want to set the main <see cref="GraphObject.Stretch"/>
/// to <see cref="F:Stretch.Horizontal"/>, so that the grid lines will be drawn from one
/// side of the group to the other.
/// </para>
/// <para>
/// Note that this panel ignores the <see cref="GraphObject.Alignment"/> property of its elements,
/// since all positioning is based on the <see cref="Panel.GridOrigin"/>, the <see cref="Panel.GridCellSize"/>
/// and the <see cref="Shape.Interval"/> of the elements.
/// </para>
/// </remarks>
/// <category>Layout</category>
public sealed class PanelLayoutGrid : PanelLayout {
    /// <summary>
    /// Constructor for grid panel layouts.
    /// </summary>
    private PanelLayoutGrid()
    {}

    private static readonly Lazy<PanelLayoutGrid> _Lazy = new Lazy<PanelLayoutGrid>(
        () => new PanelLayoutGrid());

    /// <summary>Gets the singleton instance of this grid <see cref="PanelLayout"/>.</summary>
    public static PanelLayoutGrid Instance => _Lazy.Value;

    /// <inheritdoc/>
    public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh) {
    }

    /// <inheritdoc/>
    public override void Arrange(Panel panel, IList<GraphObject> children, Rect union) {
        // Not really used -- we ignore each Shape's alignment
        // because its position is always relative to the Panel's GridOrigin.
    }

    /// <summary>
    /// Since grid layout panels do nothing in when measuring or arranging,
    /// we need to draw the grid lines directly on the context.
    /// </summary>
    internal override void Draw(Panel panel, IDrawingContext context, Diagram diagram) {
        // The document scale times the view scale gives screen pixels per document unit; a
        // non-positive product falls back to 1 so the thinness test below still works.
        double docScale = panel.GetDocumentScale() * diagram.Scale;
        if (docScale <= 0) docScale = 1.0;
        Size cellsize = panel.GridCellSize;
        double gridcellwidth = cellsize.Width;  // if got this far, cell width is positive
        double gridcellheight = cellsize.Height;  // if got this far, cell height is positive

        // Size of current drawing area
        Rect natrect = panel.NaturalBounds;
        Rect actrect = panel.ActualBounds;
        double actw = natrect.Width;
        double acth = natrect.Height;
        // Cells are counted from the natural size, rounded up, so a partial cell at the far edge
        // still gets its line; 105 wide with 10-unit cells gives 11.
        double actualnumcellswide = Math.Ceiling(actw / gridcellwidth);
        double actualnumcellshigh = Math.Ceiling(acth / gridcellheight);

        Point org = panel.GridOrigin;
        double gridorgx = org.X;
        double gridorgy = org.Y;

        // Save pairs with the Restore after the loop, which undoes the clip set here; dash and
        // alpha are reset per element inside the loop.
        context.Save();

        // clip
        context.BeginPath();
        // The clip is in panel-local coordinates starting at 0,0, so bars that start before the
        // origin are cut at the panel edge.
        context.Rect(0, 0, actw, acth);
        context.Clip();

        // for efficiency:
        List<List<int>> intervals = _CollectIntervals(panel);

        List<GraphObject> elts = panel._Elements;
        int numelts = elts.Count;
        for (int j = 0; j < numelts; j++) {
            Shape? gridline = elts[j] as Shape;

            if (gridline.Visible) {
                // An Interval of zero is treated as 1, meaning every cell; a negative interval
                // keeps its sign for _ShouldDraw but its magnitude sets spacing.
                int intvl = ((gridline.Interval != 0) ? gridline.Interval : 1);
                int intvlmag = Math.Abs(intvl);
                // Only cell width is tested, even for horizontal lines and bars; with width 10,
                // interval 5 and scale 0.03 the spacing is 1.5 pixels and the element is skipped.
                if (gridcellwidth * intvlmag * docScale < 2) continue;  // don't really need to draw it
                // SegmentIndex is reused here as the line offset within the interval.
                double off = gridline.SegmentIndex;
                if (!Util.IsFinite(off) || double.IsNaN(off)) off = 0;
                // A negative offset counts back from the interval: offset -1 with interval 5
                // becomes 4; beyond -5 it clamps to 0.
                if (off < 0) off = intvlmag - Math.Min(-off, intvlmag);
                // The remainder is rounded to an index in 0 to intvlmag; a fractional offset like
                // 2.6 with interval 5 becomes 3.
                int offidx = (int)Math.Round(off % intvlmag);

                double oldalpha = 0;
                double opac = gridline.Opacity;
                if (opac != 1) {
                    // Fully transparent elements are skipped before any dash is enabled, so
                    // nothing needs resetting on that path.
                    if (opac == 0) continue;  // don't need to draw it
                    // Avalonia: No cached set state to compare — always apply GlobalAlpha
                    oldalpha = context.GlobalAlpha;
                    // Opacity multiplies into the current alpha so nested panel opacity still
                    // applies; the old value is restored after drawing.
                    context.GlobalAlpha = oldalpha * opac;
                }

                List<int> ints = intervals[j];
                // The dash goes on the stroke paint, which SetBrush replaces, so it is enabled
                // after SetBrush in the line branches below.
                float[]? dash = gridline.StrokeDashArray;
                bool dashed = dash != null;

                if (gridline.Figure == "LineV" && gridline.Stroke != null && gridline.StrokeWidth > 0) {
                    panel.SetBrush(context, gridline.Stroke, false, natrect, actrect);
                    context.LineWidth = gridline.StrokeWidth;
                    if (dashed) context.EnableDash(dash, gridline.StrokeDashOffset, (float)gridline.StrokeWidth);
                    context.BeginPath();
                    // Starting at the index of the last line at or left of x=0 guarantees that
                    // line is visited; with origin 25 and width 10, startidx is -3,
                    // giving x=-5 first, while positive indices come from origins that lie left of
                    // the panel.
                    int startidx = (int)Math.Floor(-gridorgx / gridcellwidth);
                    int max = startidx + (int)actualnumcellswide;
                    for (int i = startidx; i <= max; i++) {
                        double curx = i * gridcellwidth + gridorgx;
                        // Lines outside the panel are skipped rather than relying on the clip, so
                        // no path segments are built for them.
                        if (0 <= curx && curx <= actw) {
                            if (_ShouldDraw(i, intvl, offidx, ints)) {
                                context.MoveTo(curx, 0);
                                context.LineTo(curx, acth);
                            }
                        }
                    }
                    // All lines of one element share a single path and one Stroke call.
                    context.Stroke();
                }
                else if (gridline.Figure == "LineH" && gridline.Stroke != null && gridline.StrokeWidth > 0) {
                    panel.SetBrush(context, gridline.Stroke, false, natrect, actrect);
                    context.LineWidth = gridline.StrokeWidth;
                    if (dashed) context.EnableDash(dash, gridline.StrokeDashOffset, (float)gridline.StrokeWidth);
                    context.BeginPath();
                    int startidx = (int)Math.Floor(-gridorgy / gridcellheight);
                    int max = startidx + (int)actualnumcellshigh;
                    for (int j2 = startidx; j2 <= max; j2++) {
                        double cury = j2 * gridcellheight + gridorgy;
                        if (0 <= cury && cury <= acth) {
                            if (_ShouldDraw(j2, intvl, offidx, ints)) {
                                context.MoveTo(0, cury);
                                context.LineTo(actw, cury);
                            }
                        }
                    }
                    context.Stroke();
                }
                else if (gridline.Figure == "BarV" && gridline.Fill != null) {
                    panel.SetBrush(context, gridline.Fill, true, natrect, actrect);
                    double barwid = gridline.Width;
                    // A bar with no explicit width spans a whole cell.
                    if (double.IsNaN(barwid)) barwid = gridcellwidth;
                    int startidx = (int)Math.Floor(-gridorgx / gridcellwidth);
                    int max = startidx + (int)actualnumcellswide;
                    for (int k = startidx; k <= max; k++) {
                        double curx = k * gridcellwidth + gridorgx;
                        // A bar whose left edge is before 0 is still drawn if any part reaches
                        // into the panel; the clip trims the rest.
                        if (0 <= curx + barwid && curx <= actw) {
                            if (_ShouldDraw(k, intvl, offidx, ints)) {
                                context.FillRect(curx, 0, barwid, acth);
                            }
                        }
                    }
                }
                else if (gridline.Figure == "BarH" && gridline.Fill != null) {
                    panel.SetBrush(context, gridline.Fill, true, natrect, actrect);
                    double barhgt = gridline.Height;
                    if (double.IsNaN(barhgt)) barhgt = gridcellheight;
                    int startidx = (int)Math.Floor(-gridorgy / gridcellheight);
                    int max = startidx + (int)actualnumcellshigh;
                    for (int l = startidx; l <= max; l++) {
                        double cury = l * gridcellheight + gridorgy;
                        if (0 <= cury + barhgt && cury <= acth) {
                            if (_ShouldDraw(l, intvl, offidx, ints)) {
                                context.FillRect(0, cury, actw, barhgt);
                            }
                        }
                    }
                }

                if (dashed) {
                    context.DisableDash();
                }

                // Avalonia: No cached set state to restore — always restore GlobalAlpha
                if (opac != 1) {
                    context.GlobalAlpha = oldalpha;
                }
            }
        }

        context.Restore();

        // Clears cached brush and line state on the context so the next drawer does not assume the
        // values set here.
        context.ClearContextCache();
    }

    /// <summary>
    /// Returns whether index n, with interval freq and offset offidx, is drawn by this element,
    /// given the larger intervals in ints that claim some indices instead.
    /// </summary>
    private bool _ShouldDraw(int n, int freq, int offidx, List<int> ints) {
        if (freq < 0) {  // if negative frequency, only draw that one, not the ones with any (more negative) intervals
            // The C# remainder keeps the sign of n, not of freq, so for negative n the result can
            // be negative and only matches when offidx is 0.
            return ((n % freq) == offidx);
        }

        if (n % freq != offidx) {
            return false;
        }

        // don't draw this line if some other line in a certain interval with a certain offset should be there instead
        foreach (int i in ints) {
            // A coarser line at the same offset takes the place of this one; with intervals 1 and
            // 5 at offset 0, the interval-1 element skips 0, 5, 10.
            if (n % i == offidx) {
                return false;
            }
        }
        return true;
    }

    // We need to know for each individual grid line, which other grid lines might be "obscuring" it because they want to be drawn instead.
    // This also determines whether two otherwise identical interval/offsets are obscured by another grid line with the same interval but different offset.
    // This tries not to include any duplicate interval numbers.
    private List<List<int>> _CollectIntervals(Panel panel) {
        List<GraphObject> elts = panel._Elements;
        int numelts = elts.Count;
        List<List<int>> result = new List<List<int>>();
        for (int i = 0; i < numelts; i++) {
            Shape? gridline = elts[i] as Shape;
            List<int> ints = new List<int>();
            result.Add(ints);
            if (gridline.Visible) {
                int intvl = gridline.Interval;
                // A negative interval means that line is drawn alone and is never suppressed by
                // others.
                if (intvl < 0) continue;  // for negative intervals, only draw that one gridline
                bool isvert = Panel._IsVertical(gridline.Figure);
                for (int j = 0; j < numelts; j++) {
                    // ignore that same grid line element
                    if (j == i) continue;
                    Shape? gr = elts[j] as Shape;
                    if (!gr.Visible) continue;
                    // Vertical and horizontal elements never obscure each other.
                    if (Panel._IsVertical(gr.Figure) == isvert) {
                        int intvl2 = gr.Interval;
                        // only lines with a greater interval can obscure a "full" grid line
                        if (intvl2 > intvl) {
                            ints.Add(intvl2);
                        }
                    }
                }
            }
        }
        return result;
    }
} // end PanelLayoutGrid class
