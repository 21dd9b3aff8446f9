namespace Northwoods.Go;

using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Tools;
using System.Text.RegularExpressions;

#nullable enable
/// <summary>
/// A TextBlock is the main construct for displaying text within Diagrams.
///  Usually you construct one using the <see cref="GraphObject.Make"/> static method,
///  e.g.
/// <code lang="cs">
/// var tbinfo = GraphObject.Make&lt;Panel, TextBlock&gt;(PanelLayoutSpot.Default,
///                         textblock1 =>
///   {
///     textblock1.Text = "Cat";
///   });
/// tbinfo.ToolTip =
///   GraphObject.Make(typeof(Panel), new PanelLayoutVertical(),
///                   textblock =&gt; {
///                     textblock.Text = "Click to edit"; textblock.Editable = false;
///                   });
/// </code>
/// </summary>
public class TextBlock : GraphObject, IGraduatedObject
{
    #region fields

    internal static Func<TextBlock, double, double>? BaselineComputation = null;
    internal static Func<TextBlock, double, double>? UnderlineComputation = null;

    /// <summary>
    /// These are break characters for word splitting: space, zero-width space and soft hyphen.
    /// </summary>
    internal static Regex _WhitespaceRegex = new(@"[ \u200B\u00AD]");
    /// <summary>
    /// These process-wide caches are keyed by font. Once their counts reach 5000 they are no longer
    /// read, though they are still written.
    /// </summary>
    internal static Dictionary<Font, double> _FontHeightMap = new();
    internal static int _FontHeightMapCount = 0;
    internal static Dictionary<Font, double> _FontEllipsisWidth = new();
    internal static int _FontEllipsisWidthCount = 0;
    internal static string _EllipsisCharacter = "...";
    internal static Font _SharedTempFont = new();

    private string _Text = "";
    private Brush? _Stroke = "black";
    private Font _Font = new ();
    private TextAlign _TextAlign = Go.TextAlign.Default;
    private Flip _Flip = Flip.None;
    private Spot _VerticalAlignment = Spot.Top;
    private Overflow _Overflow = Overflow.Clip;
    private Wrap _Wrap = Wrap.DesiredSize;
    internal double _MaxLineWidth = 0;
    internal double _MaxPosition = 0;

    private IHostInfo? _TextEditor;
    private Func<TextBlock, string, string, bool>? _TextValidation;
    private Action<TextBlock, string, string>? _TextEdited;
    private IList<string>? _Choices;
    private Action<TextEditingTool, string, string>? _ErrorFunction;

    private double _SpacingAbove = 0;
    private double _SpacingBelow = 0;
    private Format _Formatting = Format.Trim;
    internal double _LastAvailableWidth = 0;
    internal double? _FontHeight;
    internal int _NumLines = 0;
    internal List<double>? _ArrSize;
    internal List<string>? _ArrText;
    internal string? _FirstLine;

    private GradElementSettings? _GradElementSettings; // used for IGraduatedObject properties
    private int _MaxLines = int.MaxValue;
    #endregion

    #region cosntructors

    private void _Init()
    {
        // Bit 2097152 is IsMultiline, so new TextBlocks are multi-line by default.
        _Flags |= 2097152;
    }
    /// <summary>
    /// Constructs an empty TextBlock.
    /// </summary>
    public TextBlock() {
        _Init();
    }

    /// <summary>
    /// Construct with given text string.
    /// </summary>
    /// <param name="txt">A string.</param>
    public TextBlock(string txt) : this() {
        _Init();
        Text = txt;
    }

    #endregion


    #region copying methods

    /// <summary>
    /// Copy this TextBlock.
    /// Only the model data properties are copied.
    /// </summary>
    /// <param name="c"></param>
    [Undocumented]
    protected override void CloneProtected(GraphObject c)
    {
        base.CloneProtected(c);

        var copy = (TextBlock)c;
        if (this._GradElementSettings != null) copy._GradElementSettings = this._GradElementSettings.Copy();
    }

    /// Methods used internally for GraduatedTick labels

    internal void CopyGraduatedLabelPropertiesFrom(TextBlock elt)
    {
        // we want PartManager.AddPart(this, allowNonModelProps: true) to succeed in adding this label
        this._Flags = elt._Flags | 2048 | 4096;

        this._Opacity = elt.Opacity;
        this._Background = elt.Background;
        this._DesiredSize = elt.DesiredSize;
        this._MinSize = elt.MinSize;
        this._MaxSize = elt.MaxSize;
        this._LocalTransform = elt._LocalTransform != null ? elt._LocalTransform.Copy() : null;
        this._Scale = elt.Scale;
        this._Angle = elt.Angle;
        this._Stretch = elt.Stretch;
        this._Margin = elt.Margin;
        this._Alignment = elt.Alignment;
        this._AlignmentFocus = elt.AlignmentFocus;
        this.SegmentFraction = elt.SegmentFraction;
        this.SegmentOffset = elt.SegmentOffset;
        this.SegmentOrientation = elt.SegmentOrientation;
        if (elt._ClipRect != null) this._ClipRect = elt._ClipRect;
        this._ShadowVisible = elt.ShadowVisible;

        this._Text = elt._Text;
        this._Stroke = elt._Stroke;
        this._Font = elt._Font;
        this._TextAlign = elt._TextAlign;
        this._Flip = elt._Flip;
        this._VerticalAlignment = elt._VerticalAlignment;
        this._Overflow = elt._Overflow;
        this._Wrap = elt._Wrap;

        // The cached font height is dropped so it is measured again for the copied font.
        this._FontHeight = null;
        this._SpacingAbove = elt._SpacingAbove;
        this._SpacingBelow = elt._SpacingBelow;
        this._Formatting = elt._Formatting;
        this._MaxLines = elt._MaxLines;
        this._LastAvailableWidth = elt._LastAvailableWidth;

        this.Interval = elt.Interval;
        this.GraduatedFunction = elt.GraduatedFunction;
        this.GraduatedSkip = elt.GraduatedSkip;
    }

    /// <summary>
    /// Restores a label from saved measurements without running measure. The lines are set before
    /// Arrange so that drawing uses them.
    /// </summary>
    internal void RestoreMeasurements(GraduatedMark labinfo)
    {
        this._Text = labinfo.Text;
        this._Angle = labinfo.LabelAngle.HasValue ? (double)labinfo.LabelAngle.Value : 0;
        this.LineCount = labinfo.LineCount != null ? labinfo.LineCount.Value : 0;
        this.SetMetrics(labinfo.Lines);
        if (labinfo.NaturalBounds != null) this._NaturalBounds = labinfo.NaturalBounds.Value;
        if (labinfo.ActualBounds != null)
        {
            var r = labinfo.ActualBounds.Value;
            this.Arrange(r.X, r.Y, r.Width, r.Height);
        }
    }
    #endregion

    #region display methods

    [Undocumented]
    public override string ToString()
    {
        // Long text is shown as its first 20 characters followed by "...".
        if (this._Text.Length > 22) return "TextBlock(\"" + this._Text.Substring(0, 20) + "\"...)";
        return "TextBlock(\"" + this._Text + "\")";
    }

    /// <summary>
    /// Gets a string displayed when the text overflows, or when <see cref="Overflow"/>
    /// is <see cref="Overflow.Ellipsis"/>.
    /// </summary>
    /// <returns>A string.</returns>
    [Undocumented]
    public static string GetEllipsis()
    {
        return _EllipsisCharacter;
    }

    /// <summary>
    /// Sets a string displayed when the text overflows, or when <see cref="Overflow"/>
    /// is <see cref="Overflow.Ellipsis"/>.
    /// </summary>
    /// <param name="val">A string</param>
    [Undocumented]
    public static void SetEllipsis(string val)
    {
        _EllipsisCharacter = val;
        // Cached ellipsis widths were measured for the old string, so they are discarded.
        _FontEllipsisWidth = new Dictionary<Font, double>();
        _FontEllipsisWidthCount = 0;
    }

    /// <summary>
    /// Return a function that determines the position in pixels along the height of the TextBlock
    /// of the "alphabetic" baseline.
    /// </summary>
    public static new Func<TextBlock, double, double>? GetBaseline()
    {
        return BaselineComputation;
    }

    /// <summary>
    /// Set a function that determines the position in pixels along the height of the TextBlock
    /// of the "alphabetic" baseline.
    /// </summary>
    /// <param name="value">A Func that takes a number and returns a number</param>
    public static new void SetBaseline(Func<TextBlock, double, double>? value)
    {
        BaselineComputation = value;
    }

    /// <summary>
    /// Return a function that determines the underline position in pixels along the height of the TextBlock.
    /// </summary>
    public static new Func<TextBlock, double, double>? GetUnderline()
    {
        return UnderlineComputation;
    }

    /// <summary>
    /// Set a function that determines the underline position in pixels along the height of the TextBlock.
    /// </summary>
    /// <param name="value">A Func that takes a number and returns a number</param>
    public static new void SetUnderline(Func<TextBlock, double, double> value) 
    { 
        UnderlineComputation = value;
    }
    #endregion
    #region properties

    /// <summary>
    /// Gets or sets the font used to render the text.
    /// </summary>
    public Font Font
    {
        get { return this._Font; }
        set {
        var old = this._Font;
        if (old != value) {
            this._Font = value;
            // Font height depends on the font, so the cached value is cleared and measurement runs
            // again.
            this._FontHeight = null;
            this.InvalidateMeasure();
            this.RaiseChanged(nameof(Font), old, value);
        }}
    }

    /// <summary>
    /// Gets or sets the text string to be displayed, or the default text string for editing.
    /// </summary>
    public string Text
    {
        get {
        return this._Text;
        }
        set {
        var old = this._Text;
        if (old != value)
        {
            this._Text = value;
            this.InvalidateMeasure();
            this.RaiseChanged(nameof(Text), old, value);
        }}
    }

    /// <summary>
    /// Gets or sets the horizontal alignment.
    /// </summary>
    public TextAlign TextAlign
    {
        get { return this._TextAlign; }
        set {
        var old = this._TextAlign;
        if (old != value)
        {
            this._TextAlign = value;
            this.InvalidateDraw();
            this.RaiseChanged(nameof(TextAlign), old, value);
        }}
    }
    /// <summary>
    /// Gets or sets the flip immediately before rendering text string.
    /// </summary>
    public Flip Flip
    {
        get { return this._Flip; }
        set {
        var old = this._Flip;
        if (old != value)
        {
            this._Flip = value;
            this.InvalidateDraw();
            this.RaiseChanged(nameof(Flip), old, value);
        }}
    }

    /// <summary>
    /// Gets or sets the vertical alignment of this TextBlock within its Panel.
    /// The X component of the Spot is ignored -- you must set
    /// <see cref="TextAlign"/> for horizontal text alignment.
    /// The "Y" and "Baseline" components of the Spot are used to
    /// place multi-line text.
    /// The default value is <see cref="Spot.Top"/>.
    /// The value of this property is ignored if the desiredSize's height within the
    /// enclosing <see cref="Panel"/> is not taller than the actual height of the text string.
    /// </summary>
    public Spot VerticalAlignment
    {
        get { return this._VerticalAlignment; }
        set {
        var old = this._VerticalAlignment;
        if (old != value) {
            if (Diagram.Debug && value.IsNoSpot())
            {
                Trace.Error("TextBlock.VerticalAlignment for " + this + " must be a real Spot, not:" + value.ToString());
            }
            this._VerticalAlignment = value;
            this.InvalidateArrange();
            this.RaiseChanged(nameof(VerticalAlignment), old, value);
        }}
    }

    /// <summary>
    /// Determine the best size for the given available size, without calling Measure.
    /// </summary>
    public override Rect NaturalBounds
    {
        get {
            // These are lazily computed when the stored bounds are not real. The width is measured
            // at an effectively unlimited 999999 so wrapping does not shrink it, and a set
            // DesiredSize overrides either dimension.
            if (!this._NaturalBounds.IsReal())
            {
                var textInfo = Diagram._TextInfo;
                //the following line needs to happen since the desired height will be 0 if the textblock is the
                // empty string.
                var stringSize = this.MeasureString(this._Text, 999999, textInfo);
                var nw = stringSize.Width;
                var nh = this.ComputeHeight(nw, textInfo);
                var desired = this.DesiredSize;
                if (!double.IsNaN(desired.Width))
                    nw = desired.Width;
                if (!double.IsNaN(desired.Height))
                    nh = desired.Height;

                var nb = this._NaturalBounds;
                nb.Width = nw;
                nb.Height = nh;
            }
            return this._NaturalBounds;
        }
    }

    /// <summary>
    /// Gets or sets whether this TextBlock is allowed to have more than one line.
    /// </summary>
    public bool IsMultiline
    {
        get { return (this._Flags & 2097152) != 0;  }
        set {
        var old = (this._Flags & 2097152) != 0;
        if (old != value) {
            this._Flags ^= 2097152;
            this.InvalidateMeasure();
            this.RaiseChanged(nameof(IsMultiline), old, value);
        }}
    }

    /// <summary>
    /// Gets or sets whether this TextBlock has underlined text.
    /// </summary>
    public bool IsUnderline
    {
        get { return (this._Flags & 4194304) != 0; }
        set {
        var old = (this._Flags & 4194304) != 0;
        if (old != value)
        {
            if (value) this._Flags |= 4194304;
            else this._Flags &= ~4194304;
            this.InvalidateDraw();
            this.RaiseChanged(nameof(IsUnderline), old, value);
        }}
    }

    /// <summary>
    /// Gets or sets whether this TextBlock has strike-through text.
    /// </summary>
    public bool IsStrikethrough
    {
        get { return (this._Flags & 8388608) != 0; }
        set {
        var old = (this._Flags & 8388608) != 0;
        if (old != value)
        {
            if (value) this._Flags |= 8388608;
            else this._Flags &= ~8388608;
            this.InvalidateDraw();
            this.RaiseChanged(nameof(IsStrikethrough), old, value);
        }}
    }

    /// <summary>
    /// Gets or sets whether to wrap a line of text to fit within a given width.
    /// </summary>
    public Wrap Wrap
    {
        get { return this._Wrap; }
        set {
        var old = this._Wrap;
        if (old != value) {
            this._Wrap = value;
            this.InvalidateMeasure();
            this.RaiseChanged(nameof(Wrap), old, value);
        }}
    }

    /// <summary>
    /// Gets or sets whether to clip text that exceeds the available bounds or just show the overflowing text.
    /// </summary>
    public Overflow Overflow
    {
        get { return this._Overflow; }
        set {
        var old = this._Overflow;
        if (old != value) {
            this._Overflow = value;
            this.InvalidateMeasure();
            this.RaiseChanged(nameof(Overflow), old, value);
        }}
    }

    /// <summary>
    /// Gets or sets the stroke of a text.
    /// </summary>
    public Brush? Stroke
    {
        get { return this._Stroke; }
        set {
        var old = this._Stroke;
        if (old != value) {
            this._Stroke = value;
            this.InvalidateDraw();
            this.RaiseChanged(nameof(Stroke), old, value);
        }}
    }
    /// <summary>
    /// Gets how many lines this TextBlock has if its Text string is multi-line.
    /// This does not count lines that are completely hidden by the ellipsis.
    /// </summary>
    public int LineCount { get; private set; }

    /// <summary>
    /// Gets the amount of height (NOT width) consumed by one line of text for this TextBlock.
    /// </summary>
    public double LineHeight { get { return this.GetStringHeight(Diagram._TextInfo); } }
    /// <summary>
    /// Gets or sets whether the text of this TextBlock may be edited interactively at runtime.
    /// </summary>
    public bool Editable
    {
        get { return (this._Flags & 1048576) != 0; }
        set {
        var old = (this._Flags & 1048576) != 0;
        if (old != value)
        {
            if (value) this._Flags |= 1048576;
            else this._Flags &= ~1048576;
            this.RaiseChanged(nameof(Editable), old, value);
        }}
    }

    /// <summary>
    /// Gets or sets the user interface element that obtains the user's edited text value.
    /// The default value is a <c>null</c>,
    /// signifying that the built-in TextBox that the TextEditingTool creates should be used.
    /// This property must return the element that obtains the user's changes,
    /// and which is then positioned at the location of this TextBlock.
    /// The object returned must implement <see cref="IHostInfo"/>.
    /// </summary>
    public IHostInfo? TextEditor
    {
        get { return this._TextEditor; }
        set {
        var old = this._TextEditor;
        if (old != value) {
            this._TextEditor = value;
            this.RaiseChanged(nameof(TextEditor), old, value);
        }}
    }

    /// <summary>
    /// Gets or sets the function that will be called to report validation errors.
    /// </summary>
    /// <remarks>
    /// This function takes three arguments, the object being validated (an editable TextBlock or a Part),
    /// a string that labels the error (e.g. "Text" or "Map"),
    /// and a string that describes the nature of the error (e.g. "Text is too short").
    /// </remarks>
    public Action<TextEditingTool, string, string>? ErrorFunction
    {
        get { return this._ErrorFunction; }
        set {
        var old = this._ErrorFunction;
        if (old != value) {
            this._ErrorFunction = value;
            this.RaiseChanged(nameof(ErrorFunction), old, value);
        }}
    }

    /// <summary>
    /// Gets or sets the interval value for this TextBlock. <see cref="IGraduatedObject"/>.
    /// </summary>
    public int Interval
    {
        get { return this._GradElementSettings == null ? 1 : this._GradElementSettings._Interval; }
        set {
        var old = this.Interval;
        // Zero is ignored, so Interval never becomes 0.
        if (old != value && value != 0)
        {
            if (this._GradElementSettings == null) this._GradElementSettings = new GradElementSettings();
            this._GradElementSettings._Interval = value;
            this.InvalidateMeasure();
            var panel = this.Panel;
            // The panel's cached list is cleared so it is built again with the new interval.
            if (panel != null) panel.GraduatedIntervals = null; // reset cached list of IGraduatedObjects
            this.RaiseChanged(nameof(Interval), old, value);
        }}
    }

    /// <summary>
    ///  Gets or sets a function that determines the text String to use
    ///  based on the location along the <see cref="GraduatedTicks.GraduatedScale"/>.
    /// </summary>
    /// <remarks>
    /// The function takes 2 arguments: the value returned by <see cref="GraduatedTicks.FormattedValue(double,
    /// TextBlock)"/> and the TextBlock.
    /// If the function returns null the TextBlock will have no text.
    /// </remarks>
    public Func<double, TextBlock, string>? GraduatedFunction
    {
        get { return this._GradElementSettings?._GraduatedFunction; }
        set {
        var old = this.GraduatedFunction;
        if (old != value)
        {
            if (this._GradElementSettings == null) this._GradElementSettings = new GradElementSettings();
            this._GradElementSettings._GraduatedFunction = value;
            this.InvalidateMeasure();
            this.RaiseChanged(nameof(GraduatedFunction), old, value);
        }}
    }

    /// <summary>
    /// Gets or sets the function that determines whether to skip a tick along the <see cref="GraduatedTicks.GraduatedScale"/>.
    /// </summary>
    /// <remarks>
    /// The function takes 2 arguments: value along the scale and the TextBlock.
    /// If the function returns true, no TextBlock or line will be generated at that location.
    /// </remarks>
    /// <see cref="IGraduatedObject"/>
    public Func<double, GraphObject, bool>? GraduatedSkip
    {
        get { return this._GradElementSettings?._GraduatedSkip; }
        set {
        var old = this.GraduatedSkip;
        if (old != value)
        {
            if (this._GradElementSettings == null) this._GradElementSettings = new GradElementSettings();
            this._GradElementSettings._GraduatedSkip = value;
            this.InvalidateMeasure();
            this.RaiseChanged(nameof(GraduatedSkip), old, value);
        }}
    }

    #endregion

    #region preparation methods
    #region display methods

    /// Rendering
    /// @hidden
    internal override void DrawProtected(IDrawingContext context, Diagram diagram) {
        if (this._Stroke == (string?)null || this._Text.Length == 0) return;

        var textInfo = Diagram._TextInfo;
        var r = this.NaturalBounds;
        var ar = this.ActualBounds;
        var w = r.Width;
        var h = r.Height;
        var stringheight = this.GetStringHeight(textInfo);

        // Default and End are resolved against the diagram's right-to-left setting. Start is
        // passed through unchanged.
        var align = context.TextAlign = this._TextAlign;
        var isRTL = diagram._IsRTL;
        if (align == TextAlign.Default) align = isRTL ? Go.TextAlign.Right : Go.TextAlign.Left;
        else if (align == TextAlign.End) align = isRTL ? Go.TextAlign.Left : Go.TextAlign.Right;

        var isUnderline = this.IsUnderline;
        var isStrikethrough = this.IsStrikethrough;
        this.SetBrush(context, this._Stroke, true, r, ar);
        if (isUnderline || isStrikethrough) {
            // The second SetBrush call (false) presumably sets the stroke used for the decoration
            // lines, while the first sets the fill used for the glyphs.
            this.SetBrush(context, this._Stroke, false, r, ar);
        }

        var rx = (double)0;
        var ry = 0.0;
        var rw = w;
        var simple = false;
        var tr = this.AllTransforms;
        var movedx = tr.Dx - (stringheight * tr.M21 + tr.Dx);
        var movedy = tr.Dy - (stringheight * tr.M22 + tr.Dy);
        var scale = diagram.Scale;
        // Text is drawn as a thin bar ("greeked") when the screen-space height of a line is under
        // about 2.8 pixels, which is a squared length below 8. The check is skipped when drawing
        // to another context or when the "textGreeking" hint is false.
        if ((movedx * movedx + movedy * movedy) * scale * scale < 8) {
            simple = true;
        }
        if (diagram._Ctx != context)
        {
            simple = false; // can't measure text on different canvas
        }
        else if (diagram.GetRenderingHint("textGreeking") is bool b && !b)
        {
            simple = false;
        }
        var spacingabove = this._SpacingAbove;
        var spacingbelow = this._SpacingBelow;

        // The flip is applied around the natural bounds and undone in reverse order after drawing,
        // so the context transform returns to what it was.
        switch (this.Flip) {
        case Flip.Horizontal: context.Translate(w, 0); context.Scale(-1, 1); break;
        case Flip.Vertical: context.Translate(0, h); context.Scale(1, -1); break;
        case Flip.Both: context.Translate(w, h); context.Scale(-1, -1); break;
        case Flip.None: break;
        }
        context.CommitTransform();

        var numlines = this.LineCount;
        var linespan = (spacingabove + stringheight + spacingbelow) * numlines;
        // Vertical alignment applies only when there is extra height. For example, with
        // Spot.Center (Y = 0.5), h = 100 and linespan = 40, ry = 30.
        if (h > linespan) {
            var v = this._VerticalAlignment;
            ry = v.Y * h - v.Y * linespan + v.OffsetY;
        }

        if (numlines == 1 && this._FirstLine != null) {
            var linesize = this._MaxLineWidth;
            // Underline and alignment widths are clamped to the drawable width.
            if (linesize > rw) linesize = rw;
            ry += spacingabove;
            this.DrawPart(this._FirstLine, context, rx, ry, rw, stringheight, linesize, simple, align, isUnderline, isStrikethrough);
        } else if (this._ArrSize != null && this._ArrText != null) {
            for (var i = 0; i < numlines; i++) {
                var linesize = this._ArrSize[i];
                if (linesize > rw) linesize = rw;
                ry += spacingabove;
                this.DrawPart(this._ArrText[i], context, rx, ry, rw, stringheight, linesize, simple, align, isUnderline, isStrikethrough);
                ry += stringheight + spacingbelow;
            }
        }

        switch (this.Flip) {
        case Flip.Horizontal: context.Scale(-1, 1); context.Translate(-w, 0); break;
        case Flip.Vertical: context.Scale(1, -1); context.Translate(0, -h); break;
        case Flip.Both: context.Scale(-1, -1); context.Translate(-w, -h); break;
        case Flip.None: break;
        }
    }

    private void DrawPart(string line, IDrawingContext context, double rx, double ry, double rw, double rh, double stringwidth, bool simple, TextAlign align, bool isUnderline, bool isStrikethrough) {
        var lw = (double)0;
        if (simple) {
            if (align == Go.TextAlign.Left) lw = 0;
            else if (align == Go.TextAlign.Right) lw = rw - stringwidth;
            else if (align == Go.TextAlign.Center) lw = (rw - stringwidth) / 2;
            // In greeked mode each line becomes a 1-pixel bar a quarter of the line height down,
            // offset by alignment.
            context.FillRect(rx + lw, ry + rh / 4, stringwidth, 1);
        } else {
            if (align == Go.TextAlign.Left) lw = 0;
            else if (align == Go.TextAlign.Right) lw = rw / 1;
            else if (align == Go.TextAlign.Center) lw = rw / 2;
            // Without a custom function, the baseline is 75% of the line height and the underline
            // is at 80%.
            var baseline = BaselineComputation != null ? BaselineComputation(this, rh) : rh * 0.75;
            context.FillText(line, rx + lw, ry, baseline);

            // The decoration thickness is 1/20 of the line height, rounded down, with a minimum of
            // 1. For example, a 45-pixel line gets 2.
            var lineWidth = Math.Floor(rh / 20);
            if (lineWidth == 0) lineWidth = 1;

            if (align == Go.TextAlign.Right) lw -= stringwidth;
            else if (align == Go.TextAlign.Center) lw -= stringwidth / 2;

            if (isUnderline) {
                var underline = UnderlineComputation != null ? UnderlineComputation(this, rh) : rh * 0.8;
                context.BeginPath();
                context.LineWidth = lineWidth;
                context.MoveTo(rx + lw, ry + underline);
                context.LineTo(rx + lw + stringwidth, ry + underline);
                context.Stroke();
            }

            if (isStrikethrough) {
                context.BeginPath();
                context.LineWidth = lineWidth;
                var strikethrough = Math.Floor(ry + rh - rh / 2.2);
                // Odd thicknesses are shifted half a pixel so the stroke lines up with the pixel
                // grid.
                if (lineWidth % 2 != 0) strikethrough += 0.5;
                context.MoveTo(rx + lw, strikethrough);
                context.LineTo(rx + lw + stringwidth, strikethrough);
                context.Stroke();
            }
        }
    }
    #endregion
    #region measure methods

    private protected void ResetMeasurements()
    {
        this._NumLines = 0;
        this._MaxLineWidth = 0;
        this._FontHeight = null;
        this._ArrSize = null;
        this._ArrText = null;
        this._FirstLine = null;
    }

    private protected override void MeasureProtected(double width, double height, double minw, double minh) {
        this._LastAvailableWidth = width;

       var font = this._Font;
        var textInfo = Diagram._TextInfo;
        // The shared measurer is switched to this font only when the font changes, so sequential
        // measures of same-font blocks skip SetFont. Every later measure depends on this having
        // run first.
        if (textInfo != null && TextBlock._SharedTempFont != font) {
            textInfo.SetFont(font);
            TextBlock._SharedTempFont = font;
        }

        // Line lists are cleared before ComputeHeight, because MeasureString adds to them through
        // AddLine.
        this.ResetMeasurements();
        var w = (double)0;
        var h = (double)0;

        if (!double.IsNaN(this.DesiredSize.Width)) w = this.DesiredSize.Width;
        else {
            w = this.ComputeWidth(textInfo);
            // Available width is in the parent's coordinates, so it is divided by Scale. Width is
            // never less than 8.
            w = Math.Min(w, width / this.Scale);
            w = Math.Max(8, w);
        }
        if (this.Panel != null) w = Math.Min(w, this.Panel.MaxSize.Width);

        h = this.ComputeHeight(w, textInfo);

        if (!double.IsNaN(this.DesiredSize.Height)) h = this.DesiredSize.Height;
        else {
            h = Math.Min(h, height / this.Scale);
        }

        // Truncation uses the unscaled available width and the height already clamped above.
        this.MultiLineEllipsis((double)width, h, textInfo);

        // The final width is shrunk to the longest measured line, limited by the available width.
        // A NaN available width means there is no limit.
        if (this.Wrap == Wrap.Fit || double.IsNaN(this.DesiredSize.Width)) {
            w = double.IsNaN(width) ? this._MaxLineWidth : Math.Min(width, this._MaxLineWidth);
            if (double.IsNaN(this.DesiredSize.Width)) w = Math.Max(8, w);
        }

        w = Math.Max(minw, w);
        h = Math.Max(minh, h);
        this._NaturalBounds.Width = w;
        this._NaturalBounds.Height = h;
        this._MeasureRect(0, 0, w, h);
    }

    private protected override void ArrangeProtected(double fx, double fy, double fw, double fh)
    {
        this.CommonArrange(fx, fy, fw, fh);
    }

    /// <summary>
    /// Storage is lazy: a single line lives only in _FirstLine and _MaxLineWidth. The lists are
    /// created on the second line, seeded with the first, so index i always matches between them.
    /// </summary>
    private void AddLine(string text, double size)
    {
        if (this._FirstLine == null) {
            this._FirstLine = text;
            this._MaxLineWidth = size;
            return;
        }
        if (this._ArrText == null || this._ArrSize == null) {
            this._ArrText = new List<string>() { this._FirstLine };
            this._ArrSize = new List<double>() { this._MaxLineWidth };
        }

        this._ArrText.Add(text);
        this._ArrSize.Add(size);
    }

    // Private Methods

    /// This function does no bounds-checking against the height,
    /// and it will add any line regardless of the Wrap() setting.
    /// It does check against MaxLines.
    /// @expose
    private Size MeasureString(string str, double ww, ITextInfo textInfo)
    {
        var trimlr = this._Formatting == Format.Trim;
        if (trimlr) str = str.Trim();

        var actualwidth = (double)0;    // width of line as output so far
        var currentwidth = (double)0;
        var longestwidth = (double)0;   // width of longest line so far

        var font = this._Font;
        var extraheight = this._SpacingAbove + this._SpacingBelow;
        var stringheight = Math.Max(0, this.GetStringHeight(textInfo) + extraheight);
        var ellipsissz = this._Overflow == Overflow.Ellipsis ? this.GetEllipsisSize(font, textInfo) : 0;

        // Once earlier segments have already filled MaxLines, a further segment adds no line text
        // and reports only one line's height.
        if (this.LineCount >= this._MaxLines) return new Size(0, stringheight);

        var substr = str;
        if (this._Wrap == Wrap.None) { // no wrapping at all
            this._NumLines = 1;
            currentwidth = this.GetStringWidth(str, textInfo);
            // Without an ellipsis, or when the text already fits, the whole string becomes one
            // line even if it is wider than ww.
            if (ellipsissz == 0 || currentwidth <= ww) {
                this._MaxLineWidth = Math.Max(this._MaxLineWidth, currentwidth);
                this.AddLine(str, this._MaxLineWidth);
                return new Size(currentwidth, stringheight);
            }

            // need an ellipsis
            var tempstr = this.GetNextWord(substr);
            substr = substr.Substring(tempstr.Length);
            var upto = this.GetNextWord(substr);
            currentwidth = this.GetStringWidth(tempstr + upto, textInfo);
            actualwidth = 0;
            while (upto.Length > 0 && currentwidth <= ww) {
                tempstr += upto;
                substr = substr.Substring(upto.Length);
                upto = this.GetNextWord(substr);
                actualwidth = currentwidth;
                var zz = tempstr + upto;
                if (trimlr) zz = zz.Trim();
                currentwidth = this.GetStringWidth(zz, textInfo);
            }

            if (trimlr) upto = upto.Trim();
            tempstr += upto;

            // The width given to the ellipsis is taken off the budget, with a floor of 1 so that a
            // tiny ww still lets the trimming loop below end.
            ww = Math.Max(1, ww - ellipsissz); // fit on the line only if we remove ellipsis size
            while (this.GetStringWidth(tempstr, textInfo) > ww && tempstr.Length > 1) {
                tempstr = tempstr.Substring(0, tempstr.Length - 1);
            }
            tempstr += _EllipsisCharacter;
            actualwidth = this.GetStringWidth(tempstr, textInfo);
            this._MaxLineWidth = actualwidth;
            this.AddLine(tempstr, actualwidth);
            return new Size(actualwidth, stringheight);

        } else { // wrap lines within the given width
            var result = 0;
            // An empty segment, such as a blank line between two line breaks, still counts as one
            // line, so vertical spacing is kept.
            if (substr.Length == 0) {
                result = 1;
                this.AddLine(substr, 0);
            }

            // Each pass takes one word, splits it by characters if it is wider than the available
            // width, then appends following words while the joined width still fits.
            while (substr.Length > 0) {
                var tempstr = this.GetNextWord(substr);
                substr = substr.Substring(tempstr.Length);

                // A single word wider than the width is broken into character runs. The inner loop
                // finds the first prefix length i that overflows, then backs off by one. If even
                // one character is wider than ww, i stays at 1 so the loop always makes progress.
                while (this.GetStringWidth(tempstr, textInfo) > ww) {
                    var i = 1;
                    currentwidth = this.GetStringWidth(tempstr.Substring(0, i), textInfo);
                    actualwidth = 0;
                    while (currentwidth <= ww) {
                        i++;
                        actualwidth = currentwidth;
                        currentwidth = this.GetStringWidth(tempstr.Substring(0, i), textInfo);
                    }
                    var actualwidth2 = (double)0;
                    if (i == 1) {
                        actualwidth2 = currentwidth;
                        longestwidth = Math.Max(longestwidth, currentwidth);
                    } else {
                        actualwidth2 = actualwidth;
                        longestwidth = Math.Max(longestwidth, actualwidth);
                    }
                    i--;
                    if (i < 1) i = 1;
                    var tmp7 = tempstr.Substring(0, i);
                    this.AddLine(tmp7, actualwidth2);
                    result++;
                    tempstr = tempstr.Substring(i);

                    // The break stops producing character runs after MaxLines is passed. The final
                    // count is clamped with Math.Min below.
                    if (this.LineCount + result > this._MaxLines) break;
                }
                var tempUpTo = this.GetNextWord(substr);
                currentwidth = this.GetStringWidth(tempstr + tempUpTo, textInfo);
                actualwidth = 0;
                while (tempUpTo.Length > 0 && currentwidth <= ww) {
                    tempstr += tempUpTo;
                    substr = substr.Substring(tempUpTo.Length);
                    tempUpTo = this.GetNextWord(substr);
                    actualwidth = currentwidth;
                    var z2 = tempstr + tempUpTo;
                    if (trimlr) z2 = z2.Trim();
                    currentwidth = this.GetStringWidth(z2, textInfo);
                }

                if (trimlr) tempstr = tempstr!.Trim();
                if (tempstr != "") {
                    // A trailing soft hyphen (U+00AD) at a break is swapped for a visible hyphen
                    // so the break shows.
                    if (tempstr![tempstr.Length - 1] == '\xAD') tempstr = tempstr.Substring(0, tempstr.Length - 1) + "‐";

                    double value = 0;
                    // When no words are left, currentwidth already holds the width of tempstr
                    // alone. Otherwise it holds the width including the next word, which did not
                    // fit, so the line is measured again.
                    if (tempUpTo.Length == 0) {
                        value = currentwidth;
                        longestwidth = Math.Max(longestwidth, currentwidth);
                    } else {
                        actualwidth = this.GetStringWidth(tempstr, textInfo);
                        value = actualwidth;
                        longestwidth = Math.Max(longestwidth, actualwidth);
                    }

                    this.AddLine(tempstr, value);
                    result++;
                    if (this.LineCount + result > this._MaxLines) break;
                }
            }
            // result can go one past MaxLines because the break checks come after AddLine.
            this._NumLines = Math.Min(this._MaxLines, result);
            this._MaxLineWidth = Math.Max(this._MaxLineWidth, longestwidth);
            return new Size(this._MaxLineWidth, stringheight * this._NumLines);
        }
    }

    private void MultiLineEllipsis(double w, double h, ITextInfo textInfo)
    {
        if (this._MaxLineWidth == 0 || this._ArrSize == null || this._ArrText == null || this._Overflow != Overflow.Ellipsis) return;
        var font = this._Font;
        var ellipsissz = this._Overflow == Overflow.Ellipsis ? this.GetEllipsisSize(font, textInfo) : 0;
        var extraheight = this._SpacingAbove + this._SpacingBelow;
        var stringheight = Math.Max(0, this.GetStringHeight(textInfo) + extraheight);

        // The index of the last line that fits the height is (whole lines that fit) minus one,
        // capped at MaxLines - 1. For example, h = 50 with 16-pixel lines gives floor(3.135) - 1 =
        // 2, so lines 0..2 are kept. The 0.01 guards against a height that is a hair short of an
        // exact multiple.
        var numLines = (int)Math.Min(this.MaxLines - 1, Math.Max(Math.Floor(h / stringheight + 0.01) - 1, 0));
        // If every measured line already fits, nothing is truncated and no ellipsis is added.
        if (numLines + 1 >= this._ArrText.Count) return;

        var tempstr = this._ArrText[numLines];
        var fitw = Math.Max(1, w - ellipsissz);
        // Characters are dropped from the end until the line plus the ellipsis fits. At least one
        // character is always kept, so a very narrow width can still overflow.
        while (this.GetStringWidth(tempstr, textInfo) > fitw && tempstr.Length > 1) {
            tempstr = tempstr.Substring(0, tempstr.Length - 1);
        }
        tempstr += _EllipsisCharacter;
        var actualwidth = this.GetStringWidth(tempstr, textInfo);

        // The truncated line replaces the last visible line, and both lists are cut to the same
        // length so that _ArrText and _ArrSize stay parallel for DrawProtected.
        this._ArrText[numLines] = tempstr;
        this._ArrText = this._ArrText.GetRange(0, numLines + 1);
        this._ArrSize[numLines] = actualwidth;
        this._ArrSize = this._ArrSize.GetRange(0, numLines + 1);
        this._NumLines = this._ArrText.Count;
        this._MaxLineWidth = Math.Max(this._MaxLineWidth, actualwidth);
        this.LineCount = this._NumLines;

        // DrawProtected uses _FirstLine when there is one line, so it must hold the ellipsized
        // text and not the original first line.
        if (this.LineCount == 1) {
            this._FirstLine = this._ArrText[0];
        }
    }

    private string GetNextWord(string str)
    {
        // BreakAll treats every character as a word, so lines may break anywhere.
        if (this._Wrap == Wrap.BreakAll) return str.Length > 0 ? str.Substring(0, 1) : str;
        var max = str.Length;
        var first = 0;
        var regex = TextBlock._WhitespaceRegex;
        // A word is its run of non-space characters followed by the run of whitespace after it.
        // Spaces, zero-width spaces and soft hyphens count as break points. For example, "ab  cd"
        // yields "ab  " first.
        while (first < max && !regex.IsMatch(str[first].ToString())) {
            first++;
        }
        // With Format.None, at most one trailing space is attached to a word, so runs of spaces
        // are kept as separate words and not collapsed.
        if (this._Formatting == Format.None) max = Math.Min(max, first + 1); // just use first character
        while (first < max && regex.IsMatch(str[first].ToString())) {
            first++;
        }
        if (first >= str.Length) return str;
        return str.Substring(0, first);

    }

    /// @expose
    private double GetStringWidth(string str, ITextInfo? textInfo)
    {
        // When there is no text measurer, width is estimated at 8 per character, so "abc" measures
        // 24.
        if (textInfo == null) return str.Length * 8;
        return textInfo.MeasureText(str).Width;
    }


    /// @expose
    private double GetStringHeight(ITextInfo? textInfo)
    {
        if (this._FontHeight != null) return (double)this._FontHeight;
        var font = this._Font;
        var h = (double)0;
        if (textInfo == null) {
            h = 16;
            this._FontHeight = h;
        } else {
            // Cached heights are used only while fewer than 5000 entries have been added. After
            // that every lookup measures again and overwrites the entry.
            if (TextBlock._FontHeightMap.ContainsKey(font) && TextBlock._FontHeightMapCount < 5000) {
                h = TextBlock._FontHeightMap[font];
            } else {
                // Line height is taken from the measured height of "M".
                h = textInfo.MeasureText("M").Height;
                TextBlock._FontHeightMap[font] = h;
                TextBlock._FontHeightMapCount++;
            }
            this._FontHeight = h;
        }
        return h;
    }

    private double GetEllipsisSize(Font font, ITextInfo? textInfo)
    {
        // The fallback ellipsis width of 6 applies whenever there is no diagram or no measurer.
        if (this.Diagram == null || textInfo == null) return 6;
        double size = 0;
        // This uses the same 5000-entry limit as the font height cache. SetEllipsis clears this
        // cache because the width depends on the ellipsis string.
        if (TextBlock._FontEllipsisWidth.ContainsKey(font) && TextBlock._FontEllipsisWidthCount < 5000) {
            size = TextBlock._FontEllipsisWidth[font];
        } else {
            size = textInfo.MeasureText(_EllipsisCharacter).Width;
            TextBlock._FontEllipsisWidth[font] = size;
            TextBlock._FontEllipsisWidthCount++;
        }
        return size;
    }

    private int FindNextLineBreak(string str, int start)
    {
        return str.IndexOf("\n", start);
    }
    #endregion
    #region layout methods

    /// Cumulative methods
    private double ComputeHeight(double maxw, ITextInfo? textInfo)
    {
        // CRLF is replaced first, then any lone CR, so every line break becomes a single "\n".
        // Doing it in the other order would turn CRLF into two breaks.
        var str = Regex.Replace(Regex.Replace(this._Text, @"\r\n", "\n"), @"\r", "\n");

        var extraheight = this._SpacingAbove + this._SpacingBelow;
        var stringheight = Math.Max(0, this.GetStringHeight(textInfo) + extraheight);
        if (str.Length == 0) {
            this._MaxLineWidth = 0;
            this.LineCount = 1;
            return stringheight;
        }

        // Single-line text keeps only what comes before the first line break.
        if (!this.IsMultiline) {
            // if not multiline, find "\n" (eol) in text and go from there
            var index = this.FindNextLineBreak(str, 0);
            if (index >= 0)
                str = str.Substring(0, index);
        }

        var t = 0.0;
        this.LineCount = 0;

        var eol = 0;
        var cr = -1;
        var done = false;
        while (!done) {
            cr = this.FindNextLineBreak(str, eol);
            if (cr == -1) {
                cr = str.Length; // to get last line
                done = true;
            }
            // Each "\n"-separated segment is measured on its own. The MeasureString calls add to
            // the shared line lists, which is why ResetMeasurements runs before ComputeHeight.
            if (eol <= cr)
            {
                var str2 = str.Substring(eol, cr - eol);
                if (this._Wrap != Wrap.None) {
                    // _NumLines is cleared so that after the call it holds only this segment's
                    // line count.
                    this._NumLines = 0;
                    var r2 = this.MeasureString(str2, maxw, textInfo);
                    t += r2.Height;
                    this.LineCount += this._NumLines;
                }
                else {
                    this.MeasureString(str2, maxw, textInfo); // don't care about height, just side effects
                    t += stringheight;
                    this.LineCount++;
                }
                // Wrapped segments can push LineCount past MaxLines, so the loop stops once
                // LineCount reaches or passes it.
                if (this.LineCount >= this._MaxLines) {
                   done = true;
                }
            }
            // The index moves past the "\n". After the last segment eol is str.Length + 1, but
            // done has already been set.
            eol = cr + 1;
        } // while
        this._MaxPosition = t;
        return t;
    }

    /// Cumulative methods
    private double ComputeWidth(ITextInfo? textInfo)
    {
        var str = Regex.Replace(Regex.Replace(this._Text, @"\r\n", "\n"), @"\r", "\n");
        if (str.Length == 0) return 0;

        if (this.IsMultiline) {
            var w = 0.0; // keep maximum width as we've processed line breaks
            var eol = 0;
            var cr = -1;
            var done = false;
            while (!done) {
                cr = this.FindNextLineBreak(str, eol);
                if (cr == -1) {
                    cr = str.Length; // to get last line
                    done = true;
                }
                var str2 = str.Substring(eol, cr - eol);
                if (this._Formatting == Format.Trim) str2 = str2.Trim();
                w = Math.Max(w, this.GetStringWidth(str2, textInfo));
                eol = cr + 1;
            }
            return w;
        }
        else {
            var index = this.FindNextLineBreak(str, 0);
            if (index >= 0)
                str = str.Substring(0, index);
            var w = this.GetStringWidth(str, textInfo);
            return w;
        }
    }
    #endregion
    #endregion


    #region interaction methods
    /// <summary>
    /// Gets or sets the function to validate user text input.
    /// Returns true if the new text is valid;
    /// otherwise lets the user continue to edit the value.
    /// </summary>
    /// <remarks>
    ///  This function takes three inputs: the editable TextBlock or the
    ///  Part it is in, the old string value, and the new string value.
    ///  It should check the new value and return a boolean indicating whether to
    ///  allow the change or reset the value to the old.
    ///  This validation function is called each time the user types a character.
    ///  If this validation function is not set (is <c>null</c>),
    ///  there is no validation on text editing.
    /// </remarks>
    public Func<TextBlock, string, string, bool>? TextValidation
    {
        get { return this._TextValidation; }
        set {
        var old = this._TextValidation;
        if (old != value) {
            this._TextValidation = value;
            this.RaiseChanged(nameof(TextValidation), old, value);
        }}
    }

    /// <summary>
    /// Gets or sets the function used for changes to this TextBlock's text.
    /// The customized editing tools provided in extensions call this function.
    /// </summary>
    /// <remarks>
    ///  This function takes three inputs: the editable TextBlock or the
    ///  Part it is in, the old string value, and the new string value.
    ///  This takes place within a transaction, and takes care of
    ///  notifying subscribers that the text of the TextBlock has been changed.
    ///  It should not return a value.
    /// </remarks>
    public Action<TextBlock, string, string>? TextEdited
    {
        get { return this._TextEdited; }
        set {
        var old = this._TextEdited;
        if (old != value) {
            this._TextEdited = value;
            this.RaiseChanged(nameof(TextEdited), old, value);
        }}
    }

    /// <summary>
    /// Gets or sets the space above the text in points.
    /// </summary>
    [Undocumented]
    public double SpacingAbove
    {
        get { return this._SpacingAbove; }
        set {
        var old = this._SpacingAbove;
        if (old != value)
        {
            this._SpacingAbove = value;
            this.InvalidateMeasure();
            this.RaiseChanged(nameof(SpacingAbove), old, value);
        }}
    }

    /// <summary>
    /// Gets or sets the space below the text in points.
    /// </summary>
    [Undocumented]
    public double SpacingBelow
    {
        get { return this._SpacingBelow; }
        set
        {
            var old = this._SpacingBelow;
            if (old != value)
            {
                this._SpacingBelow = value;
                this.InvalidateMeasure();
                this.RaiseChanged(nameof(SpacingBelow), old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets how background white space (like tab characters) is handled in the text.
    /// </summary>
    public Format Formatting
    {
        get { return this._Formatting; }
        set
        {
            var old = this._Formatting;
            if (old != value)
            {
                this._Formatting = value;
                this.InvalidateMeasure();
                this.RaiseChanged(nameof(Formatting), old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the maximum number of lines this TextBlock should show.
    /// </summary>
    public int MaxLines
    {
        get { return this._MaxLines; }
        set
        {
            var old = this._MaxLines;
            if (old != value)
            {
                // This reports an error for values of zero or less, and the value is then stored
                // anyway.
                if (value <= 0) Trace.RangeError(value, "> 0", typeof(TextBlock), "MaxLines");
                this._MaxLines = value;
                this.InvalidateMeasure();
                this.RaiseChanged(nameof(MaxLines), old, value);
            }
        }
    }

    /// Store and restore metrics - helpers for development

    /// @hidden @internal
    internal GraduatedMetrics GetMetrics()
    {
       return new GraduatedMetrics()
        {
            MaxLineWidth = this._MaxLineWidth,
            LastAvailableWidth = this._LastAvailableWidth,
            FontHeight = this._FontHeight,
            NumLines = this._NumLines,
            ArrSize = this._ArrSize,
            ArrText = this._ArrText,
            FirstLine = this._FirstLine
        };
    }

    /// @hidden @internal
    internal void SetMetrics(GraduatedMetrics? lines)
    {
        if (lines == null) return;
        var info = lines.Value;
        // The metrics are copied back as-is. The lists are shared with the caller, not copied.
        this._MaxLineWidth = info.MaxLineWidth!;
        this._LastAvailableWidth = info.LastAvailableWidth!;
        this._FontHeight = info.FontHeight;
        this._NumLines = info.NumLines!;
        this._ArrSize = info.ArrSize;
        this._ArrText = info.ArrText;
        this._FirstLine = info.FirstLine;
    }

    /// <summary>
    /// Gets or sets the array of string choices used by ComboBoxTextEditor.
    /// If this property value is null or a list with a length of 0, the ComboBoxTextEditor will use the
    /// <see cref="GraphObject."/> property if available.
    /// If none are provided for the ComboBoxTextEditor to display, it will become a regular text box (<see cref="GraphObject.Editable"/>).
    /// </summary>
    public IList<string>? Choices
    {
        get { return this._Choices; }
        set
        {
            var old = this._Choices;
            if (old != value)
            {
                this._Choices = value;
                this.RaiseChanged(nameof(Choices), old, value);
            }
        }
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="bindings"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Bind(params Binding[] bindings)
    {
        return this._Bind<TextBlock>(bindings);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="bindings"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Bind(IEnumerable<Binding> bindings)
    {
        return this._Bind<TextBlock>(bindings);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Bind(string prop, TargetConversion? conv = null, BackConversion? backconv = null)
    {
        return this._Bind<TextBlock>(prop, prop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Bind(string prop, TargetConversion conv, SimpleConversion backconv)
    {
        return this._Bind<TextBlock>(prop, prop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Bind(string prop, SimpleConversion conv, BackConversion? backconv = null)
    {
        return this._Bind<TextBlock>(prop, prop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Bind(string prop, SimpleConversion conv, SimpleConversion backconv)
    {
        return this._Bind<TextBlock>(prop, prop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindTwoWay(string prop,
                                        // you don't need to supply write<prop> if there is a setter for <prop>
                                        // if you don't supply one, read<prop> must be defined as a setter
                                        TargetConversion? conv = null,
                                        BackConversion? backconv = null)
    {
        return this._BindTwoWay<TextBlock>(prop, prop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindTwoWay(string prop,
                                        // you don't need to supply write<prop> if there is a setter for <prop>
                                        // if you don't supply one, read<prop> must be defined as a setter
                                        TargetConversion? conv,
                                        SimpleConversion backconv)
    {
        return this._BindTwoWay<TextBlock>(prop, prop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindTwoWay(string prop,
                                        // you don't need to supply write<prop> if there is a setter for <prop>
                                        // if you don't supply one, read<prop> must be defined as a setter
                                        SimpleConversion conv,
                                        BackConversion? backconv = null)
    {
        return this._BindTwoWay<TextBlock>(prop, prop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindTwoWay(string prop,
                                        // you don't need to supply write<prop> if there is a setter for <prop>
                                        // if you don't supply one, read<prop> must be defined as a setter
                                        SimpleConversion conv,
                                        SimpleConversion backconv)
    {
        return this._BindTwoWay<TextBlock>(prop, prop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindModel(string prop,
                                        // you don't need to supply write<prop> if there is a setter for <prop>
                                        // if you don't supply one, read<prop> must be defined as a setter
                                        TargetConversion? conv = null,
                                        BackConversion? backconv = null)
    {
        return this._BindModel<TextBlock>(prop, prop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindModel(string prop,
                                        // you don't need to supply write<prop> if there is a setter for <prop>
                                        // if you don't supply one, read<prop> must be defined as a setter
                                        TargetConversion conv,
                                        SimpleConversion backconv)
    {
        return this._BindModel<TextBlock>(prop, prop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindModel(string prop,
                                        // you don't need to supply write<prop> if there is a setter for <prop>
                                        // if you don't supply one, read<prop> must be defined as a setter
                                        SimpleConversion conv,
                                        BackConversion? backconv = null)
    {
        return this._BindModel<TextBlock>(prop, prop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindModel(string prop,
                                        // you don't need to supply write<prop> if there is a setter for <prop>
                                        // if you don't supply one, read<prop> must be defined as a setter
                                        SimpleConversion conv,
                                        SimpleConversion backconv)
    {
        return this._BindModel<TextBlock>(prop, prop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <param name="elementSrcName"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindElement(string prop,
                                        // you don't need to supply write<prop> if there is a setter for <prop>
                                        // if you don't supply one, read<prop> must be defined as a setter
                                        TargetConversion? conv = null,
                                        BackConversion? backconv = null,
                                        string elementSrcName = "")
    {
        return this._BindElement<TextBlock>(prop, prop, conv, backconv, elementSrcName);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <param name="elementSrcName"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindElement(string prop,
                                        // you don't need to supply write<prop> if there is a setter for <prop>
                                        // if you don't supply one, read<prop> must be defined as a setter
                                        TargetConversion conv,
                                        SimpleConversion backconv,
                                        string elementSrcName = "")
    {
        return this._BindElement<TextBlock>(prop, prop, conv, backconv, elementSrcName);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <param name="elementSrcName"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindElement(string prop,
                                        // you don't need to supply write<prop> if there is a setter for <prop>
                                        // if you don't supply one, read<prop> must be defined as a setter
                                        SimpleConversion conv,
                                        BackConversion? backconv = null,
                                        string elementSrcName = "")
    {
        return this._BindElement<TextBlock>(prop, prop, conv, backconv, elementSrcName);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <param name="elementSrcName"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindElement(string prop,
                                        // you don't need to supply write<prop> if there is a setter for <prop>
                                        // if you don't supply one, read<prop> must be defined as a setter
                                        SimpleConversion conv,
                                        SimpleConversion backconv,
                                        string elementSrcName = "")
    {
        return this._BindElement<TextBlock>(prop, prop, conv, backconv, elementSrcName);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Bind(string targetprop, string sourceprop, TargetConversion? conv = null, BackConversion? backconv = null)
    {
        return this._Bind<TextBlock>(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Bind(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv)
    {
        return this._Bind<TextBlock>(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Bind(string targetprop, string sourceprop, SimpleConversion conv, BackConversion? backconv = null)
    {
        return this._Bind<TextBlock>(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Bind(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv)
    {
        return this._Bind<TextBlock>(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindTwoWay(
        string targetprop,
        string sourceprop,
        // you don't need to supply write<prop> if there is a setter for <prop>
        // if you don't supply one, read<prop> must be defined as a setter
        TargetConversion? conv = null,
        BackConversion? backconv = null)
    {
        return this._BindTwoWay<TextBlock>(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindTwoWay(
        string targetprop,
        string sourceprop,
        // you don't need to supply write<prop> if there is a setter for <prop>
        // if you don't supply one, read<prop> must be defined as a setter
        TargetConversion? conv,
        SimpleConversion backconv)
    {
        return this._BindTwoWay<TextBlock>(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindTwoWay(
        string targetprop,
        string sourceprop,
        // you don't need to supply write<prop> if there is a setter for <prop>
        // if you don't supply one, read<prop> must be defined as a setter
        SimpleConversion? conv,
        BackConversion? backconv = null)
    {
        return this._BindTwoWay<TextBlock>(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindTwoWay(
        string targetprop,
        string sourceprop,
        // you don't need to supply write<prop> if there is a setter for <prop>
        // if you don't supply one, read<prop> must be defined as a setter
        SimpleConversion? conv,
        SimpleConversion backconv)
    {
        return this._BindTwoWay<TextBlock>(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindModel(
        string targetprop,
        string sourceprop,
        // you don't need to supply write<prop> if there is a setter for <prop>
        // if you don't supply one, read<prop> must be defined as a setter
        TargetConversion? conv = null,
        BackConversion? backconv = null)
    {
        return this._BindModel<TextBlock>(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindModel(
        string targetprop,
        string sourceprop,
        // you don't need to supply write<prop> if there is a setter for <prop>
        // if you don't supply one, read<prop> must be defined as a setter
        TargetConversion conv,
        SimpleConversion backconv)
    {
        return this._BindModel<TextBlock>(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindModel(
        string targetprop,
        string sourceprop,
        // you don't need to supply write<prop> if there is a setter for <prop>
        // if you don't supply one, read<prop> must be defined as a setter
        SimpleConversion conv,
        BackConversion? backconv = null)
    {
        return this._BindModel<TextBlock>(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindModel(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv)
    {
        return this._BindModel<TextBlock>(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <param name="elementSrcName"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindElement(
        string targetprop,
        string sourceprop,
        // you don't need to supply write<prop> if there is a setter for <prop>
        // if you don't supply one, read<prop> must be defined as a setter
        TargetConversion? conv = null,
        BackConversion? backconv = null,
        string elementSrcName = "")
    {
        return this._BindElement<TextBlock>(targetprop, sourceprop, conv, backconv, elementSrcName);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <param name="elementSrcName"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindElement(
        string targetprop,
        string sourceprop,
        // you don't need to supply write<prop> if there is a setter for <prop>
        // if you don't supply one, read<prop> must be defined as a setter
        TargetConversion conv,
        SimpleConversion backconv,
        string elementSrcName = "")
    {
        return this._BindElement<TextBlock>(targetprop, sourceprop, conv, backconv, elementSrcName);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <param name="elementSrcName"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindElement(
        string targetprop,
        string sourceprop,
        // you don't need to supply write<prop> if there is a setter for <prop>
        // if you don't supply one, read<prop> must be defined as a setter
        SimpleConversion conv,
        BackConversion? backconv = null,
        string elementSrcName = "")
    {
        return this._BindElement<TextBlock>(targetprop, sourceprop, conv, backconv, elementSrcName);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <param name="elementSrcName"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock BindElement(
        string targetprop,
        string sourceprop,
        // you don't need to supply write<prop> if there is a setter for <prop>
        // if you don't supply one, read<prop> must be defined as a setter
        SimpleConversion conv,
        SimpleConversion backconv,
        string elementSrcName = "")
    {
        return this._BindElement<TextBlock>(targetprop, sourceprop, conv, backconv, elementSrcName);
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="propertyname"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Set(string propertyname, object value) { return this._Set<TextBlock>(propertyname, value); }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Set(TextBlock obj) { return this._Set<TextBlock>(obj); }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="props"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Set(object props) { return this._Set<TextBlock>(props); }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="func"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Apply(Action<TextBlock> func) { return this._Apply<TextBlock>(func); }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="triggers"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Trigger(params AnimationTrigger[] triggers) { return this._Trigger<TextBlock>(triggers); }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="triggers"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Trigger(IEnumerable<AnimationTrigger> triggers) { return this._Trigger<TextBlock>(triggers); }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="propertyName"></param>
    /// <param name="animationSettings"></param>
    /// <param name="startCondition"></param>
    /// <returns></returns>
    [Undocumented]
    public new TextBlock Trigger(
        string propertyName,
        (int?, Action<Animation>?, EasingFunction?)? animationSettings = null,
        StartCondition? startCondition = null)
    {
        return this._Trigger<TextBlock>(propertyName, animationSettings, startCondition);
    }
    #endregion
}

/// Not documented so "undergoing review"
/// @category Model
[Undocumented1("status_awaiting_sam")]
public struct GraduatedMetrics
{
    [Undocumented]
    public double MaxLineWidth { get; set; }

    [Undocumented]
    public double LastAvailableWidth { get; set; }

    [Undocumented]
    public double? FontHeight { get; set; }

    [Undocumented]
    public int NumLines { get; set; }

    [Undocumented]
    public List<double>? ArrSize { get; set; }

    [Undocumented]
    public List<string>? ArrText { get; set; }

    [Undocumented]
    public string? FirstLine { get; set; }
}
#nullable restore
