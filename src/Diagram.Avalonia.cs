/*
 * Renders the diagram to images and builds, resets and tears down a diagram instance. DrawData
 * works out an output size, scale and document position from the ImageDataProperties. It then
 * hands them to GeneratePdf, GenerateSvg or GenerateBase64String, each of which draws through
 * DrawForeign into a Skia context. The constructor and Reset both go through _Init, which restores
 * nearly every field and builds the default templates, tools and command handler. Clear and
 * ClearAllParts empty the model, layers and caches but keep any grid, and input events are
 * forwarded to whichever tool is current.
 */
using System.Reflection;
using Northwoods.Go.Avalonia;
using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Tools;

namespace Northwoods.Go;

public partial class Diagram : IDiagram, IHasContextMenu, IHasToolTip {

    /// <summary>
    /// Returns the base64 image string for any type other than "pdf" or "svg"; for those two it
    /// writes to path and returns null. Animation is stopped and a full update forced first, so
    /// bounds and part positions are current before they are measured.
    /// </summary>
    internal string DrawData(
        ImageDataProperties properties,
        string type,
        string? path = null) {

        AnimationManager.StopAnimation(false);
        DoUpdate(true);

        // defaultSizing records that the caller gave no MaxSize, so the 2000x2000 limit is only
        // implied; the oversize warning below is considered only in that case.
        var defaultSizing = false;
        Size? size = properties.Size;
        double? scale = properties.Scale;
        var maxSize = properties.MaxSize;
        if (!maxSize.HasValue) {
            defaultSizing = true;
            maxSize = new Size(2000, 2000);
        }
        var pos = properties.Position;
        var parts = properties.Parts;
        var padding = properties.Padding;
        var background = properties.Background;
        var showTemporary = properties.ShowTemporary;
        // An unset ShowGrid follows ShowTemporary, so showGrid always has a value and the
        // showGrid.Value calls below cannot throw.
        bool? showGrid = properties.ShowGrid ?? showTemporary;
        // A size whose width and height are both NaN counts as no size at all; with just one NaN
        // side it is a partial size handled further down.
        if (size.HasValue && (double.IsNaN(size.Value.Width) && double.IsNaN(size.Value.Height)))
            size = null;

        // Negative padding is clamped to zero before it is subtracted from requested sizes or
        // added to the final size.
        padding.Left = Math.Max(padding.Left, 0);
        padding.Right = Math.Max(padding.Right, 0);
        padding.Top = Math.Max(padding.Top, 0);
        padding.Bottom = Math.Max(padding.Bottom, 0);

        // With no size, scale, parts or position given, the image is just the current view: the
        // canvas or view size plus padding, drawn at the current _Scale and _Position.
        if (!size.HasValue && !scale.HasValue && parts == null && !pos.HasValue) {
            // the most common simplest case, just iterate over all of the real Layers/Parts
            var w = Math.Ceiling(padding.Left + padding.Right);
            var h = Math.Ceiling(padding.Top + padding.Bottom);

            // native MakeImage
            if (_Ctx != null) {
                // When a drawing context exists the canvas size is used, otherwise ViewSize.
                // Example: a 500x500 canvas with padding 5 on every side gives w = h = 510.
                w += _CanvasWidth;
                h += _CanvasHeight;
            } else {
                w += ViewSize.Width;
                h += ViewSize.Height;
            }

            // parts is always null on this branch, so every part is drawn.
            switch (type) {
                case "pdf": GeneratePdf(path, (int)w, (int)h, padding, _Scale, _Position, parts, background, showTemporary, showGrid.Value); break;
                case "svg": GenerateSvg(path, (int)w, (int)h, padding, _Scale, _Position, parts, background, showTemporary, showGrid.Value); break;
                default: return GenerateBase64String((int)w, (int)h, padding, _Scale, _Position, parts, background, showTemporary, showGrid.Value);
            }

            // pdf and svg output goes to path, so there is no string to return.
            return null;
        }

        // first determine the 'documentBounds' -- the real content to be drawn

        var scaleFactor = _DefaultScale;
        // docbounds starts as the document bounds minus the diagram's own Padding, so only the
        // caller's padding ends up around the content.
        var docbounds = DocumentBounds;
        docbounds = docbounds.Deflate(_Padding);  // subtract existing padding

        // optionally include temporary parts in the default document bounds
        if (showTemporary) {
            // Visible temporary layers are scanned only when ShowTemporary is set, and only parts
            // that count toward document bounds, are visible and have real bounds widen docbounds.
            foreach (var modelLayer in _Layers) {
                if (modelLayer.Visible && modelLayer.IsTemporary) {
                    foreach (var part in modelLayer._Parts) {
                        if (part.IsInDocumentBounds && part.IsVisible()) {
                            var r = part.ActualBounds;
                            if (r.IsReal())
                                docbounds = docbounds.Union(r);
                        }
                    }
                }
            }
        }
        // By default the image's top-left corner is the top-left of the content bounds.
        var position = new Point(docbounds.X, docbounds.Y);

        // if specified a collection of Parts, determine the documentBounds just from those
        if (parts != null) {
            // With an explicit parts collection the content area becomes the union of those parts'
            // bounds. Parts in hidden layers, in temporary layers unless ShowTemporary is set,
            // invisible parts and parts without real bounds are skipped; the first accepted part
            // seeds the union.
            var first = true;
            var partsbounds = new Rect();
            foreach (var part in parts) {
                var layer = part.Layer;
                if (layer != null && !layer.Visible) continue;
                if (layer != null && !showTemporary && layer.IsTemporary) continue;
                if (!part.IsVisible()) continue;
                var b = part.ActualBounds;
                if (!b.IsReal()) continue;
                if (first) {
                    first = false;
                    partsbounds = b;
                } else {
                    partsbounds = partsbounds.Union(b);
                }
            }
            docbounds.Width = partsbounds.Width;
            docbounds.Height = partsbounds.Height;
            position.X = partsbounds.X;
            position.Y = partsbounds.Y;
        }

        // if position specified, override default position
        if (pos.HasValue && pos.Value.IsReal()) {
            position = pos.Value;
            if (!scale.HasValue) { // if scale not specified
                scale = scaleFactor; // assume at default scale
            }
        }

        // Total horizontal and vertical padding, used both to shrink requested sizes and to grow
        // the final size.
        var r_paddingWidth = padding.Left + padding.Right;
        var r_paddingHeight = padding.Top + padding.Bottom;

        // get coerced sizes
        var reqwidth = 0.0;
        var reqheight = 0.0;
        // reqwidth and reqheight are the content area left inside a requested Size once padding is
        // removed; finite values are floored at zero and a NaN side stays NaN to mark it
        // unspecified.
        if (size.HasValue) {
            reqwidth = size.Value.Width;
            reqheight = size.Value.Height;
            if (Util.IsFinite(reqwidth))
                reqwidth = Math.Max(0, reqwidth - r_paddingWidth);
            if (Util.IsFinite(reqheight))
                reqheight = Math.Max(0, reqheight - r_paddingHeight);
        }

        // include padding
        var w2 = 0.0;
        var h2 = 0.0;
        // With a Size, the scale is derived so the content fits it; with only a Scale the size
        // follows from it; with neither, the default scale and the content's own size are used. w2
        // and h2 hold the size before padding is added back.
        if (size.HasValue) {
            // if size specified, determine the scale so that the entire part area (including the documentBounds area)
            //   may have the size specified
            var sz = size.Value;
            // When both Size and Scale are given, the scale is kept and only a NaN side of the
            // size is filled in from the content bounds times that scale.
            if (scale.HasValue) {
                // first take care of NaN width or NaN height
                var szscale = scale.Value;
                // A NaN scale is replaced by the default scale. The widths below use szscale,
                // which gets the same replacement.
                if (double.IsNaN(szscale)) { // presumably width can't be NaN
                    scale = scaleFactor;
                    szscale = scaleFactor;
                }

                // Example: size (NaN, 300), padding 0, scale 2 and content 200x100 give w2 = 200 *
                // 2 = 400 and h2 = 300.
                if (!sz.IsReal()) { // partially specific size
                    if (double.IsNaN(reqheight)) { // width is definitely specified
                        w2 = reqwidth;
                        h2 = docbounds.Height * szscale;
                    } else { // height is definitely specified
                        w2 = docbounds.Width * szscale;
                        h2 = reqheight;
                    }
                } else { // everything specified
                    w2 = reqwidth;
                    h2 = reqheight;
                }
            } else if (sz.IsReal()) {
                // determine scale from scale factor and size scaling factor
                // and see whether this is a scale we can use (not out of range)
                scale = Math.Min(reqwidth / docbounds.Width, reqheight / docbounds.Height);
                // Example: size 400x300, padding 5 on every side and content 200x100 give reqwidth
                // 390 and reqheight 290, so scale = min(1.95, 2.9) = 1.95; the content fills the
                // width and the image is 400x300 once padding is added.
                w2 = reqwidth;
                h2 = reqheight;
            } else if (double.IsNaN(reqheight)) {
                // width is specified
                scale = reqwidth / docbounds.Width;
                w2 = reqwidth;
                // Only the width was given, so the height is the content height at the derived
                // scale.
                h2 = docbounds.Height * (double)scale;
            } else {
                // height is specified
                scale = reqheight / docbounds.Height;
                w2 = docbounds.Width * (double)scale;
                h2 = reqheight;
            }
        } else if (scale.HasValue) {
            var scalevalue = scale.Value;
            // maxSize always has a value by now, so a NaN scale with a real MaxSize picks the
            // largest scale that fits the content inside MaxSize minus padding, but never one
            // above the default scale.
            if (double.IsNaN(scalevalue) && maxSize.HasValue) {
                var size2 = maxSize.Value;
                if (size2.IsReal()) {
                    // no size specified, but max size specified
                    scale = Math.Min((size2.Width - r_paddingWidth) / docbounds.Width, (size2.Height - r_paddingHeight) / docbounds.Height);
                    // Example: MaxSize 2000x2000, padding 0 and content 500x400 at default scale 1
                    // give a fit scale of 4, capped to 1, so the image is 500x400. Content of
                    // 4000x1000 instead gives scale 0.5 and a 2000x2000 image.
                    if (scale > scaleFactor) {
                        scale = scaleFactor;
                        w2 = docbounds.Width;
                        h2 = docbounds.Height;
                    } else {
                        w2 = size2.Width;
                        h2 = size2.Height;
                    }
                } else {
                    w2 = docbounds.Width * scalevalue;
                    h2 = docbounds.Height * scalevalue;
                }
            } else {
                w2 = docbounds.Width * scalevalue;
                h2 = docbounds.Height * scalevalue;
            }
        } else {
            // neither specified -- use default scale
            scale = scaleFactor;
            w2 = docbounds.Width;
            h2 = docbounds.Height;
        }

        // Padding is added back here on top of the size computed above.
        w2 += r_paddingWidth;
        h2 += r_paddingHeight;

        // forbid exceeding max size; any of max's width or height may be NaN, which is the same as infinity
        if (maxSize.HasValue) {
            var size2 = maxSize.Value;
            var maxw = size2.Width;
            var maxh = size2.Height;
            // The oversize warning fires only under the implied 2000x2000 limit, in Debug mode,
            // and only while _WarnedAboutMakeImageSize is unset; it is set once the warning is
            // logged.
            if (defaultSizing && !_WarnedAboutMakeImageSize && Debug) {
                if (w2 > maxw || h2 > maxh) {
                    Trace.Warn("Diagram.MakeImage(data): Diagram width or height is larger than the default max size. ("
                        + Math.Ceiling(w2) + "x" + Math.Ceiling(h2)
                        + " vs 2000x2000) Consider increasing the max size.");
                    _WarnedAboutMakeImageSize = true;
                }
            }
            // A NaN max side falls back to 2000 and is then applied; an infinite side fails the
            // IsFinite check and leaves that dimension unclamped.
            if (double.IsNaN(maxw)) maxw = 2000;
            if (double.IsNaN(maxh)) maxh = 2000;
            if (Util.IsFinite(maxw)) {
                w2 = Math.Min(w2, maxw);
            }
            if (Util.IsFinite(maxh)) {
                h2 = Math.Min(h2, maxh);
            }
        }

        // size must be integer
        w2 = Math.Ceiling(w2);
        h2 = Math.Ceiling(h2);

        // The cast (double)scale cannot throw, because every branch above leaves scale set.
        switch (type) {
            case "pdf":
                GeneratePdf(path, (int)w2, (int)h2, padding, (double)scale, position, parts, background, showTemporary, showGrid.Value); break;
            case "svg":
                GenerateSvg(path, (int)w2, (int)h2, padding, (double)scale, position, parts, background, showTemporary, showGrid.Value); break;
            default:
                return GenerateBase64String((int)w2, (int)h2, padding, (double)scale, position, parts, background, showTemporary, showGrid.Value);
        }

        return null;
    }

    /// <summary>
    /// Draws into a ContextSkiaSharp and replays its recorded ctx._Picture onto a raster surface
    /// cleared with the context's background colour. The snapshot is encoded with SkiaSharp's
    /// default PNG encoding and returned as base64.
    /// </summary>
    private string GenerateBase64String(int w, int h, Margin padding, double scale, Point position, IEnumerable<Part> parts, string background, bool showTemporary, bool showGrid) {

        var ctx = new ContextSkiaSharp(global::Avalonia.Media.Brushes.Transparent);
        // _DrawTainted is cleared only for the span of DrawForeign and set back to true right
        // after, which is also its default from _Init.
        _DrawTainted = false;
        DrawForeign(ctx, padding, new Size(w, h), scale, position, parts, background, showTemporary, showGrid);
        _DrawTainted = true;

        // The surface is sized from the context's Width and Height after drawing; the using
        // declarations dispose the surface, image and encoded data when the method returns.
        using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(ctx.Width, ctx.Height));
        var dc = surface.Canvas;
        dc.Clear(ctx._BackColor);
        dc.DrawPicture(ctx._Picture);

        using var image = surface.Snapshot();
        using var data = image.Encode();
        var ret = Convert.ToBase64String(data.ToArray());

        return ret;
    }

    /// <summary>
    /// Uses the same drawing path as the raster export, but the SVG context builds an XML document
    /// that is saved directly to path.
    /// </summary>
    private void GenerateSvg(string? path, int w, int h, Margin padding, double scale, Point position, IEnumerable<Part> parts, string background, bool showTemporary, bool showGrid) {

        var ctx = new ContextSkiaSharpSvg(global::Avalonia.Media.Brushes.Transparent);
        _DrawTainted = false;
        DrawForeign(ctx, padding, new Size(w, h), scale, position, parts, background, showTemporary, showGrid);
        _DrawTainted = true;

        ctx._XDocument.Save(path);
    }

    /// <summary>
    /// Records the drawing, then writes it to path as a single w by h PDF page. The page is cleared
    /// with the background colour, the picture is replayed, and the page is ended and the document
    /// closed before the using declarations dispose the document and stream.
    /// </summary>
    private void GeneratePdf(string path, int w, int h, Margin padding, double scale, Point position, IEnumerable<Part> parts, string background, bool showTemporary, bool showGrid) {

        var ctx = new ContextSkiaSharp(global::Avalonia.Media.Brushes.Transparent);
        _DrawTainted = false;
        DrawForeign(ctx, padding, new Size(w, h), scale, position, parts, background, showTemporary, showGrid);
        _DrawTainted = true;

        using var stream = SkiaSharp.SKFileWStream.OpenStream(path);
        using var document = SkiaSharp.SKDocument.CreatePdf(stream);
        var canvas = document.BeginPage(w, h);
        canvas.Clear(ctx._BackColor);
        canvas.DrawPicture(ctx._Picture);
        document.EndPage();
        document.Close();
    }

        /// <summary>
        /// _Init assigns all of these state members except _Ctx, so Reset restores them along with
        /// everything else.
        /// </summary>
        private HashSet<Part> _LoadedRouteLinks { get; set; }
        internal Node _DefaultNodeTemplate { get; set; }
        internal Link _DefaultLinkTemplate { get; set; }
        internal bool _UpdateQueued { get; set; }
        internal Group _DefaultGroupTemplate { get; set; }
        internal Dictionary<string, List<Picture>> _PicturesMap { get; set; }
        internal List<Picture> _PicturesToInvalidate { get; set; }
        internal bool _AnyLayoutInvalid { get; set; }
        internal HashSet<Group> _TopLevelGroups { get; set; }
        internal bool _InvalidDocBounds { get; set; }
        internal bool _InvalidViewportElements { get; set; }
        
        internal HashSet<LinkBundle> _InvalidLinkBundles { get; set; }
        internal bool _IsDrawingForeign { get; set; }

        internal Dictionary<Link, Rect> _DelayedGeometries { get; set; }
        internal bool _IsRTL { get; set; }
        internal double _PixelRatio { get; set; }
        internal double _MinDrawingLength { get; set; }
        internal bool _IsTouchOngoing { get; set; }
        /// <summary>
        /// These initializers repeat the values _Init assigns, so the defaults are the same whether
        /// or not _Init has run yet.
        /// </summary>
        private Size _AvoidanceCellSize = new Size(8, 8);
        private double _AvoidanceLimit = 999;
        /// <summary>
        /// A null _Ctx is what sends DrawData's simple case to ViewSize instead of the canvas size;
        /// the constructor and Cleanup both set it to null.
        /// </summary>
        internal IDrawingContext? _Ctx {get; set; }
        internal bool IsMouseOverDiagram { get; set; }
        internal InputEvent? PreviousInput { get; set; }
        internal int LastTouchCount { get; set; }
        internal bool TapHeld { get; set; }

    /// <summary>
    /// This constructor may be used to create a <see cref="Diagram"/> without explicit reference to its canvas <see
    ///  cref="Panel"/>.
    /// </summary>
    public Diagram() {
        // Setup runs between BeginConstructor and CompleteConstructor, with _IsAligning held true
        // until just before the end. This diagram is also recorded as the last one created, so
        // GetLastDiagram returns it.
        BeginConstructor();

        RememberDiagram(this);
        _IsAligning = true;
        // The license object is created only while _CurrentResult is still null, and any exception
        // leaves it null instead of failing construction.
        if (_CurrentResult == null) {
            try {
                _CurrentResult = new DiagramLicense(this);
            } catch (Exception) {
                _CurrentResult = null;
            }
        }
        _CanvasWidth = 0;
        _CanvasHeight = 0;
        _Canvas = null;
        _Ctx = null;
        _PartManager = null;
        _Model = null;
        // The canvas size defaults to 500x500 until a real canvas exists.
        _CanvasWidth = 500; // some reasonable defaults
        _CanvasHeight = 500;
        // _Init runs first, so the collections, part manager, tools and templates exist before the
        // model, layers and layout are assigned.
        _Init();
        Model = ReadOnlyModel.Instance;
        // Undo recording is suppressed while the layers and default layout are created.
        // _IsModified is then cleared, so a new diagram starts unmodified.
        _SkipsUndoManager = true;
        _SetupLayers();
        Layout = new Northwoods.Go.Layouts.Layout();
        _SkipsUndoManager = false;
        _DrawCollectionCanvas = null;
        _DrawCollectionCtx = null;
        _IsModified = false;
        _IsAligning = false;

        CompleteConstructor();
    }

    /// <summary>
    /// Sets fields to their defaults and builds fresh default objects; both the constructor and
    /// Reset call it. NaN points, sizes and rects stand for undefined values, as the _FixedBounds
    /// comment states.
    /// </summary>
    private void _Init() {

        _AnimationManager = new AnimationManager { Diagram = this };
        _ScrollBarBreadth = 17; // default
        _ScrollBarBreadthSet = false;
        _IsRTL = false; // just in case the user changed this
        _RtlScrollType = "default";
        _Layers = new List<Layer>();
        _Renderers = new Dictionary<string, IDrawingSurface>();
        _RenderingHints = null;
        ResetRenderingHints();
        _InputOptions = null;
        ResetInputOptions();
        _Opacity = 1;
        _Position = new Point(double.NaN, double.NaN);
        _SavedPosition = new Point(double.NaN, double.NaN);
        _Scale = 1;
        _DefaultScale = 1;
        _InitialPosition = new Point(double.NaN, double.NaN);
        _InitialScale = double.NaN;
        _MinScale = 0.0001;
        _MaxScale = 100;
        _Transform = new Transform();
        _ZoomPoint = new Point(double.NaN, double.NaN);
        _FixedBounds = new Rect(double.NaN, double.NaN, double.NaN, double.NaN); // NaN means undefined
        _ScrollMargin = new Margin(0);
        _ScrollMode = ScrollMode.Document;
        _ScrollsPageOnFocus = false;
        _PositionComputation = null;
        _ScaleComputation = null;
        _AutoScale = AutoScale.None;
        _ContentAlignment = Spot.Default;
        _InitialAutoScale = AutoScale.None;
        _InitialContentAlignment = Spot.Default;
        _InitialDocumentSpot = Spot.TopLeft;
        _InitialViewportSpot = Spot.TopLeft;
        _InvalidDraw = true;
        _InvalidCanvasSize = false;
        _InvalidParts = new HashSet<Part>();
        _DelayedGeometries = new Dictionary<Link, Rect>();
        _DrawTainted = true;
        _AutoScrollInterval = 250;
        _AutoScrollRegion = new Margin(16, 16, 16, 16);
        _UpdateQueued = false;
        _DoNonRealtimeLayouts = false;
        _FirstUpdate = true;
        // FirstInput, PreviousInput and LastInput are three separate InputEvent objects, each tied
        // to this diagram.
        FirstInput = new InputEvent { Diagram = this };
        PreviousInput = new InputEvent { Diagram = this };
        LastInput = new InputEvent { Diagram = this };
        _ChangedEvent = null;
        _ModelChangedEvent = null;
        TapHeld = false;
        _ResetEventHandlers();

        _TopLevelGroups = new HashSet<Group>();

        _IsTreePathToChildren = true;
        _TreeCollapsePolicy = CollapsePolicy.TreeParent;
        _IsCollapsingExpanding = false;
        _ValidCycle = CycleMode.All;
        _ToolManager = null;
        _DefaultTool = null;
        _CurrentTool = null;
        _CurrentCursor = "auto";
        _DefaultCursor = "auto";
        _Click = null;
        _DoubleClick = null;
        _ContextClick = null;
        _MouseOver = null;
        _MouseHover = null;
        _MouseHold = null;
        _MouseDragOver = null;
        _MouseDrop = null;
        _HandlesDragDropForTopLevelParts = false;
        _MouseEnter = null;
        _MouseLeave = null;
        _ToolTip = null;
        _ContextMenu = null;
        _MouseOverQueued = false;
        _CommandHandler = null;

        _SkipsUndoManager = false;
        _SkipsModelSourceBindings = false;
        _SkipsBoundsUpdates = false;
        _DelaysLayout = false;
        _IsUpdatingModel = true;
        _IsUpdating = false;
        _IsDrawingForeign = false;
        _WasModified = true;
        _HistoryIndex = -2;

        _PicturesMap = new Dictionary<string, List<Picture>>();
        _PicturesToInvalidate = new List<Picture>();
        _IsReadOnly = false;
        _IsEnabled = true;
        _AllowClipboard = true;
        _AllowCopy = true;
        _AllowDelete = true;
        _AllowDragOut = false;
        _AllowDrop = true;
        _AllowTextEdit = true;
        _AllowGroup = true;
        _AllowUngroup = true;
        _AllowInsert = true;
        _AllowLink = true;
        _AllowRelink = true;
        _AllowMove = true;
        _AllowReshape = true;
        _AllowResize = true;
        _AllowRotate = true;
        _AllowSelect = true;
        _AllowUndo = true;
        _AllowZoom = true;
        _IsMouseCaptured = false;
        IsMouseOverDiagram = false;

        _HasHorizontalScrollbar = true;
        _HasVerticalScrollbar = true;
        _AllowHorizontalScroll = true;
        _AllowVerticalScroll = true;
        _ScrollHorizontalLineChange = 16;
        _ScrollVerticalLineChange = 16;
        _ScrollBarMoving = false;
        _ScrollTop = 0;
        _ScrollLeft = 0;

        _Padding = new Margin(5);
        _Selection = new HashSet<Part>();
        _MaxSelectionCount = 999999999;
        _Highlighteds = new HashSet<Part>();
        _InvalidDocBounds = true;
        _InvalidScrollBars = true;
        _InvalidViewportElements = true;

        _HasHScroll = false;
        _HasVScroll = false;
        _Layout = null;
        _AnyLayoutInvalid = true;
        _IsInitialLayoutCompleted = false;
        _LoadedRouteLinks = new HashSet<Part>();
        _InvalidLinkBundles = new HashSet<LinkBundle>();
        _Positions = null;
        _AvoidanceCellSize = new Size(8, 8);
        _AvoidanceLimit = 999;

        _OrigScale = 1;
        _StartDist = 0;
        _ViewportBoundsChangedInfo = new(1, new(), new(), new(), new(), false);
        _ViewportBounds = new Rect(double.NaN, double.NaN, double.NaN, double.NaN);
        _ViewSize = new Size(double.NaN, double.NaN);
        _DocumentBounds = new Rect(double.NaN, double.NaN, double.NaN, double.NaN);
        _IsVirtualized = false;

        _NodeTemplateMap = null;
        _GroupTemplateMap = null;
        _LinkTemplateMap = null;
        _DefaultNodeTemplate = null;
        _DefaultGroupTemplate = null;
        _DefaultLinkTemplate = null;
        _NodeSelectionAdornmentTemplate = null;
        _GroupSelectionAdornmentTemplate = null;
        _LinkSelectionAdornmentTemplate = null;
        // The template maps and selection adornments are set to null and then rebuilt by
        // _SetupTemplates, so a Reset discards any custom templates.
        _SetupTemplates();

        _Grid = null;
        _GridWasVisible = false;
        _CurrentEnterLeaveElement = null;

        // ToolManager is created and its standard tools are installed before it becomes both
        // DefaultTool and CurrentTool, which the Do* methods below forward input to.
        PartManager = new PartManager(); // start out empty
        ToolManager = new Tools.ToolManager();
        ToolManager.InitializeStandardTools();
        DefaultTool = ToolManager;
        CurrentTool = DefaultTool;
        _DraggedLink = null;
        _DefaultDragOptions = new DraggingOptions();
        OldFromPort = null;
        OldToPort = null;

        _SuspendedRouting = false;

        CommandHandler = new CommandHandler();
        _FocusElement = null;
        _FocusViewportPoint = new Point(double.NaN, double.NaN);

        _UseGroupExternalLinkCache = false;

        _PixelRatio = 1;
        _TempPixelRatio = null;
        _MinDrawingLength = 1;
        _MovingAvg = 0;
        _MovingAvgArray = new double[5];
        _MovingAvgFrame = 0;
        LastTouchCount = 1;
        _LastTouchStamp = 0;
        _LastTouchpt = new Point();
        _TouchDoubleClickDelay = 500;
        _AutoScrollPoint = new Point();
        _IsTouchOngoing = false;

        // Platform-specific setup runs last, after every default above is in place.
        _PlatformInit();
    }

    /// <summary>
    /// Detaches this diagram: removes it from _AllDiagrams by _Uid, clears the last-diagram
    /// reference if it points here, drops the canvas and context, stops auto-scroll and clears the
    /// undo history of ReadOnlyModel.Instance.
    /// </summary>
    internal void Cleanup() {
        _AllDiagrams.Remove(_Uid);
        if (GetLastDiagram() == this) RememberDiagram(null);
        _Ctx = null;
        _Canvas = null;
        StopAutoScroll();
        ReadOnlyModel.Instance.UndoManager.Clear();
        // We prevent memory leaks by cleaning up bindings/listeners for any
        // references on the global/ReadOnly model
        if (_Model != null) {
            if (_ModelChangedEvent != null) {
                // Every handler in _ModelChangedEvent's invocation list is detached from the model
                // one by one, and then _ModelChangedHandler itself.
                foreach (EventHandler<Northwoods.Go.Models.ChangedEvent> value in _ModelChangedEvent.GetInvocationList()!) {
                    _Model.Changed -= value;
                }
            }
            _Model.Changed -= _ModelChangedHandler;
        }
    }

    /// <summary>
    /// This static property specifies the license key to be consulted by any Diagram by default.
    /// </summary>
    public static string? LicenseKey {
        get {
            return _LicenseKey;
        }
        set {
            if (_LicenseKey != value) {
                var prev = _LicenseKey;
                // All whitespace is stripped, so a key split across lines is stored as one string;
                // replacing a key that was already set logs both the old and the new value.
                _LicenseKey = System.Text.RegularExpressions.Regex.Replace(value!, @"\s", ""); // remove any whitespace
                if (prev != null)
                    Trace.Warn("Caution: resetting Diagram.LicenseKey from:\n  " + prev + "\n  to:\n  " + _LicenseKey);
                // _CAN keeps the simple name of the calling assembly, the part of FullName before
                // the first comma; for example, "MyApp, Culture=neutral, ..." gives MyApp.
                var nm = Assembly.GetCallingAssembly().FullName;
                _CAN = nm.Substring(0, nm.IndexOf(','));
            }
        }
    }

    /// <summary>
    /// Set this static property when using a GoDiagram.Net.DLL as opposed to a GoDiagram.Net.SL.DLL.
    /// </summary>
    public static string LicenseKeyForDLL(string key) {
        // The key is stored without whitespace against the calling assembly, and the stripped key
        // is returned.
        key = System.Text.RegularExpressions.Regex.Replace(key, @"\s", ""); // remove any whitespace
        _LicenseKeysForDLLs.Add(Assembly.GetCallingAssembly(), key);
        return key;
    }
    /// <summary>
    /// Remove all <see cref="Part"/> instances in this diagram, as well as all model data.
    /// This method may be overridden so that a diagram may restore itself to a pristine state.
    /// </summary>
    /// <remarks>
    /// This may remove Diagram listeners as well as various instances of Part that
    /// were created by the call to <see cref="SetupDiagram"/>.
    /// </remarks>
    public void Clear() {
        // The order is: stop animation, clear the model, the clipboard and all parts, drop the
        // picture caches and saved positions, then recompute bounds and request a redraw.
        AnimationManager.StopAnimation(false);
        Model.Clear();
        ClearClipboard();
        ClearAllParts(false);

        // forget about any disposed Pictures
        _PicturesToInvalidate.Clear();
        _ForgetAllPictures();

        _Positions = null;

        // The document bounds are invalidated and then recomputed at once by EnsureBounds before
        // the redraw is requested.
        InvalidateDocumentBounds();
        EnsureBounds();
        InvalidateDraw(null);
    }

    /// <summary>
    /// Empties the selection, highlights, layers, part manager and related caches with undo
    /// recording off, while keeping the grid part. When keepUnmodeleds is true, parts without model
    /// data other than the grid are removed and returned so the caller can put them back; otherwise
    /// the returned list is empty.
    /// </summary>
    private List<Part> ClearAllParts(bool keepUnmodeleds) {
        AnimationManager.StopAnimation(true);
        _Selection = new HashSet<Part>();
        _Highlighteds = new HashSet<Part>();

        // temporarily disable UndoManager while we clear the model/diagram
        var savedskips = SkipsUndoManager;
        // SkipsUndoManager is switched only when a model exists, and it is restored under the same
        // condition at the end.
        if (Model != null) SkipsUndoManager = true;

        Part? savedGrid = null;
        // The grid part is removed first and re-added at the end, so it survives the clear.
        if (_Grid != null) {
            savedGrid = _Grid.Part;
            // remove the grid Part too
            if (savedGrid != null) {
                Remove(savedGrid);
            }
        }

        // maybe remove all unmodeled Parts, including Grid and always Links
        List<Part>? memos = new List<Part>();
        var num = _Layers.Count;
        // All unmodeled parts are gathered before any is removed, so no layer's Parts collection
        // changes while it is being enumerated.
        if (keepUnmodeleds) {
            for (var j = 0; j < num; j++) {
                var coll = _Layers[j].Parts;
                foreach (var part in coll) {
                    if (!ReferenceEquals(part, savedGrid)) {
                        if (part.Data == null) {
                            memos.Add(part);
                        }
                    }
                }
            }
            var len2 = memos.Count;
            for (var k = 0; k < len2; k++) {
                var unmodeled = memos[k];
                Remove(unmodeled);
            }
        }

        // remove all Layers
        for (var i = 0; i < num; i++) {
            _Layers[i].Clear();
        }

        // remove all Parts
        this.PartManager.Clear();
        _InvalidParts.Clear();
        _DelayedGeometries.Clear();

        _TopLevelGroups.Clear();
        _CurrentEnterLeaveElement = null;

        // forget about any disposed Pictures
        _PicturesToInvalidate.Clear();
        _ForgetAllPictures();

        // put the grid back in
        if (savedGrid != null) {
            this.Add(savedGrid);
            // but don't track the grid as a regular part
            this.PartManager.Parts.Remove(savedGrid);
        }

        if (Model != null) SkipsUndoManager = savedskips;
        return memos;
    }

    /// <summary>
    /// The clipboard fields are static, so clearing them from one diagram clears the clipboard for
    /// every diagram.
    /// </summary>
    private static void ClearClipboard() {
        _ClipboardParts = null;
        _ClipboardFormat = "";
    }

    /// <summary>
    /// This method restores this diagram to the state when it was freshly constructed.
    /// </summary>
    /// <remarks>
    /// Creates a new <see cref="DiagramPartManager"/> with no <see cref="Part"/>s, all Part templates
    /// are default, all configuration properties are set to their default values,
    /// <c>ReadOnly</c> is true, and all <see cref="Layer"/>s are recreated.
    /// </remarks>
    [Undocumented]
    public virtual void Reset() {
        // Clear runs first, while the old state is still intact. Then _Init rebuilds the defaults
        // with _IsAligning set, the layers and default layout are recreated without undo records,
        // and the read-only model is assigned before redrawing.
        Clear();

        _IsAligning = true;
        _Init();

        _SkipsUndoManager = true;
        _SetupLayers();
        Layout = new Northwoods.Go.Layouts.Layout();
        _SkipsUndoManager = false;

        Model = ReadOnlyModel.Instance;  // not model of empty diagram, leave already existing model
        _IsModified = false;
        _IsAligning = false;
        InvalidateDraw(default);
    }

    /// <summary>
    /// Builds the built-in templates under fixed keys: "" is the default for nodes, groups and
    /// links, "Comment" gives a brown node and link, and "LinkLabel" is a 3x3 black dot that is
    /// neither selectable nor avoidable.
    /// </summary>
    private void _SetupTemplates() {
        _NodeTemplateMap = new Dictionary<string, Part>();
        var node = new Node();
        var tb1 = new TextBlock();
        tb1.Bind(new Northwoods.Go.Models.Binding("Text", "", Northwoods.Go.Models.ModelHelper.ToString));
        node.Add(tb1);
        _DefaultNodeTemplate = node;
        _NodeTemplateMap[""] = node;

        var cnode = new Node();
        var tb2 = new TextBlock { Stroke = "brown" };
        tb2.Bind(new Northwoods.Go.Models.Binding("Text", "", Northwoods.Go.Models.ModelHelper.ToString));
        cnode.Add(tb2);
        _NodeTemplateMap["Comment"] = cnode;

        var lnode = new Node {
            Selectable = false,
            Avoidable = false,
        };
        var s1 = new Shape {
            Figure = "Ellipse",
            Fill = "black",
            Stroke = null,
            DesiredSize = new Size(3, 3)
        };
        lnode.Add(s1);
        _NodeTemplateMap["LinkLabel"] = lnode;

        _GroupTemplateMap = new Dictionary<string, Group>();
        // The group stacks a bold title above the GROUPPANEL panel. SelectionElementName names
        // that panel, so selection is tied to the bordered area and not to the title.
        var grp = new Group(PanelLayoutVertical.Instance) {
            SelectionElementName = "GROUPPANEL",
        };
        var grptb = new TextBlock {
            Font = new Font("Segoe UI", 16, FontWeight.Bold)
        };
        grptb.Bind(new Northwoods.Go.Models.Binding("Text", "", Northwoods.Go.Models.ModelHelper.ToString));
        grp.Add(grptb);
        var pnl = new Panel(PanelLayoutAuto.Instance) {
            Name = "GROUPPANEL"
        };
        var s2 = new Shape {
            Figure = "Rectangle",
            Fill = "rgba(128,128,128,0.2)",
            Stroke = "black",
        };
        pnl.Add(s2);
        // The Placeholder sits inside the translucent rectangle, with 5 units of padding on each
        // side.
        var plc = new Placeholder {
            Padding = new Margin(5, 5, 5, 5),
        };
        pnl.Add(plc);
        grp.Add(pnl);
        _DefaultGroupTemplate = grp;
        _GroupTemplateMap[""] = (Group)grp;

        _LinkTemplateMap = new Dictionary<string, Link>();
        var link = new Link();
        var s3 = new Shape { IsPanelMain = true };
        link.Add(s3);
        var arrow = new Shape {
            ToArrow = "Standard",
            Fill = "black",
            Stroke = null,
            StrokeWidth = 0
        };
        link.Add(arrow);
        _DefaultLinkTemplate = link;
        _LinkTemplateMap[""] = (Link)link;

        var lnk = new Link();
        var comment = new Shape { IsPanelMain = true, Stroke = "brown" };
        lnk.Add(comment);
        _LinkTemplateMap["Comment"] = (Link)lnk;

        // One Adornment instance serves as both the node and the group selection template: a
        // 3-wide stroke around a placeholder with a 1.5 margin, which is half the stroke width.
        var adorn = new Adornment(PanelLayoutAuto.Instance);
        var s4 = new Shape {
            Fill = null,
            Stroke = "dodgerblue",
            StrokeWidth = 3
        };
        adorn.Add(s4);
        var plc2 = new Placeholder() {
            Margin = new Margin(1.5),
        };
        adorn.Add(plc2);
        _NodeSelectionAdornmentTemplate = adorn;
        _GroupSelectionAdornmentTemplate = adorn;

        // Links get their own adornment, using the link panel layout, whose main shape is drawn
        // with the same 3-wide stroke.
        adorn = new Adornment(PanelLayoutLink.Instance);
        var s5 = new Shape {
            IsPanelMain = true,
            Fill = null,
            Stroke = "dodgerblue",
            StrokeWidth = 3
        };
        adorn.Add(s5);
        _LinkSelectionAdornmentTemplate = adorn;
    }

    [Undocumented]
    public void SetRTL() {
        // don't use
    }

    /// <summary>
    /// Provide simple details about this diagram via its associated <see cref="Panel"/>.
    /// </summary>
    [Undocumented]
    public override string ToString() {
        return ToString(0);
    }
    [Undocumented]
    private protected virtual string ToString(int details = 0) {
        var name = GetDiagramContainer();
        var s = "Diagram \"" + name + "\"";
        if (details <= 0) return s;
        foreach (var layer in _Layers) {
            s += $"\n  {layer.ToString(details - 1)}";
        }
        return s;
    }

    /// <summary>
    /// _Last is static and shared by all diagrams; Cleanup sets it to null only when it still
    /// refers to the diagram being cleaned up.
    /// </summary>
    private static void RememberDiagram(Diagram? diag) {
        _Last = diag;  // assume it's valid to call _Last.FinishTransaction later
    }
    internal static Diagram? GetLastDiagram() {
        return _Last;
    }

    internal void AddListeners() {

    }

    /// <summary>
    /// Exposes _MovingAvg, which _Init resets to 0 together with its five-entry array and frame
    /// counter.
    /// </summary>
    internal double AvgSpf {
        get { return _MovingAvg; }
    }


    /// <summary>
    /// implements OnMouseMove events when using touch events
    /// </summary>
    internal void DoMouseMove() {
        // Each Do* method reads CurrentTool at call time, so input goes to whichever tool is
        // active when the event arrives.
        CurrentTool.DoMouseMove();
    }

    /// <summary>
    /// implements OnMouseDown events when using touch events
    /// </summary>
    internal void DoMouseDown() {
        CurrentTool.DoMouseDown();
    }
    /// <summary>
    /// implements OnMouseUp events when using touch events
    /// </summary>
    internal void DoMouseUp() {
        CurrentTool.DoMouseUp();
    }
    internal void DoMouseWheel() {
        CurrentTool.DoMouseWheel();
    }
    internal void DoKeyDown() {
        CurrentTool.DoKeyDown();
    }
    internal void DoKeyUp() {
        CurrentTool.DoKeyUp();
    }
    /// <summary>
    /// Set focus to this Diagram's canvas element.
    /// </summary>
    [Undocumented]
    public virtual void DoFocus() {
        // Can be overridden; by default it just calls Focus.
        Focus();
    }
}
