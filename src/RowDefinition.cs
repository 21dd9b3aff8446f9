using System.Diagnostics;
using System.Reflection;
using Northwoods.Go.Models;
using Point = Avalonia.Point;
using Size = Avalonia.Size;



#pragma warning disable 0067
#nullable enable

namespace Northwoods.Go
{

    /// <summary>
    /// Describes layout information for a row in a <see cref="Panel"/>.
    /// </summary>
    /// <remarks>
    /// To take advantage of the extra layout features of a RowDefinition, you must explicitly
    /// set <see cref="Layout.LayoutConditions"/> to <see cref="LayoutCondition.All"/> (in JavaScript/TypeScript, set <b>go.LayoutConditions.All</b>).
    /// </remarks>
    public class RowDefinition
    {
        Panel? _Panel;

        internal int _Row;
        double _MinHeight = 0;
        double _MaxHeight = double.PositiveInfinity;
        double _Position;

        internal double _Height = double.NaN;
        Spot _Alignment = Spot.Default;
        Stretch _Stretch = Stretch.Default;
        Sizing _Sizing = Sizing.Default;
        Margin? _SeparatorPadding;
        Brush? _SeparatorStroke;
        double _SeparatorStrokeWidth = double.NaN;
        float[]? _SeparatorDashArray;
        Brush? _Background;
        bool _CoversSeparators;

        internal List<Binding>? _Binds;

        internal double _Actual;
        internal double _Measured;

        static RowDefinition? _CachedInstance;

        [Undocumented]
        public RowDefinition Copy()
        {
            RowDefinition rd = new RowDefinition();
            rd._Row = this._Row;
            rd._Height = this._Height;
            rd._MinHeight = this._MinHeight;
            rd._MaxHeight = this._MaxHeight;
            rd._Alignment = this._Alignment;
            rd._Actual = this._Actual;
            rd._Measured = this._Measured;
            rd._Position = this._Position;
            rd._Stretch = this._Stretch;
            rd._Sizing = this._Sizing;
            rd._SeparatorPadding = this._SeparatorPadding;
            rd._SeparatorStroke = this._SeparatorStroke;
            rd._SeparatorStrokeWidth = this._SeparatorStrokeWidth;
            rd._SeparatorDashArray = null;
            if (this._SeparatorDashArray != null)
            {
                rd._SeparatorDashArray = new float[this._SeparatorDashArray.Length];
                Array.Copy(this._SeparatorDashArray, rd._SeparatorDashArray, this._SeparatorDashArray.Length);
            }
            rd._Background = this._Background;
            rd._CoversSeparators = this._CoversSeparators;
            rd._Binds = this._Binds;
            return rd;
        }

        [Undocumented]
        public void CopyFrom(RowDefinition rd)
        {
            MinHeight = rd.MinHeight;
            MaxHeight = rd.MaxHeight;
            Height = rd.Height;
            Alignment = rd.Alignment;

            this.Stretch = rd.Stretch;
            this.Sizing = rd.Sizing;
            this._SeparatorPadding = rd.SeparatorPadding;
            SeparatorStroke = rd.SeparatorStroke;
            SeparatorStrokeWidth = rd.SeparatorStrokeWidth;
            _SeparatorDashArray = null;
            if (rd.SeparatorDashArray != null)
            {
                _SeparatorDashArray = new float[rd.SeparatorDashArray.Length];
                rd.SeparatorDashArray.CopyTo(_SeparatorDashArray, 0);
            }
            Background = rd.Background;
            CoversSeparators = rd.CoversSeparators;
            // The binding list is shared with the source row, not copied.
            this._Binds = rd._Binds;
        }

        [Undocumented]
        public override string ToString()
        {
            return "RowDefinition(" + this._Row.ToString() + ") #" + this.GetHashCode().ToString();
        }

        [Undocumented]
        public double ComputeEffectiveSpacing(int first)
        {
            double extraspaceheight = 0;
            Panel? panel = _Panel;
            if (this._Row != first)
            {
                Brush? stroke = this.SeparatorStroke;
                // A null stroke on the row falls back to the panel's default; with neither, no
                // stroke width is added.
                if (stroke == null && panel is not null) stroke = panel.DefaultRowSeparatorStroke;
                if (stroke?.Paint != null)
                {
                    double sw = this.SeparatorStrokeWidth;
                    // NaN means the width comes from the panel, or is zero when there is no panel.
                    if (double.IsNaN(sw))
                    {
                        if (panel is not null) sw = panel.DefaultRowSeparatorStrokeWidth;
                        else sw = 0;
                    }
                    extraspaceheight = sw;
                }
            }

            Margin? sepmarg = this._SeparatorPadding;
            // A null padding falls back to the panel default; with no panel, only the stroke width
            // is returned.
            if (sepmarg is null)
            {
                if (panel is not null) sepmarg = panel.DefaultSeparatorPadding;
                else return extraspaceheight;
            }
            return extraspaceheight + sepmarg.Value.Top;
        }

        [Undocumented]
        public double ComputeEffectiveSpacing()
        {
            double extraspaceheight = 0;
            Panel? panel = _Panel;
            int first = 0;
            // Only a table panel has its first row found by scanning RowDefs; for other panels,
            // row 0 is treated as first.
            if (panel is not null && ReferenceEquals(panel.Type, Northwoods.Go.PanelLayouts.PanelLayoutTable.Instance))
            {
                // see if there are any rows before this one
                foreach (KeyValuePair<int, RowDefinition> kvp in panel.RowDefs)
                {
                    RowDefinition rd = kvp.Value;
                    // Rows with zero actual height are skipped, so the first visible row draws no
                    // separator above it.
                    if (rd.ActualHeight == 0) continue;
                    // The first row that is not zero height becomes the one without a separator
                    // stroke; this relies on the enumeration order of RowDefs.
                    first = rd._Row;
                    break;
                }
            }
            if (this._Row != first)
            {
                Brush? stroke = this.SeparatorStroke;
                if (stroke == null && panel is not null) stroke = panel.DefaultRowSeparatorStroke;
                if (stroke?.Paint != null)
                {
                    double sw = this.SeparatorStrokeWidth;
                    if (double.IsNaN(sw))
                    {
                        if (panel is not null) sw = panel.DefaultRowSeparatorStrokeWidth;
                        else sw = 0;
                    }
                    extraspaceheight = sw;
                }
            }

            Margin? sepmarg = this._SeparatorPadding;
            if (sepmarg is null)
            {
                if (panel is not null) sepmarg = panel.DefaultSeparatorPadding;
                else return extraspaceheight;
            }
            return extraspaceheight + sepmarg.Value.Top + sepmarg.Value.Bottom;
        }

        /// <summary>
        /// Changes are reported only while the row belongs to a panel. After that, each binding
        /// pushes the new value back to the data of the nearest binding panel, unless the diagram
        /// skips source bindings.
        /// </summary>
        void _RaiseChanged(string pname, object? oldval, object? newval, object? oldparam = null, object? newparam = null)
        {
            Panel? panel = this._Panel;
            if (panel is null) return;
            panel.RaiseChangedEvent(Models.ChangeType.Property, pname, this, oldval, newval, oldparam, newparam);
            if (this._Binds != null)
            {
                Diagram? diagram = panel.Diagram;
                if (diagram is not null && !diagram.SkipsModelSourceBindings)
                {
                    Panel? bindingpanel = panel.FindBindingPanel();
                    if (bindingpanel is not null)
                    {
                        object? data = bindingpanel.Data;
                        if (data is not null)
                        {
                            foreach (Binding bind in this._Binds)
                            {
                                bind.UpdateSource(this, data, pname, bindingpanel);
                            }
                        }
                    }
                }
            }
        }


        // properties

        /// <summary>
        /// Gets and sets the <see cref="Panel"/> that uses this row definition.
        /// </summary>
        /// <remarks>
        /// The setter should only be used by the system.
        /// </remarks>
        public Panel? Panel
        {
            get { return this._Panel; }
            internal set { this._Panel = value; }
        }

        /// <summary>
        /// Gets and sets the value of this row's <see cref="Alignment"/>
        /// property, which determines how objects in the Panel will be
        /// aligned when <see cref="Stretch"/> is None.
        /// </summary>
        /// <value>
        ///   <para>
        ///     A value of None means that the objects will get aligned according to their size.
        ///     Otherwise this spot position within each object's <see cref="GraphObject.MeasuredBounds"/> will
        ///     be aligned with the panel's <see cref="Panel.ViewportBounds"/>.
        ///   </para>
        ///   <para>
        ///     The default value is none, <see cref="Spot.Default"/>.
        ///   </para>
        /// </value>
        public Spot Alignment
        {
            get => this._Alignment;
            set
            {
                Spot old = this._Alignment;
                if (old != value)
                {
                    this._Alignment = value;
                    if (this.Panel is not null) this.Panel.InvalidateMeasure();
                    _RaiseChanged("Alignment", old, value);
                }
            }
        }

        /// <summary>
        /// Gets and sets the value of this row's <see cref="Stretch"/>
        /// property, which determines how objects in the Panel will be
        /// stretched to the size of this row.
        /// </summary>
        /// <value>
        ///   <para>
        ///     A value of none means that the objects will not be stretched according to this row height.
        ///     Objects may still be stretched according to the width of their column.
        ///   </para>
        ///   <para>
        ///     The default value is <b>Stretch.Default</b>.
        ///   </para>
        /// </value>
        public Stretch Stretch
        {
            get => this._Stretch;
            set
            {
                Stretch old = this._Stretch;
                if (old != value)
                {
                    this._Stretch = value;
                    if (this.Panel is not null) this.Panel.InvalidateMeasure();
                    _RaiseChanged("Stretch", old, value);
                }
            }
        }

        /// <summary>
        /// Gets and sets the value of this row's <see cref="SeparatorPadding"/>
        /// property, which determines the extra vertical space
        /// above each row when separator strokes are drawn.
        /// </summary>
        /// <value>
        ///   <para>
        ///     This <c>Margin</c> must have non-negative sides.
        ///     A value of null (the default value) means that the panel's default separator padding is used.
        ///   </para>
        /// </value>
        public Margin? SeparatorPadding
        {
            get => this._SeparatorPadding;
            set
            {
                Margin? old = this._SeparatorPadding;
                // A null on either side always counts as a change, so setting null while the value
                // is already null still invalidates and raises a change.
                if (!value.HasValue || !old.HasValue || value.Value != old.Value)
                {
                    this._SeparatorPadding = value;
                    if (this.Panel is not null) this.Panel.InvalidateMeasure();
                    _RaiseChanged("SeparatorPadding", old, value);
                }
            }
        }

        /// <summary>
        /// Gets and sets the value of this row's <see cref="SeparatorStroke"/>
        /// property, which determines the stroke used to draw the line above each row.
        /// </summary>
        /// <value>
        /// A null value (the default value) means that the stroke is defined by the panel.
        /// </value>
        public Brush? SeparatorStroke
        {
            get => this._SeparatorStroke;
            set
            {
                Brush? old = this._SeparatorStroke;
                if (old != value)
                {
                    this._SeparatorStroke = value;
                    if (this.Panel is not null) this.Panel.InvalidateMeasure();
                    _RaiseChanged("SeparatorStroke", old, value);
                }
            }
        }

        /// <summary>
        /// Gets and sets the value of this row's
        /// <see cref="SeparatorStrokeWidth"/> property, which determines the stroke
        /// thickness of the line above each row.
        /// </summary>
        /// <value>
        /// A value of less than or equal to zero means that a zero-width line will be drawn.
        /// <c>double.NaN</c> (the default value) means that the stroke width is defined by the panel.
        /// </value>
        public double SeparatorStrokeWidth
        {
            get => this._SeparatorStrokeWidth;
            set
            {
                double old = this._SeparatorStrokeWidth;
                if (old != value)
                {
                    this._SeparatorStrokeWidth = value;
                    if (this.Panel is not null) this.Panel.InvalidateMeasure();
                    _RaiseChanged("SeparatorStrokeWidth", old, value);
                }
            }
        }

        /// <summary>
        /// Gets and sets the value of this row's
        /// <see cref="SeparatorDashArray"/> property, which determines how dashes will
        /// match with the line width of the stroke.
        /// </summary>
        /// <value>
        /// If non-<c>null</c> it must be a sequence of positive values,
        /// where values alternate between "on" width and "off" width of the dashes.
        /// <c>null</c> (the default value), or no positive values at all,
        /// means the stroke will be drawn as a solid line;
        /// </value>
        public float[]? SeparatorDashArray
        {
            get => this._SeparatorDashArray;
            set
            {
                float[]? old = this._SeparatorDashArray;
                // Compares array references, so a new array with the same values still counts as a
                // change.
                if (old != value)
                {
                    if (value != null)
                    {
                        int len = value.Length;
                        double sum = 0;
                        for (int i = 0; i < len; i++)
                        {
                            float val = value[i];
                            sum += val;
                        }
                        // A total of zero means no dashes and is stored as null. If the old value
                        // was already null, nothing changes and no event is raised.
                        if (sum == 0)
                        {
                            if (old == null) return;
                            value = null;
                        }
                    }
                    this._SeparatorDashArray = value;
                    // Dashes, background and cover order affect only drawing, so these setters
                    // invalidate drawing and not measurement.
                    if (this.Panel is not null) this.Panel.InvalidateDraw();
                    _RaiseChanged("SeparatorDashArray", old, value);
                }
            }
        }

        /// <summary>
        /// Gets and sets the value of this row's <see cref="Background"/>
        /// property, which determines the <see cref="Brush"/> used to fill the row's area.
        /// </summary>
        /// <value>
        /// A null value (the default value) means "transparent &mdash; don't paint the row background."
        /// </value>
        public Brush? Background
        {
            get => this._Background;
            set
            {
                Brush? old = this._Background;
                if (old != value)
                {
                    this._Background = value;
                    if (this.Panel is not null) this.Panel.InvalidateDraw();
                    _RaiseChanged("Background", old, value);
                }
            }
        }

        /// <summary>
        /// Gets and sets the value of this row's <see cref="CoversSeparators"/>
        /// property, which determines whether the background and row separators
        /// are drawn before items so they cover items, or the other way around.
        /// </summary>
        /// <value>
        /// A value of "false" (the default value) means that items will appear in
        /// front of separator strokes and backgrounds.
        /// </value>
        public bool CoversSeparators
        {
            get => this._CoversSeparators;
            set
            {
                bool old = this._CoversSeparators;
                if (old != value)
                {
                    this._CoversSeparators = value;
                    if (this.Panel is not null) this.Panel.InvalidateDraw();
                    _RaiseChanged("CoversSeparators", old, value);
                }
            }
        }

        /// <summary>
        /// Gets and sets the value of this row's <see cref="Sizing"/>
        /// property.
        /// </summary>
        /// <value>
        /// A value of <see cref="Sizing.Default"/> (the default value) means
        /// to use the Panel's row sizing rule;
        /// otherwise this property controls how any row in this panel will get
        /// a non-zero value for <see cref="ActualHeight"/>.
        /// </value>
        public Sizing Sizing
        {
            get => this._Sizing;
            set
            {
                Sizing old = this._Sizing;
                if (old != value)
                {
                    this._Sizing = value;
                    if (this.Panel is not null) this.Panel.InvalidateMeasure();
                    _RaiseChanged("Sizing", old, value);
                }
            }
        }

        /// <summary>
        /// Gets and initializes the <b>Row</b> number.
        /// </summary>
        public int Row
        {
            get => this._Row;
            init => this._Row = value;
        }

        /// <summary>
        /// Gets and sets the minimum size for a row's dimension.
        /// </summary>
        /// <value>
        /// This must be a non-negative number.
        /// The default value is 0.
        /// </value>
        /// <remarks>
        /// <para>
        /// This property causes the <see cref="ActualHeight"/> to be no less than the value of this property.
        /// </para>
        /// </remarks>
        public double MinHeight
        {
            get => this._MinHeight;
            set
            {
                double old = this._MinHeight;
                if (old != value)
                {
                    // NaN and infinity are reported here as well as negatives, so MinHeight must
                    // be finite; the value is still stored after the report.
                    if (value < 0 || !Util.IsFinite(value))
                        Trace.RangeError(value, ">= 0", typeof(RowDefinition), "MinHeight");
                    this._MinHeight = value;
                    // Re-assigning the stored actual height re-clamps it against the new limit
                    // right away, without waiting for the next measure.
                    this.ActualHeight = this._Actual;
                    if (this.Panel is not null) this.Panel.InvalidateMeasure();
                    _RaiseChanged("MinHeight", old, value);
                }
            }
        }

        /// <summary>
        /// Gets and sets the maximum size for a row's dimension.
        /// </summary>
        /// <value>
        /// This must be a non-negative number.
        /// The default value is <see cref="Double.PositiveInfinity"/>, meaning without any maximum.
        /// </value>
        /// <remarks>
        /// This property causes the <see cref="ActualHeight"/> to be no greater than the value of this property.
        /// </remarks>
        public double MaxHeight
        {
            get => this._MaxHeight;
            set
            {
                double old = this._MaxHeight;
                if (old != value)
                {
                    // MaxHeight may be infinite, so only negatives are reported; NaN fails the
                    // comparison and is not reported.
                    if (value < 0)
                        Trace.RangeError(value, ">= 0", typeof(RowDefinition), "MaxHeight");
                    this._MaxHeight = value;
                    this.ActualHeight = this._Actual;
                    if (this.Panel is not null) this.Panel.InvalidateMeasure();
                    _RaiseChanged("MaxHeight", old, value);
                }
            }
        }

        /// <summary>
        /// Gets and sets the fixed height for a row's dimension.
        /// This will be used for the <see cref="ActualHeight"/> if it is not <c>double.NaN</c>.
        /// </summary>
        /// <value>
        /// This must be a non-negative number or <c>double.NaN</c>.
        /// The default value is <c>double.NaN</c>.
        /// </value>
        /// <remarks>
        /// <para>
        /// This property indicates a row whose height should remain constant.
        /// However, it will never be smaller than the value of <see cref="MinHeight"/>.
        /// </para>
        /// </remarks>
        public double Height
        {
            get => this._Height;
            set
            {
                double old = this._Height;
                if (old != value)
                {
                    // NaN means no fixed height and is allowed; only negative values are reported.
                    if (value < 0 /* possible NaN fails this comparison */)
                        Trace.RangeError(value, ">= 0", typeof(RowDefinition), "Height");
                    this._Height = value;
                    this.ActualHeight = this._Actual;
                    if (this.Panel is not null) this.Panel.InvalidateMeasure();
                    _RaiseChanged("Height", old, value);
                }
            }
        }

        /// <summary>
        /// Requires a Panel; without one, the null-forgiving access throws when the row's own
        /// Sizing is Default.
        /// </summary>
        internal Sizing GetEffectiveSizing()
        {
            return (this.Sizing == Sizing.Default) ? this.Panel!.RowSizing :  this.Sizing;
        }

        /// <summary>
        /// Gets and sets the actual height for this row's dimension.
        /// </summary>
        /// <value>
        /// If <see cref="Height"/> is not <c>double.NaN</c>, that height is used instead of the given value.
        /// The value will be between <see cref="MinHeight"/> and <see cref="MaxHeight"/>, inclusive;
        /// a value outside that range is coerced into it.
        /// </value>
        public double ActualHeight
        {
            get => this._Actual;
            set
            {
                // When Height is set it wins over the assigned value, so any write just re-clamps
                // the fixed height; a NaN Height lets the given value through.
                double height = this._Height;
                if (!double.IsNaN(height))
                {
                    // Max is applied after Min, so MinHeight wins if the limits cross: Height 50,
                    // Min 80, Max 60 gives 80.
                    this._Actual = Math.Max(Math.Min(this._MaxHeight, height), this._MinHeight);
                }
                else
                {
                    this._Actual = Math.Max(Math.Min(this._MaxHeight, value), this._MinHeight);
                }
            }
        }

        [Undocumented]
        public double MeasuredHeight
        {
            get => this._Measured;
            set => this._Measured = value;
        }

        /// <summary>
        /// Gets the total height, including any automatic spacing.
        /// </summary>
        /// <value>
        /// The sum of the actual height
        /// and any additional space determined by <see cref="SeparatorStroke"/> and <see cref="SeparatorPadding"/>.
        /// </value>
        public double TotalHeight
        {
            // The spacing is computed again on every read, so this can scan the panel's rows each
            // time.
            get => this._Actual + ComputeEffectiveSpacing();
        }

        /// <summary>
        /// Gets and sets the actual position for this row's top relative to the <b>top</b>
        /// of the box for this Panel.
        /// </summary>
        public double ActualY
        {
            get => this._Position;
            set => this._Position = value;
        }

        // bindings

        void _InitBinding(Binding binding)
        {
            binding._TargetElement = this;
            Panel? panel = this.Panel;
            if (panel is not null)
            {
                Panel? bindingpanel = panel.FindBindingPanel();
                if (bindingpanel is not null && bindingpanel.IsBindingPanelFrozen())
                {
                    Trace.Error("Cannot add a Binding to a RowDefinition that is already frozen: " + binding?.ToString() + " on " + panel?.ToString());
                }
            }
            if (this._Binds == null) this._Binds = new List<Binding>();
            this._Binds.Add(binding);
        }

        /// <summary>
        /// Null entries in the list are skipped, and a null list adds nothing.
        /// </summary>
        RowDefinition _Bind(params Binding[]? bindings)
        {
            if (bindings != null)
            {
                foreach (Binding bind in bindings)
                {
                    if (bind != null) _InitBinding(bind);
                }
            }
            return this;
        }

        RowDefinition _Bind(IEnumerable<Binding>? bindings)
        {
            if (bindings != null)
            {
                foreach (Binding bind in bindings)
                {
                    if (bind != null) _InitBinding(bind);
                }
            }
            return this;
        }

        /// <summary>
        /// Returns null when either property name is null, so no binding is made. A
        /// SimpleConversion is wrapped to match the full delegate shape, and any other delegate
        /// type throws.
        /// </summary>
        Binding? _MakeBinding(string? targetprop, string? sourceprop, Delegate? conv = null, Delegate? backconv = null)
        {
            if (targetprop == null || sourceprop == null) return null;

            TargetConversion? targetconv = null;
            if (conv is TargetConversion tc)
            {
                targetconv = tc;
            }
            else if (conv is SimpleConversion simpleconv)
            {
                targetconv = new TargetConversion((src, target) => simpleconv(src));
            }
            else if (conv != null)
            {
                throw new ArgumentException("Unsupported converter delegate type for Binding: " + conv.GetType());
            }

            BackConversion? backconversion = null;
            if (backconv is BackConversion bc)
            {
                backconversion = bc;
            }
            else if (backconv is SimpleConversion simplebackconv)
            {
                backconversion = new BackConversion((target, src, model) => simplebackconv(target));
            }
            else if (backconv != null)
            {
                throw new ArgumentException("Unsupported back-converter delegate type for Binding: " + backconv.GetType());
            }

            Binding bind = new Binding(targetprop, sourceprop, targetconv, backconversion);
            _InitBinding(bind);
            return bind;
        }

        RowDefinition _Bind(string? targetprop, string? sourceprop, Delegate? conv = null, Delegate? backconv = null)
        {
            _MakeBinding(targetprop, sourceprop, conv, backconv);
            return this;
        }

        /// <summary>
        /// Only calls MakeTwoWay when no back-converter is given. The null-forgiving access throws
        /// if a property name was null.
        /// </summary>
        RowDefinition _BindTwoWay(string? targetprop, string? sourceprop, Delegate? conv, Delegate? backconv)
        {
            Binding? bind = _MakeBinding(targetprop, sourceprop, conv, backconv);
            if (backconv == null) bind!.MakeTwoWay((BackConversion?)null);
            return this;
        }

        /// <summary>
        /// Adds the given bindings to this row definition.
        /// </summary>
        public RowDefinition Bind(params Binding[] bindings)
        {
            return _Bind(bindings);
        }

        /// <summary>
        /// Adds the given bindings to this row definition.
        /// </summary>
        public RowDefinition Bind(IEnumerable<Binding> bindings)
        {
            return _Bind(bindings);
        }

        /// <summary>
        /// Adds a binding of the given property to the data property of the same name.
        /// </summary>
        public RowDefinition Bind(string prop, TargetConversion? conv = null, BackConversion? backconv = null)
        {
            return _Bind(prop, prop, conv, backconv);
        }

        /// <summary>
        /// Adds a binding of the given property to the data property of the same name.
        /// </summary>
        public RowDefinition Bind(string prop, TargetConversion? conv, SimpleConversion? backconv)
        {
            return _Bind(prop, prop, conv, backconv);
        }

        /// <summary>
        /// Adds a binding of the given property to the data property of the same name.
        /// </summary>
        public RowDefinition Bind(string prop, SimpleConversion? conv, BackConversion? backconv = null)
        {
            return _Bind(prop, prop, conv, backconv);
        }

        /// <summary>
        /// Adds a binding of the given property to the data property of the same name.
        /// </summary>
        public RowDefinition Bind(string prop, SimpleConversion? conv, SimpleConversion? backconv)
        {
            return _Bind(prop, prop, conv, backconv);
        }

        /// <summary>
        /// Adds a two-way binding of the given property to the data property of the same name.
        /// </summary>
        public RowDefinition BindTwoWay(string prop, TargetConversion? conv = null, BackConversion? backconv = null)
        {
            return _BindTwoWay(prop, prop, conv, backconv);
        }

        /// <summary>
        /// Adds a two-way binding of the given property to the data property of the same name.
        /// </summary>
        public RowDefinition BindTwoWay(string prop, TargetConversion? conv, SimpleConversion? backconv)
        {
            return _BindTwoWay(prop, prop, conv, backconv);
        }

        /// <summary>
        /// Adds a two-way binding of the given property to the data property of the same name.
        /// </summary>
        public RowDefinition BindTwoWay(string prop, SimpleConversion? conv, BackConversion? backconv = null)
        {
            return _BindTwoWay(prop, prop, conv, backconv);
        }

        /// <summary>
        /// Adds a two-way binding of the given property to the data property of the same name.
        /// </summary>
        public RowDefinition BindTwoWay(string prop, SimpleConversion? conv, SimpleConversion? backconv)
        {
            return _BindTwoWay(prop, prop, conv, backconv);
        }

        /// <summary>
        /// Adds a binding of the given target property to the given data property.
        /// </summary>
        public RowDefinition Bind(string targetprop, string sourceprop, TargetConversion? conv = null, BackConversion? backconv = null)
        {
            return _Bind(targetprop, sourceprop, conv, backconv);
        }

        /// <summary>
        /// Adds a binding of the given target property to the given data property.
        /// </summary>
        public RowDefinition Bind(string targetprop, string sourceprop, TargetConversion? conv, SimpleConversion? backconv)
        {
            return _Bind(targetprop, sourceprop, conv, backconv);
        }

        /// <summary>
        /// Adds a binding of the given target property to the given data property.
        /// </summary>
        public RowDefinition Bind(string targetprop, string sourceprop, SimpleConversion? conv, BackConversion? backconv = null)
        {
            return _Bind(targetprop, sourceprop, conv, backconv);
        }

        /// <summary>
        /// Adds a binding of the given target property to the given data property.
        /// </summary>
        public RowDefinition Bind(string targetprop, string sourceprop, SimpleConversion? conv, SimpleConversion? backconv)
        {
            return _Bind(targetprop, sourceprop, conv, backconv);
        }

        /// <summary>
        /// Adds a two-way binding of the given target property to the given data property.
        /// </summary>
        public RowDefinition BindTwoWay(string targetprop, string sourceprop, TargetConversion? conv = null, BackConversion? backconv = null)
        {
            return _BindTwoWay(targetprop, sourceprop, conv, backconv);
        }

        /// <summary>
        /// Adds a two-way binding of the given target property to the given data property.
        /// </summary>
        public RowDefinition BindTwoWay(string targetprop, string sourceprop, TargetConversion? conv, SimpleConversion? backconv)
        {
            return _BindTwoWay(targetprop, sourceprop, conv, backconv);
        }

        /// <summary>
        /// Adds a two-way binding of the given target property to the given data property.
        /// </summary>
        public RowDefinition BindTwoWay(string targetprop, string sourceprop, SimpleConversion? conv, BackConversion? backconv = null)
        {
            return _BindTwoWay(targetprop, sourceprop, conv, backconv);
        }

        /// <summary>
        /// Adds a two-way binding of the given target property to the given data property.
        /// </summary>
        public RowDefinition BindTwoWay(string targetprop, string sourceprop, SimpleConversion? conv, SimpleConversion? backconv)
        {
            return _BindTwoWay(targetprop, sourceprop, conv, backconv);
        }

        // fluent setters

        /// <summary>
        /// Sets the named property to the given value.
        /// </summary>
        public RowDefinition Set(string propertyname, object? value)
        {
            if (propertyname != null)
            {
                ModelHelper.PropertySet(this, propertyname, value, false);
            }
            return this;
        }

        /// <summary>
        /// Copies onto this row definition every writable public property of the given one
        /// whose value differs from that of a default row definition.
        /// </summary>
        public RowDefinition Set(RowDefinition obj)
        {
            if (obj != null)
            {
                RowDefinition? defaults = _CachedInstance;
                if (defaults == null)
                {
                    defaults = _CachedInstance = new RowDefinition();
                }
                // Uses the runtime type of the argument, so public properties declared on
                // subclasses are included.
                foreach (PropertyInfo pi in obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    // Skips read-only properties. Properties with init-only setters, such as Row,
                    // still count as writable here.
                    if (!pi.CanWrite) continue;
                    object? val = pi.GetValue(obj);
                    object? defval = pi.GetValue(defaults);
                    if (val == null && defval == null) continue;
                    if (val == null || !val.Equals(defval))
                    {
                        ModelHelper.SafePropertySet(this, pi, val);
                    }
                }
            }
            return this;
        }

        /// <summary>
        /// Sets each property named by the public properties of the given object.
        /// </summary>
        public RowDefinition Set(object props)
        {
            // Every public property of the given object is applied by name, whether or not it
            // matches a property on this row.
            if (props != null)
            {
                foreach (PropertyInfo pi in props.GetType().GetProperties())
                {
                    Set(pi.Name, pi.GetValue(props));
                }
            }
            return this;
        }

        /// <summary>
        /// Calls the given function on this row definition.
        /// </summary>
        public RowDefinition Apply(Action<RowDefinition> func)
        {
            func(this);
            return this;
        }
    }

}
