using Northwoods.Go.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Northwoods.Go.PanelLayouts;

namespace Northwoods.Go;

/// <summary>
/// A <see cref="GraphObject"/> that acts as the root of a visual tree of
/// graph objects arranged by a <see cref="Layout"/>.
/// </summary>
/// <remarks>
/// <para>
/// If a panel's layout is not <see cref="PanelLayoutGrid.Instance"/> and the panel has a <see cref="Background"/>,
/// then the area of the panel's background is included when
/// considering whether drag and drop operations, such as moving a part,
/// are occurring in the panel.
/// Conversely, if the panel does not have a <see cref="Background"/> color, dropping a part
/// within the panel but also overlapping the background of another element will constitute main an
/// "embedding" (drag-and-drop) operation on that underlying element, rather than into the original panel.
/// </para>
/// <para>
/// You should not assume that the <see cref="Width"/> and <see cref="Height"/> of a <see cref="Panel"/>
/// or any other <see cref="GraphObject"/> are actually the size of the element on the screen.
/// You cannot trust the <see cref="Width"/> and <see cref="Height"/> to represent what you intended.
/// By default these property values are NaN, indicating that the sizing of the object -- its actual size -- is simply
/// what is needed to display its contents, typically based on the size of another object on which it depends.
/// You can explicitly set the <see cref="Width"/> and <see cref="Height"/> to specific values that
/// <i>overriding</i> the size of the actual content, but that does not mean that those values must be respected.
/// These properties state an intended width and height.
/// But the Panel may not actually ever get that width and height.
/// If a GraphObject (or a Diagram) is much too small to see, it may not actually not matter what your intention is.
/// The value of the <see cref="GraphObject.ActualBounds"/> is what must be used to decide what the panel's actual <see cref="Rect"/> bounds are.
/// See <see cref="GraphObject.Bounds">GraphObject.Bounds</see> for a discussion of this issue.
/// </para>
/// <para>
/// You should not assume that by increasing the size of a <see cref="Panel"/> or other sized <see cref="GraphObject"/>
/// (by setting <see cref="Width"/> and <see cref="Height"/>) that you will necessarily get actual increase in the displayed size of the element.
/// In particular if the panel contains elements whose <see cref="Width"/> and <see cref="Height"/> are NaN by default,
/// the panel's own actual size depends on the element's size so your intention for a specific width or height will be ignored.
/// Read <see cref="Width"/> and <see cref="Height"/> for a fuller explanation.
/// </para>
/// <para>
/// You should not assume that you can change the <see cref="GraphObject.Bounds">Bounds</see> or <see cref="GraphObject.Position"/> of a
/// <see cref="Panel">Panel</see> or any other <see cref="GraphObject"/>.
/// The positions of Panels and other GraphObjects are controlled by panel
/// <see cref="Panel.Type">Type</see>-dependent <see cref="Layout">Layout</see>s.
/// The <see cref="GraphObject.Bounds">Bounds</see> given example will be ignored.
/// Normally you cannot move or resize an element of a Panel with anything but the mouse.
/// </para>
/// </remarks>
/// <category>Panel</category>
public class Panel : GraphObject
{
    private void _Init()
    {
        _Flags |= PanelFlags.EnabledElement;
    }

    // properties
    private PanelLayout _Type = PanelLayoutPosition.Instance;  // = PanelType.Position
    private Margin _Padding = Margin.ZeroMargin;
    private Spot _DefaultAlignment = Spot.Default;
    private Stretch _DefaultStretch;

    internal string _AlignmentFocusName = "";

    internal object _Data;

    private List<Binding> _Bindings; 
    private bool _BindingsFrozen;

    internal IList _ItemList;
    private IDictionary<string,Panel> _ItemTemplateMap;
    private Dictionary<object, Panel> _ItemElementMap;

    internal List<GraphObject> _Elements = new List<GraphObject>();
    private GraphObject _TempMain;  // = null;

    private ViewboxStretch _ViewboxStretch;

    internal Rect _Union = new Rect(double.NaN, double.NaN, double.NaN, double.NaN);

    private int _ItemIndex = -1;
    private string _ItemCategoryProperty = "Category";
    private Size _GridCellSize = Size.TenSize;
    private Point _GridOrigin = Point._Origin;

    private GradPanelSettings _GradPanelSettings;

    private TablePanelSettings _TablePanelSettings;

    internal static bool _WarnedAboutNoElementsInTemplate;

    /// <summary>
    /// Constructs an empty panel that uses <see cref="PanelLayoutPosition"/> and has no <see cref="Background"/> or <see cref="BorderPen"/>.
    /// </summary>
    public Panel()
    {
        _Init();
    }
    /// <summary>
    /// Constructs a Panel with no <see cref="Background"/> or <see cref="BorderPen"/>.
    /// </summary>
    /// <param name="type">
    /// A <see cref="PanelLayout"/> defined by a sub-class of PanelLayout,
    /// such as <see cref="PanelLayoutPosition"/>,
    /// <see cref="PanelLayoutSpot"/>,
    /// <see cref="PanelLayoutVertical"/>,
    /// <see cref="PanelLayoutHorizontal"/>,
    /// <see cref="PanelLayoutLink"/>,
    /// <see cref="PanelLayoutAuto"/>,
    /// <see cref="PanelLayoutTable"/>,
    /// <see cref="PanelLayoutTableRow"/>,
    /// <see cref="PanelLayoutTableColumn"/>,
    /// <see cref="PanelLayoutViewbox"/>,
    /// <see cref="PanelLayoutGraduated"/>,
    /// or <see cref="PanelLayoutGrid"/>.
    /// </param>
    /// <remarks>
    /// For backwards-compatibility, you can also provide a string value that is one of
    /// "Position", "Spot",
    /// "Vertical", "Horizontal",
    /// "Link", "Auto", "Table",
    /// "TableRow", "TableColumn",
    /// "Viewbox", "Graduated", or "Grid",
    /// to specify one of the predefined <see cref="Layout">layouts</see>.
    /// The specified string is case-insensitive.
    /// However you should use one of the <see cref="PanelLayout"/> constants instead.
    /// A null <see cref="PanelLayout"/> constant or an empty or unrecognized string value
    /// causes the <see cref="PanelLayoutPosition"/> to be used.
    /// </remarks>
    public Panel(PanelLayout type)  // default of type is PanelLayoutPosition.Instance
    {
        if (type == null) type = PanelLayoutPosition.Instance;
        _Type = type;
        _Init();
        // A Grid panel is atomic: searches for elements never look into its shapes.
        if (_Type == PanelLayoutGrid.Instance) _Flags |= PanelFlags.Atomic;
    }

    [Undocumented]
    public Panel(string type) // default type is "Position"
    {
        // A null string throws here. An unknown name is reported, and the type stays at its
        // default of Position.
        type = type.ToLowerInvariant();
        switch (type)
        {
            case "position":
            case "":
                _Type = PanelLayoutPosition.Instance;
                break;
            case "link":
                _Type = PanelLayoutLink.Instance;
                break;
            case "vertical":
                _Type = PanelLayoutVertical.Instance;
                break;
            case "horizontal":
                _Type = PanelLayoutHorizontal.Instance;
                break;
            case "table":
                _Type = PanelLayoutTable.Instance;
                break;
            case "tablerow":
                _Type = PanelLayoutTableRow.Instance;
                break;
            case "tablecolumn":
                _Type = PanelLayoutTableColumn.Instance;
                break;
            case "auto":
                _Type = PanelLayoutAuto.Instance;
                break;
            case "spot":
                _Type = PanelLayoutSpot.Instance;
                break;
            case "viewbox":
                _Type = PanelLayoutViewbox.Instance;
                break;
            case "grid":
                _Type = PanelLayoutGrid.Instance;
                break;
            case "graduated":
                _Type = PanelLayoutGraduated.Instance;
                break;
            default:
                Trace.Error(
                    "Unknown Panel type, " + type + ". Must be \"Position\", \"Link\", \"Vertical\", \"Horizontal\", \"Table\", \"TableRow\", \"TableColumn\", \"Auto\", \"Spot\", \"Viewbox\", \"Grid\", or \"Graduated\"");
                break;
        }
        _Init();
        if (_Type == PanelLayoutGrid.Instance) _Flags |= PanelFlags.Atomic;
    }

    [Undocumented]
    protected override void CloneProtected(GraphObject c)
    {
        base.CloneProtected(c);
        var copy = (Panel) c;
        // The copy gets an empty element list. Copy fills it with copies of the elements, so the
        // originals are never shared.
        copy._Elements = new List<GraphObject>();
        copy._ItemElementMap = null;
        copy._TempMain = null;
        // Table settings are copied with the new panel as their owner, so the definitions point at
        // the copy.
        if (_TablePanelSettings != null) copy._TablePanelSettings = _TablePanelSettings.Copy(copy);
        if (_GradPanelSettings != null) copy._GradPanelSettings = _GradPanelSettings.Copy();
    }
    private protected override void ApplyProtected(GraphObject target)
    {
        base.ApplyProtected(target);
        var cpy = (Panel)target;
        cpy._Type = _Type;
        cpy._Padding = _Padding;
        cpy._DefaultAlignment = _DefaultAlignment;
        cpy._DefaultStretch = _DefaultStretch;
        if (_TablePanelSettings != null) cpy._TablePanelSettings = _TablePanelSettings.Copy(cpy);
        cpy._ViewboxStretch = _ViewboxStretch;
        cpy._GridCellSize = _GridCellSize;
        cpy._GridOrigin = _GridOrigin;
        if (_GradPanelSettings != null) cpy._GradPanelSettings = _GradPanelSettings.Copy();
        // We do NOT "deep copy" the value of _Data!
        // That has to be done by whatever is calling Apply on us.
        cpy._Data = _Data;
        // is okay to be sharing these collections, since they are read-only
        cpy._Bindings = _Bindings;
        cpy._BindingsFrozen = _BindingsFrozen;

        cpy._ItemIndex = _ItemIndex;
        cpy._ItemList = _ItemList;
        cpy._ItemTemplateMap = _ItemTemplateMap;
        cpy._ItemCategoryProperty = _ItemCategoryProperty;

        cpy._Union = _Union;

        cpy._AlignmentFocusName = _AlignmentFocusName;
    }

    private protected override void DisplaceProtected(GraphObject c)
    {
        base.DisplaceProtected(c);
        var displ = c as Panel;
        // The element list is handed over to the displacing panel, and each element's parent is
        // moved to it. This panel and the other one then share the same list object.
        displ._Elements = _Elements;
        var els = displ._Elements;
        for (int i = 0, len = els.Count; i < len; i++) {
            els[i]._Panel = displ;
        }
        displ._TempMain = null;
    }

    /// <summary>
    /// Make a deep copy of this object and return it.
    /// This calls <see cref="CreateInstance">CreateInstance</see> and <see cref="GraphObject.Apply">Apply</see>,
    /// and then copies the elements in the panel too.
    /// </summary>
    public override GraphObject Copy()
    {
        var cpy = (Panel)base.Copy();
        if (cpy != null)
        {
            var els = _Elements;
            for (int i = 0, len = els.Count; i < len; i++)
            {
                var e = els[i].Copy();
                cpy.CopyInsert(e);
            }
        }
        return cpy;
    }

    [Undocumented]
    public override string ToString()
    {
        return "Panel(" + Type.Name + ")#" + GetHashCode().ToString();
    }

    /// <summary>
    /// Gets or sets the <see cref="PanelLayout"/> for this panel.
    /// </summary>
    /// <value>
    /// The default value is <see cref="PanelLayoutPosition.Instance"/>, also known as <see cref="PanelType.Position"/>.
    /// The value of this property must not be null.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// </remarks>
    /// <seealso cref="PanelLayout"/>
    public PanelLayout Type
    {
        get { return _Type; }
        set
        {
            var old = _Type;
            if (old != value)
            {
                _Type = value;
                // Grid panels are atomic, and every other panel type clears the flag.
                IsAtomic = (_Type == PanelLayoutGrid.Instance);
                InvalidateMeasure();
                RaiseChanged("Type", old, value);
            }
        }
    }

    /// <summary>
    /// Gets an enumeration of the visual and non-visual objects that this panel holds.
    /// </summary>
    /// <value>
    /// This value is never null, but may be empty.
    /// If you need access to a <code>List&lt;GraphObject&gt;</code>, you can use the
    /// C# LINQ extension method <code>ToList</code> on the enumeration.
    /// </value>
    /// <remarks>
    /// Use <see cref="Add(params GraphObject[])"/> or <see cref="InsertAt"/> to add elements to a panel.
    /// Use <see cref="Remove(GraphObject)"/> or <see cref="RemoveAt"/> to remove elements.
    /// The positions of the elements within a panel, and the sizes of the elements (especially
    /// for elements with <see cref="Col"/> and <see cref="Row"/> properties), depend
    /// on the <see cref="PanelLayout"/> type of the panel.
    /// </remarks>
    public IEnumerable<GraphObject> Elements
    {
        get { return _Elements; }
    }

    /// <summary>
    /// (Read-Only) Gets the natural bounding rectangle, in locale coordinates.
    /// </summary>
    /// <value>
    /// A <see cref="Rect"/> in the local coordinate space of this object.
    /// </value>
    /// <remarks>
    /// <para>
    /// This read-only property is set by the measure and/or arrange pass to an existing <see cref="Part"/>'s
    /// panel or one of its nested sub-panels.
    /// You cannot set this property explicitly.
    /// </para>
    /// <para>
    /// See <see cref="GraphObject.Bounds">GraphObject.Bounds</see> for a discussion of this issue.
    /// </para>
    /// </remarks>
    /// <seealso cref="GraphObject.Bounds"/>
    /// <seealso cref="GraphObject.DesiredSize"/>
    [Undocumented]
    public override Rect NaturalBounds => _NaturalBounds;

    /// <summary>
    /// Gets or sets the padding surrounding the visual elements of this <see cref="Panel">panel</see>, inside this Panel's border.
    /// </summary>
    /// <value>
    /// A <see cref="Margin"/> that is greater than or equal to zero in each dimension.
    /// The <see cref="Margin.Left"/> and <see cref="Margin.Right"/> must be finite numbers greater than or equal to 0.
    /// All of the sides' values, including the <see cref="Margin.Top"/> and <see cref="Margin.Bottom"/> are always initialized to 0.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// <para>
    /// Because different kinds of panels have more relevant members than just their <see cref="Elements">visual elements</see>,
    /// some <see cref="PanelLayout">panel layouts</see> may ignore this property when measuring desired sizes during a layout.
    /// Sometimes this property will override user preferences that have been specified for a panel or element.
    /// Before trying to take advantage of this property, refer to the documentation for a
    /// particular kind of panel and its <see cref="Type">layout</see> to see if it makes use of this.
    /// Some layouts, such as a <see cref="Panel"/> with <see cref="PanelLayoutPosition"/>, use each element's
    /// own bounds and positions and make no use of this property.
    /// </para>
    /// <para>
    /// Generally there is infrequent need to set this property in a Panel, and
    /// spacing can be achieved by setting <see cref="Margin"/> instead of this <see cref="Padding"/>
    /// in a panel's element.
    /// </para>
    /// </remarks>
    /// <seealso cref="Margin"/>
    /// <seealso cref="DesiredSize"/>
    public Margin Padding
    {
        get { return _Padding; }
        set
        {
            // These only report the error. If Trace.RangeError returns, a negative side is still
            // stored.
            if (value.Left < 0) { Trace.RangeError(value.Left, ">= 0", "Panel.Padding: value.Left"); }
            if (value.Right < 0) { Trace.RangeError(value.Right, ">= 0", "Panel.Padding: value.Right"); }
            if (value.Top < 0) { Trace.RangeError(value.Top, ">= 0", "Panel.Padding: value.Top"); }
            if (value.Bottom < 0) { Trace.RangeError(value.Bottom, ">= 0", "Panel.Padding: value.Bottom"); }
            var old = _Padding;
            if (old != value)
            {
                _Padding = value;
                InvalidateMeasure();
                RaiseChanged("Padding", old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the default alignment of the element within the panel.
    /// </summary>
    /// <value>
    /// This <see cref="Spot"/> is usually <see cref="Spot.Center">Spot.Center</see>, but may be any normal (non-special) spot.
    /// The default value is <see cref="Spot.Default"/>.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// <para>
    /// A <see cref="GraphObject"/> can always override this setting with its own
    /// <see cref="GraphObject.Alignment"/> property value.
    /// In addition, a panel layout may also override this property, such as
    /// for <see cref="PanelLayoutHorizontal"/> which uses Spot.<see cref="Spot.Left"/> by default.
    /// </para>
    /// </remarks>
    /// <seealso cref="GraphObject.Alignment"/>
    /// <seealso cref="DefaultStretch"/>
    /// <seealso cref="Layout"/>
    /// <seealso cref="GraphObject.ActualBounds"/>
    public Spot DefaultAlignment
    {
        get { return _DefaultAlignment; }
        set
        {
            var old = _DefaultAlignment;
            if (old != value)
            {
                _DefaultAlignment = value;
                InvalidateMeasure();
                RaiseChanged("DefaultAlignment", old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the default stretch of the element within the panel.
    /// </summary>
    /// <value>
    /// If this value is set to some stretch other than <see cref="Stretch.Default"/>
    /// the <see cref="Stretch"/> property of every item element will assume this
    /// when <see cref="GraphObject.Stretch">GraphObject.Stretch</see>
    /// has its default value.
    /// The default value for DefaultStretch is <see cref="Stretch.None"/>.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// </remarks>
    /// <seealso cref="GraphObject.Stretch"/>
    /// <seealso cref="GraphObject.DesiredSize"/>
    /// <seealso cref="GraphObject.ActualBounds"/>
    public Stretch DefaultStretch
    {
        get { return _DefaultStretch; }
        set
        {
            var old = _DefaultStretch;
            if (old != value)
            {
                _DefaultStretch = value;
                InvalidateMeasure();
                RaiseChanged("DefaultStretch", old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the default padding surrounding the table element within the panel.
    /// </summary>
    /// <value>
    /// This value must be a <see cref="Margin"/> with non-negative values.
    /// The default value for DefaultSeparatorPadding is <see cref="Margin.ZeroMargin"/>.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// <para>
    /// This will be ignored unless the panel's <see cref="Type"/> is a <see cref="PanelLayoutTable"/>.
    /// </para>
    /// <para>
    /// This value overrides the specific value for each <see cref="Panel.GetRowDefinition"/>'s
    /// <see cref="RowDefinition.SeparatorPadding">RowDefinition.SeparatorPadding</see>
    /// and <see cref="Panel.GetColumnDefinition"/>'s
    /// <see cref="ColumnDefinition.SeparatorPadding">ColumnDefinition.SeparatorPadding</see>.
    /// </para>
    /// </remarks>
    /// <seealso cref="GetRowDefinition"/>
    /// <seealso cref="RowDefinition.SeparatorPadding"/>
    /// <seealso cref="GetColumnDefinition"/>
    /// <seealso cref="ColumnDefinition.SeparatorPadding"/>
    public Margin DefaultSeparatorPadding
    {
        get { return _TablePanelSettings == null ? Margin.ZeroMargin : _TablePanelSettings._DefaultSeparatorPadding; }
        set
        {
            var old = DefaultSeparatorPadding;
            if (old != value)
            {
                if (_TablePanelSettings == null) _TablePanelSettings = new TablePanelSettings();
                _TablePanelSettings._DefaultSeparatorPadding = value;
                InvalidateMeasure();
                RaiseChanged("DefaultSeparatorPadding", old, value);
            }
        }
    }

    // row separator properties
    /// <summary>
    /// Gets or sets the default brush to use for the strokes of the separators of rows.
    /// </summary>
    /// <value>
    /// If a horizontal separator should be drawn, this value specifies the separator's <see cref="Brush"/>.
    /// The default value for DefaultRowSeparatorStroke is null: don't draw a stroke, yet allow spaces between the rows.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// <para>
    /// This will be ignored unless the panel's <see cref="Type"/> is a <see cref="PanelLayoutTable"/>.
    /// This value may be overridden by the value in the Panel's <see cref="RowDefinition"/>s.
    /// </para>
    /// </remarks>
    /// <seealso cref="DefaultRowSeparatorStrokeWidth"/>
    /// <seealso cref="DefaultRowSeparatorDashArray"/>
    public Brush DefaultRowSeparatorStroke
    {
        get { return _TablePanelSettings == null ? null : _TablePanelSettings._DefaultRowSeparatorStroke; }
        set
        {
            var old = DefaultRowSeparatorStroke;
            if (old != value)
            {
                if (_TablePanelSettings == null) _TablePanelSettings = new TablePanelSettings();
                _TablePanelSettings._DefaultRowSeparatorStroke = value;
                InvalidateDraw();
                RaiseChanged("DefaultRowSeparatorStroke", old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the default width of the separators of rows.
    /// </summary>
    /// <value>
    /// A non-negative number.
    /// The default value is 1.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// <para>
    /// This will be ignored unless the panel's <see cref="Type"/> is a <see cref="PanelLayoutTable"/>.
    /// This value may be overridden by the value in the Panel's <see cref="RowDefinition"/>s.
    /// </para>
    /// </remarks>
    /// <seealso cref="DefaultRowSeparatorStroke"/>
    /// <seealso cref="DefaultRowSeparatorDashArray"/>
    public double DefaultRowSeparatorStrokeWidth
    {
        get { return _TablePanelSettings == null ? 1 : _TablePanelSettings._DefaultRowSeparatorStrokeWidth; }
        set
        {
            var old = DefaultRowSeparatorStrokeWidth;
            // A non-finite or negative width is ignored silently, with no error and no change.
            if (old != value && Util.IsFinite(value) && value >= 0)
            {
                if (_TablePanelSettings == null) _TablePanelSettings = new TablePanelSettings();
                _TablePanelSettings._DefaultRowSeparatorStrokeWidth = value;
                InvalidateMeasure();
                RaiseChanged("DefaultRowSeparatorStrokeWidth", old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the default array of dashes and spaces that includes the line dash pattern for any row separators.
    /// </summary>
    /// <value>
    /// This value can be null, which indicates no dashes -- that the stroke be drawn solid.
    /// The default value for DefaultRowSeparatorDashArray is also null.
    /// Each element of the array must be a non-negative finite number.
    /// If the array is empty or all of its values are zero, it is treated as null.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// <para>
    /// This will be ignored unless the panel's <see cref="Type"/> is a <see cref="PanelLayoutTable"/>.
    /// This value may be overridden by the value in the Panel's <see cref="RowDefinition"/>s.
    /// </para>
    /// </remarks>
    /// <seealso cref="DefaultRowSeparatorStroke"/>
    /// <seealso cref="DefaultRowSeparatorStrokeWidth"/>
    public float[] DefaultRowSeparatorDashArray
    {
        get { return _TablePanelSettings == null ? null : _TablePanelSettings._DefaultRowSeparatorDashArray; }
        set
        {
            var old = DefaultRowSeparatorDashArray;
            if (old != value)
            {
                var len = value != null ? value.Length : 0;
                if (value != null)
                {
                    var tot = 0.0;
                    for (var i = 0; i < len; i++)
                    {
                        var it = value[i];
                        if (it < 0 || !Util.IsFinite(it))
                        {
                            Trace.Error("DefaultRowSeparatorDashArray value " + it + " at index " + i + " must be a positive number or zero.");
                        }
                        tot += it;
                    }
                    // A pattern that is all zeros, or empty, is stored as null (solid). If the old
                    // value is already null, nothing changes and no event is raised.
                    if (tot == 0.0)
                    {
                        if (old == null) return;
                        value = null;
                    }
                }
                if (_TablePanelSettings == null) _TablePanelSettings = new TablePanelSettings();
                _TablePanelSettings._DefaultRowSeparatorDashArray = value;
                InvalidateDraw();
                RaiseChanged("DefaultRowSeparatorDashArray", old, value);
            }
        }
    }

    //column separator properties
    /// <summary>
    /// Gets or sets the default brush to use for the strokes of the vertical separators of columns.
    /// </summary>
    /// <value>
    /// If a vertical separator should be drawn, this value specifies the separator's color.
    /// The default value for DefaultColumnSeparatorStroke is null: don't draw a stroke, yet allow spaces between the columns.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// <para>
    /// This will be ignored unless the panel's <see cref="Type"/> is a <see cref="PanelLayoutTable"/>.
    /// This value may be overridden by the value in the Panel's <see cref="ColumnDefinition"/>s.
    /// </para>
    /// </remarks>
    /// <seealso cref="DefaultColumnSeparatorStrokeWidth"/>
    /// <seealso cref="DefaultColumnSeparatorDashArray"/>
    public Brush DefaultColumnSeparatorStroke
    {
        get { return _TablePanelSettings == null ? null : _TablePanelSettings._DefaultColumnSeparatorStroke; }
        set
        {
            var old = DefaultColumnSeparatorStroke;
            if (old != value)
            {
                if (_TablePanelSettings == null) _TablePanelSettings = new TablePanelSettings();
                _TablePanelSettings._DefaultColumnSeparatorStroke = value;
                InvalidateDraw();
                RaiseChanged("DefaultColumnSeparatorStroke", old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the default width of the separators of columns.
    /// </summary>
    /// <value>
    /// A non-negative number.
    /// The default value is 1.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// <para>
    /// This will be ignored unless the panel's <see cref="Type"/> is a <see cref="PanelLayoutTable"/>.
    /// This value may be overridden by the value in the Panel's <see cref="ColumnDefinition"/>s.
    /// </para>
    /// </remarks>
    /// <seealso cref="DefaultColumnSeparatorStroke"/>
    /// <seealso cref="DefaultColumnSeparatorDashArray"/>
    public double DefaultColumnSeparatorStrokeWidth
    {
        get { return _TablePanelSettings == null ? 1 : _TablePanelSettings._DefaultColumnSeparatorStrokeWidth; }
        set
        {
            var old = DefaultColumnSeparatorStrokeWidth;
            if (old != value && Util.IsFinite(value) && value >= 0)
            {
                if (_TablePanelSettings == null) _TablePanelSettings = new TablePanelSettings();
                    _TablePanelSettings._DefaultColumnSeparatorStrokeWidth = value;
                InvalidateMeasure();
                RaiseChanged("DefaultColumnSeparatorStrokeWidth", old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the default array of dashes and spaces that includes the line dash pattern for any column separators.
    /// </summary>
    /// <value>
    /// This value can be null, which indicates no dashes -- that the stroke be drawn solid.
    /// The default value for DefaultColumnSeparatorDashArray is also null.
    /// Each element of the array must be a non-negative finite number.
    /// If the array is empty or all of its values are zero, it is treated as null.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// <para>
    /// This will be ignored unless the panel's <see cref="Type"/> is a <see cref="PanelLayoutTable"/>.
    /// This value may be overridden by the value in the Panel's <see cref="ColumnDefinition"/>s.
    /// </para>
    /// </remarks>
    /// <seealso cref="DefaultColumnSeparatorStroke"/>
    /// <seealso cref="DefaultColumnSeparatorStrokeWidth"/>
    public float[] DefaultColumnSeparatorDashArray
    {
        get { return _TablePanelSettings == null ? null : _TablePanelSettings._DefaultColumnSeparatorDashArray; }
        set
        {
            var old = DefaultColumnSeparatorDashArray;
            if (old != value)
            {
                var len = value != null ? value.Length : 0;
                if (value != null)
                {
                    var tot = 0.0;
                    for (var i = 0; i < len; i++)
                    {
                        var it = value[i];
                        if (it < 0 || !Util.IsFinite(it))
                        {
                            Trace.Error("DefaultColumnSeparatorDashArray value " + it + " at index " + i + " must be a positive number or zero.");
                        }
                        tot += it;
                    }
                    if (tot == 0.0)
                    {
                        if (old == null) return;
                        value = null;
                    }
                }
                if (_TablePanelSettings == null) _TablePanelSettings = new TablePanelSettings();
                    _TablePanelSettings._DefaultColumnSeparatorDashArray = value;
                InvalidateDraw();
                RaiseChanged("DefaultColumnSeparatorDashArray", old, value);
            }
        }
    }
    // end of separator properties

    // array properties for general use
    internal List<GraphObject>[,] InRowsCols
    {
        get { return _TablePanelSettings == null ? null : _TablePanelSettings._InRowsCols; }
        set
        {
            if (_TablePanelSettings == null) _TablePanelSettings = new TablePanelSettings();
            _TablePanelSettings._InRowsCols = value;
        }
    }

    // end of array properties for general use

    /// <summary>
    /// Gets or sets how this viewbox will scale if its child has a non-default <see cref="GraphObject.DesiredSize"/>.
    /// </summary>
    /// <value>
    /// A <see cref="ViewboxStretch"/> value.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// <para>
    /// This affects how a <see cref="GraphObject"/> will stretch inside a "Viewbox".
    /// A viewbox is a panel whose <see cref="Type"/> property is the constant <see cref="PanelLayoutViewbox.Instance"/>.
    /// The viewbox applies a scale transformation to its only child element.
    /// </para>
    /// </remarks>
    /// <seealso cref="PanelLayoutViewbox"/>
    /// <seealso cref="GraphObject.Stretch"/>
    /// <seealso cref="GraphObject.ActualBounds"/>
    public ViewboxStretch ViewboxStretch
    {
        get { return _ViewboxStretch; }
        set
        {
            var old = _ViewboxStretch;
            if (old != value)
            {
                _ViewboxStretch = value;
                InvalidateMeasure();
                RaiseChanged("ViewboxStretch", old, value);
            }
        }
    }

    // grid properties
    /// <summary>
    /// Gets or sets the width and height of a cell in a Grid Panel, <see cref="PanelLayoutGrid"/>.
    /// </summary>
    /// <value>
    /// The default value is 10x10.
    /// The value must be a <see cref="Size"/> with finite real numbers and a width and height that are not zero.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// <para>
    /// Only specific shapes can be elements of a Grid panel, to create a background grid pattern.
    /// </para>
    /// </remarks>
    /// <seealso cref="Type"/>
    /// <seealso cref="PanelLayoutGrid"/>
    /// <seealso cref="GridOrigin"/>
    public Size GridCellSize
    {
        get { return _GridCellSize; }
        set
        {
            var old = _GridCellSize;
            if (old != value)
            {
                if (!value.IsReal() || value.Width == 0 || value.Height == 0)
                {
                    Trace.Error("Invalid Panel.GridCellSize: " + value);
                }
                _GridCellSize = value;
                var diagram = Diagram;
                // If this panel is the diagram's background grid, the diagram's grid rendering is
                // refreshed.
                if (diagram != null && this.Equals(diagram.Grid))
                {
                    diagram._UpdateBackgroundGrid();
                }
                InvalidateDraw();
                RaiseChanged("GridCellSize", old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the starting point for the grid pattern in a Grid Panel, <see cref="PanelLayoutGrid"/>.
    /// </summary>
    /// <value>
    /// The default value is (0, 0).
    /// The value must be a <see cref="Point"/> with real X and Y values, i.e. those that are not NaN.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// </remarks>
    /// <seealso cref="Type"/>
    /// <seealso cref="PanelLayoutGrid"/>
    /// <seealso cref="GridCellSize"/>
    public Point GridOrigin
    {
        get { return _GridOrigin; }
        set
        {
            var old = _GridOrigin;
            if (old != value)
            {
                if (!value.IsReal()) Trace.Error("Invalid Panel.GridOrigin: " + value);
                _GridOrigin = value;
                var diagram = Diagram;
                if (diagram != null && this.Equals(diagram.Grid))
                {
                    diagram._UpdateBackgroundGrid();
                }
                InvalidateDraw();
                RaiseChanged("GridOrigin", old, value);
            }
        }
    }
   
    /// <summary>
    /// Gets or sets the minimum number used for a graduated scale.
    /// </summary>
    /// <value>
    /// The default value is 0.
    /// The value must be a real number: not NaN, positive infinity, or negative infinity.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// </remarks>
    /// <seealso cref="GraduatedMax"/>
    /// <seealso cref="GraduatedRange"/>
    /// <seealso cref="Type"/>
    /// <seealso cref="PanelLayoutGraduated"/>
    public double GraduatedMin
    {
        get { return _GradPanelSettings == null ? 0 : _GradPanelSettings._GraduatedMin; }
        set
        {
            if (!Util.IsFinite(value)) Trace.NumberError(value, "GraduatedMin");
            var old = GraduatedMin;
            if (old != value)
            {
                if (_GradPanelSettings == null) _GradPanelSettings = new GradPanelSettings();
                _GradPanelSettings._GraduatedMin = value;
                InvalidateMeasure();
                RaiseChanged("GraduatedMin", old, value);
                // The range is derived from min and max, so two-way bindings on GraduatedRange
                // must be pushed back to the data.
                if (BindsTwoWay)
                {
                    var part = Part;
                    if (part != null)
                    {
                        UpdateSourceBindings(part, "GraduatedRange");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gets or sets the maximum number used for a graduated scale.
    /// </summary>
    /// <value>
    /// The default value is 100.
    /// The value must be a real number: not NaN, positive infinity, or negative infinity.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// </remarks>
    /// <seealso cref="GraduatedMin"/>
    /// <seealso cref="GraduatedRange"/>
    /// <seealso cref="Type"/>
    /// <seealso cref="PanelLayoutGraduated"/>
    public double GraduatedMax
    {
        get { return _GradPanelSettings == null ? 100 : _GradPanelSettings._GraduatedMax; }
        set
        {
            if (!Util.IsFinite(value)) Trace.NumberError(value, "GraduatedMax");
            var old = GraduatedMax;
            if (old != value)
            {
                if (_GradPanelSettings == null) _GradPanelSettings = new GradPanelSettings();
                _GradPanelSettings._GraduatedMax = value;
                InvalidateMeasure();
                RaiseChanged("GraduatedMax", old, value);
                if (BindsTwoWay)
                {
                    var part = Part;
                    if (part != null)
                    {
                        UpdateSourceBindings(part, "GraduatedRange");
                    }
                }
            }
        }
    }

    /// <summary>
    /// (Read-Only) Gets the difference between the <see cref="GraduatedMax"/> and the <see cref="GraduatedMin"/>.
    /// </summary>
    /// <value>
    /// This read-only value is &gt; 0.
    /// </value>
    /// <remarks>
    /// This value cannot be explicitly set.
    /// </remarks>
    /// <seealso cref="GraduatedMin"/>
    /// <seealso cref="GraduatedMax"/>
    /// <seealso cref="Type"/>
    /// <seealso cref="PanelLayoutGraduated"/>
    public double GraduatedRange
    {
        get
        {
            // This only reports the error. An inverted range still returns a zero or negative
            // difference.
            if (GraduatedMax <= GraduatedMin) Trace.Error("GraduatedMax must be greater than GraduatedMin.");
            return GraduatedMax - GraduatedMin;
        }
    }

    /// <summary>
    /// Gets or sets the step grid number used for a graduated scale.
    /// </summary>
    /// <value>
    /// The default value is 10.
    /// The value must be a finite real number greater than 0.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// </remarks>
    /// <seealso cref="GraduatedTickBase"/>
    /// <seealso cref="Type"/>
    /// <seealso cref="PanelLayoutGraduated"/>
    public double GraduatedTickUnit
    {
        get { return _GradPanelSettings == null ? 10 : _GradPanelSettings._GraduatedTickUnit; }
        set
        {
            if (!Util.IsFinite(value)) Trace.NumberError(value, "GraduatedTickUnit");
            var old = GraduatedTickUnit;
            // A unit that is zero or negative is ignored, so the tick step always stays positive.
            if (old != value && value > 0)
            {
                if (_GradPanelSettings == null) _GradPanelSettings = new GradPanelSettings();
                _GradPanelSettings._GraduatedTickUnit = value;
                InvalidateMeasure();
                RaiseChanged("GraduatedTickUnit", old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the first tick's number, upon which the step grid will begin.
    /// </summary>
    /// <value>
    /// The default value is 0.
    /// The value must be a finite real number.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// </remarks>
    /// <seealso cref="GraduatedTickUnit"/>
    /// <seealso cref="Type"/>
    /// <seealso cref="PanelLayoutGraduated"/>
    public double GraduatedTickBase
    {
        get { return _GradPanelSettings == null ? 0 : _GradPanelSettings._GraduatedTickBase; }
        set
        {
            if (!Util.IsFinite(value)) Trace.NumberError(value, "GraduatedTickBase");
            var old = GraduatedTickBase;
            if (old != value)
            {
                if (_GradPanelSettings == null) _GradPanelSettings = new GradPanelSettings();
                _GradPanelSettings._GraduatedTickBase = value;
                InvalidateMeasure();
                RaiseChanged("GraduatedTickBase", old, value);
            }
        }
    }

    internal List<List<GraduatedMark>> GraduatedMarks
    {
        get { return _GradPanelSettings == null ? null : _GradPanelSettings._GraduatedMarks; }
        set
        {
            // Setting a value to null never allocates the settings object.
            if (_GradPanelSettings != null) _GradPanelSettings._GraduatedMarks = value;
            else if (value != null)
            {
                _GradPanelSettings = new GradPanelSettings();
                _GradPanelSettings._GraduatedMarks = value;
            }
        }
    }
    internal List<Rect> GraduatedBounds
    {
        get { return _GradPanelSettings == null ? null : _GradPanelSettings._GraduatedBounds; }
        set
        {
            if (_GradPanelSettings != null) _GradPanelSettings._GraduatedBounds = value;
            else if (value != null)
            {
                _GradPanelSettings = new GradPanelSettings();
                _GradPanelSettings._GraduatedBounds = value;
            }
        }
    }

    internal List<List<int>> GraduatedIntervals
    {
        get { return _GradPanelSettings == null ? null : _GradPanelSettings._GraduatedIntervals; }
        set
        {
            if (_GradPanelSettings != null) _GradPanelSettings._GraduatedIntervals = value;
            else if (value != null)
            {
                _GradPanelSettings = new GradPanelSettings();
                _GradPanelSettings._GraduatedIntervals = value;
            }
        }
    }

    // cached temporary work text blocks
    internal TextBlock TemporaryTextBlock
    {
        get { return _GradPanelSettings == null ? null : _GradPanelSettings._TemporaryTextBlock; }
        set
        {
            if (_GradPanelSettings != null) _GradPanelSettings._TemporaryTextBlock = value;
            else if (value != null)
            {
                _GradPanelSettings = new GradPanelSettings();
                _GradPanelSettings._TemporaryTextBlock = value;
            }
        }
    }

    // protected and internal methods
    internal override void _NotifyPorts(Part part)
    {
        base._NotifyPorts(part);
        var els = _Elements;
        for (int i = 0, len = els.Count; i < len; i++)
        {
            els[i]._NotifyPorts(part);
        }
    }

    internal override void DrawProtected(IDrawingContext context, Diagram diagram)
    {
        // Grid and Graduated panels draw through their layout instead of drawing each element in
        // turn. The transform is committed first so the layout draws in this panel's space.
        if (_Type == PanelLayoutGrid.Instance)
        {
            context.CommitTransform();
            _Type.Draw(this, context, diagram);
        }
        else if (_Type == PanelLayoutGraduated.Instance)
        {
            context.CommitTransform();
            _Type.Draw(this, context, diagram);
        }
        else
        {
            if (_Type == PanelLayoutTable.Instance)
            {
                context.CommitTransform();
                DrawProtectedSpacers(context, diagram);
            }

            var clip = IsClipping && _Type == PanelLayoutSpot.Instance;
            if (clip) context.Save();

            var main = FindMainElement();
            var els = _Elements;
            for (int i = 0, len = els.Count; i < len; i++)
            {
                var elt = els[i];
                // In a clipping Spot panel the main element's shape becomes the clip region
                // instead of being filled. Every element drawn after it is clipped, so elements
                // that come before the main element in the list are not clipped.
                if (clip && elt == main) context.ClipInsteadOfFill = true;
                elt.Draw(context, diagram);
                // disable clipping since, if we were doing it, we've just done it
                if (clip && elt == main) context.ClipInsteadOfFill = false;
            }
            // Restore must pair with the Save above. Otherwise the clip would remain in effect for
            // everything drawn after this panel.
            if (clip)
            {
                // restore the context state we've saved
                context.Restore();

                // force the context to be fully restored and the local transform
                // restored to identity, such that ClearContextCache functions correctly
                context.ClearContextCache(true);
            }
        }
    }

    /// <summary>
    /// This is called only from DrawProtected, for Table panels.
    /// </summary>
    private protected void DrawProtectedSpacers(IDrawingContext context, Diagram diagram)
    {
        // Drawing order for a table: first the row and column backgrounds that do not cover
        // separators, then the separator lines, then the backgrounds that do cover separators, so
        // those paint over the lines.
        context.LineCap = LineCap.Butt;
        var rowDefs = RowCount > 0 ? RowDefs : null;
        var colDefs = ColumnCount > 0 ? ColDefs : null;

        if (rowDefs != null) DrawProtectedBackgrounds(context, diagram, rowDefs, true);
        if (colDefs != null) DrawProtectedBackgrounds(context, diagram, colDefs, true);
        if (rowDefs != null) DrawProtectedSpacers2(context, diagram, rowDefs);
        if (colDefs != null) DrawProtectedSpacers2(context, diagram, colDefs);
        if (rowDefs != null) DrawProtectedBackgrounds(context, diagram, rowDefs, false);
        if (colDefs != null) DrawProtectedBackgrounds(context, diagram, colDefs, false);
    }

    private protected void DrawProtectedSpacers2(IDrawingContext context, Diagram diagram, SortedDictionary<int, RowDefinition> rowDefs)
    {
        var bounds = ActualBounds;
        var natBounds = NaturalBounds;
        var first = true;
        foreach (var e in rowDefs)
        {
            var rowdef = e.Value;
            if (rowdef.ActualHeight == 0) continue;
            if (first)
            {  // don't draw a separator above the first row, if there are more
                first = false;
                continue;
            }
            if (rowdef.ActualY > bounds.Height) continue;

            var sepWidth = rowdef.SeparatorStrokeWidth;
            if (Double.IsNaN(sepWidth)) sepWidth = DefaultRowSeparatorStrokeWidth;
            var sepBrush = rowdef.SeparatorStroke;
            if (sepBrush == null) sepBrush = DefaultRowSeparatorStroke;
            if (sepWidth == 0 || sepBrush?.Paint == null) continue;

            // adjust separator style
            SetBrush(context, sepBrush, false, natBounds, bounds);

            // Clamps the stroke so it does not extend past the panel's bottom edge. For example,
            // ActualY 95 and width 10 in a panel 100 high gives a stroke width of 5.
            var bottomy = rowdef.ActualY + sepWidth;
            if (bottomy > bounds.Height) sepWidth -= (bottomy - bounds.Height);
            var dashed = false;
            var dash = rowdef.SeparatorDashArray;
            if (dash == null) dash = DefaultRowSeparatorDashArray;
            if (dash != null) { dashed = true; context.EnableDash(dash, 0, (float)sepWidth); }

            context.BeginPath();
            // We need to offset the line segment to the center of the line.
            var y = rowdef.ActualY + sepWidth / 2;
            context.LineWidth = sepWidth;
            // ActualY is measured inside the padding, so the top padding is added back, and the
            // line spans only the width inside the left and right padding.
            var marg = _Padding;  // un-translate for margins
            y += marg.Top;
            var x1 = marg.Left;
            var x2 = bounds.Width - marg.Right;
            context.MoveTo(x1, y); context.LineTo(x2, y);
            context.Stroke();
            if (dashed) context.DisableDash();
        }
    }

    private protected void DrawProtectedSpacers2(IDrawingContext context, Diagram diagram, SortedDictionary<int, ColumnDefinition> colDefs)
    {
        var bounds = ActualBounds;
        var natBounds = NaturalBounds;
        var first = true;
        foreach (var e in colDefs)
        {
            var coldef = e.Value;
            if (coldef.ActualWidth == 0) continue;
            if (first)
            {  // don't draw a separator left of the first column, if there are more
                first = false;
                continue;
            }
            if (coldef.ActualX > bounds.Width) continue;

            var sepWidth = coldef.SeparatorStrokeWidth;
            if (Double.IsNaN(sepWidth)) sepWidth = DefaultColumnSeparatorStrokeWidth;
            var sepBrush = coldef.SeparatorStroke;
            if (sepBrush == null) sepBrush = DefaultColumnSeparatorStroke;
            if (sepWidth == 0 || sepBrush?.Paint == null) continue;

            // adjust separator style
            SetBrush(context, sepBrush, false, natBounds, bounds);

            // Same clamping as for rows, against the panel's right edge.
            var rightx = coldef.ActualX + sepWidth;
            if (rightx > bounds.Width) sepWidth -= (rightx - bounds.Width);
            var dashed = false;
            var dash = coldef.SeparatorDashArray;
            if (dash == null) dash = DefaultColumnSeparatorDashArray;
            if (dash != null) { dashed = true; context.EnableDash(dash, 0, (float)sepWidth); }

            context.BeginPath();
            // We need to offset the line segment to the center of the line.
            var x = coldef.ActualX + sepWidth / 2;
            context.LineWidth = sepWidth;
            var marg = _Padding;  // un-translate for margins
            x += marg.Left;
            var y1 = marg.Top;
            var y2 = bounds.Height - marg.Bottom;
            context.MoveTo(x, y1); context.LineTo(x, y2);
            context.Stroke();
            if (dashed) context.DisableDash();
        }
    }

    private protected void DrawProtectedBackgrounds(IDrawingContext context, Diagram diagram,
                                                    SortedDictionary<int, RowDefinition> rowDefs, bool behind)
    {
        var bounds = ActualBounds;
        var natBounds = NaturalBounds;
        int rowidx = _FindFirstRow();
        foreach (var e in rowDefs)
        {
            var rowdef = e.Value;
            if (rowdef.Background == null) continue;
            if (rowdef.CoversSeparators == behind) continue;
            if (rowdef.ActualHeight == 0) continue;
            var height = bounds.Height;
            if (rowdef.ActualY > height) continue;

            // adjust area for table padding and spacing (might be negative near edges)
            var spacing = rowdef.ComputeEffectiveSpacing();
            var sepWidth = rowdef.SeparatorStrokeWidth;
            if (double.IsNaN(sepWidth))
                sepWidth = DefaultRowSeparatorStrokeWidth;
            var sepBrush = rowdef.SeparatorStroke;
            if (sepBrush == null) sepBrush = DefaultRowSeparatorStroke;
            // The first defined row, or a row with no separator brush, reserves no separator
            // width. Its background then starts at ActualY instead of just below the separator.
            if (sepBrush?.Paint == null || rowdef.Row == rowidx) 
                sepWidth = 0;
            // The background fills the spacing left over after the separator plus the row's own
            // height. For example, spacing 6, separator 2 and height 20 gives y = ActualY+2 and h
            // = 24. This can go negative near edges, which the h <= 0 test skips.
            var extra = spacing - sepWidth;
            var y = rowdef.ActualY + sepWidth;
            var h = extra + rowdef.ActualHeight;
            if (y + h > height) h = height - y;
            if (h <= 0) continue;

            var marg = _Padding;
            // adjust color
            SetBrush(context, rowdef.Background, true, natBounds, bounds);
            context.FillRect(marg.Left, y + marg.Top, bounds.Width - (marg.Left + marg.Right), h);
        }
    }

    private protected void DrawProtectedBackgrounds(IDrawingContext context, Diagram diagram,
                                                    SortedDictionary<int, ColumnDefinition> colDefs, bool behind)
    {
        var bounds = ActualBounds;
        var natBounds = NaturalBounds;
        int colidx = _FindFirstColumn();
        foreach (var e in colDefs)
        {
            var coldef = e.Value;
            if (coldef.Background == null) continue;
            if (coldef.CoversSeparators == behind) continue;
            if (coldef.ActualWidth == 0) continue;
            var width = bounds.Width;
            if (coldef.ActualX > width) continue;

            // adjust area for table padding and spacing (might be negative near edges)
            var spacing = coldef.ComputeEffectiveSpacing();
            var sepWidth = coldef.SeparatorStrokeWidth;
            if (double.IsNaN(sepWidth))
                sepWidth = DefaultColumnSeparatorStrokeWidth;
            var sepBrush = coldef.SeparatorStroke;
            if (sepBrush == null) sepBrush = DefaultColumnSeparatorStroke;
            // The column counterpart of the row rule above: the first defined column, or a column
            // with no separator brush, gets no separator offset.
            if (sepBrush?.Paint == null || coldef.Column == colidx)
                sepWidth = 0;
            var extra = spacing - sepWidth;
            var x = coldef.ActualX + sepWidth;
            var w = extra + coldef.ActualWidth;
            if (x + w > width) w = width - x;
            if (w <= 0) continue;

            var marg = _Padding;
            // adjust color
            SetBrush(context, coldef.Background, true, natBounds, bounds);
            context.FillRect(x + marg.Left, marg.Top, w, bounds.Height - (marg.Top + marg.Bottom));
        }
    }

    /// <summary>
    /// Returns the lowest defined row key, because SortedDictionary enumerates in key order. With
    /// no rows defined it returns 0.
    /// </summary>
    private int _FindFirstRow()
    {
        foreach (var e in RowDefs)
        {
            var rowdef = e.Value;
            if (rowdef != null) return e.Key;
        }
        return 0;
    }

    private int _FindFirstColumn()
    {
        foreach (var e in ColDefs)
        {
            var coldef = e.Value;
            if (coldef != null) return e.Key;
        }
        return 0;
    }

    /// <summary>
    /// The tile must repeat every grid line pattern exactly. Each shape with Interval &gt;= 2 adds
    /// its interval to a running least common multiple: vertical lines into q (the width
    /// multiplier) and horizontal lines into p. For example, intervals 2 and 3 on vertical lines
    /// with a 10x10 cell give a width of 60.
    /// </summary>
    internal Size ComputeTileSize()
    {
        var p = 1;
        var q = 1;
        var els = _Elements;
        var len = els.Count;
        for (var j = 0; j < len; j++)
        {
            // This relies on the Grid rule in InsertAt that only Shapes are added. Any other
            // element would make it null here.
            var it = els[j] as Shape;
            var interval = Math.Abs(it.Interval);
            if (interval >= 2)
            {
                if (_IsVertical(it.Figure))
                {
                    q = q * interval / Geo.Gcd(q, interval);
                }
                else
                {
                    p = p * interval / Geo.Gcd(p, interval);
                }
            }
        }
        var gridcell = GridCellSize;
        return new Size(q * gridcell.Width, p * gridcell.Height);
    }

    internal static bool _IsVertical(string fig)
    {
        return fig == "LineV" || fig == "BarV";
    }

    internal override bool GetNearestIntersectionPoint2(double p1x, double p1y, double p2x, double p2y, out Point result)
    {  // in the local coordinates of this object

        // intersection from outside point to outside point
        // first convert to the parent's coordinate system, if any
        var txf = TrueTransform();
        var tr = this.Transform;

        // Inverse of the 2x2 part of Transform plus its translation, so points given in the
        // parent's coordinates can be mapped into this panel's local space. A singular transform
        // (zero determinant) makes det infinite and every derived term NaN or infinite.
        var det = 1 / (tr.M11 * tr.M22 - tr.M12 * tr.M21);
        var m11 = tr.M22 * det;
        var m12 = -tr.M12 * det;
        var m21 = -tr.M21 * det;
        var m22 = tr.M11 * det;
        var dx = det * (tr.M21 * tr.Dy - tr.M22 * tr.Dx);
        var dy = det * (tr.M12 * tr.Dx - tr.M11 * tr.Dy);

        // With a Background the whole natural rectangle counts as the edge, so the intersection is
        // taken against the rectangle and the elements are never consulted.
        if (Background != null)
        {
            double x, y, x1, y1;
            x = p1x * m11 + p1y * m21 + dx;
            y = p1x * m12 + p1y * m22 + dy;
            x1 = p2x * m11 + p2y * m21 + dx;
            y1 = p2x * m12 + p2y * m22 + dy;
            result = new Point();
            var bnds = NaturalBounds;
            var found = Geo.GetNearestLineRectIntersection(0, 0, bnds.Width, bnds.Height, x, y, x1, y1, out result);
            result = result.Transform(tr);
            return found;
        }
        else
        {
            // For TableRow and TableColumn panels TrueTransform is false: their elements already
            // share the parent table's coordinates, so the inverse is replaced by the identity and
            // the result is likewise not transformed back.
            if (!txf)
            {
                m11 = 1;
                m12 = 0;
                m21 = 0;
                m22 = 1;
                dx = 0;
                dy = 0;
            }
            double x, y, x2, y2;
            x = p1x * m11 + p1y * m21 + dx;
            y = p1x * m12 + p1y * m22 + dy;
            x2 = p2x * m11 + p2y * m21 + dx;
            y2 = p2x * m12 + p2y * m22 + dy;

            result = new Point(x2, y2);
            // The result starts at the far endpoint with the squared length of the whole segment
            // as the best distance, so any element hit nearer the start point replaces it. If
            // nothing is hit, found stays false and result is the far endpoint.
            var mindist2 = (x2 - x) * (x2 - x) + (y2 - y) * (y2 - y);
            var found = false;

            var els = _Elements;
            var len = els.Count;
            Point ip;
            ip = new Point();
            GraphObject main = null;
            var maindist2 = double.PositiveInfinity;
            var mainpt = new Point();
            var clip = IsClipping && _Type == PanelLayoutSpot.Instance;
            // When clipping, the main element is tested separately. Its hit is kept only if it is
            // nearer than every other element's hit, and the loop below skips it so it is not
            // counted twice.
            if (clip)
            {
                main = FindMainElement();
                found = main.GetNearestIntersectionPoint2(x, y, x2, y2, out mainpt);
                if (found)
                {
                    maindist2 = (x - mainpt.X) * (x - mainpt.X) + (y - mainpt.Y) * (y - mainpt.Y);
                }
            }
            for (var i = 0; i < len; i++)
            {
                var elt = els[i];
                if (!elt.Visible || elt == main) continue;
                if (elt.GetNearestIntersectionPoint2(x, y, x2, y2, out ip))
                {
                    found = true;

                    double dist2 = (x - ip.X) * (x - ip.X) + (y - ip.Y) * (y - ip.Y);
                    if (dist2 < mindist2)
                    {
                        mindist2 = dist2;
                        result = ip;
                    }
                }
            }
            // maindist2 stays at infinity when the main element was not hit, so mainpt never wins
            // in that case.
            if (clip && maindist2 < mindist2)
            {
                result = mainpt;
            }

            if (txf) result = result.Transform(tr);
            return found;
        }
    }

    /// <summary>
    /// The early return keeps repeated invalidation from walking the tree again. Children are then
    /// invalidated only when their size depends on this panel: the main element of an Auto or Link
    /// panel, any IsPanelMain element, or an element without a real DesiredSize whose natural size
    /// can change (placeholders, panels, text, or anything stretched).
    /// </summary>
    internal override void InvalidateMeasure(bool parent=false)
    {
        if (InvalidMeasure) return;
        base.InvalidateMeasure(parent);

        GraphObject el = null;
        if (_Type == PanelLayoutAuto.Instance || _Type == PanelLayoutLink.Instance)
        {
            el = FindMainElement();
        }
        var els = _Elements;
        for (int i = 0, len = els.Count; i < len; i++)
        {
            GraphObject elt = els[i];
            if (elt == el || elt.IsPanelMain) elt.InvalidateMeasure(true);
            if (!elt.DesiredSize.IsReal())
            {
                var stretch = elt.GetEffectiveStretch();
                // This is a little complicated since the desired size is dependent on the STRETCH property, not SIZING property
                if (elt is Placeholder || elt is Panel || elt is TextBlock || stretch != Stretch.None)
                    elt.InvalidateMeasure(true);
            }
        }
    }

    /// <summary>
    /// Unlike InvalidateMeasure, this marks the whole subtree unconditionally and also marks
    /// arrange as invalid.
    /// </summary>
    internal override void InvalidateMeasureChildren()
    {
        if (InvalidMeasure) return;
        InvalidMeasure = true;
        InvalidArrange = true;
        var els = _Elements;
        for (int i = 0, len = els.Count; i < len; i++)
        {
            els[i].InvalidateMeasureChildren();
        }
    }

    /// <summary>
    /// A change to this panel's transform invalidates every descendant's cached transforms. The
    /// guard stops the recursive walk when this panel is already invalid.
    /// </summary>
    internal override void _InvalidateTransform()
    {
        if (!InvalidTransform)
        {
            InvalidTransform = true;
            InvalidAllTransforms = true;
            var els = _Elements;
            for (int i = 0, len = els.Count; i < len; i++)
            {
                // mark children invalid too
                els[i].InvalidateAllTransforms();
            }
        }
    }

    internal override void InvalidateAllTransforms()
    {
        InvalidAllTransforms = true;
        var els = _Elements;
        for (int i = 0, len = els.Count; i < len; i++)
        {
            // mark children invalid too
            els[i].InvalidateAllTransforms();
        }
    }

    // protected and internal methods
    private protected override void MeasureProtected(double width, double height, double minw = -1, double minh = -1)
    {
        // The _Union value read here is discarded right away. The layout accumulates into a fresh
        // zero rectangle.
        var uni = _Union;
        uni = new Rect(0, 0, 0, 0);

        var dsz = DesiredSize;

        var sz = MinSize;
        // A -1 minimum means the caller gave no minimum, so MinSize is used.
        if (minw == -1) { minw = sz.Width; minh = sz.Height; }
        minw = Math.Max(minw, sz.Width);
        minh = Math.Max(minh, sz.Height);
        var maxsz = MaxSize;
        // An explicit DesiredSize replaces the offered size, but is still capped by MaxSize.
        if (!double.IsNaN(dsz.Width)) width = Math.Min(dsz.Width, maxsz.Width);
        if (!double.IsNaN(dsz.Height)) height = Math.Min(dsz.Height, maxsz.Height);
        width = Math.Max(minw, width);
        height = Math.Max(minh, height);
        var padding = _Padding;
        // Children are measured inside the padding. A panel smaller than its padding offers 0
        // rather than a negative size.
        width = Math.Max(width - padding.Left - padding.Right, 0);
        height = Math.Max(height - padding.Top - padding.Bottom, 0);

        var els = _Elements;

        // if no elements, don't let stuff confuse you
        if (els.Count != 0) _Type.Measure(this, width, height, els, ref uni, minw, minh);

        // add padding to panel element size
        var u = uni.Width + padding.Left + padding.Right;
        var v = uni.Height + padding.Top + padding.Bottom;

        // don't try to use the computed size if a desired exists
        if (Util.IsFinite(dsz.Width)) u = dsz.Width;
        if (Util.IsFinite(dsz.Height)) v = dsz.Height;

        // don't exceed the maximum
        u = Math.Min(maxsz.Width, u);
        v = Math.Min(maxsz.Height, v);

        // don't fall short of the minimum
        u = Math.Max(sz.Width, u);
        v = Math.Max(sz.Height, v);

        // don't allow panels to shrink if stretching
        u = Math.Max(minw, u);
        v = Math.Max(minh, v);

        // convert totals to rectangle
        uni.Width = u;
        uni.Height = v;

        // Only the size of NaturalBounds changes here. Its X and Y are kept.
        _NaturalBounds = new Rect(_NaturalBounds.X, _NaturalBounds.Y, u, v);
        _MeasureRect(0, 0, u,  v);

        _Union = uni;
    }

    /// <summary>
    /// Gets a reference to the main element of this panel.
    /// </summary>
    /// <value>This is read-only and may be null.</value>
    /// <remarks>
    /// <para>
    /// This method seeks out an element that has the <see cref="IsPanelMain"/> property true.
    /// If none is found, the first element is used as the main element.
    /// If there is no main element (the panel is empty) the method returns null.
    /// </para>
    /// <para>
    /// If you search for particular element you may find it easier to use
    /// the <see cref="Name"/> property and <see cref="FindElement(string)"/> method, which
    /// searches for an element by name.
    /// </para>
    /// </remarks>
    public GraphObject FindMainElement() {
      // The main element is cached in _TempMain. Anything that can change which element is main
      // must reset the cache: InsertAt at index 0 or of an IsPanelMain element, InternalRemove of
      // the cached element, CloneProtected, DisplaceProtected, and item rebuilds.
      if (_TempMain == null) {
        var els = _Elements;
        var len = els.Count;
        if (len == 0) return null;
        for (var i = 0; i < len; i++) {
          var elt = els[i];
          if (elt.IsPanelMain) {
            _TempMain = elt;
            return elt;
          }
        }
        // With no IsPanelMain element, the first element is the main one.
        _TempMain = els[0];
      }
      return _TempMain;
    }

    // dispatches to Part.LocationElement
    internal GraphObject GetLocationElement()
    {
        var part = Part;
        GraphObject obj = part != null ? part.LocationElement : null;
        return obj;
    }

    private protected override void ArrangeProtected(double fx, double fy, double fw, double fh)
    {
        // set the actual values so any inherited methods can use them without being passed
        var els = _Elements;
        _ActualBounds = new Rect(fx, fy, fw, fh);

        // if no elements, don't let stuff confuse you and keep setting desired size wrong
        if (els.Count == 0) return;

        // short circuit for panels that are sized rather than stretching to the bounds
        if (!DesiredSize.IsReal())
        {
            // The true argument ignores Part.GetStretch.
            var stretch = GetEffectiveStretch(true);     // ignoring Part.GetStretch
            var r = MeasuredBounds;
            var rw = r.Width;
            var rh = r.Height;
            var m = _Margin;
            var mx = m.Left + m.Right;
            var my = m.Top + m.Bottom;

            // for stretch of none, there's no reason to check anything, and we can save some time
            if (rw == fw && rh == fh) stretch = Stretch.None;

            // for auto sizing panels, remeasure with new constraints
            switch (stretch)
            {
                case Stretch.None:                  // resize if doesn't fit, otherwise keep
                    // Without stretch, the panel is measured again only if it overflows, and then
                    // it shrinks to fit. It never grows.
                    if (rw > fw || rh > fh)
                    {
                        InvalidateMeasure();
                        Measure(rw > fw ? fw : rw, rh > fh ? fh : rh, 0, 0);
                    }
                    break;
                case Stretch.Fill:                  // remeasure to fill the available space
                    InvalidateMeasure(true);
                    // The margin is added back because Measure works on outer sizes, while fw and
                    // fh exclude the margin.
                    Measure(fw + mx, fh + my, 0, 0);
                    break;
                case Stretch.Horizontal:            // remeasure to fill the available width
                    InvalidateMeasure(true);
                    Measure(fw + mx, rh + my, 0, 0);  // count on Arrange to fill height, but just remeasure width
                    break;
                case Stretch.Vertical:              // remeasure to fill the available height
                    InvalidateMeasure(true);
                    Measure(rw + mx, fh + my, 0, 0);  // count on Arrange to fill width, but just remeasure height
                    break;
            }
        }

        // _Union is the rectangle that MeasureProtected stored, possibly refreshed by the
        // remeasure above.
        _Type.Arrange(this, els, _Union);
    }

    private protected override bool ContainsProtected(Point p)
    {
        var bnds = NaturalBounds;
        var locelt = GetLocationElement();
        // This test comes first. A point outside the natural bounds is never inside, even when an
        // element overflows the panel.
        if (!Rect.Contains(0, 0, bnds.Width, bnds.Height, p.X, p.Y)) return false;

        var els = _Elements;
        var len = els.Count;
        var ip = new Point(0, 0);
        // Elements are tested from the top down. An invisible element still counts if it is the
        // part's location element.
        for (var i = len - 1; i >= 0; i--)
        {
            var elt = els[i];
            if (elt.Visible || elt == locelt)
            {
                ip = p.TransformInverted(elt.Transform);
                if (elt.Contains(ip))
                {
                    return true;
                }
            }
        }

        // if no additional items, only fill areas show up in queries
        if (_Background == null) return false;

        return true;
    }

    /// <summary>
    /// Gets the recursively-visited descendant of this element whose <see cref="GraphObject.BindingId"/>
    /// is the given value.
    /// </summary>
    /// <param name="id"></param>
    /// <returns>A <see cref="GraphObject"/> or null if none found.</returns>
    internal override GraphObject FindId(int id)
    {
        // Depth-first, with this panel checked first. This pairs with FreezeBindings, which stores
        // each target's hash code as its BindingId.
        if (_BindingId == id) return this;
        var es = _Elements;
        int c = es.Count;
        for (int i = 0; i < c; i++)
        {
            GraphObject o = es[i].FindId(id);
            if (o != null) return o;  // found it within a sub-panel
        }
        return null;
    }

    internal void WalkVisualTreeFrom(GraphObject obj, Action<GraphObject, GraphObject> func)
    {
        func(this, obj);
        var panel = obj as Panel;
        if (panel != null)
        {
            var els = panel._Elements;
            for (int i = 0, len = els.Count; i < len; i++)
            {
                WalkVisualTreeFrom(els[i], func);
            }
        }
    }

    internal void WalkPanels(Action<Panel> func)
    {
        WalkPanels1(this, func);
    }

    private void WalkPanels1(Panel panel, Action<Panel> func)
    {
        func(panel);
        var els = panel._Elements;
        for (int i = 0, len = els.Count; i < len; i++)
        {
            var elt = els[i] as Panel;
            if (elt != null)
            {
                WalkPanels1(elt, func);
            }
        }
    }

    private void WalkVisualTree(Action<GraphObject> func)
    {
        _WalkVisualTree1(this, func);
    }

    private void _WalkVisualTree1(GraphObject g, Action<GraphObject> func)
    {
        func(g);
        var panel = g as Panel;
        if (panel != null)
        {
            var els = panel._Elements;
            for (int i = 0, len = els.Count; i < len; i++)
            {
                _WalkVisualTree1(els[i], func);
            }
        }
    }

    internal GraphObject FindInVisualTree(Predicate<GraphObject> pred)
    {
        return _FindInVisualTree1(this, pred);
    }

    private GraphObject _FindInVisualTree1(GraphObject g, Predicate<GraphObject> pred)
    {
        if (pred(g)) return g;
        var panel = g as Panel;
        if (panel != null)
        {
            var els = panel._Elements;
            for (int i = 0, len = els.Count; i < len; i++)
            {
                var o = _FindInVisualTree1(els[i], pred);
                if (o != null) return o;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the GraphObject from within the visual tree of this Panel
    /// that has the given Name, or null if it is not found.
    /// </summary>
    /// <param name="name">
    /// A value for the <see cref="Name">Name</see> property.</param>
    /// <returns>
    /// This method returns null when there is no GraphObject found in the Panel
    /// with such a Name.
    /// </returns>
    /// <remarks>
    /// <para>
    /// You should not modify the visual tree of this Panel while this method is
    /// enumerating elements, or it will crash.
    /// </para>
    /// </remarks>
    /// <seealso cref="Name"/>
    /// <seealso cref="Elements"/>
    public virtual GraphObject FindElement(string name)
    {
        if (Name == name) return this;

        var els = _Elements;
        var len = els.Count;
        // In an item panel, only the leading non-item elements are searched directly. Searching
        // into item copies would return a match from some item, not from the panel's own template.
        if (IsItemsPanel()) len = KeepFirstItemElements();
        for (var i = 0; i < len; i++)
        {
            var elt = els[i];
            // search sub-Panels
            Panel p = elt as Panel;
            if (p != null)
            {
                var foundpanel = p.FindElement(name);
                if (foundpanel != null) return foundpanel;
            }
            // if this element is a match, return it
            if (elt.Name == name) return elt;
        }
        return null;
    }

    /// <summary>
    /// The largest miter length among all shapes in this subtree, or 0 when there are none.
    /// </summary>
    private protected double FindMiter()
    {
        var els = _Elements;
        var len = els.Count;
        double max = 0;
        for (var i = 0; i < len; i++)
        {
            var elt = els[i];
            var panel = elt as Panel;
            if (panel != null)
            {
                max = Math.Max(max, panel.FindMiter());
            }
            else
            {
                var shape = elt as Shape;
                if (shape != null)
                {
                    max = Math.Max(max, shape.ComputeMiterLength());
                }
            }
        }
        return max;
    }

    /// <summary>
    /// This predicate returns false for TableRows or TableColumns.
    /// </summary>
    internal override bool TrueTransform()
    {
        // TableRow and TableColumn panels share their parent table's coordinate system, so no
        // transform is applied to them.
        if (_Type == PanelLayoutTableRow.Instance) return false;
        if (_Type == PanelLayoutTableColumn.Instance) return false;
        return true;
    }

    /// <summary>
    /// This predicate returns true for TableRows or TableColumns.
    /// </summary>
    internal bool IsTableRowCol()
    {
        return _Type == PanelLayoutTableRow.Instance || _Type == PanelLayoutTableColumn.Instance;
    }

    internal T FindElementAt<T>(Point p, Func<GraphObject, T> navig, Predicate<T> pred) where T : GraphObject
    {
        if (!this.Pickable) return null;
        // give up if not yet arranged
        if (InvalidArrange) return null;
        var natbnds = NaturalBounds;
        // The touch slack is given in screen units. Dividing by the document scale keeps it the
        // same size on screen at any zoom. For example, at scale 2 a slack of 10 becomes 5 local
        // units.
        var scale = 1 / GetDocumentScale();
        var p2 = (TrueTransform() ? p : new Point(p.X, p.Y).TransformInverted(Transform));
        var diagram = Diagram;
        var extraTouchArea = 10.0;
        var extraTouchArea2 = 5.0;
        if (diagram != null)
        {
            // This cast assumes the diagram's "extraTouchArea" option holds a boxed double.
            extraTouchArea = (double)diagram.GetInputOption("extraTouchArea");
            extraTouchArea2 = extraTouchArea / 2;
        }
        if (Rect.Contains(-extraTouchArea2 * scale, -extraTouchArea2 * scale,
                          natbnds.Width + extraTouchArea * scale, natbnds.Height + extraTouchArea * scale,
                          p2.X, p2.Y))
        {
            // try to find an element that is inside p
            if (!IsAtomic)
            {
                var els = _Elements;
                var len = els.Count;
                var ip = new Point();
                var clip = IsClipping && _Type == PanelLayoutSpot.Instance;
                var main = clip ? FindMainElement() : null;
                // In a clipping panel, a point outside the main element's shape can match nothing,
                // because everything drawn is clipped to that shape.
                if (clip)
                {
                    if (main.TrueTransform()) ip = p.TransformInverted(main.Transform);
                    else ip = p;
                    if (!main.Contains(ip)) return null;
                }

                var locelt = GetLocationElement();

                for (var i = len - 1; i >= 0; i--)
                {
                    var elt = els[i];
                    if (elt.Visible || elt == locelt)
                    {
                        if (elt.TrueTransform()) ip = p.TransformInverted(elt.Transform);
                        else ip = p;
                        // The main element is not tested again as a hit target, because its filled
                        // area served only as the clip.
                        if (!clip || elt != main)
                        {  // should not re-test for background fill
                            GraphObject found = null;
                            // A sub-panel does its own search, including its own background and
                            // its touch slack, and skips any Pickable test here.
                            if (elt is Panel pan)
                            {
                                found = pan.FindElementAt<T>(ip, navig, pred);
                            }
                            else if (elt.Pickable && elt.Contains(ip))
                            {
                                found = elt;
                            }
                            if (found != null)
                            {
                                if (navig != null)
                                {
                                    found = navig(found);
                                }
                                // A navigator may map the hit to another object, for example an
                                // ancestor. A null result, or a rejection by the predicate, lets
                                // the search go on to lower elements.
                                if (found != null && (pred == null || pred(found as T)))
                                    return (T)found;
                            }
                        }
                    }
                }
            }
            // check whether within our background
            if (_Background == null) return null;
                if (!Rect.Contains(0, 0, natbnds.Width, natbnds.Height, p2.X, p2.Y)) return null;
            return this as T;
        }
        return null;
    }

    internal GraphObject FindElementAt(Point p, Func<GraphObject, GraphObject> navig, Predicate<GraphObject> pred)
    {
        return FindElementAt<GraphObject>(p, navig, pred);
    }

    internal bool FindElementsAt<T>(Point p, Func<GraphObject, T> navig, Predicate<T> pred, ICollection<T> list) where T : GraphObject
    {
        if (!this.Pickable) return false;
        var natbnds = NaturalBounds;
        var p2 = TrueTransform() ? p : new Point(p.X, p.Y).TransformInverted(Transform);
        var isTableRowOrCol = IsTableRowCol();
        var inside = Rect.Contains(0, 0, natbnds.Width, natbnds.Height, p2.X, p2.Y);
        // TableRow and TableColumn panels have no bounds of their own to test, so their elements
        // are always searched.
        if (isTableRowOrCol || inside)
        {
            if (!IsAtomic)
            {
                var els = _Elements;
                var len = els.Count;
                var ip = new Point();
                var locelt = GetLocationElement();

                for (var i = len - 1; i >= 0; i--)
                {
                    var elt = els[i];
                    if (elt.Visible || elt == locelt)
                    {
                        if (elt.TrueTransform()) ip = p.TransformInverted(elt.Transform);
                        else ip = p;
                        GraphObject found = elt;
                        var pan = elt as Panel;
                        // A sub-panel adds its own matches to the list and returns true only if
                        // the point is on its background. Only then is the sub-panel itself
                        // considered as a match.
                        if (pan != null ? pan.FindElementsAt(ip, navig, pred, list) : found.Contains(ip))
                        {
                            if (found.Pickable)
                            {
                                if (navig != null)
                                {
                                    found = navig(found);
                                }
                                if (found != null && (pred == null || pred(found as T)))
                                    list.Add(found as T);
                            }
                        }
                    }
                }
            }
            // The return value means "the point hit this panel's background". It is false when the
            // point is outside or the panel has no Background.
            return inside && Background != null;
        }
        return false;
    }

    internal bool FindElementsAt(Point p, Func<GraphObject, GraphObject> navig, Predicate<GraphObject> pred, ICollection<GraphObject> list)
    {
        return FindElementsAt<GraphObject>(p, navig, pred, list);
    }

    internal virtual bool FindElementsIn<T>(Rect r, Func<GraphObject, T> navig, Predicate<T> pred, bool partialInclusion, ICollection<T> list, Transform txfm=null)
        where T : GraphObject
    {
        if (!Pickable) return false;

        var xfm = txfm;
        // The caller's transform is multiplied in place, so each child gets its own copy (xfm2) to
        // keep siblings from sharing state.
        if (txfm == null) xfm = new Transform();
        xfm.Multiply(this.Transform);

        // When the whole panel lies inside the rectangle, every visible descendant is added
        // without any geometric test.
        if (ContainedInRect(r, xfm))
        {
            AddElts(navig, pred, list);
            return true;
        }
        else if (IntersectsRect(r, xfm))
        {
            if (!IsAtomic)
            {
                var locelt = GetLocationElement();
                var els = _Elements;
                for (var i = els.Count - 1; i >= 0; i--)
                {
                    var elt = els[i];
                    if (elt.Visible || elt == locelt)
                    {
                        var bnds = elt.ActualBounds;
                        var natbnds = NaturalBounds;
                        // Elements lying wholly outside this panel's natural bounds are skipped,
                        // because they cannot be seen.
                        if (bnds.X <= natbnds.Width &&
                            bnds.Y <= natbnds.Height &&
                            bnds.X + bnds.Width >= 0 &&
                            bnds.Y + bnds.Height >= 0)
                        {
                            GraphObject found = elt;
                            var pan = elt as Panel;
                            var xfm2 = new Transform();
                            xfm2.Set(xfm);
                            if (pan != null ? pan.FindElementsIn(r, navig, pred, partialInclusion, list, xfm2) :
                                  found.FindElementIn(r, partialInclusion, xfm2))
                            {
                                if (navig != null)
                                {
                                    found = navig(found);
                                }
                                if (found != null && (pred == null || pred(found as T)))
                                {
                                    list.Add(found as T);
                                }
                            }
                        }
                    }
                }
            }
            // A panel that only partly intersects the rectangle counts as a match only with
            // partial inclusion.
            return partialInclusion;
        }
        return false;
    }

    internal virtual bool FindElementsIn(Rect r, Func<GraphObject, GraphObject> navig, Predicate<GraphObject> pred, bool partialInclusion, ICollection<GraphObject> list, Transform txfm=null)
    {
        return FindElementsIn<GraphObject>(r, navig, pred, partialInclusion, list, txfm);
    }

    /// <summary>
    /// AddElts adds the elements of a sub-panel before the sub-panel itself, and goes through them
    /// in reverse order.
    /// </summary>
    private protected void AddElts<T>(Func<GraphObject, T> navig, Predicate<T> pred, ICollection<T> list) where T : GraphObject
    {
        var els = _Elements;
        for (var i = els.Count - 1; i >= 0; i--)
        {
            GraphObject elt = els[i];
            if (elt.Visible)
            {
                var bnds = elt.ActualBounds;
                var natbnds = NaturalBounds;
                if (bnds.X <= natbnds.Width &&
                    bnds.Y <= natbnds.Height &&
                    bnds.X + bnds.Width >= 0 &&
                    bnds.Y + bnds.Height >= 0)
                {
                    var pan = elt as Panel;
                    if (pan != null) pan.AddElts(navig, pred, list);

                    GraphObject found = elt;
                    if (navig != null)
                    {
                        found = navig(found);
                    }
                    if (found != null && (pred == null || pred(found as T)))
                    {
                        list.Add(found as T);
                    }
                }
            }
        }
    }

    internal bool FindElementsNear<T>(Point p, Point distp, Func<GraphObject, T> navig, Predicate<T> pred, bool partialInclusion, ICollection<T> list) where T : GraphObject
    {
        if (!Pickable) return false;

        var natbnds = NaturalBounds;
        var txf = TrueTransform();
        var pp = (txf ? p : new Point(p.X, p.Y).TransformInverted(Transform)); // local coordinates
        var pd = (txf ? distp : new Point(distp.X, distp.Y).TransformInverted(Transform)); // local coordinates

        // d2 is the squared search radius: the distance from the point to distp.
        var d2 = pp.DistanceSquared(pd);
        // This is true when the point lies inside the panel or within the radius of any of its
        // four edges, meaning the panel is partly within range.
        var distxp =
            (pp.X > 0 && pp.X < natbnds.Width && pp.Y > 0 && pp.Y < natbnds.Height) ||
                Point.DistanceLineSegmentSquared(pp.X, pp.Y, 0, 0, 0, natbnds.Height) <= d2 ||
                Point.DistanceLineSegmentSquared(pp.X, pp.Y, 0, natbnds.Height, natbnds.Width, natbnds.Height) <= d2 ||
                Point.DistanceLineSegmentSquared(pp.X, pp.Y, natbnds.Width, natbnds.Height, natbnds.Width, 0) <= d2 ||
                Point.DistanceLineSegmentSquared(pp.X, pp.Y, natbnds.Width, 0, 0, 0) <= d2;
        // This is true only when all four corners are within the radius, meaning the whole panel
        // is within range, which is what non-partial inclusion needs.
        var narrow =
             pp.DistanceSquared(0, 0) <= d2 &&
                 pp.DistanceSquared(0, natbnds.Height) <= d2 &&
                 pp.DistanceSquared(natbnds.Width, 0) <= d2 &&
                 pp.DistanceSquared(natbnds.Width, natbnds.Height) <= d2;
        if (distxp)
        {
            if (!IsAtomic)
            {
                var locelt = GetLocationElement();
                var els = _Elements;
                for (var i = els.Count - 1; i >= 0; i--)
                {
                    var elt = els[i];
                    if (elt.Visible || elt == locelt)
                    {
                        var bnds = elt.ActualBounds;
                        var natbnds2 = NaturalBounds;
                        // For TableRow and TableColumn panels the element bounds are in the
                        // table's coordinates, so the bounds test is skipped.
                        if (!txf ||
                            (bnds.X <= natbnds2.Width &&
                             bnds.Y <= natbnds2.Height &&
                             bnds.X + bnds.Width >= 0 &&
                             bnds.Y + bnds.Height >= 0))
                        {
                            Point ip; ip = new Point();
                            Point id; id = new Point();
                            if (elt.TrueTransform())
                            {
                                var len = elt.Transform;
                                ip = p.TransformInverted(len);
                                id = distp.TransformInverted(len);
                            }
                            else
                            {
                                ip = p;
                                id = distp;
                            }
                            GraphObject found = elt;
                            var pan = elt as Panel;
                            if (pan != null ? pan.FindElementsNear(ip, id, navig, pred, partialInclusion, list) :
                                              found.FindElementNear(ip, id, partialInclusion))
                            {
                                if (navig != null)
                                {
                                    found = navig(found);
                                }
                                if (found != null && (pred == null || pred(found as T)))
                                {
                                    list.Add(found as T);
                                }
                            }
                        }
                    }
                }
            }
            return partialInclusion ? distxp : narrow;
        }
        return false;
    }

    internal bool FindElementsNear(Point p, Point distp, Func<GraphObject, GraphObject> navig, Predicate<GraphObject> pred, bool partialInclusion, ICollection<GraphObject> list)
    {
        return FindElementsNear<GraphObject>(p, distp, navig, pred, partialInclusion, list);
    }

    internal static Spot ComputeSpot1(GraphObject elt)
    {
        Spot? spot = null;  // if not set by legacy, then not set
        var shp = elt as Shape;
        if (shp != null)  // legacy spots only settable on shapes
        {
            spot = shp.Spot1;
            // Spot.Default counts as unset, so the geometry's spot applies. With neither set, the
            // result is TopLeft.
            if (spot != null && spot == Spot.Default) spot = null;
            var geo = shp.Geometry;
            if (geo != null && spot == null)
            {
                spot = geo.Spot1;
            }
        }
        return spot ?? Spot.TopLeft;
    }

    internal static Spot ComputeSpot2(GraphObject elt)
    {
        Spot? spot = null;  // if not set by legacy, then not set
        var shp = elt as Shape;
        if (shp != null) 
        {
            spot = shp.Spot2;
            if (spot != null && spot == Spot.Default) spot = null;
            var geo = shp.Geometry;
            if (geo != null && spot == null)
            {
                spot = geo.Spot2;
            }
        }
        // Same fallback as ComputeSpot1, with BottomRight as the default.
        return spot ?? Spot.BottomRight;
    }

    /// <summary>
    /// Adds one or more GraphObjects as <see cref="Elements">elements</see>
    /// of this panel.
    /// This method returns the same Panel.
    /// </summary>
    /// <param name="elements">
    /// An array of zero or more GraphObjects to add.
    /// </param>
    /// <returns>The same Panel.</returns>
    /// <remarks>
    /// This method adds each of the elements to the end of the <see cref="Elements"/> collection.
    /// </remarks>
    /// <seealso cref="Elements"/>
    /// <seealso cref="InsertAt"/>
    public Panel Add(params GraphObject[] elements) { return _Add<Panel>(elements); }

    // for internal use to avoid casting the result
    private protected T _Add<T>(params GraphObject[] elements) where T : Panel
    {
        // This only reports the error. If Trace.Error returns, the Length access that follows
        // fails on the null array.
        if (elements == null) Trace.Error("Can't add null to a Panel");
        for (int i = 0; i < elements.Length; i++)
        {
            InsertAt(_Elements.Count, elements[i]);
        }
        return this as T;
    }

    /// <summary>
    /// Adds an enumeration of GraphObjects as <see cref="Elements">elements</see>
    /// of this panel.
    /// This method returns the same Panel.
    /// </summary>
    /// <param name="elements">
    /// An enumeration of zero or more GraphObjects to add.
    /// </param>
    /// <returns>The same Panel.</returns>
    /// <remarks>
    /// This method adds each of the elements to the end of the <see cref="Elements"/> collection.
    /// </remarks>
    /// <seealso cref="Elements"/>
    /// <seealso cref="InsertAt"/>
    public Panel Add(IEnumerable<GraphObject> elements) { return _Add<Panel>(elements); }

    private protected T _Add<T>(IEnumerable<GraphObject> elements) where T : Panel
    {
        if (elements == null) Trace.Error("Can't add null to a Panel");
        foreach (GraphObject it in elements)
        {
            InsertAt(_Elements.Count, it);
        }
        return this as T;
    }

    /// <summary>
    /// Adds one or more RowDefinitions to a Table panel
    /// and returns the same Panel.
    /// </summary>
    /// <param name="rows">
    /// An array of zero or more <see cref="RowDefinition"/>s to add.
    /// </param>
    /// <returns>The same Panel.</returns>
    /// <remarks>
    /// <para>
    /// This panel must be a <see cref="Type"/> of <see cref="PanelLayoutTable"/>.
    /// </para>
    /// <para>
    /// Each <see cref="RowDefinition"/> will be added by <see cref="Panel.GetRowDefinition"/>.
    /// </para>
    /// </remarks>
    public Panel Add(params RowDefinition[] rows) { return _Add<Panel>(rows); }

    private protected T _Add<T>(params RowDefinition[] rows) where T : Panel
    {
        if (rows == null) Trace.Error("Can't add null to a Panel");
        // Each definition is copied into this panel's own definition at the same index. The
        // objects passed in are not kept.
        if (_Type == PanelLayoutTable.Instance && rows != null)
        {
            foreach (var r in rows)
            {
                var rd = GetRowDefinition(r.Row);
                if (rd != null) rd.CopyFrom(r);
            }
        }
        else
        {
            Trace.Error("A RowDefinition can only be added to a Table Panel, not to: " + this);
        }
        return this as T;
    }

    /// <summary>
    /// Adds one or more ColumnDefinitions to a Table panel
    /// and returns the same Panel.
    /// </summary>
    /// <param name="cols">
    /// An array of zero or more <see cref="ColumnDefinition"/>s to add.
    /// </param>
    /// <returns>The same Panel.</returns>
    /// <remarks>
    /// <para>
    /// This panel must be a <see cref="Type"/> of <see cref="PanelLayoutTable"/>.
    /// </para>
    /// <para>
    /// Each <see cref="ColumnDefinition"/> will be added by <see cref="Panel.GetColumnDefinition"/>.
    /// </para>
    /// </remarks>
    public Panel Add(params ColumnDefinition[] cols) { return _Add<Panel>(cols); }

    private protected T _Add<T>(params ColumnDefinition[] cols) where T : Panel
    {
        if (cols == null) Trace.Error("Can't add null to a Panel");
        if (_Type == PanelLayoutTable.Instance && cols != null)
        {
            foreach (var c in cols)
            {
                var cd = GetColumnDefinition(c.Column);
                if (cd != null) cd.CopyFrom(c);
            }
        }
        else
        {
            Trace.Error("A ColumnDefinition can only be added to a Table Panel, not to: " + this);
        }
        return this as T;
    }

    /// <summary>
    /// This helpful function is used because you cannot index an <see cref="Elements"/> enumeration.
    /// </summary>
    /// <param name="idx">
    /// An integer index; usually an item index when a <see cref="Panel.Data">Data</see> property is set.
    /// </param>
    /// <returns>
    /// A <see cref="GraphObject"/>, usually a <see cref="Panel"/>.
    /// </returns>
    public GraphObject Elt(int idx)
    {
        return _Elements[idx];
    }

    /// <summary>
    /// Insert a <see cref="GraphObject"/> before a specified position in the
    /// panel's <see cref="Elements">Elements</see>
    /// collection of visual elements.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="element">
    /// This <see cref="GraphObject"/> must not be a <see cref="Part"/>.
    /// Furthermore, it must not be this <see cref="Panel">Panel</see>, nor already
    /// contain this Panel (don't introduce a cycle in the visual tree),
    /// nor already belong to a different <see cref="Panel"/> (check it's
    /// <see cref="GraphObject.Panel"/> property).
    /// A null element is ignored.
    /// </param>
    /// <remarks>
    /// <para>
    /// If <paramref name="index"/> is zero, this effectively adds the
    /// element at the beginning of the <see cref="Elements"/> collection,
    /// such that the element will be drawn underneath any other existing
    /// elements in the collection.  If <paramref name="index"/> is, instead, the number of
    /// elements in this same collection, this method is equivalent to
    /// <see cref="Add(GraphObject[])"/>.
    /// </para>
    /// <para>
    /// After being inserted, the <paramref name="element"/>'s <see cref="GraphObject.Panel"/>
    /// property will refer to this Panel.
    /// </para>
    /// <para>
    /// If <paramref name="element"/> is already in this Panel's
    /// <see cref="Elements"/> collection, it is moved to the new position.
    /// </para>
    /// </remarks>
    public void InsertAt(int index, GraphObject element)
    {
        if (element == null) return;

        if (element is Part)
        {
            Trace.Error("Cannot add a Part to a Panel: " + element + "; use a Panel instead");
        }

        // Adding a panel that contains this one would create a cycle in the visual tree.
        if (this.Equals(element) || IsContainedBy(element))
        {
            if (this.Equals(element))
                Trace.Error("Cannot make a Panel contain itself: " + ToString());
            Trace.Error("Cannot make a Panel indirectly contain itself: " + ToString() + " already contains " + element.ToString());
        }

        var elementPanel = element.Panel;
        if (elementPanel != null && !elementPanel.Equals(this))
        {
            Trace.Error("Cannot add a GraphObject that already belongs to another Panel to this Panel: " +
                          element.ToString() + ", already contained by " + elementPanel.ToString() +
                          ", cannot be shared by this Panel: " + ToString());
        }

        if (_Type == PanelLayoutGrid.Instance && !(element is Shape))
        {
            Trace.Error("Can only add Shapes to a Grid Panel, not: " + element);
        }

        if (_Type == PanelLayoutGraduated.Instance && !(element is Shape) && !(element is TextBlock))
        {
            Trace.Error("Can only add Shapes or TextBlocks to a Graduated Panel, not: " + element);
        }

        element.Panel = this;
        // _Part is cleared so the element finds its Part again through its new parent.
        element._Part = null;

        if (ItemList != null)
        {
            // In an item panel, only elements that are Panels can carry item data.
            var d = (element as Panel)?.Data;
            if (d != null)
            {
                if (_ItemElementMap == null) _ItemElementMap = new Dictionary<object, Panel>();
                _ItemElementMap[d] = element as Panel;
            }
        }

        var els = _Elements;
        GraphObject obj;
        int oldidx = -1;
        if (elementPanel == this)
        {
            int elemidx = -1;
            var len = _Elements.Count;
            for (var i = 0; i < len; i++)
            {
                if (_Elements[i] == element)
                {
                    elemidx = i;
                    break;
                }
            }

            if (elemidx != -1)
            {
                // Moving an element onto its own index, or moving the last element to the end,
                // changes nothing. These return before any invalidation or event.
                if (elemidx == index) return;
                if (elemidx + 1 >= els.Count && index >= els.Count) return;
                else
                {
                    els.RemoveAt(elemidx);
                    oldidx = elemidx;
                }
            }
            else Trace.Error("element " + element + " has panel " + elementPanel + " but is not contained by it.");
        }
        // An out-of-range index means "append".
        if (index < 0 || index > els.Count) index = els.Count;
        els.Insert(index, element);
        Part part;
        // Inserting at the front, or inserting a main element, can change which element
        // FindMainElement returns.
        if (index == 0 || element.IsPanelMain)
        {
            this._TempMain = null;
        }
        if (!InvalidMeasure) this.InvalidateMeasure();
        element.InvalidateMeasure();

        if (element.PortId != null)
        {
            HasNamedPorts = true;
        }
        else
        {
            obj = element;
            var pan = obj as Panel;
            if (pan != null && pan.HasNamedPorts)
            {
                HasNamedPorts = true;
            }
        }

        // A new element can change the tick marks of a Graduated panel, so the cached intervals
        // are dropped.
        GraduatedIntervals = null;

        // Elements added to a disabled panel are told they are disabled.
        if (!IsEnabledElement())
        {
            _WalkIsEnabled(element, false);
        }

        part = Part;
        if (part != null)
        {
            part.ClearNameMap();
            // The name map and the miter cache of the Part go stale once the tree changes.
            part.ResetMaxMiter();  // might change this panel's MiterLimit

            if (HasNamedPorts)
            {
                var node = part as Node;
                if (node != null)
                {
                    node.HasNamedPorts = true;
                }
            }

            if (part.HasNamedPorts)
            {
                var node = part as Node;
                if (node != null)
                {
                    node._Ports = null;
                }
            }
            var diag = Diagram;
            // During undo or redo, the change event is not raised again. Everything above has
            // already run, so the visual state is still updated.
            if (diag != null && diag.UndoManager.IsUndoingRedoing) return;
            if (oldidx != -1)
            {
                // A move within this panel is recorded as a Remove followed by an Insert, so undo
                // can restore the old position.
                part.RaiseChangedEvent(ChangeType.Remove, "Elements", this, element, null, oldidx, null);
            }
            part.RaiseChangedEvent(ChangeType.Insert, "Elements", this, null, element, null, index);
        }
    }

    internal bool HasNamedPorts
    {
        get
        {
            return (_Flags & PanelFlags.NamedPorts) != PanelFlags.None;
        }
        set
        {
            // Toggles the flag only when the stored value differs from the requested one.
            if ((_Flags & PanelFlags.NamedPorts) != PanelFlags.None != value)
                _Flags ^= PanelFlags.NamedPorts;
        }
    }

    /// <summary>
    /// Gets or sets whether this panel contains bindings whose <see cref="Binding.SourceName"/> is "/".
    /// </summary>
    internal bool UplevelBindings
    {
        get { return (_Flags & PanelFlags.UplevelBindings) != PanelFlags.None; }
        private protected set
        {
            if (value) _Flags |= PanelFlags.UplevelBindings;
            else _Flags &= ~PanelFlags.UplevelBindings;
        }
    }

    // this copies the element without setting transactional information or notifying changed listeners
    private protected void CopyInsert(GraphObject element)
    {
        element.Panel = this;
        element._Part = null;
        var els = _Elements;
        var count = els.Count;
        els.Insert(count, element);
        var part = Part;
        if (part != null)
        {
            part.ClearNameMap();
            if (element.PortId != null && part is Node)
            {
                part.HasNamedPorts = true;
            }
            var diag = Diagram;
            if (diag != null && diag.UndoManager.IsUndoingRedoing) return;
            part.RaiseChangedEvent(ChangeType.Insert, "Elements", this, null, element, null, count);
        }
    }

    /// <summary>
    /// Remove a GraphObject from this panel
    /// by searching for it in the panel's <see cref="Elements"/>.
    /// </summary>
    /// <param name="element"></param>
    /// <remarks>
    /// Any links connected to ports that get removed will also be removed from the model.
    /// </remarks>
    public void Remove(GraphObject element)
    {
        // This reports an error for null, but if Trace.TypeError returns, the method goes on to
        // find nothing and does nothing.
        if (element == null) Trace.TypeError("null", typeof(GraphObject), "Panel.Remove:element");

        var els = _Elements;
        var len = els.Count;
        var index = -1;
        for (var i = 0; i < len; i++)
        {
            if (els[i] == element)
            {
                index = i;
                break;
            }
        }
        if (index != -1) InternalRemove(index, true);
    }

    /// <summary>
    /// Remove the element at the given index in the panel's <see cref="Elements"/>.
    /// </summary>
    /// <param name="idx"></param>
    /// <remarks>
    /// Any links connected to ports that get removed will also be removed from the model.
    /// </remarks>
    public void RemoveAt(int idx)
    {
        // Both Remove and RemoveAt remove connected links (removelinks is true).
        if (idx >= 0) InternalRemove(idx, true);
    }

    internal void InternalRemove(int index, bool removelinks=false)
    {
        var els = _Elements;
        var obj = els[index];
        obj._Part = null;
        obj.Panel = null;
        if (_ItemElementMap != null)
        {
            // When the item map exists, only a removed Panel can carry item data.
            var d = (obj as Panel)?.Data;
            if (d != null) _ItemElementMap.Remove(d);
        }
        els.RemoveAt(index);
        // The flag is cleared first so that InvalidateMeasure's early return cannot skip this
        // call.
        InvalidMeasure = false;
        InvalidateMeasure();
        if (_TempMain == obj) _TempMain = null;

        GraduatedIntervals = null;

        var part = Part;
        if (part != null)
        {
            part.ClearNameMap();
            part.ResetMaxMiter();  // might change this panel's MiterLimit
            part.InvalidateAdornments();
            var node = part as Node;
            if (node != null)
            {
                var pan = obj as Panel;
                if (pan != null)
                {
                    // Every object in the removed subtree may be a port, so each one is
                    // unregistered from the node.
                    pan.WalkVisualTreeFrom(pan, (panel, x) => { node.InternalRemovePort(x, removelinks); });
                }
                else
                {
                    node.InternalRemovePort(obj, removelinks);
                }
            }
            var diag = Diagram;
            if (diag != null && diag.UndoManager.IsUndoingRedoing) return;
            part.RaiseChangedEvent(ChangeType.Remove, "Elements", this, obj, null, index, null);
        }
    }

    // 'RowDefs' - a SortedDictionary<int, RowDefinition> associating Row index to RowDefinition
    internal SortedDictionary<int, RowDefinition> RowDefs
    {
        get
        {
            // Reading RowDefs always creates the table settings. RowCount and ColumnCount test for
            // null first so that a plain read does not allocate them.
            if (_TablePanelSettings == null) _TablePanelSettings = new TablePanelSettings();
            return _TablePanelSettings._RowDefs;
        }
    }

    /// <summary>
    /// Gets the number of rows that there have defined via <see cref="GetRowDefinition(int)"/>.
    /// </summary>
    /// <value>An integer &gt;= 0.</value>
    /// <remarks>
    /// <para>
    /// RowDefinitions currently only have meaning for Table <see cref="Panel">Panels</see>.
    /// </para>
    /// </remarks>
    public int RowCount
    {
        get { return _TablePanelSettings == null ? 0 : RowDefs.Count; }
    }

    /// <summary>
    /// This method will get an existing <see cref="RowDefinition"/> or create a new one with its <see cref="RowDefinition.Row"/>
    /// set to the given value.
    /// </summary>
    /// <param name="idx">a non-negative integer index</param>
    /// <returns>A RowDefinition corresponding to the argument.</returns>
    /// <remarks>
    /// <para>
    /// RowDefinitions currently only have meaning for Table <see cref="Panel">Panels</see>.
    /// </para>
    /// <para>
    /// This method deals with non-existent rows gracefully, in that it returns an newly created RowDefinition
    /// if there was not a preexisting one at the given index.
    /// </para>
    /// </remarks>
    public virtual RowDefinition GetRowDefinition(int idx)
    {
        if (idx < 0) Trace.RangeError(idx, ">= 0", "Panel.GetRowDefinition:idx");

        // dictionary maps row indices to RowDefinitions
        var defs = RowDefs;
        if (!defs.TryGetValue(idx, out RowDefinition rd))
        {
            rd = new RowDefinition() { Row = idx };
            rd.Panel = this;  // tell panel that holds this Row
            defs[idx] = rd;
            // A newly created definition raises an Insert change, so undo can remove it with
            // RestoreRowDefinition.
            RaiseChangedEvent(ChangeType.Insert, "Rowdefs", this, null, rd, null, idx);
        }
        return rd;
    }

    /// <summary>
    /// This method removes an existing <see cref="RowDefinition"/> according to its <see cref="RowDefinition.Row"/> value.
    /// </summary>
    /// <param name="idx">a non-negative integer index</param>
    /// <remarks>
    /// <para>
    /// RowDefinitions currently only have meaning for Table <see cref="Panel">Panels</see>.
    /// </para>
    /// </remarks>
    public void RemoveRowDefinition(int idx)
    {
        if (idx < 0) Trace.RangeError(idx, ">= 0", "Panel.RemoveRowDefinition:idx");
        if (RowCount == 0) return;

        var defs = RowDefs;
        RowDefinition rd;
        if (defs.TryGetValue(idx, out rd))
        {
            defs.Remove(idx);
            RaiseChangedEvent(ChangeType.Remove, "Rowdefs", this, rd, null, idx, null);
            InvalidateMeasure();
        }
    }

    /// <summary>
    /// Undo and redo use this to reinstate or drop a definition without raising a change event. A
    /// null row means remove.
    /// </summary>
    internal void RestoreRowDefinition(int idx, RowDefinition row)
    {
        var defs = RowDefs;
        if (idx < 0) return;
        if (row == null)
        {
            defs.Remove(idx);
        }
        else
        {
            defs[idx] = row;
        }
        InvalidateMeasure();
    }

    internal SortedDictionary<int, ColumnDefinition> ColDefs
    {
        get
        {
            if (_TablePanelSettings == null) _TablePanelSettings = new TablePanelSettings();
            return _TablePanelSettings._ColDefs;
        }
    }

    /// <summary>
    /// Gets the number of columns that there have defined via <see cref="GetColumnDefinition(int)"/>.
    /// </summary>
    /// <value>An integer &gt;= 0.</value>
    /// <remarks>
    /// <para>
    /// ColumnDefinitions currently only have meaning for Table <see cref="Panel">Panels</see>.
    /// </para>
    /// </remarks>
    public int ColumnCount
    {
        get { return _TablePanelSettings == null ? 0 : ColDefs.Count; }
    }

    /// <summary>
    /// This method will get an existing <see cref="ColumnDefinition"/> or create a new one
    /// with its <see cref="ColumnDefinition.Column"/>
    /// set to the given value.
    /// </summary>
    /// <param name="idx">a non-negative integer index</param>
    /// <returns>A ColumnDefinition corresponding to the argument.</returns>
    /// <remarks>
    /// <para>
    /// ColumnDefinition currently only have meaning for Table <see cref="Panel">Panels</see>.
    /// </para>
    /// <para>
    /// This method deals with non-existent columns gracefully, in that it returns an newly created ColumnDefinition
    /// if there was not a preexisting one at the given index.
    /// </para>
    /// </remarks>
    public virtual ColumnDefinition GetColumnDefinition(int idx)
    {
        if (idx < 0) Trace.RangeError(idx, ">= 0", "Panel.GetColumnDefinition:idx");

        // dictionary maps column indices to ColumnDefinitions
        var defs = ColDefs;
        if (!defs.TryGetValue(idx, out ColumnDefinition cd))
        {
            cd = new ColumnDefinition() { Column = idx };
            cd.Panel = this;  // tell panel that holds this Column
            defs[idx] = cd;
            RaiseChangedEvent(ChangeType.Insert, "Coldefs", this, null, cd, null, idx);
        }
        return cd;
    }

    /// <summary>
    /// This method removes an existing <see cref="ColumnDefinition"/> according to its <see cref="ColumnDefinition.Column"/> value.
    /// </summary>
    /// <param name="idx">a non-negative integer index</param>
    /// <remarks>
    /// <para>
    /// ColumnDefinition currently only have meaning for Table <see cref="Panel">Panels</see>.
    /// </para>
    /// </remarks>
    public void RemoveColumnDefinition(int idx)
    {
        if (idx < 0) Trace.RangeError(idx, ">= 0", "Panel.RemoveColumnDefinition:idx");
        if (ColumnCount == 0) return;

        var defs = ColDefs;
        ColumnDefinition cd;
        if (defs.TryGetValue(idx, out cd))
        {
            defs.Remove(idx);
            RaiseChangedEvent(ChangeType.Remove, "Coldefs", this, cd, null, idx, null);
            InvalidateMeasure();
        }
    }

    internal void RestoreColumnDefinition(int idx, ColumnDefinition col)
    {
        var defs = ColDefs;
        if (idx < 0) return;
        if (col == null)
        {
            defs.Remove(idx);
        }
        else
        {
            defs[idx] = col;
        }
        InvalidateMeasure();
    }
    // end of support for RowDefinitions and ColumnDefinitions in GraphObject panels

    /// <summary>
    /// Gets or sets the allowed sizing of defined <see cref="RowDefinition">rows</see>.
    /// </summary>
    /// <value>
    /// The default value is <see cref="Sizing.ProportionalExtra"/>.
    /// The value must be Sizing.ProportionalExtra or Sizing.None.
    /// </value>
    /// <seealso cref="ColumnSizing"/>
    public Sizing RowSizing
    {
        get { return _TablePanelSettings == null ? Sizing.ProportionalExtra : _TablePanelSettings._RowSizing; }
        set
        {
            var old = RowSizing;
            if (old != value)
            {
                if (Diagram.Debug && value != Sizing.ProportionalExtra && value != Sizing.None)
                {
                    Trace.Error("Panel.RowSizing must be Sizing.ProportionalExtra or Sizing.None, not: " + value);
                }
                if (_TablePanelSettings == null) _TablePanelSettings = new TablePanelSettings();
                _TablePanelSettings._RowSizing = value;
                InvalidateMeasure();
                RaiseChanged("RowSizing", old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the allowed sizing of defined <see cref="ColumnDefinition">columns</see>.
    /// </summary>
    /// <value>
    /// The default value is <see cref="Sizing.ProportionalExtra"/>.
    /// The value must be Sizing.ProportionalExtra or Sizing.None.
    /// </value>
    /// <seealso cref="RowSizing"/>
    public Sizing ColumnSizing
    {
        get { return _TablePanelSettings == null ? Sizing.ProportionalExtra : _TablePanelSettings._ColumnSizing; }
        set
        {
            var old = ColumnSizing;
            if (old != value)
            {
                if (Diagram.Debug && value != Sizing.ProportionalExtra && value != Sizing.None)
                {
                    Trace.Error("Panel.ColumnSizing must be Sizing.ProportionalExtra or Sizing.None, not: " + value);
                }
                if (_TablePanelSettings == null) _TablePanelSettings = new TablePanelSettings();
                _TablePanelSettings._ColumnSizing = value;
                InvalidateMeasure();
                RaiseChanged("ColumnSizing", old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the index of the first row to be displayed, in the case where
    /// not all of the rows fit inside the panel.
    /// </summary>
    /// <value>
    /// Default value is zero.
    /// This value must be zero or greater.
    /// </value>
    public int TopIndex
    {
        get { return _TablePanelSettings == null ? 0 : _TablePanelSettings._TopIndex; }
        set
        {
            var old = TopIndex;
            if (old != value)
            {
                if (value < 0) Trace.RangeError(value, ">= 0", typeof(Panel), "TopIndex");
                if (_TablePanelSettings == null) _TablePanelSettings = new TablePanelSettings();
                _TablePanelSettings._TopIndex = value;
                InvalidateMeasure();
                RaiseChanged("TopIndex", old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the index of the first column to be displayed, in the case where
    /// not all of the columns fit inside the panel.
    /// </summary>
    /// <value>
    /// Default value is zero.
    /// This value must be zero or greater.
    /// </value>
    public int LeftIndex
    {
        get { return _TablePanelSettings == null ? 0 : _TablePanelSettings._LeftIndex; }
        set
        {
            var old = LeftIndex;
            if (old != value)
            {
                if (value < 0) Trace.RangeError(value, ">= 0", typeof(Panel), "LeftIndex");
                if (_TablePanelSettings == null) _TablePanelSettings = new TablePanelSettings();
                _TablePanelSettings._LeftIndex = value;
                InvalidateMeasure();
                RaiseChanged("LeftIndex", old, value);
            }
        }
    }

    /// <summary>
    /// This utility method finds the number of the table panel row for a local Y offset.
    /// </summary>
    /// <param name="y">
    /// The real number to use, usually obtained from a <see cref="Point.Y"/> value
    /// of a <see cref="Point"/> inside the panel.
    /// </param>
    /// <returns>
    /// The integral row number at that Y value.
    /// </returns>
    /// <remarks>
    /// <para>
    /// This panel must be a <see cref="Type"/> of <see cref="PanelLayoutTable"/>.
    /// </para>
    /// <para>
    /// A <paramref name="y"/> value less than zero will always return -1.
    /// </para>
    /// </remarks>
    public int FindRowForLocalY(double y)
    {
        if (y < 0) return -1;
        if (_Type != PanelLayoutTable.Instance) return -1;
        if (RowCount == 0) return -1;
        double ty = 0;
        int vidx = TopIndex;
        // Rows are enumerated in index order, adding up their total heights until y falls inside
        // one. Missing indexes are not counted, and when y is below every row the result is one
        // past the last key.
        foreach (var item in RowDefs)
        {
            vidx = item.Key;
            var rowdef = item.Value;
            ty += rowdef.TotalHeight;
            if (y < ty)
            {
                return vidx;
            }
            vidx++;
        }
        return vidx;
    }

    /// <summary>
    /// This utility method finds the number of the table panel column for a local X offset.
    /// </summary>
    /// <param name="x">
    /// The real number to use, usually obtained from a <see cref="Point.X"/> value
    /// of a <see cref="Point"/> inside the panel.
    /// </param>
    /// <returns>
    /// The integral column number at that X value.
    /// </returns>
    /// <remarks>
    /// <para>
    /// This panel must be a <see cref="Type"/> of <see cref="PanelLayoutTable"/>.
    /// </para>
    /// <para>
    /// A <paramref name="x"/> value less than zero will always return -1.
    /// </para>
    /// </remarks>
    public int FindColumnForLocalX(double x)
    {
        if (x < 0) return -1;
        if (_Type != PanelLayoutTable.Instance) return -1;
        if (ColumnCount == 0) return -1;
        var tx = 0.0;
        var hidx = LeftIndex;
        foreach (var item in ColDefs)
        {
            hidx = item.Key;
            var coldef = item.Value;
            tx += coldef.TotalWidth;
            if (x < tx)
            {
                return hidx;
            }
            hidx++;
        }
        return hidx;
    }

    // graduated panel properties

    /// <summary>
    /// Gets the point for a graduated scale tick number in panel coordinates.
    /// </summary>
    /// <param name="val">A number within the graduated panel's <see cref="GraduatedMin"/> and <see cref="GraduatedMax"/> values.</param>
    /// <value>A <see cref="Point"/>.</value>
    /// <remarks>
    /// <para>
    /// If this panel is not a graduated panel, this method returns <code>new Point(NaN, NaN)</code>.
    /// </para>
    /// <para>
    /// If the <paramref name="val">tick</paramref> value is not within the <see cref="GraduatedMin">GraduatedMin</see> and
    /// <see cref="GraduatedMax">GraduatedMax</see> bounds, this will cap the point at those.
    /// </para>
    /// </remarks>
    public Point GraduatedPointForValue(double val)
    {
        if (_Type != PanelLayoutGraduated.Instance) return new Point(double.NaN, double.NaN);
        // The value is clamped to the range. The path fraction is then (val - min) / range, so for
        // example 25 on a 0..100 scale is 0.25 of the way along the main shape's path.
        val = Math.Min(Math.Max(val, GraduatedMin), GraduatedMax);
        // This assumes the main element of a Graduated panel is a Shape with a geometry. InsertAt
        // allows only Shapes and TextBlocks here.
        var p = FindMainElement() as Shape;
        var g_pa = p.Geometry;
        var pt = g_pa.GetPointAlongPath((val - GraduatedMin) / GraduatedRange);
        return p.Transform.TransformPoint(pt);
    }

    /// <summary>
    /// Returns the graduated scale tick number for a point in panel coordinates.
    /// </summary>
    /// <param name="pt"></param>
    /// <value>A number between the graduated panel's <see cref="GraduatedMin"/> and <see cref="GraduatedMax"/> values, or NaN if the panel is not a graduated <see cref="Type"/>.</value>
    /// <remarks>
    /// <para>
    /// If this panel is not a graduated panel, this method returns NaN.
    /// </para>
    /// </remarks>
    public double GraduatedValueForPoint(Point pt)
    {
        if (_Type != PanelLayoutGraduated.Instance) return double.NaN;
        var p = FindMainElement() as Shape;
        pt = p.Transform.InvertedTransformPoint(pt);
        // The inverse of GraduatedPointForValue. It is not clamped, so it depends on
        // GetFractionForPoint returning a value from 0 to 1.
        return p.Geometry.GetFractionForPoint(pt)*GraduatedRange + GraduatedMin;
    }

    /// <summary>
    /// Gets or sets a reference to a data value that is bound to by other data-bound elements.
    /// </summary>
    /// <value>
    /// A data value, usually non-primitive, such as an instance of a class or structure.
    /// The default value is null.
    /// Changes to this property raise a <b>Changed</b> event with a
    /// name of "Data".
    /// </value>
    /// <remarks>
    /// <para>
    /// When the Data value changes, all <see cref="Binding">bindings</see> on objects
    /// contained in this panel will be updated to refer to the new value.
    /// </para>
    /// </remarks>
    /// <seealso cref="Binding"/>
    public object Data
    {
        get { return _Data; }
        set
        {
            var old = _Data;
            if (old != value)
            {
                var isPart = this is Part && !(this is Adornment);
                // Bindings are frozen before the first data is set. FreezeBindings rejects a
                // template whose Data is already non-null, so this call must come before the
                // assignment.
                FreezeBindings();
                _Data = value;  // break link!
                var diag = Diagram;
                if (diag != null)
                {
                    if (isPart)
                    {
                        diag.PartManager.ReplaceBoundData(this, old, value);
                    }
                    else
                    {
                        // also remember in map of bound data to item elements
                        var pan = Panel;
                        // The parent item panel's map from data to element is kept in step, so
                        // FindItemPanelForData finds this panel under its new data.
                        if (pan != null && pan._ItemElementMap != null)
                        {
                            if (old != null) pan._ItemElementMap.Remove(old);
                            if (value != null) pan._ItemElementMap[value] = this;
                        }
                    }
                }
                RaiseChanged("Data", old, value);
                // During undo or redo, the bound properties are restored by their own recorded
                // changes, so bindings are not evaluated again.
                if (diag != null && diag.UndoManager.IsUndoingRedoing) return;
                if (value != null) UpdateTargetBindings();
            }
        }
    }

    /// <summary>
    /// Gets or sets the integral index of the data in <see cref="ItemList"/>.
    /// </summary>
    /// <value>
    /// The default value is -1.
    /// </value>
    /// <remarks>
    /// <para>
    /// Do not set this property unless you are creating item panels manually.
    /// It is automatically maintained for the item panels of an <see cref="ItemList"/>.
    /// </para>
    /// </remarks>
    public int ItemIndex
    {
        get { return _ItemIndex; }
        set
        {
            var old = _ItemIndex;
            if (old != value)
            {
                _ItemIndex = value;
                RaiseChanged("ItemIndex", old, value);
            }
        }
    }

    internal bool IsBindingPanel()
    {
        return _Bindings != null;
    }

    internal bool IsBindingPanelFrozen()
    {
        return _Bindings != null && _BindingsFrozen;
    }

    internal void FreezeBindings()
    {
        // freeze all Bindings, and make them more efficient
        var allbinds = _Bindings;
        // The first freeze builds the binding list. A second freeze returns at once, so a template
        // that has been frozen keeps its resolved bindings.
        if (allbinds == null) {
          if (Data != null) {
            Trace.Error("Template cannot have .Data be non-null: " + this);
          }
          _Bindings = allbinds = new List<Binding>();
          _BindingsFrozen = false;
        } else if (_BindingsFrozen) return;

        var srcbinds = new List<GraphObject>();
        // Collects every binding in the subtree into this panel's list. It marks which objects
        // bind two-way, and lets each named source object record the bindings that read from it.
        UplevelBindings = false;
        WalkVisualTreeFrom(this, (rootPanel, obj) =>
        {
            var binds = obj._Binds;
            if (binds != null)
            {
                obj.BindsTwoWay = false;
                for (var i = 0; i < binds.Count; i++)
                {
                    var bind = binds[i];
                    if (bind.Mode == BindingMode.TwoWay)
                    {
                        obj.BindsTwoWay = true;
                    }
                    var srcname = bind.SourceName;
                    if (srcname != null)
                    {
                        if (srcname == "/")
                        {
                            (rootPanel as Panel).UplevelBindings = true;
                        }
                        var src = bind.FindSourceGraphObject(rootPanel as Panel, obj);
                        if (src != null)
                        {
                            srcbinds.Add(src);
                            if (src._Srcbinds == null) src._Srcbinds = new List<Binding>();
                            src._Srcbinds.Add(bind);
                        }
                    }
                    allbinds.Add(bind);
                }
            }
            var pan = obj as Panel;
            if (pan == null) return;
            if (pan.Type == PanelLayoutTable.Instance)
            {
                if (pan.RowCount > 0)
                {
                    foreach (var d in pan.RowDefs)
                    {
                        var rowdef = d.Value;
                        if (rowdef._Binds != null)
                        {
                            foreach (var bind in rowdef._Binds)
                            {
                                // Row and column definitions are not GraphObjects, so their
                                // bindings point at the definition and record kind 2 for rows and
                                // 1 for columns, plus the index. UpdateTargetBindings uses these
                                // to find the definition again in each copy.
                                bind._TargetElement = rowdef;
                                bind._TargetKind = 2;
                                bind._TargetArg = rowdef.Row;
                                allbinds.Add(bind);
                            }
                        }
                    }
                }
                if (pan.ColumnCount > 0)
                {
                    foreach (var d in pan.ColDefs)
                    {
                        var coldef = d.Value;
                        if (coldef._Binds != null)
                        {
                            foreach (var bind in coldef._Binds)
                            {
                                bind._TargetElement = coldef;
                                bind._TargetKind = 1;
                                bind._TargetArg = coldef.Column;
                                allbinds.Add(bind);
                            }
                        }
                    }
                }
            }
        });

        // An object that serves as a named source also receives those bindings and is marked as
        // two-way, so its property changes flow on to the targets.
        foreach (var it in srcbinds)
        {
            var src = it;
            if (src._Srcbinds != null)
            {
                src.BindsTwoWay = true;
                foreach (var bind in src._Srcbinds)
                {
                    if (src._Binds == null) src._Binds = new List<Binding>();
                    src._Binds.Add(bind);
                }
            }
            src._Srcbinds = null;
        }

        foreach (var it in allbinds)
        {
            // resolve each Binding's target element into a TargetId and cache its target PropertyInfo
            var targetobj = it._TargetElement;
            if (targetobj != null)
            {
                it._TargetElement = null;
                it.TargetPropertyInfo = null;
                var targetprop = it.TargetProperty;
                // A target such as "Name.Prop" is moved to the element named Name, with the target
                // property Prop. The lookup is done once, here.
                var dotindex = targetprop.IndexOf(".");
                if(dotindex > 0)
                {
                    var panelTarget = targetobj as Panel;
                    if (panelTarget != null)
                    {
                        var foundobjname = targetprop.Substring(0, dotindex);
                        var subtargetprop = targetprop.Substring(dotindex + 1);
                        var foundobj = panelTarget.FindElement(foundobjname);
                        if (foundobj != null)
                        {
                            targetobj = foundobj;
                            it.TargetProperty = subtargetprop;
                        }
                        else Trace.Debug("Warning: unable to find GraphObject named \"" + foundobjname + "\" for Binding: " + it);
                    }
                }
                if (targetobj is RowDefinition || targetobj is ColumnDefinition || targetobj is GraphObject)
                {
                    var rd = targetobj as RowDefinition;
                    if (rd != null)
                    {
                        // Targets are recorded by hash code, and the panel or element is stamped
                        // with the same value as its _BindingId. Copies keep that id, so FindId
                        // can find the matching object in each copied tree.
                        var h = rd.Panel.GetHashCode();
                        it.TargetId = h;
                        rd.Panel._BindingId = it.TargetId;
                    }
                    else
                    {
                        var cd = targetobj as ColumnDefinition;
                        if (cd != null)
                        {
                            var h = cd.Panel.GetHashCode();
                            it.TargetId = h;
                            cd.Panel._BindingId = it.TargetId;
                        }
                        else
                        {
                            var go = targetobj as GraphObject;
                            if (go != null)
                            {
                                var h = go.GetHashCode();
                                it.TargetId = h;
                                go._BindingId = it.TargetId;
                            }
                        }
                    }
                    var targetprop2 = it.TargetProperty;
                    // skip property names starting with an underscore
                    if (targetprop2.Length > 0 && targetprop2[0] != '_')
                    {
                        var propInfo = targetobj.GetType().GetProperty(targetprop2);
                        if (propInfo != null)
                        {
                            it.TargetPropertyInfo = propInfo;
                        }
                    }
                }
                else Trace.Error("Unknown type of binding target: " + targetobj);
            }
        }
        _BindingsFrozen = true;
        var parpan = this as Part;
        if (parpan != null) {
          if (parpan.IsNodeLike()) {
            parpan.EnsureBounds();
          }
          // The warning is given at most once per process, because the flag is static.
          if (!_WarnedAboutNoElementsInTemplate) {
            WalkVisualTreeFrom(this, (rootObj, obj) =>
            {
              var pan = obj as Panel;
              if (pan == null) return;
              if (pan.Type == PanelLayoutAuto.Instance ||
                    pan.Type == PanelLayoutSpot.Instance ||
                  pan.Type == PanelLayoutGraduated.Instance) {
                if (pan.Elements.Count() <= 1 && !(obj is Part)) {  // it's ok for an auto-sized Part to have a single element!
                  var anybinds = false;  // a single element is ok for an item-list panel
                  if (pan.Elements.Count() == 1) {
                    anybinds = pan.ItemList != null;
                    if (!anybinds) {
                      foreach (var b in allbinds) {
                       if (b.TargetProperty == "ItemList") anybinds = true;
                      }
                    }
                  }
                  if (!anybinds) {
                    Trace.Debug("Auto, Spot, or Graduated Panel should not have zero or one elements: " + obj + " in " + rootObj);
                    _WarnedAboutNoElementsInTemplate = true;  // warn at most only once
                  }
                }
              }
            });
          }
        }
    }
    
    /// <summary>
    /// Make a deep copy of this Panel and all of its <see cref="Elements"/>.
    /// </summary>
    /// <param name="freeze">
    /// If true, call <see cref="FreezeBindings">FreezeBindings</see> on the new copy.
    /// The default is false.
    /// </param>
    /// <returns>a new Panel that has a new copy of the elements of this panel,
    /// where all bindings have been re-created from the original panel</returns>
    public Panel CopyTemplate(bool freeze=false)
    {
        // Copy shares the binding lists and data, so each object's bindings are rebuilt and its
        // data cleared. This makes the copy an unfrozen template of its own.
        var cpy = (Panel)Copy();
        cpy.WalkVisualTree(obj =>
        {
            var panel = obj as Panel;
            if (panel != null)
            {
                panel._Bindings = null;
                panel._Data = null;
            }
            var lst = obj._Binds;
            if (lst != null)
            {
                obj._Binds = null;
                lst.ForEach(b =>
                {
                    obj.Bind(new Binding(b));
                }); // copy old version of Binding
            }
            var hash = obj._AnimationTriggers;
            if (hash != null)
            {
                obj._AnimationTriggers = null;
                foreach (var et in hash)
                {
                    obj.Trigger(et.Value.Copy());
                }
            }
        });
        if (freeze) cpy.FreezeBindings();
        return cpy;
    }

    /// <summary>
    /// Update all declared Bindings to set the "target" (by default, this) object's properties
    /// from the "source" object's properties.
    /// </summary>
    /// <param name="srcprop">
    /// The name of a property on the data object that has been modified
    /// and which should be used to set properties on the target object.
    /// The default is to update all bindable properties.
    /// </param>
    public virtual void UpdateTargetBindings(string srcprop="")
    {
        var binds = _Bindings;
        if (binds == null) return;
        foreach (var it in binds)
        {
            var bind = it;
            var sourceprop = bind.SourceProperty;
            // An empty srcprop updates everything. Otherwise only bindings on that source
            // property, or on the whole data object (an empty source property), are updated.
            if (srcprop != "" && sourceprop != "" && sourceprop != srcprop) continue;
            var targetprop = bind.TargetProperty;
            if (bind.Converter == null && targetprop == "") continue;
            object src = this.Data;
            string srcname = bind.SourceName;
            if (srcname != null)
            {
                // These special source names all start from this panel. "/", "." and ".." are
                // resolved again against the actual target object below, once it is known.
                if (srcname == "")
                {
                    src = this;
                }
                else if (srcname == "/")
                {
                    src = this;
                }
                else if (srcname == ".")
                {
                    src = this;
                }
                else if (srcname == "..")
                {
                    src = this;
                }
                else
                {
                    src = FindElement(srcname);
                    if (src == null)
                    {
                        Trace.Debug("Binding error: missing GraphObject named " + srcname + " in " + ToString());
                        continue;
                    }
                }
            }
            else
            {
                if (bind.IsToModel)
                {
                    var diag = Diagram;
                    if (diag == null)
                    {
                        continue;
                    }
                    src = diag.Model.SharedData;
                }
            }

            object targetobj = this;
            int targetid = bind.TargetId;
            if (targetid != -1)
            {  // The TargetId is set during FreezeBindings
                // A TargetId that is not in this copy's tree means the binding's target is missing
                // here, so it is skipped.
                targetobj = FindId(targetid);
                if (targetobj == null) continue;  // may have been inserted in template, but not in renderer
            }
            else if (bind._TargetElement != null)
            {  // The Target is a RowDefinition or ColumnDefinition
                targetobj = bind._TargetElement;
            }

            if (srcname == "/")
            {
                src = ((GraphObject)targetobj).Part;
            }
            else if (srcname == ".")
            {
                src = targetobj;
            }
            else if (srcname == "..")
            {
                src = ((GraphObject)targetobj).Panel;
            }

            // check whether the target is a row or column definition
            var kind = bind._TargetKind;
            if (kind != 0)
            {
                var targetpanel = targetobj as Panel;
                if (targetpanel == null) continue;
                if (kind == 1)
                {
                    targetobj = targetpanel.GetColumnDefinition(bind._TargetArg);
                }
                else if (kind == 2)
                {
                    targetobj = targetpanel.GetRowDefinition(bind._TargetArg);
                }
            }

            if (targetobj != null && src != null)
            {
                bind.UpdateTarget(targetobj, src);
            }
        }
    }

    /// <summary>
    /// Gets or sets an enumerable source of data.
    /// </summary>
    /// <value>
    /// A <see cref="IList"/> that is usually a <see cref="System.Collections.ObjectModel.ObservableCollection{T}">ObservableCollection&lt;T&gt;</see>.
    /// The default value is null.
    /// </value>
    /// <remarks>
    /// <para>
    /// If the value of this Panel's ItemList property is not null,
    /// there will be a one-to-one correspondence between an element of the collection
    /// and a sub-panel in the Panel's <see cref="Elements">collection of elements</see>.
    /// </para>
    /// <para>
    /// The type of each item in the this ItemList collection can be any non-null value.
    /// </para>
    /// <para>
    /// Also see <see cref="ItemTemplate"/> for documentation about what is necessary to
    /// create the Panel that represents each item of the ItemList collection.
    /// </para>
    /// </remarks>
    public IList ItemList
    {
        get { return _ItemList; }
        set
        {
            var old = _ItemList;
            // Setting the same list again still rebuilds the items when its contents no longer
            // match the item elements, for example after the list was changed in place.
            if (old != value || (value != null && IsItemListDifferent(value)))
            {
                var diag = Diagram;
                if (old != value)
                {
                    if (diag != null)
                    {
                        if (old != null) diag.PartManager.ForgetItemListPanel(this, diag);
                    }
                    _ItemList = value;
                    if (diag != null)
                    {
                        if (value != null) diag.PartManager.RememberItemListPanel(this);
                    }
                }
                RaiseChanged("ItemList", old, value);
                if (diag != null && diag.UndoManager.IsUndoingRedoing) return;
                // _RebuildItemElementsInternal is given both lists, but the code shown uses only
                // the new one.
                _RebuildItemElementsInternal(old, value);
            }
        }
    }

    public Panel FindItemPanelForData(object data)
    {
        // look up the map from Data value to sub-Panel
        if (data == null) return null;
        if (_ItemElementMap == null) return null;
        Panel foundpanel;
        if (_ItemElementMap.TryGetValue(data, out foundpanel))
          return foundpanel;
        return null;
    }

    private bool IsItemListDifferent(IList list)
    {
        // compare the data of the item elements with the items of the list
        var els = _Elements;
        var numels = els.Count;
        var numitems = list.Count;
        var idx = 0;
        GraphObject oel = null;
        // Skips the leading elements that are not item panels (those without data). What remains
        // must match the list one to one, in order.
        while (idx < numels)
        {
            oel = els[idx];
            var p = oel as Panel;
            if (p != null && p.Data != null) break;
            idx++;
            oel = idx < numels ? els[idx] : null;
        }
        if ((numels - idx) != numitems) return true;

        if (oel == null) return numitems > 0; // empty items list and non-empty items list is not the same.

        for (var i = 0; idx < numels && i < numitems; idx++, i++)
        {
            oel = els[idx];
            var panel = oel as Panel;
            if (panel == null || panel.Data != list[i]) return true;
        }

        return false;
    }

    // this determines where new AddItemElements elements will get inserted into the panel's collection of elements
    internal int KeepFirstItemElements()
    {
        if (_Type == PanelLayoutSpot.Instance || _Type == PanelLayoutAuto.Instance)
        {
            // A Spot or Auto panel keeps its first element, the main one, ahead of the items. A
            // Link panel keeps its leading main Shapes. A Table keeps a main TableRow or
            // TableColumn.
            return Math.Min(_Elements.Count, 1);
        }
        else if (_Type == PanelLayoutLink.Instance)
        {
            var els = _Elements;
            var len = els.Count;
            int idx = 0;
            while (idx < len)
            {
                GraphObject elt = els[idx];
                if (!(elt is Shape) || !elt.IsPanelMain) break;
                idx++;
            }
            return idx;
        }
        else if (_Type == PanelLayoutTable.Instance && _Elements.Count > 0)
        {  // skip a main TableRow or TableColumn panel
            var elt = _Elements[0];
            if (elt.IsPanelMain)
            {
                Panel panel = elt as Panel;
                if (panel != null && panel.IsTableRowCol())
                {
                    return 1;
                }
            }
            return 0;
        }
        return 0;
    }

    /// <summary>
    /// Build visual objects corresponding to the objects in <see cref="ItemList"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This method removes any existing item elements; it adds none if <see cref="ItemList"/> is null.
    /// </para>
    /// </remarks>
    public void RebuildItemElements()
    {
        var omitend = KeepFirstItemElements();

        while (_Elements.Count > omitend)
        {
            InternalRemove(_Elements.Count - 1, false);
        }
        _RebuildItemElementsInternal(null, ItemList);
    }

    private void _RebuildItemElementsInternal(IList olda, IList newa)
    {
        var keepend = KeepFirstItemElements();

        // A null or empty list removes every item element and keeps only the leading non-item
        // elements.
        if (newa == null || newa.Count == 0)
        {
            while (_Elements.Count > keepend)
            {
                InternalRemove(_Elements.Count - 1, false);
            }
            return;
        }

        if (_Elements.Count <= keepend)
        {
            var newsc = newa.Count;
            for (var i = 0; i < newsc; i++)
            {
                AddItemElement(newa[i], i, true);
            }
            return;
        }
        else
        {
            // Elements are reused in place where possible. If the data differs but the category
            // and template are the same, only Data is reassigned. If the template changes, the
            // element is replaced at the same position.
            var idx = keepend;
            for (var j = 0; j < newa.Count; j++)
            {
                var data = newa[j];
                var oldpanel = idx < _Elements.Count ? _Elements[idx] as Panel : null;
                if (oldpanel != null)
                {
                    if (oldpanel.Data != data)
                    {
                        // Are the two objects different?
                        var olditemtemplatecat = GetCategoryForItemData(oldpanel.Data, j);
                        var newitemtemplatecat = GetCategoryForItemData(data, j);
                        bool different = (newitemtemplatecat != olditemtemplatecat);
                        if (!different)
                        {
                            var oldtemplate = FindTemplateForItemData(oldpanel.Data, j, olditemtemplatecat);
                            var newtemplate = FindTemplateForItemData(data, j, newitemtemplatecat);
                            different = (oldtemplate != newtemplate);
                        }
                        if (different)
                        {
                            InternalRemove(idx, false);  // don't remove links!
                            AddItemElement(data, j, false);  // don't update ItemIndex
                        }
                        else
                        {
                            oldpanel.Data = data;
                        }
                    }
                }
                else
                {
                    AddItemElement(data, j, false);  // don't update ItemIndex
                }
                ++idx;
            }

            // any remaining old elements are removed
            while (idx < _Elements.Count)
            {
                InternalRemove(idx, false);  // don't remove links!
            }
        }

        _TempMain = null;
        // After the positions change, each item's Row or Column and its ItemIndex are renumbered
        // from the first item slot.
        UpdateTableIndexesStartingAt(keepend, 0);

        if (!InvalidMeasure)
        {
            InvalidateMeasure();
        }

        GraduatedIntervals = null;

        if (!IsEnabledElement())
        {
            _WalkIsEnabled(this, false);
        }

        // also update some properties in the Part itself
        var part = Part;
        if (part != null)
        {
            part.ClearNameMap();
            part.ResetMaxMiter();  // might change this panel's MiterLimit

            if (HasNamedPorts)
            {
                if (part is Node)
                {
                    part.HasNamedPorts = true;
                }
            }

            if (part.HasNamedPorts)
            {
                var node = part as Node;
                if (node != null)
                {
                    node._Ports = null;
                }
            }
        }
    }

    internal Panel AddItemElement(object data, int idx, bool updatesIndexes)
    {
        if (data == null) return null;
        if (idx < 0) return null;
        // first determine the item template
        var cat = GetCategoryForItemData(data, idx);
        var template = FindTemplateForItemData(data, idx, cat);
        if (template != null)
        {
            // Freezing the template first lets every copy share its resolved binding list instead
            // of resolving bindings per item.
            template.FreezeBindings();
            var cpy = template.Copy() as Panel;
            // If the copy has bindings to its Part ("/"), the enclosing binding panel is marked
            // too, so changes at that level reach the copy.
            if (cpy.UplevelBindings)
            {
                var bindpan = FindBindingPanel();
                if (bindpan != null)
                {
                    bindpan.UplevelBindings = true;
                }
            }
            if (_ItemElementMap == null) _ItemElementMap = new Dictionary<object, Panel>();
            _ItemElementMap[data] = cpy;
            // Item index 0 goes right after the leading non-item elements.
            var koff = idx + KeepFirstItemElements();
            InsertAt(koff, cpy);
            if (updatesIndexes)
            {
                // temporarily set the Data while updating the indexes
                cpy._Data = data;  // necessary to avoid calling Panel.UpdateTargetBindings
                UpdateTableIndexesStartingAt(koff, idx);
                cpy._Data = null;  // restore to original (null) Data value
            }
            cpy.Data = data;
            return cpy;
        }
        return null;
    }

    internal void RemoveItemElement(int idx)
    {
        if (idx < 0) return;
        var p = idx + KeepFirstItemElements();
        InternalRemove(p, true);
        UpdateTableIndexesStartingAt(p, idx);
    }

    private void UpdateTableIndexesStartingAt(int rowcol, int idx)
    {
        var els = _Elements;
        // i is the element's position, used as its Row or Column in a table. j is the item index,
        // which starts at idx.
        for (int i = rowcol, j = idx, len = els.Count; i < len; i++, j++)
        {
            var elt = els[i];
            var panel = elt as Panel;
            if (panel != null)
            {
                panel.InternalSetAllRowColumn(i, j);
            }
        }
    }

    private void InternalSetAllRowColumn(int rowcol, int idx)
    {
        if (_Type == PanelLayoutTableRow.Instance)
        {
            Row = rowcol;
        }
        else if (_Type == PanelLayoutTableColumn.Instance)
        {
            Column = rowcol;
        }
        ItemIndex = idx;
    }

    internal bool IsItemsPanel()
    {
        return _ItemList != null || _ItemTemplateMap != null;
    }

    /// <summary>
    /// Gets or sets a <see cref="Panel"/> to serve as an ItemTemplate.
    /// </summary>
    /// <value>A <see cref="Panel"/> that is not a <see cref="Part"/>.
    /// The default value is null.</value>
    /// <remarks>
    /// <para>
    /// The visual tree of this "template" <see cref="Panel"/> will be copied for each item
    /// of the <see cref="ItemList"/>.
    /// This is the entry for the "" (empty string) category in the <see cref="ItemTemplateMap"/>.
    /// </para>
    /// <para>
    /// Changes to this property will cause all of the item elements of the Panel to be
    /// deleted and for every item in the list, a corresponding element will be added to the Panel.
    /// </para>
    /// </remarks>
    public Panel ItemTemplate
    {
        // A map that exists but has no "" entry yields null.
        get { return _ItemTemplateMap == null ? null : (_ItemTemplateMap.TryGetValue("", out var t) ? t : null); }
        set
        {
            if (_ItemTemplateMap == null)
            {
                if (value == null) return;
                _ItemTemplateMap = new Dictionary<string, Panel>();
            }
            Panel old;
            if (!_ItemTemplateMap.TryGetValue("", out old) || old != value)
            {
                // With a null value and a map that already exists, value.IsPanelMain throws here.
                if (value is Part || value.IsPanelMain) Trace.Error("Panel.ItemTemplate must not be a Part or be Panel.IsPanelMain: " + value);
                _ItemTemplateMap[""] = value;
                RaiseChanged("ItemTemplate", old, value);
                var diag = Diagram;
                if (diag != null && diag.UndoManager.IsUndoingRedoing) return;
                RebuildItemElements();
            }
        }
    }

    /// <summary>
    /// Gets or sets the dictionary where a particular category, usually based upon the <see cref="Data">item's data</see>,
    /// maps to a visual tree of objects based on a <see cref="Panel"/>.
    /// </summary>
    /// <value>
    /// Default value is null.
    /// Changing this property also causes all of the item elements of the Panel to be deleted and rebuilt.
    /// </value>
    /// <remarks>
    /// <para>
    /// For each item in the ItemList, this Panel will get a matching
    /// visual element that is a Panel with its own visual tree.
    /// Each item element will be based on a copy of the Panel that is looked up as
    /// a value in this ItemTemplateMap dictionary.
    /// The key in this dictionary will be a category string, determined by
    /// the <see cref="ItemCategoryProperty"/> property.
    /// </para>
    /// <para>
    /// If the category that is desired is not found in the dictionary, the dictionary is searched for
    /// a "" (empty string) category.
    /// If none of the templates are found in any such lookup, this Panel will create a default Panel
    /// containing a TextBlock bound to the item data.
    /// </para>
    /// </remarks>
    public IDictionary<string, Panel> ItemTemplateMap
    {
        get { return _ItemTemplateMap; }
        set
        {
            var old = _ItemTemplateMap;
            if (old != value)
            {
                // The validation runs only in debug mode, and a null value makes the enumeration
                // throw.
                if (Diagram.Debug)
                {
                    foreach (var it in value)
                    {
                        var v = it.Value;
                        if (v is Part || v.IsPanelMain) Trace.Error("Template in Panel.ItemTemplateMap must not be a Part or be Panel.IsPanelMain: " + v);
                    }
                }
                _ItemTemplateMap = value;
                RaiseChanged("ItemTemplateMap", old, value);
                var diag = Diagram;
                if (diag != null && diag.UndoManager.IsUndoingRedoing) return;
                RebuildItemElements();
            }
        }
    }

    /// <summary>
    /// Gets or sets the name of a property of the item <see cref="Data"/> that is to be used
    /// to determine which item template is to be used for an item of the <see cref="ItemList"/>.
    /// </summary>
    /// <value>
    /// The default value of this property is the string "Category".
    /// </value>
    public string ItemCategoryProperty
    {
        get { return _ItemCategoryProperty; }
        set
        {
            var old = _ItemCategoryProperty;
            if (old != value)
            {
                _ItemCategoryProperty = value;
                RaiseChanged("ItemCategoryProperty", old, value);
            }
        }
    }

    private string GetCategoryForItemData(object itemdata, int idx)
    {
        if (itemdata == null) return "";
        var nameprop = _ItemCategoryProperty;
        if (nameprop == "") return "";
        // The cast fails for a category value that is not a string. A missing or null value picks
        // the "" category.
        return (string)ModelHelper.SafePropertyValue(itemdata, nameprop, ErrorMode.Throw) ?? "";
    }

    internal static bool _WarnedAboutNoItemTemplate=false;
    internal static Panel _DefaultItemTemplate=null;

    private Panel FindTemplateForItemData(object data, double idx, string cat)
    {
        // if category does not have a corresponding template, use the "" template
        var mapp = ItemTemplateMap;
        Panel template = null;
        if (mapp != null)
        {
            mapp.TryGetValue(cat, out template);
        }
        if (template == null)
        {
            if (mapp != null)
            {
                mapp.TryGetValue("", out template);
            }
            if (template == null)
            {
                // The fallback template is built and the warning given only once. Because
                // _DefaultItemTemplate is set inside this guard, it is shared by every panel after
                // that.
                if (!_WarnedAboutNoItemTemplate)
                {
                    _WarnedAboutNoItemTemplate = true;
                    Trace.Debug("No item template Panel found for category \"" + cat + "\" on " + this);
                    Trace.Debug("  Using default item template.");
                    var p = new Panel();
                    var t = new TextBlock();
                    t.Bind(new Binding("Text", "", ModelHelper.ToString));
                    p.Add(t);
                    _DefaultItemTemplate = p;
                }
                template = _DefaultItemTemplate;
            }
        }
        return template;
    }

    // atomic support
    internal bool IsAtomic 
    {
        get { return (_Flags & PanelFlags.Atomic) != PanelFlags.None; }
        set 
        { 
            var old = (_Flags & PanelFlags.Atomic) != PanelFlags.None;
            if (old != value)
            {
                _Flags ^= PanelFlags.Atomic;
                RaiseChanged("IsAtomic", old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets whether the main element of a Spot panel clips the other elements.
    /// </summary>
    /// <value>
    /// The default value is false.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// <para>
    /// Only Spot <see cref="Type"/> panels and Groups implement this property.
    /// </para>
    /// </remarks>
    public bool IsClipping 
    {
        get { return (_Flags & PanelFlags.Clipping) != PanelFlags.None; }
        set 
        {
            var old = (_Flags & PanelFlags.Clipping) != PanelFlags.None;
            if (old != value)
            {
                // This is only a warning. The flag is still set, but only Spot panels and Groups
                // act on it.
                if (Diagram.Debug && value && _Type != PanelLayoutSpot.Instance && !(this is Group))
                {
                    Trace.Warn("Panel.IsClipping set on non-Spot Panel: " + ToString());
                }
                _Flags ^= PanelFlags.Clipping;
                if (this is Group) this._ClipRect = null;
                InvalidateMeasure();
                RaiseChanged("IsClipping", old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets whether the layout mirrors the panel child elements and
    /// all of their attached panels vertically.
    /// </summary>
    /// <value>
    /// The default value is false.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// </remarks>
    public bool IsOpposite
    {
        get { return (_Flags & PanelFlags.Opposite) != PanelFlags.None; }
        set
        {
            var old = (_Flags & PanelFlags.Opposite) != PanelFlags.None;
            if (old != value)
            {
                _Flags ^= PanelFlags.Opposite;
                InvalidateMeasure();
                RaiseChanged("IsOpposite", old, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets whether this panel and its sub-elements are enabled.
    /// </summary>
    /// <value>
    /// The default value is true.
    /// </value>
    /// <remarks>
    /// <para>
    /// Changing this value notifies the EnabledChanged handlers of this panel and of its enabled sub-elements.
    /// </para>
    /// </remarks>
    public bool IsEnabled 
    {
        get { return (_Flags & PanelFlags.EnabledElement) != PanelFlags.None; }
        set 
        {
            var old = (_Flags & PanelFlags.EnabledElement) != PanelFlags.None;
            if (old != value)
            {
                // The walk happens only when the parent is enabled. Under a disabled parent, a
                // change here leaves the children's effective state as it was, so nothing is
                // walked.
                var canwalk = Panel == null || Panel.IsEnabledElement();
                _Flags ^= PanelFlags.EnabledElement;
                RaiseChanged("IsEnabled", old, value);
                var diag = Diagram;
                if (diag != null && diag.UndoManager.IsUndoingRedoing) return;
                if (canwalk) _WalkIsEnabled(this, value);
            }
        }
    }

    private void _WalkIsEnabled(GraphObject obj, bool value)
    {
        // Enabling does not enter sub-panels that are disabled themselves, because their subtrees
        // stay disabled. Disabling walks everything.
        if (obj.EnabledChanged != null) obj.EnabledChanged(obj, value);
        var panel = obj as Panel;
        if (panel != null)
        {
            var els = panel._Elements;
            for (int i = 0, len = els.Count; i < len; i++)
            {
                var elt = els[i];
                // don't walk into disabled panels
                if (value)
                {
                    var pan = elt as Panel;
                    if (pan != null && !pan.IsEnabled) continue;
                }
                _WalkIsEnabled(elt, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the name of an element in this Panel for <see cref="GraphObject.Alignment"/> use.
    /// </summary>
    /// <value>
    /// The default value is the empty string.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property provides a way to name an element of this panel for use as the focus of alignment,
    /// instead of the <see cref="FindMainElement">"main"</see> element.
    /// </para>
    /// <para>
    /// This property can also be set by a <see cref="Binding"/>.
    /// </para>
    /// </remarks>
    /// <seealso cref="GraphObject.Alignment"/>
    /// <seealso cref="GraphObject.Name"/>
    public string AlignmentFocusName
    {
        get { return _AlignmentFocusName; }
        set
        {
            var old = _AlignmentFocusName;
            if (old != value)
            {
                _AlignmentFocusName = value;
                InvalidateMeasure();
                RaiseChanged("AlignmentFocusName", old, value);
            }
        }
    }

    /// <summary>
    /// Declares several <see cref="Binding"/>s on this panel.
    /// </summary>
    /// <category>Data Binding</category>
    [Undocumented]
	public Panel Bind(params Binding[] bindings) { return _Bind<Panel>(bindings); }

    [Undocumented]
    public Panel Bind(IEnumerable<Binding> bindings) { return _Bind<Panel>(bindings); }

    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself.
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel Bind(string prop, TargetConversion conv = null, BackConversion backconv = null) { return _Bind<Panel>(prop, prop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself.
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel Bind(string prop, TargetConversion conv, SimpleConversion backconv) { return _Bind<Panel>(prop, prop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself.
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel Bind(string prop, SimpleConversion conv, BackConversion backconv = null) { return _Bind<Panel>(prop, prop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself.
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel Bind(string prop, SimpleConversion conv, SimpleConversion backconv) { return _Bind<Panel>(prop, prop, conv, backconv); }

    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself, two-way.
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindTwoWay(string prop, TargetConversion conv = null, BackConversion backconv = null) { return _BindTwoWay<Panel>(prop, prop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself, two-way.
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindTwoWay(string prop, TargetConversion conv, SimpleConversion backconv) { return _BindTwoWay<Panel>(prop, prop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself, two-way.
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindTwoWay(string prop, SimpleConversion conv, BackConversion backconv = null) { return _BindTwoWay<Panel>(prop, prop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself, two-way.
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindTwoWay(string prop, SimpleConversion conv, SimpleConversion backconv) { return _BindTwoWay<Panel>(prop, prop, conv, backconv); }

    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself, using the program's internal model parameter.
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindModel(string prop, TargetConversion conv = null, BackConversion backconv = null) { return _BindModel<Panel>(prop, prop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself, using the program's internal model parameter.
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindModel(string prop, TargetConversion conv, SimpleConversion backconv) { return _BindModel<Panel>(prop, prop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself, using the program's internal model parameter.
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindModel(string prop, SimpleConversion conv, BackConversion backconv = null) { return _BindModel<Panel>(prop, prop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself, using the program's internal model parameter.
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindModel(string prop, SimpleConversion conv, SimpleConversion backconv) { return _BindModel<Panel>(prop, prop, conv, backconv); }

    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel's element with its
    /// <see cref="GraphObject.Name">Name</see> equal to the second argument.
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <param name="elementSrcName"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindElement(string prop, TargetConversion conv = null, BackConversion backconv = null, string elementSrcName = "") { return _BindElement<Panel>(prop, prop, conv, backconv, elementSrcName); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel's element with its
    /// <see cref="GraphObject.Name">Name</see> equal to the second argument.
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <param name="elementSrcName"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindElement(string prop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "") { return _BindElement<Panel>(prop, prop, conv, backconv, elementSrcName); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel's element with its
    /// <see cref="GraphObject.Name">Name</see> equal to the second argument.
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <param name="elementSrcName"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindElement(string prop, SimpleConversion conv, BackConversion backconv = null, string elementSrcName = "") { return _BindElement<Panel>(prop, prop, conv, backconv, elementSrcName); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel's element with its
    /// <see cref="GraphObject.Name">Name</see> equal to the second argument.
    /// </summary>
    /// <param name="prop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <param name="elementSrcName"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindElement(string prop, SimpleConversion conv, SimpleConversion backconv, string elementSrcName = "") { return _BindElement<Panel>(prop, prop, conv, backconv, elementSrcName); }

    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself.
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel Bind(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) { return _Bind<Panel>(targetprop, sourceprop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself.
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel Bind(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) { return _Bind<Panel>(targetprop, sourceprop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself.
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel Bind(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) { return _Bind<Panel>(targetprop, sourceprop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself.
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel Bind(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) { return _Bind<Panel>(targetprop, sourceprop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself, two-way.
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindTwoWay(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) { return _BindTwoWay<Panel>(targetprop, sourceprop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself, two-way.
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindTwoWay(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) { return _BindTwoWay<Panel>(targetprop, sourceprop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself, two-way.
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) { return _BindTwoWay<Panel>(targetprop, sourceprop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself, two-way.
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) { return _BindTwoWay<Panel>(targetprop, sourceprop, conv, backconv); }

    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself, using the program's internal model parameter.
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindModel(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) { return _BindModel<Panel>(targetprop, sourceprop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself, using the program's internal model parameter.
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindModel(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) { return _BindModel<Panel>(targetprop, sourceprop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself, using the program's internal model parameter.
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindModel(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) { return _BindModel<Panel>(targetprop, sourceprop, conv, backconv); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel property to itself, using the program's internal model parameter.
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindModel(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) { return _BindModel<Panel>(targetprop, sourceprop, conv, backconv); }

    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel's element with its
    /// <see cref="GraphObject.Name">Name</see> equal to the second argument.
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <param name="elementSrcName"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindElement(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null, string elementSrcName = "") { return _BindElement<Panel>(targetprop, sourceprop, conv, backconv, elementSrcName); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel's element with its
    /// <see cref="GraphObject.Name">Name</see> equal to the second argument.
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <param name="elementSrcName"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindElement(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "") { return _BindElement<Panel>(targetprop, sourceprop, conv, backconv, elementSrcName); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel's element with its
    /// <see cref="GraphObject.Name">Name</see> equal to the second argument.
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <param name="elementSrcName"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindElement(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null, string elementSrcName = "") { return _BindElement<Panel>(targetprop, sourceprop, conv, backconv, elementSrcName); }
    /// <summary>
    /// Declares a <see cref="Binding"/> on a property name from the Panel's element with its
    /// <see cref="GraphObject.Name">Name</see> equal to the second argument.
    /// </summary>
    /// <param name="targetprop"></param>
    /// <param name="sourceprop"></param>
    /// <param name="conv"></param>
    /// <param name="backconv"></param>
    /// <param name="elementSrcName"></param>
    /// <returns></returns>
    [Undocumented]
    public Panel BindElement(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv, string elementSrcName = "") { return _BindElement<Panel>(targetprop, sourceprop, conv, backconv, elementSrcName); }

    [Undocumented]
    public Panel Set(string propertyname, object value) { return _Set<Panel>(propertyname, value); }
    [Undocumented]
    public Panel Set(Panel obj) { return _Set<Panel>(obj); }
    [Undocumented]
    public Panel Set(object props) { return _Set<Panel>(props); }
    [Undocumented]
    public Panel Apply(Action<Panel> func) { return _Apply<Panel>(func); }

    [Undocumented]
    public Panel Trigger(params AnimationTrigger[] triggers) { return _Trigger<Panel>(triggers); }
    [Undocumented]
    public Panel Trigger(IEnumerable<AnimationTrigger> triggers) { return _Trigger<Panel>(triggers); }
    [Undocumented]
    public Panel Trigger(string propertyName, (int? duration, Action<Animation> func, EasingFunction ease)? animationSettings = null, StartCondition? startCondition = null) { return _Trigger<Panel>(propertyName, animationSettings, startCondition); }
}
