namespace Northwoods.Go.PanelLayouts;

using Northwoods.Go;
using System.Collections.Generic;
using System;

/// <summary>
/// This kind of <see cref="PanelLayout"/> positions all of its <see cref="Panel._Elements"/> next
/// to each other in a horizontal row.
/// Each element's <see cref="GraphObject.Alignment"/> property's y-axis
/// value controls its vertical alignment.
/// </summary>
/// <category>Layout</category>
public sealed class PanelLayoutHorizontal : PanelLayout {
    /// <summary>
    /// Constructor for horizontal panel layouts.
    /// </summary>
    private PanelLayoutHorizontal()
    {}

    private static readonly Lazy<PanelLayoutHorizontal> _Lazy = new Lazy<PanelLayoutHorizontal>(
        () => new PanelLayoutHorizontal());

    /// <summary>Gets the singleton instance of this horizontal <see cref="PanelLayout"/>.</summary>
    public static PanelLayoutHorizontal Instance => _Lazy.Value;

    /// <inheritdoc/>
    public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh) {
        int elements = children.Count;

        // arrange the elements horizontally along the top
        // An element may be both spot and horizontally/vertically
        // Calculate max vertical height, width is infinite
        List<GraphObject> stretch = new List<GraphObject>();
        GraphObject? loc = panel.GetLocationElement();
        for (int i = 0; i < elements; i++) {
            GraphObject child = children[i];
            // Only do stuff with visible objects, except the locationObject
            if ((child.Visible || child == loc)) {
                Stretch chstretch = child.GetEffectiveStretch();
                // Stretching objects are not measured in the loop, we do these later on
                if (chstretch != Stretch.None && chstretch != Stretch.Horizontal) {
                    stretch.Add(child);
                }
                else {
                    // Width is unbounded so each child takes its natural width in the row.
                    child.Measure(double.PositiveInfinity, height, 0, minh);
                    Margin margin = child.Margin;
                    Rect childBounds = child.MeasuredBounds;
                    double w = Math.Max((childBounds.Width + margin.Right + margin.Left), 0);
                    double h = Math.Max((childBounds.Height + margin.Top + margin.Bottom), 0);
                    union.Width += w;
                    union.Height = Math.Max(union.Height, h);
                }
            }
        }

        // Stretching children
        int numStretching = stretch.Count;
        // An explicit panel height wins; otherwise the tallest non-stretching child sets the
        // height, each capped by MaxSize, and stretching children then fill to it.
        if (!double.IsNaN(panel.DesiredSize.Height)) {
            height = Math.Min(panel.DesiredSize.Height, panel.MaxSize.Height);
        }
        else if (union.Height != 0) {
            height = Math.Min(union.Height, panel.MaxSize.Height);
        }

        for (int i = 0; i < numStretching; i++) {
            GraphObject child = stretch[i];
            if (child.Visible || child == loc) {
                Margin margin = child.Margin;
                double mw = margin.Right + margin.Left;
                double mh = margin.Top + margin.Bottom;
                child.Measure(double.PositiveInfinity, height, 0, minh);
                Rect childBounds = child.MeasuredBounds;
                double w = Math.Max((childBounds.Width + mw), 0);
                double h = Math.Max((childBounds.Height + mh), 0);
                union.Width += w;
                union.Height = Math.Max(union.Height, h);
            }
        }
    }

    /// <inheritdoc/>
    public override void Arrange(Panel panel, IList<GraphObject> children, Rect union) {
        int elements = children.Count;
        Margin padding = panel.Padding;
        double cty = padding.Top;
        bool isOpp = panel.IsOpposite;
        // In opposite order the cursor starts at the right edge of the union and moves left before
        // each child is placed.
        double ctx = isOpp ? union.Width : padding.Left;
        for (int i = 0; i < elements; i++) {
            double alloty = cty;
            GraphObject child = children[i];
            if (child.Visible) {
                Rect childBounds = child.MeasuredBounds;
                Margin margin = child.Margin;
                double mh = margin.Top + margin.Bottom;
                double mty = cty + padding.Bottom;  // really the max vertical boundary
                double h = childBounds.Height;

                Stretch stretch = child.GetEffectiveStretch();
                if ((double.IsNaN(child.DesiredSize.Height) && stretch == Stretch.Fill) || stretch == Stretch.Vertical) {
                    // A vertically filling child gets the union height less its margins and
                    // padding.
                    h = Math.Max((union.Height - mh - mty), 0);
                }
                double hh = h + mh + mty;
                Spot al = child.Alignment;
                if (al.IsDefault()) {
                    al = panel.DefaultAlignment;
                }
                if (!al.IsSpot()) {
                    // A non-spot alignment falls back to centering.
                    al = Spot.Center;
                }
                if (isOpp) ctx -= (childBounds.Width + margin.Left + margin.Right);
                // The vertical term puts the child at fraction al.Y of the free space; with union
                // height 100, hh 40 and al.Y 0.5, the child moves down 30.
                child.Arrange(ctx + al.OffsetX + margin.Left, alloty + al.OffsetY + margin.Top + ((union.Height * al.Y) - (hh * al.Y)), childBounds.Width, h);
                if (!isOpp) ctx += (childBounds.Width + margin.Left + margin.Right);
            }
        }
    }
} // end PanelLayoutHorizontal class
