using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Northwoods.Go
{
    ///<summary>
    ///    An Overview is a <see cref="Diagram"/> that shows all of another diagram, the <see cref="Observed"/> one,
    ///    together with a <see cref="Box"/> that marks the viewport of that observed diagram.
    /// </summary>
    public class Overview : Diagram
    {
        /// <summary>
        /// Draws the observed diagram and then the layers of this Overview.
        /// </summary>
        internal override void Draw(IDrawingContext ctx, HashSet<Part> exclusion = null)
        {
            // The Box's transform is refreshed before the early returns, so it stays current even
            // when this call draws nothing.
            Box.ValidateAdornments(); // may need to update transform before drawing the Box Part
            if (!_InvalidDraw) return;
            Diagram odia = Observed;
            if (odia == null) return;
            // Drawing is skipped while the observed diagram animates or before its initial layout;
            // the ObservedPanelAnimationFinished handler calls UpdateBox, which sets _InvalidDraw
            // so the skipped frame is drawn later.
            if (odia.AnimationManager.DefaultAnimation.IsAnimating) return; // don't bother drawing Observed while it's animating
            if (!odia.IsInitialLayoutCompleted) return; // don't draw Observed while it's unstable
            ValidateCanvasSize();
            ctx.BeginDraw(); // save previous state of drawing context
            ctx.ClearContextCache(true);
            // Transform and clear are reset to identity here so the clear covers the whole canvas
            // in device pixels, before DrawObserved applies this Overview's own scale and
            // position.
            ctx.SetTransform(1.0, 0.0, 0.0, 1.0, 0.0, 0.0); // required to use DrawingContext.ClearRect properly
            ctx.ClearRect(0.0, 0.0, _CanvasWidth, _CanvasHeight); // clear the whole canvas in device coordinates
            // The observed diagram is drawn first and this Overview's layers after it, so the Box
            // is painted on top of the miniature.
            DrawObserved(ctx); // draw within this Overview, everything that the Observed Diagram draws
            foreach (Layer layer in _Layers)
            {
                layer.Draw(ctx, this, true); // draw within this Overview the Box Part and any templated tools in case they should be drawn in transformed coordinates
            }
            ctx.EndDraw();
            Control.Refresh();
            // Both flags are cleared only after the frame and the refresh have been issued; an
            // early return above leaves them set, so the next call tries again.
            _InvalidViewportElements = false;  // done with any updating of visuals associated with scrolling, scaling, or viewport changes
            _InvalidDraw = false;
        }

        private void DrawObserved(IDrawingContext? ctx)
        {
            Diagram? odia = Observed;
            if (odia == null) return;
            bool tempLayers = DrawsTemporaryLayers;
            // The grid is drawn only when temporary layers are drawn too; clearing
            // DrawsTemporaryLayers therefore also suppresses the grid.
            bool grid = DrawsGrid && tempLayers;
            Panel? bg = odia.Grid;
            // A grid with NaN width or height has no usable cell size, so the background grid is
            // not rebuilt for it.
            if (grid && bg != null && bg.Visible && !Double.IsNaN(bg.Width) && !Double.IsNaN(bg.Height))
            {
                // only make background grid once, here, not once per Layer
                Rect r = ViewportBounds;
                // The grid must cover both this Overview's viewport and the observed viewport,
                // because the Box can show the observed area beyond this Overview's view.
                r = r.Union(odia.ViewportBounds);
                odia._UpdateBackgroundGrid(r);
                odia.ValidateParts();  // just in case any Layer.CopyParts are out of date w.r.t. Observed.Grid
            }
            // update the transform to be applied during drawing
            Transform tr = _Transform;
            tr.Reset();
            // The scale is applied before the translate so that Position is taken in document
            // units. For example, Scale 0.25 and Position (100, 40) map document point (100, 40)
            // to device (0, 0).
            if (Scale != 1) tr.Scale(Scale);
            if (Position.X != 0 || Position.Y != 0) tr.Translate(-Position.X, -Position.Y);
            ctx.Transform(tr.M11, tr.M12, tr.M21, tr.M22, tr.Dx, tr.Dy);
            ctx.CommitTransform();
            // now we can draw all of the contents of the Layers, as if it were the Observed Diagram
            // except without any Groups or other Parts that are dependent on Layout
            Rect r2 = ViewportBounds;
            foreach (Layer ly in odia.Layers)
            {
                ly.DrawForOverview(ctx, r2, this, tempLayers, grid);
            }
        }

        private Diagram? _Observed;
        private bool _DrawsTemporaryLayers = true;
        private bool _DrawsGrid = true;
        /// <summary>
        /// 0 means every draw request from the observed diagram is passed on at once; values of 1
        /// or more batch the requests into one timed redraw.
        /// </summary>
        private int _UpdateDelay = 0;
        private bool _IsDelayed = false;

        /// <summary>
        /// Construct a new Overview widget.
        /// </summary>
        public Overview()
        {
            // no animations shown in an overview
            AnimationManager.IsEnabled = false;

            // don't draw during initialization
            _IsAligning = true;

            // don't scroll
            _HasHorizontalScrollbar = false;
            _HasVerticalScrollbar = false;

            // Shadows are not drawn in the miniature.
            SetRenderingHint("drawShadows", false);

            // the visible, moveable Box composed of a Shape Part
            Part box = new Part { Selectable = true, SelectionAdorned = false, SelectionElementName = "BOXSHAPE", LocationElementName = "BOXSHAPE", ResizeElementName = "BOXSHAPE", Cursor = "move" }
                .Add(new Shape
                {
                    Stroke = "magenta",
                    StrokeWidth = 2,
                    Fill = "transparent",
                    Name = "BOXSHAPE"
                });
            _Box = box;

            AllowCopy = false;
            AllowDelete = false;
            AllowSelect = true;
            // A zero margin means dragging near the edge never autoscrolls this Overview.
            AutoScrollRegion = new Margin(0, 0, 0, 0); // no scrolling beyond content
            // Position starts at the origin so the first alignment has a defined starting point;
            // this Overview does not scroll otherwise.
            _Position = new Point(0, 0);  // no scrolling, but to enable initial alignment

            // replace DraggingTool
            ToolManager.ReplaceStandardTool("Dragging", new OverviewDraggingTool(), ToolManager.MouseMoveTools);

            // clicking in the overview scrolls the observed diagram there (even if not enabled/EnableMouseWheel)
            Click = (e) =>
            {
                Diagram? observed = Observed;
                if (observed == null) return;
                Rect obounds = observed.ViewportBounds;
                Point p = LastInput.DocumentPoint;  // a point in document coordinates
                // The observed viewport is centered on the clicked point. For example, a click at
                // (500, 300) with an 800x600 viewport sets Position to (100, 0).
                observed.Position = new Point(p.X - (obounds.Width / 2), p.Y - (obounds.Height / 2));
            };

            // create special behaviors for the "observed" Diagram
            ObservedPanelViewportBoundsChanged = (object? sender, DiagramEvent e) =>
            {
                // When the observed diagram scrolls or zooms, the union in ComputeBounds changes,
                // so document bounds are invalidated before the Box is moved.
                InvalidateDocumentBounds();
                UpdateBox();
            };
            ObservedPanelDocumentBoundsChanged = (object? sender, DiagramEvent e) =>
            {
                if (Observed == null) return;
                InvalidateDocumentBounds();
                InvalidateDraw();
            };
            ObservedPanelInvalidateDraw = (object? sender, DiagramEvent e) =>
            {
                // With no delay every request is passed on. With a delay, only the first request
                // starts a timer and later ones are dropped until Redraw clears _IsDelayed.
                if (UpdateDelay < 1) InvalidateDraw();
                else
                {
                    if (!_IsDelayed)
                    {
                        _IsDelayed = true;
                        // The timer calls Redraw, and Redraw is what clears _IsDelayed, so at most
                        // one timer is pending at a time.
                        Util.SetTimeout(() => Redraw(), UpdateDelay, this);
                    }
                }
            };
            ObservedPanelAnimationFinished = (object? sender, DiagramEvent e) =>
            {
                if (Observed == null) return;
                UpdateBox();
            };

            // Uniform autoscale fits the whole union of the observed bounds into this Overview
            // without distortion.
            AutoScale = AutoScale.Uniform;

            _IsAligning = false;
        }

        internal override void SetContext(IDrawingContext context)
        {
            base.SetContext(context);
        }

        /// <summary>
        /// This is trivial, returning 1.
        /// </summary>
        [Undocumented]
        public override double ComputePixelRatio()
        {
            return 1;
        }

        /// <summary>
        /// This override clears the flag of any delayed redraw before redrawing.
        /// </summary>
        [Undocumented]
        public override void Redraw()
        {
            // The flag is cleared only when a delay is set; with UpdateDelay 0 it is never set, so
            // there is nothing to clear.
            if (_IsDelayed && UpdateDelay >= 1) _IsDelayed = false;  // clear delayed flag only after a delay
            base.Redraw();
        }

        ///<summary>
        /// This must be a <see cref="Diagram"/> to be observed by this Overview.
        /// </summary>
        /// <remarks>
        /// You cannot observe another Overview.
        /// </remarks>
        public Diagram? Observed
        {
            get => _Observed;
            set
            {
                Diagram? old = _Observed;
                // An Overview value is still assigned after the error trace, since the trace does
                // not stop the setter.
                if (value is Overview) Trace.Error("Overview.Observed Diagram may not be an Overview itself: " + value);
                if (old != value)
                {
                    // Unbinding must come before the field changes, because UnbindFromDiagram
                    // needs the old diagram to remove these handlers from.
                    UnbindFromDiagram(old);
                    _Observed = value;
                    BindToDiagram(value);
                    InvalidateDocumentBounds();
                    if (value == null)
                    {
                        // With no observed diagram Draw returns early and never clears the canvas,
                        // so the stale miniature is cleared here with the identity transform.
                        if (_Canvas != null && _Ctx != null)
                        {
                            _Ctx.SetTransform(1.0, 0.0, 0.0, 1.0, 0.0, 0.0);
                            _Ctx.ClearRect(0.0, 0.0, _CanvasWidth, _CanvasHeight);
                        }
                    }
                    else
                    {
                        // The draw-request handler is called directly so that the first drawing of
                        // the new diagram follows the same UpdateDelay rules as later requests.
                        ObservedPanelInvalidateDraw(this, null);
                        UpdateBox();
                        InvalidateDraw();
                    }
                    RaiseChanged("Observed", old, value);
                }
            }
        }

        private Part _Box;

        /// <summary>
        /// Gets or sets the <see cref="Part"/> that represents the border around the viewport of the <see cref="Observed"/> diagram.
        /// </summary>
        public Part Box
        {
            get => _Box;
            set
            {
                Part old = _Box;
                if (old != value)
                {
                    _Box = value;
                    // The old Box is removed and the new one added even while nothing is observed;
                    // BindToDiagram and UnbindFromDiagram do the same for each observed diagram.
                    Remove(old);
                    Add(_Box);
                    UpdateBox();
                    RaiseChanged("Box", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether this Overview draws the temporary Layers of the Observed diagram.
        /// </summary>
        public bool DrawsTemporaryLayers
        {
            get => _DrawsTemporaryLayers;
            set
            {
                if (_DrawsTemporaryLayers != value)
                {
                    _DrawsTemporaryLayers = value;
                    Redraw();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether this Overview draws the background grid of the Observed diagram.
        /// </summary>
        [Undocumented]
        public bool DrawsGrid
        {
            get => _DrawsGrid;
            set
            {
                if (_DrawsGrid != value)
                {
                    _DrawsGrid = value;
                    Redraw();
                }
            }
        }

        /// <summary>
        /// Gets or sets the delay (in milliseconds) between requests to update this Diagram.
        /// </summary>
        [Undocumented]
        public int UpdateDelay
        {
            get => _UpdateDelay;
            set
            {
                if (value < 0) value = 0;
                if (_UpdateDelay != value)
                {
                    _UpdateDelay = value;
                }
            }
        }

        private void BindToDiagram(Diagram? diagram)
        {
            if (diagram == null) return;
            diagram.ViewportBoundsChanged += ObservedPanelViewportBoundsChanged;
            diagram.DocumentBoundsChanged += ObservedPanelDocumentBoundsChanged;
            diagram.DrawInvalidated += ObservedPanelInvalidateDraw;
            diagram.AnimationFinished += ObservedPanelAnimationFinished;
            // The Box is part of this Overview only while a diagram is observed.
            Add(Box);
            UpdateBox();
        }

        private void UnbindFromDiagram(Diagram? diagram)
        {
            if (diagram == null) return;
            // The Box is removed before the handlers are detached, which undoes BindToDiagram in
            // reverse order.
            Remove(Box);
            diagram.ViewportBoundsChanged -= ObservedPanelViewportBoundsChanged;
            diagram.DocumentBoundsChanged -= ObservedPanelDocumentBoundsChanged;
            diagram.DrawInvalidated -= ObservedPanelInvalidateDraw;
            diagram.AnimationFinished -= ObservedPanelAnimationFinished;
        }

        private void UpdateBox()
        {
            Part? box = Box;
            if (box == null) return;
            Diagram? observed = _Observed;
            if (observed == null) return;
            // Any Box change makes the next Draw call do its work.
            _InvalidDraw = true;
            Rect obounds = observed.ViewportBounds;
            GraphObject sel = box.SelectionElement!;
            sel.DesiredSize = new Size(obounds.Width, obounds.Height);
            // The stroke width is divided by the scale so the border stays 2 device pixels wide.
            // For example, at Scale 0.25 it is 8 document units.
            double strokewidth = 2 / Scale;
            if (sel is Shape shape) shape.StrokeWidth = strokewidth;  // make sure the stroked border corresponds to the Observed Diagram
            // The location is shifted by half the stroke so the border lies outside the observed
            // viewport. For example, at stroke 8 the Box starts 4 units up and left of it.
            box.Location = new Point(obounds.X - (strokewidth / 2), obounds.Y - (strokewidth / 2));
            // The Box is kept selected so the dragging tool treats it as the selection to move.
            box.IsSelected = true;
        }

        private EventHandler<DiagramEvent>? ObservedPanelViewportBoundsChanged;
        private EventHandler<DiagramEvent>? ObservedPanelDocumentBoundsChanged;
        private EventHandler<DiagramEvent>? ObservedPanelInvalidateDraw;
        private EventHandler<DiagramEvent>? ObservedPanelAnimationFinished;

        /// <summary>
        /// This overrides the inherited method to return the document coordinates for what this Overview should show,
        /// which is the combination of the document bounds and the viewport bounds of the observed diagram--
        /// or an empty rectangle if there is no observed diagram.
        /// </summary>
        [Undocumented]
        public override Rect ComputeBounds()
        {
            Diagram? observed = Observed;
            // The empty rectangle keeps Uniform autoscale from fitting to stale content.
            if (observed == null) return new Rect(0, 0, 0, 0);  // cause DocumentBounds to be empty
            // The viewport is included so the Box stays fully visible even when the observed view
            // is scrolled past its content.
            return observed.DocumentBounds.Union(observed.ViewportBounds);
        }

        /// <summary>
        /// This override is called whenever either this diagram or the Observed diagram is scrolled, scaled,
        /// or the size of showing the content is changed.
        /// </summary>
        private protected override void InvalidateViewport(Rect oldv, Rect newv)
        {
            // Repeated viewport changes before a draw result in only one update request.
            if (_InvalidDraw) return;
            _InvalidDraw = true;
            RequestUpdate();
        }

        private protected override void OnViewportBoundsChanged(Rect oldvbounds, Rect newvbounds, double oldscale, bool isScroll = false)
        {
            // Changes made while aligning, such as in the constructor, raise no events and do not
            // touch the Box.
            if (_IsAligning) return;
            InvalidateViewportElements();
            InvalidateDraw();
            InvalidateScroll();
            InvalidateDocumentBounds();
            UpdateBox();
            // this info Array is saved and reused, to avoid allocation
            _ViewportBoundsChangedInfo.Item1 = oldscale;
            _ViewportBoundsChangedInfo.Item2.X = oldvbounds.X;
            _ViewportBoundsChangedInfo.Item2.Y = oldvbounds.Y;
            _ViewportBoundsChangedInfo.Item3 = oldvbounds;
            _ViewportBoundsChangedInfo.Item6 = isScroll;
            RaiseViewportBoundsChanged(_ViewportBoundsChangedInfo, oldvbounds);
        }
    }

    /// <summary>
    /// Basic font used for text used as elements of shapes or panels.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(FontJsonConverter))]
    public class Font
    {
        internal global::Avalonia.Media.Typeface? _SysFont;
        internal SkiaSharp.SKFont? _SkFont;

        /// <summary>
        /// Get the <see cref="SkiaSharp.SKFont"/> for this font.
        /// </summary>
        internal SkiaSharp.SKFont SkFont
        {
            get
            {
                // The SKFont is built once per Font; since all of its inputs are read-only
                // properties, the cached value cannot go stale.
                if (_SkFont == null)
                {
                    _SkFont = new SkiaSharp.SKFont
                    {
                        Typeface = _GetTypeface(),
                        Size = Unit == FontUnit.Point ? this.Size * 96.0f / 72.0f : this.Size, // SKFont.Size is in pixels, need to convert points to pixel size
                        Subpixel = true,
                    };
                }
                return _SkFont;
            }
        }

        /// <summary>
        /// These static caches are shared by all fonts and are plain Dictionaries, so they are not
        /// synchronized across threads; the typeface cache is keyed by family and style.
        /// </summary>
        private static readonly Dictionary<(SkiaSharp.SKFontStyleWeight, SkiaSharp.SKFontStyleWidth, SkiaSharp.SKFontStyleSlant), SkiaSharp.SKFontStyle> _FontStyleCache = new ();
        private static readonly Dictionary<(string, SkiaSharp.SKFontStyle), SkiaSharp.SKTypeface> _TypefaceCache = new ();
        
        private SkiaSharp.SKTypeface _GetTypeface()
        {
            var weight = Weight switch
            {
                FontWeight.Bold => SkiaSharp.SKFontStyleWeight.Bold,
                FontWeight.Light => SkiaSharp.SKFontStyleWeight.Light,
                _ => SkiaSharp.SKFontStyleWeight.Normal
            };
            var slant = IsItalic ? SkiaSharp.SKFontStyleSlant.Italic : SkiaSharp.SKFontStyleSlant.Upright;

            if (!_FontStyleCache.TryGetValue((weight, SkiaSharp.SKFontStyleWidth.Normal, slant), out var fontStyle))
            {
                fontStyle = new SkiaSharp.SKFontStyle(weight, SkiaSharp.SKFontStyleWidth.Normal, slant);
                _FontStyleCache.Add((weight, SkiaSharp.SKFontStyleWidth.Normal, slant), fontStyle);
            }
            if (!_TypefaceCache.TryGetValue((Family, fontStyle), out var sktypeface))
            {
                // Only family names ending in ".ttf" are tried as asset or embedded resources;
                // every other name goes straight to the system font lookup.
                if (Family.EndsWith(".ttf"))
                {
                    // Check if the name is actually the full path of avares:// for an embedded resource
                    try
                    {
                        Uri uri;
                        if (Family.StartsWith("avares://"))
                        {
                            uri = new Uri(Family);
                        }
                        else
                        {
                            var asm = System.Reflection.Assembly.GetEntryAssembly()!;
                            var asmName = asm.GetName()!.Name!;
                            // A relative file name is resolved against the entry assembly's
                            // Avalonia assets.
                            uri = new Uri($"avares://{asmName}/{Family}");
                        }
                        sktypeface = SkiaSharp.SKTypeface.FromStream(global::Avalonia.Platform.AssetLoader.Open(uri));
                    }
                    catch { }
                    if (sktypeface == null)
                    {
                        try
                        {
                            var asm = System.Reflection.Assembly.GetEntryAssembly()!;
                            var asmName = asm.GetName()!.Name!;
                            // A manifest resource name is the assembly name and the file name
                            // joined by a dot.
                            using var fs = asm.GetManifestResourceStream($"{asmName}.{Family}");
                            if (fs != null)
                                sktypeface = SkiaSharp.SKTypeface.FromStream(fs);
                        }
                        catch { Trace.Warn("Failed to load embedded font: " + Family + "."); }
                    }
                }
                if (sktypeface == null)
                {
                    // FromFamilyName falls back to some other font when the family is missing; a
                    // mismatch is reported only when debugging is on.
                    sktypeface = SkiaSharp.SKTypeface.FromFamilyName(Family, fontStyle);
                    if (Diagram.Debug && sktypeface.FamilyName != Family) Trace.Warn("Unable to find font: " + Family + ".");
                }
                // Whatever typeface is found, including a fallback, is cached, so the lookup is
                // not repeated for this family and style.
                _TypefaceCache.Add((Family, fontStyle), sktypeface);
            }
            return sktypeface;
        }

        internal global::Avalonia.Media.Typeface SysFont
        {
            get
            {
                if (_SysFont == null)
                {
                    // 700, 300 and 400 are the standard bold, light and normal weight values;
                    // every other FontWeight is treated as normal, as in _GetTypeface.
                    var weight = Weight == FontWeight.Bold ? 700 : (Weight == FontWeight.Light ? 300 : 400);
                    var style = global::Avalonia.Media.FontStyle.Normal;
                    if (IsItalic)
                        style = global::Avalonia.Media.FontStyle.Italic;
                    _SysFont = new global::Avalonia.Media.Typeface(this.Family, weight: (global::Avalonia.Media.FontWeight)weight, style: style);
                }
                return _SysFont.Value;
            }
        }

        /// <summary>
        /// Gets the typeface name of this font.
        /// </summary>
        public string Family { get; } = "Segoe UI";

        /// <summary>
        /// Gets the em-size of this font measured in the units specified by the <see cref="Unit"/> property.
        /// </summary>
        public float Size { get; } = 13;

        /// <summary>
        /// Gets the weight (easy access to Font.Bold bolded style) of this font.
        /// </summary>
        public FontWeight Weight { get; } = FontWeight.Regular;

        /// <summary>
        /// The given typeface is ignored, so this Font gets the default property values.
        /// </summary>
        internal Font(global::Avalonia.Media.Typeface font)
        {
        }

        /// <summary>
        /// Construct a default Font.
        /// </summary>
        public Font()
        {
        }

        /// <summary>
        /// Construct a Font from a typeface name and an em-size.
        /// </summary>
        public Font(string family, float size)
        {
            Family = family;
            Size = size;
        }

        /// <summary>
        /// Construct a Font from a typeface name, an em-size, and a specific font unit.
        /// </summary>
        /// <param name="family"></param>
        /// <param name="size"></param>
        /// <param name="unit"></param>
        public Font(string family, float size, FontUnit unit)
        {
            Family = family;
            Size = size;
            Unit = unit;
        }

        /// <summary>
        /// Construct a Font from a typeface name, an em-size, and a font style.
        /// </summary>
        /// <param name="family"></param>
        /// <param name="size"></param>
        /// <param name="style"></param>
        public Font(string family, float size, FontStyle style)
        {
            Family = family;
            Size = size;
            Style = style;
        }

        /// <summary>
        /// Construct a Font from a typeface name, an em-size, and a font weight.
        /// </summary>
        /// <param name="family"></param>
        /// <param name="size"></param>
        /// <param name="weight"></param>
        public Font(string family, float size, FontWeight weight)
        {
            Family = family;
            Size = size;
            Weight = weight;
        }

        /// <summary>
        /// Construct a Font from a typeface name, an em-size, a font style, and a specific font unit.
        /// </summary>
        /// <param name="family"></param>
        /// <param name="size"></param>
        /// <param name="style"></param>
        /// <param name="unit"></param>
        public Font(string family, float size, FontStyle style, FontUnit unit)
        {
            Family = family;
            Size = size;
            Style = style;
            Unit = unit;
        }

        /// <summary>
        /// Construct a Font from a typeface name, an em-size, a font weight, and a specific font unit.
        /// </summary>
        /// <param name="family"></param>
        /// <param name="size"></param>
        /// <param name="weight"></param>
        /// <param name="unit"></param>
        public Font(string family, float size, FontWeight weight, FontUnit unit)
        {
            Family = family;
            Size = size;
            Weight = weight;
            Unit = unit;
        }

        /// <summary>
        /// Construct a Font from a typeface name, an em-size, a font style, and a font weight.
        /// </summary>
        /// <param name="family"></param>
        /// <param name="size"></param>
        /// <param name="style"></param>
        /// <param name="weight"></param>
        public Font(string family, float size, FontStyle style, FontWeight weight)
        {
            Family = family;
            Size = size;
            Style = style;
            Weight = weight;
        }

        /// <summary>
        /// Construct a Font from a typeface name, an em-size, a font style, a font weight, and a specific font unit.
        /// </summary>
        /// <param name="family"></param>
        /// <param name="size"></param>
        /// <param name="style"></param>
        /// <param name="unit"></param>
        /// <param name="weight"></param>
        public Font(string family, float size, FontStyle style, FontUnit unit, FontWeight weight)
        {
            Family = family;
            Size = size;
            Style = style;
            Unit = unit;
            Weight = weight;
        }

        /// <summary>
        /// Gets the units used to specify the <see cref="Size"/> of this font object.
        /// </summary>
        public FontUnit Unit { get; }
        /// <summary>
        /// Gets the style (easy access to Font.Italic italic style) of this font.
        /// </summary>
        public FontStyle Style { get; }

        /// <summary>
        /// Indicates if this font is italic.
        /// </summary>
        public bool IsItalic => (Style & FontStyle.Italic) == FontStyle.Italic;

        /// <summary>
        /// Parses the *serialized* version of an Font (as setup by <see cref="Stringify"/>),
        /// producing a new Font object.  
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static Font Parse(string str)
        {
            // A null or blank string gives the default font.
            if (string.IsNullOrWhiteSpace(str)) return new Font();
            // The string needs exactly the five fields that Stringify writes, in that order; fewer
            // fields throw an index exception. A family name containing ';' does not survive a
            // round trip.
            var parts = str.Split(';');
            var family = parts[0];
            // Invariant culture matches Stringify, so "12.5" parses the same under any locale.
            float size = float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
            var unit = (FontUnit)Enum.Parse(typeof(FontUnit), parts[2]);
            var style = (FontStyle)Enum.Parse(typeof(FontStyle), parts[3]);
            var weight = (FontWeight)Enum.Parse(typeof(FontWeight), parts[4]);
            return new Font(family, size, style, unit, weight);
        }

        // Boxing parse
        public static object Parse(object str)
        {
            return Parse((string)str);
        }

        /// <summary>
        /// Stringifies a font as its family, size, unit, style and weight separated by semicolons.
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static string Stringify(Font val)
        {
            // Enums are written by name, which is what Enum.Parse in Parse expects.
            return val.Family + ";" + val.Size.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" + val.Unit.ToString() + ";" + val.Style.ToString() + ";" + val.Weight.ToString();
        }

        // Boxing stringify
        public static object Stringify(object pt)
        {
            return Stringify((Font)pt);
        }

        /// <summary>
        /// Gets the serialized form of the font.
        /// </summary>
        public override string ToString()
        {
            return "Font(" + Stringify(this) + ")";
        }
    }

    class FontJsonConverter : System.Text.Json.Serialization.JsonConverter<Font>
    {

        public override Font? Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        {
            // A JSON null passes null to Parse, which returns the default font.
            return Font.Parse(reader.GetString()!);
        }

        public override void Write(System.Text.Json.Utf8JsonWriter writer, Font value, System.Text.Json.JsonSerializerOptions options)
        {
            writer.WriteStringValue(Font.Stringify(value));
        }
    }

    /// <summary>
    /// Simple wrapper for images and SVGs. This is to make the operation the same on every platform.
    /// </summary>
    public class ImageElement
    {
        /// <summary>
        /// Create a new SKImage and render to it
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="img"></param>
        public ImageElement(string uri, global::Avalonia.Media.Imaging.Bitmap img)
        {
            _Init(uri);
            if (img != null)
            {
                // The bitmap is encoded to a stream and decoded again, so SKImage holds its own
                // copy independent of the Avalonia bitmap.
                using var ms = new System.IO.MemoryStream(); 
                img.Save(ms);
                ms.Position = 0;
                Image = SkiaSharp.SKImage.FromEncodedData(ms);
                PlatformImage = img;
                Width = img.Size.Width;
                Height = img.Size.Height;
                // Observers are notified only when a bitmap was given; with a null image, width,
                // height and Image stay unset.
                Picture.ImageLoaded(this, "loaded");
            }
        }

        /// <summary>
        /// Create an image element for the given source, not loaded yet.
        /// </summary>
        /// <remarks>
        /// The ImageManager loads it and then sets the image, size and load state.
        /// </remarks>
        /// <param name="uri"></param>
        public ImageElement(string uri)
        {
            _Init(uri);
        }

        /// <summary>
        /// Internal image
        /// </summary>
        public SkiaSharp.SKImage? Image { get; internal set; }

        /// <summary>
        /// Contains the SVG object
        /// </summary>
        public SkiaSharp.Extended.Svg.SKSvg? Svg { get; internal set; }

        public global::Avalonia.Media.Imaging.Bitmap? PlatformImage { get; internal set; }

        internal void AttachEvents()
        {
        }

        private void _Init(string uri)
        {
            Src = uri;
            // A new element is marked as not drawable until a load sets the flag otherwise.
            _CannotDraw = true;
        }

        /// <summary>
        /// Gets the image element's source
        /// </summary>
        public string Src { get; internal set; }

        /// <summary>
        /// Gets the width of the image element
        /// </summary>
        public double Width { get; internal set; }

        /// <summary>
        /// Gets the height of the image element
        /// </summary>
        public double Height { get; internal set; }

        /// <summary>
        /// Is the image loaded?
        /// </summary>
        public bool IsLoaded { get; internal set; }

        /// <summary>
        /// Has the image completely loaded?
        /// </summary>
        public bool IsComplete { get; internal set; }

        internal HashSet<Diagram>? _Diagrams { get; set; }
        internal double _Ratio { get; set; }
        internal object? _SavedErrorEvent { get; set; }
        internal object? _SavedSuccessEvent { get; set; }
        internal bool _AttachedEvents { get; set; } = false;
        internal virtual bool _CannotDraw { get; set; } = false;
    }
}
