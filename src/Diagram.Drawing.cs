/*
 * Keeps a diagram's parts measured, drawn and scrollable, and handles adding, removing, copying
 * and moving them. Validate measures and arranges invalid parts in kind order: plain nodes, then
 * groups (recursively through MeasureArrangeGroup), then links, then adornments, putting parts
 * that are not ready into a delay set. DrawForeign renders into a separate drawing context by
 * swapping in another scale, then restores the scale and the viewport's in-view state in a finally
 * block. Invalidation methods set flags such as _InvalidDraw, _InvalidCanvasSize and
 * _InvalidViewportElements, which ValidateCanvasSize, SetInView and UpdateScrollCore read;
 * UpdateScrollCore recomputes canvas size, scrollbar visibility and scroll offsets. MoveParts
 * builds a DraggingInfo map through the recursive GatherMembers and hands it to MoveParts2.
 */
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using System;
using System.Collections.Generic;

namespace Northwoods.Go
{

    /** 
   * The Diagram is a Control that acts as a canvas for managing
   * {@link Part}s that are {@link Node}s, {@link Link}s, {@link Group}s, or {@link Adornment}s.
   * @category Core
   */
    public partial class Diagram : IDiagram, IHasContextMenu, IHasToolTip
    {
        //
        // Part
        //

        private void Validate(IEnumerable<Part> invalids, HashSet<Part> delay)
        {
            // First pass over the batch: non-group node-like parts are measured before any group
            // or link in it. Parts that are not ready are added to delay for the caller to retry.
            // The sequence is enumerated four times, so it must yield the same parts on every
            // pass.
            foreach (var part in invalids)
            {
                // Groups wait for the second pass, and anything that is not node-like is left to
                // the link and adornment passes.
                if (!part.IsNodeLike() || part is Group) continue;
                if (part.IsReadyToMeasureArrange())
                {
                    // Infinite available width and height let the part take its natural size;
                    // Arrange then lays out its elements inside that size.
                    part.Measure(double.PositiveInfinity, double.PositiveInfinity);
                    part.Arrange();
                }
                else
                {
                    delay.Add(part);
                }

            }
            // Visible groups go second, after their non-group members in this batch are sized.
            // Groups are not tested for readiness here and never go into delay.
            foreach (var part in invalids)
            {
                if (part is Group group && part.IsVisible())
                {
                    MeasureArrangeGroup(group);
                }
            }
            // Links are measured only after every node and group in the batch has been handled, so
            // they see the endpoints' updated bounds. Hidden links are skipped and not delayed.
            foreach (var part in invalids)
            {
                if (part is Link link && link.IsVisible())
                {
                    if (link.IsReadyToMeasureArrange())
                    {
                        link.Measure(double.PositiveInfinity, double.PositiveInfinity);
                        link.Arrange();
                    }
                    else
                    {
                        delay.Add(link);
                    }
                }
            }
            // Adornments go last, after every other kind of part in the batch. Hidden ones are
            // skipped, and ones that are not ready are delayed.
            foreach (var part in invalids)
            {
                if (part is Adornment ad && part.IsVisible())
                {
                    if (ad.IsReadyToMeasureArrange())
                    {
                        ad.Measure(double.PositiveInfinity, double.PositiveInfinity);
                        ad.Arrange();
                    }
                    else
                    {
                        delay.Add(ad);
                    }
                }
            }
        }

        /// <summary>
        /// Lays out a group bottom-up. Nested groups with any invalid flag recurse first and other
        /// visible non-link members are measured at once. Links between members follow, then the
        /// group itself, and last the links that end on this group. Those links need the group's
        /// final bounds as an endpoint, while the group's own measure can take in the member links.
        /// </summary>
        private void MeasureArrangeGroup(Group group)
        {
            var deferredLinks = new List<Link>();
            var avoidsLinks = new List<Link>();
            foreach (var part in group.MemberParts)
            {
                if (!part.IsVisible()) continue;
                if (part is Group g)
                {
                    // A nested group with no invalid measure, arrange or position flag keeps its
                    // current layout and is not visited again.
                    if (part.InvalidMeasure || part.InvalidArrange || part.InvalidPosition)
                    {
                        MeasureArrangeGroup(g);
                    }
                }
                else if (part is Link link)
                {
                    // A link whose from or to node is this group must wait until the group is
                    // arranged. Any other member link only needs the member nodes, which are all
                    // done before the deferred loop runs.
                    if (link.FromNode == group || link.ToNode == group) avoidsLinks.Add(link);
                    else deferredLinks.Add(link);
                }
                else
                {
                    // Plain members are measured whatever their invalid flags, with no readiness
                    // check as in Validate.
                    part.Measure(double.PositiveInfinity, double.PositiveInfinity);
                    part.Arrange();
                }
            }

            foreach (var link in deferredLinks)
            {
                link.Measure(double.PositiveInfinity, double.PositiveInfinity);
                link.Arrange();
            }

            // The group is measured after its members and the links between them, so its measure
            // sees their arranged state.
            group.Measure(double.PositiveInfinity, double.PositiveInfinity);
            group.Arrange();

            foreach (var link in avoidsLinks)
            {
                link.Measure(double.PositiveInfinity, double.PositiveInfinity);
                link.Arrange();
            }
        }


        //
        // CanvasManager
        //


        private void SetInView(List<Layer> layers, int l, Diagram diagram, Rect viewport)
        {
            // In-view state is pushed to the layers only while viewport elements are flagged
            // invalid or an animation runs. This method does not clear that flag.
            if (!(_InvalidViewportElements || AnimationManager.IsAnimating))
                return;
            // l is the number of leading layers to visit; callers pass layers.Count.
            for (var i = 0; i < l; i++)
            {
                var layer = layers[i];
                layer.SetInView(diagram, viewport);
            }

        }

        private protected void RedrawViewport(List<Rect> rects, List<Rect> viewRects, double x, double y)
        {
            if (_Canvas == null)
            {
                Trace.Error("No canvas specified");
            }
        }

        /// <summary>
        /// Renders the diagram into ctx as an image of size pixels at the given scale, with
        /// position as the document point at the top-left of the drawn area, offset by padding.
        /// _Scale is swapped for the duration, and the finally block puts it back and recomputes
        /// in-view state for the real viewport, so the on-screen view is restored afterward.
        /// </summary>
        private void DrawForeign(IDrawingContext ctx, Margin padding, Size size, double scale, Point position, IEnumerable<Part> parts = null, string background = null, bool showTemporary = false, bool showGrid = false)
        {
            // The diagram's own context gets any pending canvas resize and a cache clear before
            // the foreign one is prepared.
            if (_Ctx != null)
            {
                ValidateCanvasSize();
                _Ctx.ClearContextCache(true);
            }
            ctx.ClearContextCache(true);
            // Pixel and logical sizes are the same here, so the foreign drawing is done at a pixel
            // ratio of 1.
            ctx.Resize(size.Width, size.Height, size.Width, size.Height);
            // Setting this flag makes the SetInView call below run even when no animation is
            // active.
            InvalidateViewportElements();
            _IsDrawingForeign = true;
            // The live scale is saved here and written back in the finally block.
            var scale2 = _Scale;
            _Scale = scale;
            var diagram = this;
            var layers = _Layers;
            var l = layers.Count;
            try
            {
                // Document area covered by the output. For example size 400x300 at scale 2 with
                // position (100,50) gives vb = (100,50,200,150).
                var vb = new Rect(position.X, position.Y, size.Width / scale, size.Height / scale);
                var vp = vb;
                // vp, grown by the padding, goes only to the background grid update; the layers'
                // in-view test uses the unpadded vb.
                vp = vp.Inflate(padding);
                _UpdateBackgroundGrid(vp);
                // Parts are validated before SetInView so the in-view test uses current bounds.
                ValidateParts();
                SetInView(layers, l, diagram, vb);
                ctx.BeginDraw();
                // An identity transform makes the clear and the background fill cover the whole
                // pixel area, whatever transform is set afterward.
                ctx.SetTransform(1, 0, 0, 1, 0, 0);
                ctx.ClearRect(0, 0, size.Width, size.Height);
                // A null or empty background leaves the cleared area unfilled.
                if (background != null && background != "")
                {
                    ctx.FillStyle = background;
                    ctx.FillRect(0, 0, (float)size.Width, (float)size.Height);
                }
                // Translate by padding, scale, then translate by -position, so a document point p
                // lands at padding + scale*(p - position). With position (100,50), scale 2 and
                // padding 10 on left and top, (100,50) maps to pixel (10,10) and (150,50) to
                // (110,10).
                var tr = new Transform();
                tr.Reset();
                tr.Translate(padding.Left, padding.Top);
                tr.Scale(scale);
                if (position.X != 0 || position.Y != 0)
                {
                    tr.Translate(-position.X, -position.Y);
                }
                ctx.SetTransform(tr.M11, tr.M12, tr.M21, tr.M22, tr.Dx, tr.Dy);
                ctx.CommitTransform();
                CommitRenderingHints(ctx);
                // Diagram-wide opacity applies to everything drawn after this.
                ctx.GlobalAlpha = _Opacity;
                // The layer named "Grid" is drawn only when showGrid is true, in both branches
                // below.
                var grid = FindLayer("Grid");
                // When parts are given, only those are drawn. Nulls are skipped, duplicates
                // collapse in the set, grid parts are dropped unless showGrid, and every layer
                // gets the same set to pick its own parts from.
                if (parts != null)
                {
                    var pp = new HashSet<Part>();
                    var enumerator = parts.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        var p = enumerator.Current;
                        if (p == null) continue;
                        if (showGrid || p.Layer != grid)
                        {
                            pp.Add(p);
                        }
                    }
                    for (var i = 0; i < l; i++)
                    {
                        layers[i].DrawOnly(ctx, diagram, pp, showTemporary);
                    }
                }
                else
                {
                    // With no part list every layer is drawn in list order. The grid layer is
                    // passed true for showTemporary, while the other layers use the caller's flag.
                    for (var i = 0; i < l; i++)
                    {
                        var layer = layers[i];
                        if (layer == grid)
                        {
                            if (showGrid)
                            {
                                layer.Draw(ctx, diagram, true);
                            }
                        }
                        else
                        {
                            layer.Draw(ctx, diagram, showTemporary);
                        }
                    }
                }
                _IsDrawingForeign = false;
            }
            finally
            {
                // Runs even if drawing throws. It ends the draw and restores the saved scale, then
                // clears the diagram's own context cache and forces SetInView to recompute against
                // the real ViewportBounds. Last, it resets the background grid with null.
                ctx.EndDraw();
                _Scale = scale2;
                if (_Ctx != null)
                {
                    _Ctx.ClearContextCache(true);
                }
                InvalidateViewportElements();
                SetInView(layers, l, diagram, diagram.ViewportBounds);
                _UpdateBackgroundGrid(null);
            }
        }

        //
        // Renderer
        //

        [Undocumented]
        public object GetRenderingHint(string name)
        {
            // Unknown hint names return null rather than throwing.
            if (_RenderingHints.TryGetValue(name, out var v)) return v;
            return null;
        }

        /// <summary>
        /// Stores a named hint and redraws, even when the value is unchanged. For
        /// "minDrawingLength" the value must be a boxed double; a boxed int such as 1 fails the
        /// cast.
        /// </summary>
        [Undocumented]
        public void SetRenderingHint(string name, object val)
        {
            if (name == "minDrawingLength")
            {
                _MinDrawingLength = (double)val;
            }
            _RenderingHints[name] = val;
            Redraw();
        }

        private void ResetRenderingHints()
        {
            // Defaults. "imageSmoothingEnabled" and "defaultFont" are absent, so
            // CommitRenderingHints leaves the context's own settings until they are set.
            _RenderingHints = new()
            {
                { "drawShadows", true },
                { "textGreeking", true },
                { "viewportOptimizations", false },
                { "temporaryPixelRatio", true },
                { "pictureRatioOptimization", true },
                { "minDrawingLength", 1 }
            };
            // Keeps the cached field in step with the dictionary entry; the entry itself holds an
            // int here.
            _MinDrawingLength = 1;
        }

        /// <summary>
        /// Copies two optional hints onto a context. Their values must be a bool and a Font, or the
        /// casts throw.
        /// </summary>
        private void CommitRenderingHints(IDrawingContext ctx)
        {
            var hints = _RenderingHints;
            if (hints == null) return;
            if (hints.TryGetValue("imageSmoothingEnabled", out var isEnabled)) ctx.ImageSmoothingEnabled = (bool)isEnabled;
            if (hints.TryGetValue("defaultFont", out var defaultFont)) ctx.Font = (Font)defaultFont;
        }

        //
        // Input
        //


        [Undocumented]
        public object GetInputOption(string name)
        {
            // Reads by indexer with no TryGetValue fallback, unlike GetRenderingHint, which
            // returns null for unknown names.
            return _InputOptions[name];
        }

        /// <summary>
        /// Stores an input option. Unlike SetRenderingHint, it triggers no redraw.
        /// </summary>
        [Undocumented]
        public void SetInputOption(string name, object val)
        {
            _InputOptions[name] = val;
        }

        private void ResetInputOptions()
        {
            // Both touch values are stored as doubles (10.0), so readers must unbox them as
            // double.
            _InputOptions = new()
            {
                { "extraTouchArea", 10.0 },
                { "extraTouchThreshold", 10.0 },
                { "hasGestureZoom", true }
            };
        }


        /// <summary>
        /// Processes links queued with a Rect in _DelayedGeometries. It does nothing when the queue
        /// is empty or a nested transaction is open (level above 1). The queue is swapped for a
        /// fresh dictionary before each pass, so links queued during invalidation land in the new
        /// one instead of changing the collection being enumerated. The loop repeats until a pass
        /// queues nothing new.
        /// </summary>
        private protected void ClearDelayedGeometries()
        {
            if (_DelayedGeometries.Count == 0) return;
            if (UndoManager.TransactionLevel > 1) return;
            do
            {
                var geometries = _DelayedGeometries;
                _DelayedGeometries = new Dictionary<Link, Rect>();
                var enumerator = geometries.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var geo = enumerator.Current;
                    var link = geo.Key;
                    // The stored Rect is handed to InvalidateOtherJumpOvers before the link's own
                    // geometry is invalidated.
                    link.InvalidateOtherJumpOvers(geo.Value);
                    link.InvalidateGeometry();
                }

            }
            while (_DelayedGeometries.Count > 0);
            // One draw invalidation covers every link handled above.
            InvalidateDraw();
        }


        /// <summary>
        /// With no rect the whole drawing is marked invalid. With a rect the flag is set only if
        /// the rect is real and intersects the viewport; for example a viewport of (0,0,800,600)
        /// and a rect of (900,0,50,50) set nothing. RaiseInvalidateDraw fires in every case.
        /// </summary>
        internal void InvalidateDraw(Rect? rect1 = null)
        {
            if (rect1 == null)
            {
                _InvalidDraw = true;
                RequestUpdate(false);
            }
            else
            {
                var r2 = ViewportBounds;
                if (rect1 != null)
                {
                    var r1 = (Rect)rect1;
                    if (r1.IsReal() && r2.Intersects(r1))
                    {
                        _InvalidDraw = true;
                        RequestUpdate();
                    }
                }
            }
            RaiseInvalidateDraw(null);
        }

        /// <summary>
        /// Reacts to a viewport change and returns at once if a redraw is already pending. When
        /// viewportOptimizations is on, scrolling is not infinite, the scroll margin is zero and
        /// the viewport size is unchanged, it can update only the strips that changed; otherwise it
        /// redraws immediately.
        /// </summary>
        private protected virtual void InvalidateViewport(Rect oldv, Rect newv)
        {
            if (_InvalidDraw)
            {
                return;
            }
            _InvalidDraw = true;
            var temporarypixelratio_bool = false;
            // Defaults to true after ResetRenderingHints; a missing or non-bool value is treated
            // as false.
            var temporarypixelratio = GetRenderingHint("temporaryPixelRatio");
            if (temporarypixelratio is bool b)
            {
                temporarypixelratio_bool = b;
            }
            var viewportopt = GetRenderingHint("viewportOptimizations");

            // and nothing else has changed, then just draw the thin
            // vertical or horizontal strips that bring the view up to date
            if (viewportopt is bool opt && opt && ScrollMode != ScrollMode.Infinite && _ScrollMargin.Equals(0, 0, 0, 0) && newv.Width == oldv.Width && newv.Height == oldv.Height)
            {
                var scale = this.Scale;
                // Overlap of old and new viewports. For old (0,0,800,600) and new (50,0,800,600)
                // at scale 1: u1=50, v1=0, static_1=800, static_2=600, giving a 750x600 overlap
                // and a strip update. Scrolling by 900 gives zero width and a full Immediate
                // redraw.
                var u1 = Math.Max(oldv.X, newv.X);
                var v1 = Math.Max(oldv.Y, newv.Y);
                var static_1 = Math.Min(oldv.X + oldv.Width, newv.X + newv.Width);
                var static_2 = Math.Min(oldv.Y + oldv.Height, newv.Y + newv.Height);
                var r = new Rect(u1, v1, Math.Max(0, static_1 - u1) * scale, Math.Max(0, static_2 - v1) * scale);
                if (r.Width > 0 && r.Height > 0)
                {
                    UpdateViewport(oldv, newv);
                }
                else
                {
                    Immediate();
                }
                // After the strip or full update, one more Immediate runs with the temporary pixel
                // ratio enabled, so this branch can redraw twice.
                if (temporarypixelratio_bool)
                {
                    EnableTempPixelRatio();
                    Immediate();
                    DisableTempPixelRatio();
                }
            }
            else
            {

                // Without the optimization there is a single Immediate, wrapped in the temporary
                // pixel ratio when that hint is true.
                if (temporarypixelratio_bool)
                {
                    EnableTempPixelRatio();
                    Immediate();
                    DisableTempPixelRatio();
                }
                else
                {
                    Immediate();
                }
            }
        }

        /// <summary>
        /// Only sets the flag; UpdateScrollCore clears it when it recomputes the scrollbars.
        /// </summary>
        private protected void InvalidateScroll()
        {
            if (!_InvalidScrollBars)
            {
                _InvalidScrollBars = true;
            }
        }

        /// <summary>
        /// Only sets the flag. SetInView reads it to decide whether layers need their in-view state
        /// recomputed.
        /// </summary>
        internal void InvalidateViewportElements()
        {
            if (!_InvalidViewportElements)
            {
                _InvalidViewportElements = true;
            }
        }

        /// <summary>
        /// The flag is cleared before resizing, so each invalidation causes at most one
        /// UpdateCanvasSize.
        /// </summary>
        private protected void ValidateCanvasSize()
        {
            if (!_InvalidCanvasSize) return;
            _InvalidCanvasSize = false;
            UpdateCanvasSize(_CanvasWidth, _CanvasHeight);
        }


        /// <summary>
        /// The backing buffer is the logical size times _PixelRatio; for example 800x600 at ratio 2
        /// resizes to 1600x1200 pixels shown at 800x600. When Resize returns true, drawing is
        /// invalidated and the context cache cleared.
        /// </summary>
        private void UpdateCanvasSize(double width, double height)
        {
            SetViewportBounds();
            var actualwidth = width * _PixelRatio;
            var actualheight = height * _PixelRatio;
            if (_Ctx.Resize(actualwidth, actualheight, width, height))
            {
                _InvalidDraw = true;
                _Ctx.ClearContextCache(true);
            }
        }



        /// <summary>
        /// Syncs canvas size and scrollbars with the client area. Returns true when nothing more is
        /// needed. Returns false after a scrollbar-drag shortcut, or when the canvas size changed
        /// or an animation is pending, in which case OnViewportBoundsChanged has been raised.
        /// </summary>
        internal virtual bool UpdateScrollCore()
        {
            // Nothing is managed without a canvas, or when _ViewSize holds real values.
            if (_Canvas == null || _ViewSize.IsReal())
            {
                return true;
            }
            // update canvas and viewportbounds 
            var oldcanvaswidth = _CanvasWidth;
            var oldcanvasheight = _CanvasHeight;
            var oldvb = ViewportBounds;

            if (!oldvb.IsReal())
            {
                return true; // too early to do anything else
            }
            var oldvb2 = oldvb;
            var anychange = false;
            // hsbwidth is the breadth when _HasVScroll is set and is added to widths, since the
            // client width includes that bar; vsbheight does the same for heights.
            var hsbwidth = _HasVScroll ? _ScrollBarBreadth : 0;
            var vsbheight = _HasHScroll ? _ScrollBarBreadth : 0;
            {
                var info = GetScrollInfo();
                var infowidth = info.Width;
                var infoheight = info.Height;
                var clientwidth = info.ClientWidth;
                var clientheight = info.ClientHeight;
                var cleft = info.Left;
                var ctop = info.Top;
                var canvaswidth = GetClientWidth();
                // A non-finite client size falls back to the old canvas size plus bar, which
                // counts as no change.
                canvaswidth = Util.IsFinite(canvaswidth) ? canvaswidth : oldcanvaswidth + hsbwidth;
                var canvasheight = GetClientHeight();
                canvasheight = Util.IsFinite(canvasheight) ? canvasheight : oldcanvasheight + vsbheight;
                // A client size that differs from canvas plus bars means a resize. Both bars are
                // dropped and the full client size adopted, then visibility is worked out again
                // below. For example, canvas 780 with a 20-pixel bar expects 800; a client width
                // of 1000 makes the canvas 1000.
                if (canvaswidth != oldcanvaswidth + hsbwidth || canvasheight != oldcanvasheight + vsbheight)
                {
                    _HasVScroll = false;
                    _HasHScroll = false;
                    hsbwidth = 0;
                    vsbheight = 0;
                    _CanvasWidth = canvaswidth;
                    _CanvasHeight = canvasheight;
                    _InvalidCanvasSize = true;
                    anychange = true;
                    SetViewportBounds();
                    oldvb = ViewportBounds;
                }
                // No resize and no bar shown or enabled means there is nothing to recompute.
                if (!(anychange || _HasVScroll || _HasHScroll || _HasHorizontalScrollbar || _HasVerticalScrollbar))
                {
                    return true;
                }
                _InvalidScrollBars = false;
                var bounds1 = DocumentBounds;
                var docl = 0.0;
                var doct = 0.0;
                var docr = 0.0;
                var docb = 0.0;
                var x = oldvb.Width;
                var y = oldvb.Height;
                var mg = _ScrollMargin;
                var contentalign = ContentAlignment;
                // Without a spot ContentAlignment the scroll margins always apply. With a spot,
                // they apply only on an axis where the document is larger than the viewport.
                if (!contentalign.IsSpot())
                {
                    docl = mg.Left;
                    docr = mg.Right;
                    doct = mg.Top;
                    docb = mg.Bottom;
                }
                else
                {
                    if (bounds1.Width > x)
                    {
                        docl = mg.Left;
                        docr = mg.Right;
                    }
                    if (bounds1.Height > y)
                    {
                        doct = mg.Top;
                        docb = mg.Bottom;
                    }
                }

                // when scaled to fit, the scrollable area must include the entire Document bounds
                var scd = (bounds1.Width + docl + docr);
                var shd = (bounds1.Height + doct + docb);

                // dimensions of the Document overall
                var ddL = bounds1.X - docl;
                var vdL = oldvb.X;
                var ddR = bounds1.X + bounds1.Width + docr;
                var vdR = oldvb.X + oldvb.Width + hsbwidth;
                var ddT = bounds1.Y - doct;
                var vdT = oldvb.Y;
                var ddB = bounds1.Y + bounds1.Height + docb;
                var vdB = oldvb.Y + oldvb.Height + vsbheight;

                // minpercent ends as the horizontal scroll extent in pixels and maxpercent as the
                // vertical one; a value of 1 means no scrolling on that axis.
                var minpercent = 1.0;

                var maxpercent = 1.0;

                var old = Scale;
                var scale = old;

                // ensure the scroll bar will be big enough, ignore previous scrollbars
                var needsH = scd > (canvaswidth / scale);
                var needsV = shd > (canvasheight / scale);

                if (ScrollMode == ScrollMode.Document && (needsH || needsV))
                {

                    if (needsH && HasHorizontalScrollbar && AllowHorizontalScroll)
                    {
                        minpercent = 1;
                        // Extent is the canvas width plus the pixels hidden past the left edge,
                        // the right edge, or the overall excess, whichever is largest. For example
                        // ddL=-100, vdL=0, scale 1 and canvas 800 give 900. The +1 slack ignores
                        // sub-unit overhangs.
                        if (ddL + 1 < vdL) minpercent = Math.Max(((vdL - ddL) * scale) + _CanvasWidth, minpercent);
                        if (ddR > (vdR + 1)) minpercent = Math.Max(((ddR - vdR) * scale) + _CanvasWidth, minpercent);
                        if (x + hsbwidth + 1 < scd) minpercent = Math.Max(((scd - x) * scale) + _CanvasWidth, minpercent);
                    }

                    if (needsV && HasVerticalScrollbar && AllowVerticalScroll)
                    {
                        maxpercent = 1;
                        if (ddT + 1 < vdT) maxpercent = Math.Max(((vdT - ddT) * scale) + _CanvasHeight, maxpercent);
                        if (ddB > (vdB + 1)) maxpercent = Math.Max(((ddB - vdB) * scale) + _CanvasHeight, maxpercent);
                        if (y + vsbheight + 1 < shd) maxpercent = Math.Max(((shd - y) * scale) + _CanvasHeight, maxpercent);
                    }
                }
                // noHeight true means a horizontal bar is needed, which takes height; noWidth true
                // means a vertical bar, which takes width.
                var noHeight = !(minpercent == 1);
                var noWidth = !(maxpercent == 1);

                // When exactly one bar is needed it narrows the other axis, which may then need a
                // bar too. So both are recomputed with the viewport edge pulled in by the bar
                // breadth and with >= tests in place of the +1 slack.
                if (!(noHeight && noWidth) && (noHeight || noWidth))
                {
                    needsH = scd >= x + hsbwidth;
                    needsV = shd >= y + vsbheight;

                    if (noWidth)
                    {
                        vdR -= _ScrollBarBreadth;
                    }
                    if (noHeight)
                    {
                        vdB -= _ScrollBarBreadth;
                    }

                    if (needsH && HasHorizontalScrollbar && AllowHorizontalScroll)
                    {
                        minpercent = 1;
                        if (ddL + 1 < vdL) minpercent = Math.Max(((vdL - ddL) * scale) + _CanvasWidth, minpercent);
                        if (ddR > (vdR + 1)) minpercent = Math.Max(((ddR - vdR) * scale) + _CanvasWidth, minpercent);
                        if (x + 1 < scd) minpercent = Math.Max(((scd - x) * scale) + _CanvasWidth, minpercent);
                    }

                    noHeight = !(minpercent == 1);

                    // Canvas height after the horizontal bar's change in state, used as the base
                    // of the vertical extent.
                    var anotherThing = _CanvasHeight;
                    if (noHeight != _HasHScroll)
                    {
                        anotherThing = noHeight ? _CanvasHeight - _ScrollBarBreadth : _CanvasHeight + _ScrollBarBreadth;
                    }

                    if (needsV && HasVerticalScrollbar && AllowVerticalScroll)
                    {
                        maxpercent = 1;
                        if (ddT + 1 < vdT) maxpercent = Math.Max(((vdT - ddT) * scale) + anotherThing, maxpercent);
                        if (ddB > (vdB + 1)) maxpercent = Math.Max(((ddB - vdB) * scale) + anotherThing, maxpercent);
                        if (y + 1 < shd) maxpercent = Math.Max(((shd - y) * scale) + anotherThing, maxpercent);
                    }

                    noWidth = !(maxpercent == 1);
                }

                // While a scrollbar is being dragged and bar visibility is unchanged, scroll info
                // is left alone; an immediate redraw happens only if the canvas size changed.
                if (_ScrollBarMoving && noHeight == _HasHScroll && noWidth == _HasVScroll)
                {
                    if (oldcanvaswidth != _CanvasWidth || oldcanvasheight != _CanvasHeight)
                    {
                        Immediate();
                    }
                    return false;
                }


                // A horizontal bar appearing shrinks the canvas height by its breadth, never below
                // 1; one disappearing gives the breadth back.
                if (noHeight != _HasHScroll)
                {
                    if (minpercent == 1)
                    {
                        _CanvasHeight += _ScrollBarBreadth;
                    }
                    else
                    {
                        _CanvasHeight = Math.Max(_CanvasHeight - _ScrollBarBreadth, 1);
                    }
                    anychange = true;
                }
                _HasHScroll = noHeight;
                var clientwidth2 = minpercent;
                var canvasleft = double.NaN;
                if (noWidth != _HasVScroll)
                {
                    if (maxpercent == 1)
                    {
                        _CanvasWidth += _ScrollBarBreadth;
                    }
                    else
                    {
                        _CanvasWidth = Math.Max(_CanvasWidth - _ScrollBarBreadth, 1);
                    }
                    anychange = true;
                    // In right-to-left mode the canvas is offset by the vertical bar's breadth and
                    // Position is shifted by breadth/Scale to compensate; breadth 16 at scale 2
                    // moves it 8 document units.
                    if (_IsRTL)
                    {
                        if (noWidth)
                        {
                            canvasleft = _ScrollBarBreadth;
                            Position = new Point(_Position.X + _ScrollBarBreadth / Scale, _Position.Y);
                        }
                        else
                        {
                            canvasleft = 0;
                            Position = new Point(_Position.X - (_ScrollBarBreadth / Scale), _Position.Y);
                        }
                    }
                }
                if (anychange)
                {
                    SetViewportBounds();
                }
                _HasVScroll = noWidth;
                var clientheight2 = maxpercent;
                if (anychange)
                {
                    _InvalidCanvasSize = true;
                }
                var cleft2 = cleft;
                // Horizontal scroll offset in pixels. If the document is wider than the viewport
                // it is (Position.X - ddL)*scale, so Position.X 300 with ddL -100 at scale 1 gives
                // 400. If content sticks out only on the left it scrolls fully right, and if only
                // on the right it uses Position.X*scale.
                if (HasHorizontalScrollbar && AllowHorizontalScroll)
                {
                    if (x + 1 < scd)
                    {
                        cleft2 = (Position.X - ddL) * scale;
                    }
                    else if (ddL + 1 < vdL)
                    {
                        cleft2 = infowidth - clientwidth;
                    }
                    else if (ddR > vdR + 1)
                    {
                        cleft2 = Position.X * scale;
                    }
                }
                // RTL conventions: "reverse" measures from the right edge and "negative" uses the
                // negated value. With infowidth 1200, clientwidth 800 and cleft2 100 these give
                // 300 and -300; any other value keeps the left-based offset.
                if (_IsRTL)
                {
                    switch (_RtlScrollType)
                    {
                        case "negative":
                            cleft2 = -(infowidth - cleft2 - clientwidth);
                            break;
                        case "reverse":
                            cleft2 = infowidth - cleft2 - clientwidth;
                            break;
                    }
                }
                cleft = cleft2;
                var ctop2 = 0.0;
                if (HasVerticalScrollbar && AllowVerticalScroll)
                {
                    if (y + 1 < shd)
                    {
                        ctop2 = (Position.Y - ddT) * scale;
                    }
                    else if (ddT + 1 < vdT)
                    {
                        ctop2 = infoheight - clientheight;
                    }
                    else if (ddB > vdB + 1)
                    {
                        ctop2 = Position.Y * scale;
                    }
                }
                var width = _CanvasWidth;
                var height = _CanvasHeight;
                // Reported size includes the bars, Left and Top are clamped at zero, the client
                // sizes are the computed extents, and CanvasLeft stays NaN unless an RTL vertical
                // bar changed.
                SetScrollInfo(new ScrollInfo()
                {
                    Width = width + (_HasVScroll ? _ScrollBarBreadth : 0),
                    Height = height + (_HasHScroll ? _ScrollBarBreadth : 0),
                    Left = Math.Max(cleft, 0),
                    Top = Math.Max(ctop2, 0),
                    ClientWidth = clientwidth2,
                    ClientHeight = clientheight2,
                    CanvasLeft = canvasleft
                });
                // A changed canvas size or a pending animation raises the viewport-bounds change
                // and asks the caller for another pass by returning false.
                if (oldcanvaswidth != width
                  || oldcanvasheight != height
                  || AnimationManager._PendingAnimation)
                {
                    OnViewportBoundsChanged(oldvb2, ViewportBounds, scale, anychange);
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        //
        // PartManager
        //

        /** 
         * Add a {@link Part} to this {@link Diagram}.
         * <p>
         * This method looks for the {@link Layer} named by {@link Part.layerName}.
         * If that Layer is not found, this looks for the Layer named "".
         * <p>
         * Once the Layer is determined, the Part is added to that Layer.
         * <p>
         * <b>Do not</b> set {@link Part.layer} to a {@link Layer};
         * doing so will not actually add the part to the diagram.
         * Instead you must call this method.
         * @param {Part} part a Part that becomes a member of this Diagram.
         */
        public void Add(Part part)
        {
            // Adding a part that is already here does nothing; a part of another diagram is
            // reported through Trace.Error.
            var odiag = part.Diagram;
            if (odiag == this) return;
            if (odiag != null) Trace.Error("Cannot add part " + part.ToString() + " to " + ToString(0) + ". It is already a part of " + odiag.ToString(0));

            // only finds a Layer in this Diagram
            // FindLayer does not do any fallback if getLayerName is "", so that model data could specify "Foreground" or "Background"
            var layer = FindLayer(part.LayerName);
            if (layer == null)
            {
                // find the default layer instead
                layer = FindLayer("");
            }
            if (layer == null)
            {
                Trace.Error("Cannot add a Part when unable find a Layer named \"" + part.LayerName + "\" and there is no default Layer");
            }
            // A part already in the chosen layer is left alone, so no insert event fires twice.
            if (part.Layer == layer) return; // if already in target layer, don't call layer.add again

            // insert part at end of the layer's children
            var idx = layer.InternalAdd(99999999, part, part.Diagram == this);
            // A negative index means the layer did not insert the part, so no Insert event is
            // raised, though the bounds, layout and LayerChanged steps below still run.
            if (idx >= 0)
            {
                RaiseChangedEvent(ChangeType.Insert, "Parts", layer, null, part, null, idx);
            }
            // Parts in temporary layers do not change the document bounds.
            if (!layer.IsTemporary) InvalidateDocumentBounds();
            part.InvalidateLayout(LayoutConditions.Added);
            part.LayerChanged?.Invoke(part, null, layer);
        }

        /// <summary>
        /// Registers a part that has joined a layer. It records pictures in every panel and forces
        /// a measure for adornments and groups with a placeholder. Item-list panels are recorded
        /// when the part has data, and an unarranged or unpositioned part is queued. Last it
        /// notifies the part and invalidates its drawn area.
        /// </summary>
        internal void InternalAdd(Part part)
        {
            PartManager.InternalAdd(part);

            var dia = this;
            part.WalkPanels(p =>
            {
                dia.RememberPictures(p);
            });

            if (part is Adornment || (part is Group g0 && g0.Placeholder != null))
            {
                part.InvalidateMeasure();
            }

            // if new data, register it in any matching item templates
            if (part.Data != null)
            {
                part.WalkPanels(p =>
                {
                    dia.PartManager.RememberItemListPanel(p);
                });
            }

            if (part.InvalidArrange || part.InvalidPosition)
            {
                InvalidatePart(part);
            }

            part.NotifyDiagram(true, this);
            
            // A part that counts toward document bounds also invalidates them; another visible
            // part only repaints its drawn area, and that happens only when its bounds are real.
            if (part.CanIncludeBounds())
            {
                if (part.ActualBounds.IsReal()) InvalidateDraw(part.GetDrawnSize(part.ActualBounds));
                InvalidateDocumentBounds();
            }
            else if (part.IsVisible())
            {
                if (part.ActualBounds.IsReal()) InvalidateDraw(part.GetDrawnSize(part.ActualBounds));
            }

            RequestUpdate();


        }

        /// <summary>
        /// Mirrors InternalAdd. Adornments are cleared before unregistering, and the part is
        /// dropped from _InvalidParts so a later validation pass does not measure a removed part.
        /// </summary>
        internal void InternalRemove(Part part)
        {
            part.ClearAdornments();
            PartManager.InternalRemove(part);
            var dia = this;
            if (part.Data != null)
            {
                part.WalkPanels(p =>
                {
                    dia.PartManager.ForgetItemListPanel(p, dia);
                });
            }
            _InvalidParts.Remove(part);
            // a removed node no longer occupies cells of the routing grids
            if (part is Node) InvalidatePositionArray(part);

            if (part.CanIncludeBounds())
            {
                if (part.ActualBounds.IsReal()) InvalidateDraw(part.GetDrawnSize(part.ActualBounds));
                InvalidateDocumentBounds();
            }
            else if (part.IsVisible())
            {
                if (part.ActualBounds.IsReal()) InvalidateDraw(part.GetDrawnSize(part.ActualBounds));
            }

            RequestUpdate();
        }

        /** 
         * Removes a given {@link Part} from this diagram.
         * @param {Part} part the Part to be removed from this Diagram.
         */
        public void Remove(Part part)
        {
            DoRemove(part, true);
        }

        /// <summary>
        /// Does nothing if the part has no layer or its layer belongs to another diagram.
        /// Selection, highlight and layout invalidation happen while the part is still present,
        /// cascade deletion runs before it leaves the layer, and LayerChanged fires with a null new
        /// layer even when the layer reports no index.
        /// </summary>
        internal void DoRemove(Part part, bool cascade)
        {
            var oldlayer = part.Layer;
            if (oldlayer == null) return;
            if (oldlayer.Diagram != this) return; // wasn't in this Diagram to start with
            part.IsSelected = false;
            part.IsHighlighted = false;

            part.InvalidateLayout(LayoutConditions.Removed); // so that links get removed

            if (cascade) part.DeleteCascade();

            var idx = oldlayer.InternalRemove(-1, part, false);

            if (idx >= 0)
            {
                RaiseChangedEvent(ChangeType.Remove, "Parts", oldlayer, part, null, idx, null);
            }

            part.LayerChanged?.Invoke(part, oldlayer, null);
        }

        /** 
         * Removes a collection of {@link Part}s from this diagram.
         * @param {Iterable<Part>} coll A collection of parts to be removed.
         */
        public void RemoveParts(IEnumerable<Part> coll, bool check = false)
        {
            // copy the iterable into a new Set, because the original one may change as the parts are removed
            var s = new HashSet<Part>(coll);
            // check false removes every part in the copy; true removes only those whose CanDelete
            // is true. Duplicates in coll are removed once.
            var enumerator = s.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var part = enumerator.Current;
                if (check == false || part.CanDelete())
                {
                    Remove(part);
                }
            }
        }



        //
        // Toolmanager
        //
        /** 
         * Copy a collection of {@link Part}s, returning the new collection.
         *
         * @param {Iterable<Part>} coll A collection of parts to be copied.
         * @param {Diagram} diagram the diagram to copy parts into.
         * @param {bool} check if true will check {@link Part.canCopy} on the parts.
         * @returns {Map<Part, Part>} returns a map of from: part, to: newpart.
         */
        public IDictionary<Part, Part> CopyParts(IEnumerable<Part> coll, Diagram diagram, bool check = false)
        {
            // Delegates to the PartManager, passing through the target diagram and the check flag.
            return PartManager.CopyParts(coll, diagram, check);
        }

        /** 
         * Move a collection of {@link Part}s.
         * @param {Iterable<Part>} coll A collection of parts to be moved, or, if null, all parts of the {@link Diagram}.
         * @param {Point} offset the direction to move the parts.
         * @param {bool} check if true will check {@link Part.canMove} on the parts.
         * @param {DraggingOptions} dragOptions the dragging options.
         */
        public void MoveParts(IEnumerable<Part> coll, Point offset, bool check = false, DraggingOptions dragOptions = null)
        {
            // Without options, the diagram's current drag options are used.
            if (dragOptions == null)
            {
                dragOptions ??= GetDragOptions();
            }
            if (ToolManager == null) return;
            var map = new Dictionary<Part, DraggingInfo>();
            // A null coll gathers the diagram's parts, nodes and links; GatherMembers skips
            // anything already in the map, so overlap between these sequences causes no
            // duplicates.
            if (coll != null)
            {
                var enumerator = coll.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var p = enumerator.Current;
                    // check is passed as GatherMembers' dragging flag, so with check true, parts
                    // that can neither move nor copy are left out.
                    GatherMembers(map, p, check, dragOptions);
                }
            }
            else
            {
                var enumerator = Parts.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var p = enumerator.Current;
                    GatherMembers(map, p, check, dragOptions);
                }
                var enumerator2 = Nodes.GetEnumerator();
                while (enumerator2.MoveNext())
                {
                    var p = enumerator2.Current;
                    GatherMembers(map, p, check, dragOptions);
                }
                var enumerator3 = Links.GetEnumerator();
                while (enumerator3.MoveNext())
                {
                    var l = enumerator3.Current;
                    GatherMembers(map, l, check, dragOptions);
                }

            }
            MoveParts2(map, offset, dragOptions, check);
        }

        /// <summary>
        /// Builds the map of parts to move, with the map doubling as the visited set so cycles and
        /// repeats stop at once. Nodes record their location. Groups pull in members when they have
        /// a placeholder or DragsMembers is set, and GroupsAlwaysMove makes members skip the
        /// move/copy test. Links record no location and bring their label nodes. Other parts,
        /// except adornments, record their location.
        /// </summary>
        internal void GatherMembers(Dictionary<Part, DraggingInfo> map, Part p, bool dragging, DraggingOptions dragOptions = null, bool groupsAlwaysMove = false)
        {
            if (map.ContainsKey(p)) return;
            if (dragging && !groupsAlwaysMove)
            {
                if (!p.CanMove() && !p.CanCopy()) return;
            }
            if (dragOptions == null)
            {
                dragOptions = GetDragOptions();
            }
            if (p is Node node)
            {
                map[p] = _NewDraggingInfo(dragOptions, p, p.Location);
                if (p is Group group)
                {
                    if (group.Placeholder != null || dragOptions.DragsMembers)
                    {
                        var enumerator = group.MemberParts.GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            var m = enumerator.Current;
                            GatherMembers(map, m, dragging, dragOptions, dragOptions.GroupsAlwaysMove);
                        }
                    }
                }
                var enumerator2 = node.LinksConnected.GetEnumerator();
                while (enumerator2.MoveNext())
                {

                    // A connected link joins only when both ends are already in the map. For nodes
                    // A and B joined by a link, gathering A skips the link because B is absent;
                    // gathering B then adds it.
                    if (!map.ContainsKey((Part)enumerator2.Current))
                    {
                        var link = enumerator2.Current;
                        var fromnode = link.FromNode;
                        var tonode = link.ToNode;
                        if (fromnode != null && map.ContainsKey(fromnode) && tonode != null && map.ContainsKey(tonode))
                        {
                            GatherMembers(map, link, dragging, dragOptions);
                        }
                    }
                }
                if (dragOptions.DragsTree)
                {
                    // Tree children are gathered with the default groupsAlwaysMove of false, so
                    // each must pass the move/copy test when dragging.
                    foreach (var n in node.FindTreeChildrenNodes()) GatherMembers(map, n, dragging, dragOptions);
                }
            }
            else if (p is Link link)
            {
                map[p] = _NewDraggingInfo(dragOptions, p);
                foreach (var n in link.LabelNodes) GatherMembers(map, n, dragging, dragOptions); // also gather all label nodes
            }
            else
            {
                // Adornments are never put into the map.
                if (!(p is Adornment))
                    map[p] = _NewDraggingInfo(dragOptions, p, p.Location);
            }
        }
    }
}
