namespace Northwoods.Go.PanelLayouts;

using System;
using System.Collections.Generic;


/// <summary>
/// This kind of <see cref="PanelLayout"/> positions all of its <see cref="Panel._Elements"/>
/// based on the <see cref="GraphObject.Position"/> value of each element.
/// </summary>
/// <remarks>
/// <para>
/// The <see cref="GraphObject.Alignment"/> property only controls the placement of the element
/// within its allotted space, and therefore plays no role in determining the area that the element
/// will occupy in the <see cref="Panel"/>.
/// In other words, a graph object's position specifies its top-left corner position relative
/// to the enclosing panel's own top-left corner.
/// The panel's measured size will be the smallest rectangle that contains all of the positioned objects.
/// </para>
/// <para>
/// This particular kind of Layout uses the <see cref="GraphObject.Position"/> property
/// to position the elements, but does not otherwise use the <see cref="GraphObject.Alignment"/> property to order
/// the elements.
/// The <see cref="Panel.Padding"/> and <see cref="Panel.Spacing"/> properties play no role in how
/// this <see cref="PanelLayout"/> determines which parts of the panel are occupied.
/// The <see cref="Shape.Path"/> figure type is positioned based on the bounds of just the path geometry,
/// not including the stroke width as is normally done for other shapes.
/// </para>
/// </remarks>
/// <category>Layout</category>
public sealed class PanelLayoutPosition : PanelLayout {
    /// <summary>
    /// Constructor for position panel layouts.
    /// </summary>
    private PanelLayoutPosition()
    { }

    private static readonly Lazy<PanelLayoutPosition> _Lazy = new Lazy<PanelLayoutPosition>(
        () => new PanelLayoutPosition());

    /// <summary>Gets the singleton instance of this position <see cref="PanelLayout"/>.</summary>
    public static PanelLayoutPosition Instance => _Lazy.Value;

    /// <inheritdoc/>
    /// <remarks>
    /// We don't accumulate the child's angle, but we do accumulate position and size.
    /// </remarks>
    public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh) {
        int elements = children.Count;

        GraphObject? loc = panel.GetLocationElement();

        for (int i = 0; i < elements; i++) {
            GraphObject child = children[i];
            if (child.Visible || child == loc) {  // don't make an exception here for locationObject;
                                                  // it will be positioned at the location relative to the other elements
                Margin margin = child.Margin;
                double mw = margin.Right + margin.Left;
                double mh = margin.Top + margin.Bottom;
                child.Measure(width, height, minw, minh);

                Rect childBounds = child.MeasuredBounds;
                double w = Math.Max((childBounds.Width + mw), 0);
                double h = Math.Max((childBounds.Height + mh), 0);
                double ptx = child.Position.X; if (!Util.IsFinite(ptx)) ptx = 0;
                double pty = child.Position.Y; if (!Util.IsFinite(pty)) pty = 0;

                // But do not include the stroke width when positioning a Shape!
                if (child is Shape shape && shape.IsGeometryPositioned) {
                    // Geometry-positioned shapes are moved up and left by half the stroke so their
                    // geometry, not the stroke edge, sits at Position.
                    double offset = shape.StrokeWidth / 2;  // presumably the bounds of the geometry are just what's inside
                    ptx -= offset;
                    pty -= offset;
                }

                union = union.UnionNoCheck(ptx, pty, w, h);
            }
        }
    }

    /// <inheritdoc/>
    public override void Arrange(Panel panel, IList<GraphObject> children, Rect union) {
        int elements = children.Count;

        Margin padding = panel.Padding;
        // subtract the union.x,y because the ELEMENT positions are relative to the Panel's top-left corner
        double pdx = (union.X) - padding.Left;
        double pdy = (union.Y) - padding.Top;
        for (int i = 0; i < elements; i++) {
            GraphObject child = children[i];
            Rect childBounds = child.MeasuredBounds;
            Margin margin = child.Margin;
            // arrange each child at the specified position
            double lx = child.Position.X;
            double ly = child.Position.Y;
            // A NaN position puts the child at the union corner.
            double l = double.IsNaN(lx) ? -pdx : lx - pdx;
            double t = double.IsNaN(ly) ? -pdy : ly - pdy;
            // But do not include the stroke width when positioning a Shape!
            if (child is Shape shape && shape.IsGeometryPositioned) {
                double offset = shape.StrokeWidth / 2;  // presumably the bounds of the geometry are just what's inside
                l -= offset;
                t -= offset;
            }
            // Hidden children are skipped here even though the location element was measured.
            if (child.Visible) {
                child.Arrange(l + margin.Left, t + margin.Top, childBounds.Width, childBounds.Height);
            }
        }
    }
} // end PanelLayoutPosition class
