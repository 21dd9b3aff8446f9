using System;
using System.Collections.Generic;

namespace Northwoods.Go.PanelLayouts
{
    /// <summary>
    /// This <see cref="PanelLayout"/> class implements a Spot Panel that
    /// is similar to the desktop System where panel elements overlap each other.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default each element is positioned and aligned at the center of the panel,
    /// and all of the elements take up the entire space of the panel.
    /// Also by default the size of the panel is determined by the first element,
    /// the "main" element.
    /// The appearance can be changed by setting properties on the elements:
    /// </para>
    /// <list type="bullet">
    /// <item>
    /// <see cref="GraphObject.Alignment"/> - aligns the element in various places in the panel
    /// </item>
    /// <item>
    /// <see cref="Panel.AlignmentFocus"/> - moves the point inside the element that is at the alignment position
    /// </item>
    /// <item>
    /// <see cref="GraphObject.Stretch"/> - scales the element to be just as big as the panel
    /// </item>
    /// <item>
    /// <see cref="GraphObject.Width"/> and <see cref="GraphObject.Height"/> - the element's size
    /// </item>
    /// <item>
    /// <see cref="GraphObject.Margin"/> - space around the outside of the element, affects alignment
    /// </item>
    /// </list>
    /// Also the size of the whole Panel is determined by the <see cref="Spot.Center"/> position of the
    /// first element, the main object - normally a <see cref="Shape"/> - and only secondarily by the
    /// entire home "space" of all of the other objects.
    /// <para>
    /// Normally the first element, the main one, is the like the 'background' of the Panel,
    /// perhaps a <see cref="Shape"/> with a <see cref="Shape.Fill"/> or <see cref="Shape.Stroke"/>
    /// brush.
    /// For example, a "commentable" shape might look like this:
    /// </para>
    /// <code>
    ///  new Panel(this, type: "Spot") {
    ///    _= new Shape() { FigureGenerator = ... , Fill = "white" },
    ///    new TextBlock() { EditAndUpdateable = true, Alignment = Spot.Center } )
    /// };
    /// </code>
    /// <para>
    /// Other elements, such as icons or labels, can be positioned automatically inside
    /// (possibly overlapping) the area of the first element, the main element.
    /// </para>
    /// </remarks>
    public sealed class PanelLayoutSpot : PanelLayout
    {
        #region Singleton functionality

        /// <summary>
        /// Lazy&lt;T&gt; with its default mode creates the one shared instance on first use and
        /// gives every thread that same instance; the layout keeps no per-panel state, so one
        /// object serves all Spot panels.
        /// </summary>
        private static readonly Lazy<PanelLayoutSpot> _Lazy = new Lazy<PanelLayoutSpot>(() => new PanelLayoutSpot());

        /// <summary>
        /// Gets the singleton <see cref="PanelLayoutSpot"/> instance.
        /// </summary>
        public static PanelLayoutSpot Instance
        {
            get { return _Lazy.Value; }
        }
        #endregion

        /// <summary>
        /// Private so that Instance is the only way to get the layout.
        /// </summary>
        private PanelLayoutSpot() : base()
        {
        }

        // return RECT includes report of margins, taking account of alignment
        /// <inheritdoc/>
        public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh)
        {
            var childrencount = children.Count;
            var main = panel.FindMainElement();  // default is Element(0)
            var margin = main.Margin;
            var mainwidth = 0.0; // was measured+margins
            var mainheight = 0.0;
            var mainmarginwidth = margin.Right + margin.Left;
            var mainmarginheight = margin.Top + margin.Bottom;

            main.Measure(width, height, minw, minh);  // measure first to get natural size; may become bigger than panel
            var mainbounds = main.MeasuredBounds;
            var mainsizeWidth = mainbounds.Width;
            var mainsizeHeight = mainbounds.Height;
            var unionWidth = Math.Max(mainsizeWidth + mainmarginwidth, 0);
            var unionHeight = Math.Max(mainsizeHeight + mainmarginheight, 0);
            var isclipping = panel.IsClipping;
            // for clipping, initialize union to just the spot of the main
            var unionsizespot = new Rect(-margin.Left, -margin.Top, unionWidth, unionHeight);
            var mainrect = new Rect(0, 0, mainsizeWidth, mainsizeHeight);
            // only if necessary, adjust for the main object being an AlignmentFocus element for a pseudo-Spot Panel
            mainrect = _MaybeModifyMainRect(main, mainrect, true);
            mainsizeWidth = mainrect.Width;
            mainsizeHeight = mainrect.Height;
            var first = true;

            var location = panel.GetLocationElement();
            var stretch = Stretch.Default;
            for (var i = 0; i < childrencount; i++)
            {
                var child = children[i];  // the default would have all of the children at the top left corner, and none of the main being resized by stretch
                var childwidth = width;
                var childheight = height;
                if (child != main)
                {
                    if (!child.Visible && child != location) continue;
                    margin = child.Margin;
                    var childmarginLeft = margin.Left;
                    var childmarginRight = margin.Right;
                    var childmarginTop = margin.Top;
                    mainwidth = margin.Right + margin.Left;
                    mainheight = margin.Top + margin.Bottom;

                    stretch = child.GetEffectiveStretch(false);       // stretch unknown child sizes?
                    switch (stretch)
                    {
                        case Stretch.Fill:
                            childwidth = mainsizeWidth;
                            childheight = mainsizeHeight;
                            // Fill stretches to the main rect's size exactly, so all of this
                            // child's margins are dropped from its union extent and from the
                            // offset.
                            mainwidth = mainheight = childmarginLeft = childmarginRight = childmarginTop = 0;
                            break;
                        case Stretch.Horizontal:
                            childwidth = mainsizeWidth;
                            mainwidth = childmarginLeft = 0;
                            break;
                        case Stretch.Vertical:
                            childheight = mainsizeHeight;
                            // Vertical stretch clears the vertical margin terms, mirroring the
                            // Horizontal case, and leaves the horizontal margin in mainwidth.
                            mainheight = childmarginTop = 0;
                            break;
                    }
                    child.Measure(childwidth, childheight, 0, 0);
                    var csize = child.MeasuredBounds;
                    unionWidth = Math.Max(csize.Width + mainwidth, 0);
                    unionHeight = Math.Max(csize.Height + mainheight, 0);
                    var spot = child.Alignment;
                    if (spot.IsDefault()) spot = panel.DefaultAlignment;
                    if (!spot.IsSpot()) spot = Spot.Center;
                    var focus = child.AlignmentFocus;
                    if (focus.IsDefault()) focus = Spot.Center;
                    GraphObject elem = null;
                    var childpanel = child as Panel;
                    if (childpanel != null && childpanel._AlignmentFocusName != "")
                    { // try to find it
                        elem = childpanel.FindElement(childpanel._AlignmentFocusName);
                        // A panel naming itself as its own focus element would make the walk below
                        // start at the child's parent and never reach the child.
                        if (elem == childpanel) elem = null;  // stop infinite recursion
                    }
                    var tmpx = mainrect.X - childmarginLeft;
                    // The vertical start subtracts the top margin.
                    var tmpy = mainrect.Y - childmarginTop;
                    if (elem != null)
                    {  // for "spot" panels, have to measure in order to find positions
                        // The child must be arranged at its measured size before the focus
                        // element's ActualBounds mean anything; arranging at 0,0 keeps ptFocus in
                        // the child's own coordinates.
                        child.Arrange(0, 0, csize.Width, csize.Height);
                        var r = elem.ActualBounds;
                        // Note the focus offset is subtracted here, while the non-focus-element
                        // path at 173 adds focus.OffsetX to the amount taken away; a focus offset
                        // therefore moves the child the other way when a named focus element
                        // exists.
                        var ptFocus = new Point(r.X + (focus.X * r.Width - focus.OffsetX), r.Y + (focus.Y * r.Height - focus.OffsetY));
                        elem = elem.Panel;
                        // Walks from the focus element's parent up to the child, applying each
                        // panel's transform, so ptFocus ends in child coordinates. This relies on
                        // elem being a descendant of child; FindElement on childpanel is what
                        // guarantees that.
                        while (elem != child)
                        {  // transform up the visual tree by at most the main element of this panel
                            ptFocus = elem.Transform.TransformPoint(ptFocus);
                            elem = elem.Panel;
                        }
                        tmpx += spot.X * mainsizeWidth + spot.OffsetX - ptFocus.X;
                        tmpy += spot.Y * mainsizeHeight + spot.OffsetY - ptFocus.Y;
                    }
                    else
                    {
                        // Worked example: main 100x60, Alignment Spot.Center, focus Center, child
                        // 20x10, no offsets or margins: tmpx = 0.5*100 - 0.5*20 = 40, tmpy =
                        // 0.5*60 - 0.5*10 = 25, so the child is centered.
                        tmpx += spot.X * mainsizeWidth + spot.OffsetX - (focus.X * csize.Width + focus.OffsetX);
                        tmpy += spot.Y * mainsizeHeight + spot.OffsetY - (focus.Y * csize.Height + focus.OffsetY);
                    }
                    // The first placed child starts the union instead of joining an empty rect, so
                    // the origin at 0,0 is never pulled in.
                    if (first)
                    {
                        first = false;
                        union = new Rect(tmpx, tmpy, unionWidth, unionHeight);
                    }
                    else
                    {
                        union = union.UnionNoCheck(tmpx, tmpy, unionWidth, unionHeight);
                    }
                }
            }
            // No visible or location child was placed, so the panel is just the main element with
            // its margins.
            if (first)
            {
                union = unionsizespot;  // just the main objects
            }
            else if (isclipping)
            {
                // Clipping keeps only what lies inside the main rect, so children never enlarge
                // the panel.
                union = union.Intersect(mainrect.X, mainrect.Y, mainrect.Width, mainrect.Height);  // not allowed beyond main content
            }
            else
            {
                // Without clipping the main element's margin box is always part of the result,
                // even if every child sits inside it.
                union = union.UnionNoCheck(unionsizespot.X, unionsizespot.Y, unionsizespot.Width, unionsizespot.Height);
            }

            // now possibly re-measure the main element
            stretch = main.Stretch;
            // An explicit Stretch on the main element wins; only Default falls back to the effective
            // (possibly inherited) stretch.
            if (stretch == Stretch.Default) stretch = main.GetEffectiveStretch(false);
            switch (stretch)
            {
                case Stretch.None: return;
                case Stretch.Fill:
                    // With no finite size in either direction there is nothing to stretch against,
                    // so the first-pass union stands. Note the main element is not re-measured
                    // below; only its current MeasuredBounds are read.
                    if (!Util.IsFinite(width) && !Util.IsFinite(height)) return;
                    break;
                case Stretch.Horizontal:
                    if (!Util.IsFinite(width)) return;
                    break;
                case Stretch.Vertical:
                    if (!Util.IsFinite(height)) return;
                    break;
            }

            // recompute the main rect from the main element's measured size
            mainbounds = main.MeasuredBounds;
            mainsizeWidth = mainbounds.Width;
            mainsizeHeight = mainbounds.Height;
            unionWidth = Math.Max(mainsizeWidth + mainmarginwidth, 0);
            unionHeight = Math.Max(mainsizeHeight + mainmarginheight, 0);
            margin = main.Margin;
            // Unlike the first pass, this rect starts at minus the margins and includes them in
            // its size.
            mainrect = new Rect(-margin.Left, -margin.Top, unionWidth, unionHeight);
            mainrect = _MaybeModifyMainRect(main, mainrect, true);
            mainsizeWidth = mainrect.Width;
            mainsizeHeight = mainrect.Height;

            // Second pass reuses each child's MeasuredBounds from the first pass, without
            // re-measuring and without named focus elements.
            for (var i = 0; i < childrencount; i++)
            {
                var child = children[i];  // the default would have all of the children at the top left corner, and none of the main being resized by stretch
                if (child != main)
                {
                    if (!child.Visible && child != location) continue;
                    margin = child.Margin;

                    mainwidth = margin.Right + margin.Left;
                    mainheight = margin.Top + margin.Bottom;

                    var csize = child.MeasuredBounds;
                    unionWidth = Math.Max(csize.Width + mainwidth, 0);
                    unionHeight = Math.Max(csize.Height + mainheight, 0);
                    var spot = child.Alignment;
                    if (spot.IsDefault()) spot = panel.DefaultAlignment;
                    if (!spot.IsSpot()) spot = Spot.Center;
                    var focus = child.AlignmentFocus;
                    if (focus.IsDefault()) focus = Spot.Center;
                    // first is still false here if the first pass placed any child, so this branch
                    // runs only when the first pass placed nothing.
                    if (first)
                    {
                        first = false;
                        union = new Rect(spot.X * mainsizeWidth + spot.OffsetX - (focus.X * csize.Width + focus.OffsetX) - margin.Left,
                                          spot.Y * mainsizeHeight + spot.OffsetY - (focus.Y * csize.Height + focus.OffsetY) - margin.Top,
                                          unionWidth, unionHeight);
                    }
                    else
                    {
                        union = union.UnionNoCheck(spot.X * mainsizeWidth + spot.OffsetX - (focus.X * csize.Width + focus.OffsetX) - margin.Left,
                                          spot.Y * mainsizeHeight + spot.OffsetY - (focus.Y * csize.Height + focus.OffsetY) - margin.Top,
                                          unionWidth, unionHeight);
                    }
                }
            }
            if (first)
            {
                union = unionsizespot;  // just the main objects
                return;
            }

            if (isclipping)
            {
                union = union.Intersect(mainrect.X, mainrect.Y, mainrect.Width, mainrect.Height);  // not allowed beyond main content
                return;
            }

            union = union.UnionNoCheck(unionsizespot.X, unionsizespot.Y, unionsizespot.Width, unionsizespot.Height);
        }

        /// <inheritdoc/>
        public override void Arrange(Panel panel, IList<GraphObject> children, Rect union)
        {
            var childrencount = children.Count;
            var main = panel.FindMainElement();  // default is Element(0)
            var mainbounds = main.MeasuredBounds;
            var mainsizeWidth = mainbounds.Width;
            var mainsizeHeight = mainbounds.Height;
            var panelPadding = panel.Padding;
            var leftpanel = panelPadding.Left;
            var toppanel = panelPadding.Top;
            // The measured union may begin at negative coordinates; shifting by -union.X/Y plus
            // padding places its top-left at the panel's padded origin.
            var tmpx = leftpanel - union.X; // amount we we would move to remove offset
            var tmpy = toppanel - union.Y;  // amount by which we need to move
            main.Arrange(tmpx, tmpy, mainsizeWidth, mainsizeHeight);
            var mainrect = new Rect(0, 0, mainsizeWidth, mainsizeHeight);
            // only if necessary, adjust for the main object being an AlignmentFocus element for a pseudo-Spot Panel
            mainrect = _MaybeModifyMainRect(main, mainrect, false);
            for (var i = 0; i < childrencount; i++)
            {
                var child = children[i];
                if (child != main)
                {
                    // dependent on unioned sizes of the children, which always have margins considered
                    var csize = child.MeasuredBounds;
                    var mainwidth = csize.Width;
                    var mainheight = csize.Height;
                    var spot = child.Alignment;
                    if (spot.IsDefault()) spot = panel.DefaultAlignment;
                    if (!spot.IsSpot()) spot = Spot.Center;
                    var focus = child.AlignmentFocus;
                    if (focus.IsDefault()) focus = Spot.Center;
                    GraphObject elem = null;
                    var childpanel = child as Panel;
                    if (childpanel != null && childpanel._AlignmentFocusName != "")
                    { // try to find it
                        elem = childpanel.FindElement(childpanel._AlignmentFocusName);
                        if (elem == childpanel) elem = null;  // stop infinite recursion
                    }
                    if (elem != null)
                    {  // for "spot" panels, have to measure in order to find positions
                        var r = elem.ActualBounds;
                        var ptFocus = new Point(r.X + (focus.X * r.Width - focus.OffsetX), r.Y + (focus.Y * r.Height - focus.OffsetY));
                        elem = elem.Panel;
                        while (elem != child)
                        {  // transform up the visual tree by at most the main element of this panel
                            ptFocus = elem.Transform.TransformPoint(ptFocus);
                            elem = elem.Panel;
                        }
                        tmpx = spot.X * mainrect.Width + spot.OffsetX - ptFocus.X;
                        tmpy = spot.Y * mainrect.Height + spot.OffsetY - ptFocus.Y;
                    }
                    else
                    {
                        tmpx = spot.X * mainrect.Width + spot.OffsetX - (focus.X * mainwidth + focus.OffsetX);
                        tmpy = spot.Y * mainrect.Height + spot.OffsetY - (focus.Y * mainheight + focus.OffsetY);
                    }

                    // Child positions are computed relative to the main rect; adding mainrect -
                    // union puts them in the same shifted frame as the main element.
                    tmpx += mainrect.X - union.X;  // include but ignore margins when considering alignment
                    tmpy += mainrect.Y - union.Y;   // if there are containing panels, we need to line up main content areas

                    // Hidden children still get a position computed but are not arranged; the
                    // location element is not exempted here as it is in Measure.
                    if (child.Visible)
                        child.Arrange(leftpanel + tmpx, toppanel + tmpy, mainwidth, mainheight);  // including margins
                }
            }
        }

        /// <summary>
        /// When the main element is a Panel naming an AlignmentFocus element, alignment uses that
        /// element's bounds, transformed into the main element's frame, instead of the whole main
        /// rect. Non-panels and unnamed or unfound elements return mainRect unchanged.
        /// </summary>
        private Rect _MaybeModifyMainRect(GraphObject main, Rect mainRect, bool needsArrange)
        {
            GraphObject e = null;
            var p = main as Panel;
            if (p != null)
            {
                if (p._AlignmentFocusName == "") return mainRect;
                e = p.FindElement(p._AlignmentFocusName);
                // Guard against the main panel naming itself, which would make the upward walk
                // miss main.
                if (e == main) e = null;
            }
            if (e == null) return mainRect;
            if (needsArrange)
            { // sometimes not needed during measure
                // Measure has not positioned the main element yet, so it is arranged at 0,0 to get
                // valid ActualBounds for e.
                main.Arrange(0, 0, mainRect.Width, mainRect.Height);
            }
            mainRect = e.ActualBounds;
            e = e.Panel;
            // Each panel transform between e and main is applied, ending in main's coordinates;
            // this assumes e lies inside main, which FindElement on main provides.
            while (e != main)
            {
                mainRect = e.Transform.TransformRect(mainRect);
                e = e.Panel;
            }
            return mainRect;
        }
    }
}
