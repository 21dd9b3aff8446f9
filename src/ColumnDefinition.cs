using System;
using System.Collections.Generic;
using SkiaSharp;
using Avalonia;
using Avalonia.Media;
using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;

namespace Northwoods.Go
{
  /// <summary>
  /// This class supports layout of grid-like <see cref="Panel"/>s that use <see cref="PanelLayoutTable"/>.
  /// </summary>
  public class ColumnDefinition
  {
    private Panel? _Panel = null;

    private protected int _Column = 0;

    private protected double _MinWidth = 0;
    private protected double _MaxWidth = double.PositiveInfinity;
    private protected double _Width = double.NaN;
    private Spot _Alignment = Spot.Default;

    // layout itself doesn't share any of the following properties, since each column can have its own settings
    private Stretch _Stretch;
    private protected double _Position = 0;

    private Margin? _SeparatorPadding;
    // use _SeparatorStroke specially to allow no separator stroke for this column
    private Brush? _SeparatorStroke;
    private double _SeparatorStrokeWidth = double.NaN;
    private float[]? _SeparatorDashArray;
    private Brush? _Background;
    private bool _CoversSeparators;

    private Sizing _Sizing = Sizing.Default;

    internal List<Binding>? _Binds = null;

    private protected double _Actual = 0;
    private protected double _Measured = 0;
    private static ColumnDefinition? _CachedInstance = null;

    /// <summary>
    /// Create an default empty <see cref="ColumnDefinition"/>.
    /// </summary>
    public ColumnDefinition() { }

    [Undocumented]
    public ColumnDefinition Copy()
    {
      // Everything is copied, including layout results such as the actual, measured and position
      // values. The owning panel is not copied, so the copy starts detached.
      var copy = new ColumnDefinition();
      copy._Column = _Column;
      copy._Width = _Width;
      copy._MinWidth = _MinWidth;
      copy._MaxWidth = _MaxWidth;
      copy._Alignment = _Alignment;
      copy._Actual = _Actual;
      copy._Measured = _Measured;
      copy._Position = _Position;
      copy._Stretch = _Stretch;
      copy._Sizing = _Sizing;
      copy._SeparatorPadding = _SeparatorPadding;  // can be null
      copy._SeparatorStroke = _SeparatorStroke;
      copy._SeparatorStrokeWidth = _SeparatorStrokeWidth;
      if (_SeparatorDashArray != null)
      {
        // The dash array is cloned so that changing one instance's pattern cannot alter the
        // other's.
        copy._SeparatorDashArray = new float[_SeparatorDashArray.Length];
        Array.Copy(_SeparatorDashArray, copy._SeparatorDashArray, _SeparatorDashArray.Length);
      }
      copy._Background = _Background;
      copy._CoversSeparators = _CoversSeparators;
      // The binding list is shared by reference, not cloned, so adding a binding to one instance
      // also affects the other.
      copy._Binds = _Binds;
      return copy;
    }

    [Undocumented]
    public void CopyFrom(ColumnDefinition cd)
    {
      MinWidth = cd.MinWidth;
      MaxWidth = cd.MaxWidth;
      Width = cd.Width;
      Alignment = cd.Alignment;
      Stretch = cd.Stretch;
      Sizing = cd.Sizing;
      // Assigned to the field directly, so no change event or invalidation happens for the
      // padding.
      _SeparatorPadding = cd.SeparatorPadding;
      SeparatorStroke = cd.SeparatorStroke;
      SeparatorStrokeWidth = cd.SeparatorStrokeWidth;
      // Cleared first so that a null source array leaves this instance with no dash pattern.
      _SeparatorDashArray = null;
      if (cd.SeparatorDashArray != null)
      {
        var len = cd.SeparatorDashArray.Length;
        _SeparatorDashArray = new float[len];
        cd.SeparatorDashArray.CopyTo(_SeparatorDashArray, 0);
      }
      Background = cd.Background;
      CoversSeparators = cd.CoversSeparators;
      // The binding list is shared by reference with the source.
      _Binds = cd._Binds;
    }

    /// <summary>
    /// Get a readable string representing this object.
    /// </summary>
    [Undocumented]
    public override string ToString()
    {
      return "ColumnDefinition(" + _Column + ") #" + GetHashCode();
    }

    /// <summary>
    /// Unlike the overload with no arguments, this one takes the leading column index from the
    /// caller and adds only the left padding, not left plus right.
    /// </summary>
    [Undocumented]
    public double ComputeEffectiveSpacing(int first)
    {
      double stroke = 0;
      var panel = _Panel;
      if (_Column != first)
      {
        var defStroke = SeparatorStroke;
        if (defStroke == null && panel != null) defStroke = panel.DefaultColumnSeparatorStroke;
        if (defStroke?.Paint != null)
        {
          stroke = SeparatorStrokeWidth;
          // NaN means "inherit the panel's width"; with no panel the stroke contributes nothing.
          if (double.IsNaN(stroke))
          {
            if (panel != null) stroke = panel.DefaultColumnSeparatorStrokeWidth;
            else stroke = 0;
          }
        }
      }
      var pad = _SeparatorPadding;
      if (pad == null)
      {
        if (panel != null) pad = panel.DefaultSeparatorPadding;
        else return stroke;
      }
      // Example: stroke 1 and padding Left 2 gives a spacing of 3.
      return stroke + pad.Value.Left;
    }

    [Undocumented]
    public double ComputeEffectiveSpacing()
    {
      double stroke = 0;
      var panel = _Panel;
      int first = 0;
      // Only table panels have column definitions to scan; for any other panel the first column is
      // taken to be index 0.
      if (panel != null && panel.Type == PanelLayoutTable.Instance)
      {
        // The first column with a nonzero actual width counts as the leading column, so hidden
        // zero-width columns before it don't make it draw a leading separator. The scan follows
        // the ColDefs enumeration order.
        foreach (var kvp in panel.ColDefs)
        {
          var cd = kvp.Value;
          if (cd.ActualWidth != 0)
          {
            first = cd._Column;
            break;
          }
        }
      }
      // The leading column gets no separator stroke, only padding. The stroke width is counted
      // only when some stroke brush applies, either this column's own or the panel default.
      if (_Column != first)
      {
        var defStroke = SeparatorStroke;
        if (defStroke == null && panel != null) defStroke = panel.DefaultColumnSeparatorStroke;
        if (defStroke?.Paint != null)
        {
          stroke = SeparatorStrokeWidth;
          if (double.IsNaN(stroke))
          {
            if (panel != null) stroke = panel.DefaultColumnSeparatorStrokeWidth;
            else stroke = 0;
          }
        }
      }
      return ComputeEffectiveSpacingFromStroke(stroke, panel);
    }

    private double ComputeEffectiveSpacingFromStroke(double stroke, Panel? panel)
    {
      var pad = _SeparatorPadding;
      if (pad == null)
      {
        if (panel != null) pad = panel.DefaultSeparatorPadding;
        else return stroke;
      }
      // Both sides of the padding count here. Example: stroke 1 with padding Left 2 and Right 3
      // gives 6; with no padding and no panel, only the stroke is returned.
      return stroke + pad.Value.Left + pad.Value.Right;
    }

    // support for model bindings
    private protected void _RaiseChanged(string pname, object? oldval, object? newval, object? oldparam = null, object? newparam = null)
    {
      var panel = _Panel;
      // A detached column raises no change event and pushes no two-way updates, because both need
      // the owning panel.
      if (panel == null) return;
      panel.RaiseChangedEvent(ChangeType.Property,
                              pname,
                              this,
                              oldval,
                              newval,
                              oldparam,
                              newparam);
      if (_Binds != null)
      {
        var diagram = panel.Diagram;
        // Model sources are updated only when the diagram is not skipping them and a binding panel
        // with non-null data is found.
        if (diagram != null && !diagram.SkipsModelSourceBindings)
        {  // handles TwoWay assignments to the model obj's properties, if data bound
          var bindpanel = panel.FindBindingPanel();
          if (bindpanel != null)
          {
            var cdata = bindpanel.Data;
            if (cdata != null)
            {
              foreach (var bind in _Binds)
              {
                // Every binding receives every property change; each binding is responsible for
                // ignoring properties it does not target.
                bind.UpdateSource(this, cdata, pname, bindpanel);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Gets the <see cref="Panel"/> that this <see cref="ColumnDefinition"/> is used by.
    /// </summary>
    public Panel? Panel
    {
      get { return _Panel; }
      internal set { _Panel = value; }
    }

    // the alignment
    /// <summary>
    /// Gets or sets the cell alignment for panels that are positioned within the cells of this <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <value>
    /// The default value is <see cref="Spot.Default"/>, which inherits from the panel.
    /// </value>
    public Spot Alignment
    {
      get { return _Alignment; }
      set
      {
        var old = _Alignment;
        if (old != value)
        {
          _Alignment = value;
          if (Panel != null) Panel.InvalidateMeasure();
          _RaiseChanged("Alignment", old, value);
        }
      }
    }

    // the stretch
    /// <summary>
    /// Gets or sets how panels that are positioned within the cells of this <see cref="ColumnDefinition"/> should be stretched to fill their cells.
    /// </summary>
    public Stretch Stretch
    {
      get { return _Stretch; }
      set
      {
        var old = _Stretch;
        if (old != value)
        {
          _Stretch = value;
          if (Panel != null) Panel.InvalidateMeasure();
          _RaiseChanged("Stretch", old, value);
        }
      }
    }

    // the padding
    /// <summary>
    /// Gets or sets the padding between the separator lines that separate this and adjacent <see cref="ColumnDefinition"/>s.
    /// </summary>
    /// <value>
    /// The default value is null, which defers to the panel's <see cref="Panel.DefaultSeparatorPadding"/>.
    /// </value>
    public Margin? SeparatorPadding
    {
      get { return _SeparatorPadding; }
      set
      {
        var old = _SeparatorPadding;
        // Assigning null always goes through and raises a change event, even when the stored value
        // is already null.
        if (!value.HasValue || !old.HasValue || old.Value != value.Value)
        {
          _SeparatorPadding = value;
          if (Panel != null) Panel.InvalidateMeasure();
          _RaiseChanged("SeparatorPadding", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the separator line color.
    /// </summary>
    /// <value>
    /// The default value is null, which indicates that this <see cref="ColumnDefinition"/> defers to the <see cref="Panel.DefaultColumnSeparatorStroke"/> of the <see cref="Panel"/>.
    /// </value>
    /// <remarks>
    /// Setting this property to null causes this <see cref="ColumnDefinition"/> to use the <see cref="Panel.DefaultColumnSeparatorStroke"/>.
    /// </remarks>
    public Brush? SeparatorStroke
    {
      get { return _SeparatorStroke; }
      set
      {
        var old = _SeparatorStroke;
        if (old != value)
        {
          _SeparatorStroke = value;
          if (Panel != null) Panel.InvalidateMeasure();
          _RaiseChanged("SeparatorStroke", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the separator line width.
    /// </summary>
    /// <value>
    /// The default value is Double.NaN, which indicates that this <see cref="ColumnDefinition"/> defers to the <see cref="Panel.DefaultColumnSeparatorStrokeWidth"/> of the <see cref="Panel"/>.
    /// </value>
    /// <remarks>
    /// Setting this property to NaN causes this <see cref="ColumnDefinition"/> to use the <see cref="Panel.DefaultColumnSeparatorStrokeWidth"/>.
    /// </remarks>
    public double SeparatorStrokeWidth
    {
      get { return _SeparatorStrokeWidth; }
      set
      {
        var old = _SeparatorStrokeWidth;
        if (old != value)
        {
          _SeparatorStrokeWidth = value;
          if (Panel != null) Panel.InvalidateMeasure();
          _RaiseChanged("SeparatorStrokeWidth", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the dash array pattern of the separator lines.
    /// </summary>
    /// <value>
    /// The default value is null.
    /// </value>
    /// <remarks>
    /// Using zero or null indicates a solid separator line.
    /// </remarks>
    public float[]? SeparatorDashArray
    {
      get { return _SeparatorDashArray; }
      set
      {
        var old = _SeparatorDashArray;
        // This compares references, so assigning a new array with the same contents still counts
        // as a change.
        if (old != value)
        {
          if (value != null)
          {
            var len = value.Length;
            double sum = 0;
            for (int i = 0; i < len; i++) { var j = value[i]; sum += j; }
            // A dash pattern that sums to zero draws as solid, so it is stored as null. If the
            // stored value is already null, the setter returns early with no change event.
            if (sum == 0)
            {
              if (old == null) return;
              value = null;  // no need to allocate a zero-sum array
            }
          }
          _SeparatorDashArray = value;
          // Dash pattern, background and CoversSeparators change only appearance, so they
          // invalidate drawing; stroke and its width invalidate measurement because they affect
          // spacing.
          if (Panel != null) Panel.InvalidateDraw();
          _RaiseChanged("SeparatorDashArray", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the background of the cells of this <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <value>
    /// The default value is null, which makes no cell background.
    /// </value>
    /// <remarks>
    /// Drawing each column's background may cover up the separators,
    /// unless <see cref="CoversSeparators"/> is false.
    /// </remarks>
    public Brush? Background
    {
      get { return _Background; }
      set
      {
        var old = _Background;
        if (old != value)
        {
          _Background = value;
          if (Panel != null) Panel.InvalidateDraw();
          _RaiseChanged("Background", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets whether the <see cref="Background"/> covers this <see cref="ColumnDefinition"/>'s separators.
    /// </summary>
    /// <value>
    /// The default value is false.
    /// </value>
    public bool CoversSeparators
    {
      get { return _CoversSeparators; }
      set
      {
        var old = _CoversSeparators;
        if (old != value)
        {
          _CoversSeparators = value;
          if (Panel != null) Panel.InvalidateDraw();
          _RaiseChanged("CoversSeparators", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets whether the size is determined by the values of cells in this column ("auto" sizing), or inherits from the panel's <see cref="Panel.ColumnSizing"/> property.
    /// </summary>
    /// <value>
    /// The default value is <see cref="Sizing.Default"/>, which inherits from the panel's <see cref="Panel.ColumnSizing"/> property.
    /// </value>
    public Sizing Sizing
    {
      get { return _Sizing; }
      set
      {
        var old = _Sizing;
        if (old != value)
        {
          _Sizing = value;
          if (Panel != null) Panel.InvalidateMeasure();
          _RaiseChanged("Sizing", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the zero-based index for this column with respect to the containing <see cref="Panel"/>.
    /// </summary>
    /// <value>
    /// The default value is zero.
    /// </value>
    public int Column
    {
      get { return _Column; }
      init { _Column = value; }
    }

    /// <summary>
    /// Gets or sets the minimum width for this column in document coordinates.
    /// </summary>
    /// <value>
    /// The default value is zero.
    /// </value>
    public double MinWidth
    {
      get { return _MinWidth; }
      set
      {
        var old = _MinWidth;
        if (old != value)
        {
          // MinWidth must be finite and non-negative, unlike MaxWidth and Width, which accept
          // infinity; the value is still stored after the range error is reported.
          if (value < 0 || !Util.IsFinite(value)) Trace.RangeError(value, ">= 0", typeof(ColumnDefinition), "MinWidth");
          _MinWidth = value;
          // Reassigning the current actual width re-runs the clamp in the ActualWidth setter, so
          // the new limit takes effect immediately rather than at the next layout pass.
          ActualWidth = _Actual;
          if (Panel != null) Panel.InvalidateMeasure();
          _RaiseChanged("MinWidth", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the maximum width for this column in document coordinates.
    /// </summary>
    /// <value>
    /// The default value is Double.PositiveInfinity.
    /// </value>
    public double MaxWidth
    {
      get { return _MaxWidth; }
      set
      {
        var old = _MaxWidth;
        if (old != value)
        {
          if (value < 0) Trace.RangeError(value, ">= 0", typeof(ColumnDefinition), "MaxWidth");
          _MaxWidth = value;
          // Re-clamps the existing actual width against the new maximum; with Width NaN and actual
          // 80, setting MaxWidth 60 makes ActualWidth 60.
          ActualWidth = _Actual;
          if (Panel != null) Panel.InvalidateMeasure();
          _RaiseChanged("MaxWidth", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the explicitly specified width for this column in document coordinates.
    /// </summary>
    /// <value>
    /// The default value is Double.NaN.
    /// </value>
    public double Width
    {
      get { return _Width; }
      set
      {
        var old = _Width;
        if (old != value)
        {
          if (value < 0) Trace.RangeError(value, ">= 0", typeof(ColumnDefinition), "Width");
          _Width = value;
          // Re-clamps ActualWidth so it reflects the new explicit width right away; setting Width
          // to NaN keeps the old actual value, clamped to the limits.
          ActualWidth = _Actual;
          if (Panel != null) Panel.InvalidateMeasure();
          _RaiseChanged("Width", old, value);
        }
      }
    }

    internal Sizing GetEffectiveSizing()
    {
      // Requires an owning panel whenever Sizing is Default; the null-forgiving access throws if
      // the column is detached.
      if (Sizing == Sizing.Default)
        return Panel!.ColumnSizing;
      return Sizing;
    }

    // document coordinates after measurement; 0 for a hidden column
    /// <summary>
    /// Gets or sets the actual width of this column in document coordinates, after measurement.
    /// </summary>
    /// <value>
    /// Zero for a hidden column.
    /// Setting this property value is not very useful unless the value of <see cref="Width"/> is NaN.
    /// </value>
    public double ActualWidth
    {
      get { return _Actual; }
      set
      {
        // When Width is set it wins over the passed value, but is still clamped by MaxWidth and
        // then MinWidth, so MinWidth beats MaxWidth when they conflict. Example: Width 50,
        // MaxWidth 40, MinWidth 45 gives 45.
        if (!double.IsNaN(_Width))
          _Actual = Math.Max(Math.Min(_Width, _MaxWidth), _MinWidth);
        else
          _Actual = Math.Max(Math.Min(_MaxWidth, value), _MinWidth);
      }
    }

    // measured, but not yet arranged, and before permission to truncate
    /// <summary>
    /// Gets or sets the provisional measured width of this column in document coordinates.
    /// </summary>
    /// <value>
    /// The value is zero by default.
    /// </value>
    [Undocumented]
    public double MeasuredWidth
    {
      get { return _Measured; }
      set { _Measured = value; }
    }

    /// <summary>
    /// Gets the actual width of this column plus the effective spacing between column separators.
    /// </summary>
    public double TotalWidth
    {
      // Adds the full separator spacing (stroke plus left and right padding) to the measured
      // width. Example: actual 100 and spacing 6 gives 106.
      get { return _Actual + ComputeEffectiveSpacing(); }
    }

    /// <summary>
    /// Gets or sets the local X offset of the column within the table panel.
    /// </summary>
    /// <value>
    /// The default value is zero.
    /// </value>
    /// <remarks>
    /// If a separator is being drawn the left edge of this column may be after the separator position and before the column contents.
    /// </remarks>
    public double ActualX
    {
      get { return _Position; }
      set { _Position = value; }
    }

    // support for model bindings
    private void _InitBinding(Binding binding)
    {
      binding._TargetElement = this;
      var panel = Panel;
      if (panel != null)
      {
        var bindpanel = panel.FindBindingPanel();
        // Reports an error when the binding panel is already frozen, but the binding is still
        // added afterwards.
        if (bindpanel != null && bindpanel.IsBindingPanelFrozen()) Trace.Error("Cannot add a Binding to a ColumnDefinition that is already frozen: " + binding + " on " + panel);
      }
      // The binding list is created on first use, so a column with no bindings keeps it null.
      if (_Binds == null) _Binds = new List<Binding>();
      _Binds.Add(binding);
    }

    // allow for chaining the Bind() method
    private protected ColumnDefinition _Bind(params Binding?[]? bindings)
    {
      // A null array and null entries are both skipped silently.
      if (bindings != null)
      {
        foreach (var bind in bindings)
        {
          if (bind != null) _InitBinding(bind);
        }
      }
      return this;
    }

    private protected ColumnDefinition _Bind(IEnumerable<Binding?>? bindings)
    {
      if (bindings != null)
      {
        foreach (var bind in bindings)
        {
          if (bind != null) _InitBinding(bind);
        }
      }
      return this;
    }

    // helper for the methods below
    private protected Binding? _MakeBinding(string? targetprop, string? sourceprop, Delegate? conv = null, Delegate? backconv = null)
    {
      // A missing target or source name creates no binding and returns null.
      if (targetprop == null) return null;
      if (sourceprop == null) return null;
      TargetConversion? tc = null;
      // Only TargetConversion, BackConversion and SimpleConversion delegates are accepted. A
      // SimpleConversion is wrapped so that it ignores the extra arguments.
      if (conv is TargetConversion tconv) { tc = tconv; }
      else if (conv is SimpleConversion simp) { tc = (src, target) => simp(src); }
      else if (conv != null) { throw new ArgumentException("Unsupported converter delegate type for Binding: " + conv.GetType()); }
      BackConversion? bc = null;
      if (backconv is BackConversion bconv) { bc = bconv; }
      else if (backconv is SimpleConversion backsimp) { bc = (target, src, model) => backsimp(target); }
      else if (backconv != null) { throw new ArgumentException("Unsupported back-converter delegate type for Binding: " + backconv.GetType()); }
      // conv/backconv can be either TargetConversion/BackConversion or SimpleConversion
      var bind = new Binding(targetprop, sourceprop, tc, bc);
      _InitBinding(bind);
      return bind;
    }

    private protected ColumnDefinition _Bind(string? targetprop, string? sourceprop, Delegate? conv = null, Delegate? backconv = null)
    {
      _MakeBinding(targetprop, sourceprop, conv, backconv);
      return this;
    }

    private protected ColumnDefinition _BindTwoWay(string? targetprop, string? sourceprop, Delegate? conv, Delegate? backconv)
    {
      var bind = _MakeBinding(targetprop, sourceprop, conv, backconv);
      // The binding is switched to two-way only when there is no back-converter. With a
      // back-converter, the binding is assumed to be two-way already. A null target or source name
      // makes the null-forgiving call throw here.
      if (backconv == null) bind!.MakeTwoWay();
      return this;
    }

    /// <summary>
    /// Add <see cref="Binding"/>s to this <see cref="ColumnDefinition"/>'s bindings and return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    public ColumnDefinition Bind(params Binding?[]? bindings)
    {
      return _Bind(bindings);
    }

    /// <summary>
    /// Add <see cref="Binding"/>s to this <see cref="ColumnDefinition"/>'s bindings and return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    public ColumnDefinition Bind(IEnumerable<Binding?>? bindings)
    {
      return _Bind(bindings);
    }

    /// <summary>
    /// Make a one-way data binding from the source property with the given name that exists on the <see cref="Panel.Data"/> object to the target property with the same name that exists on this <see cref="ColumnDefinition"/> and return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <param name="prop">
    /// the source and target property name
    /// </param>
    /// <param name="conv">
    /// the optional source-to-target value converter function
    /// </param>
    /// <param name="backconv">
    /// the optional target-to-source value converter function
    /// </param>
    public ColumnDefinition Bind(string prop, TargetConversion? conv = null, BackConversion? backconv = null)
    {
      return _Bind(prop, prop, conv, backconv);
    }

    /// <summary>
    /// Make a one-way data binding from the source property with the given name that exists on the <see cref="Panel.Data"/> object to the target property with the same name that exists on this <see cref="ColumnDefinition"/> and return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <param name="prop">
    /// the source and target property name
    /// </param>
    /// <param name="conv">
    /// the optional source-to-target value converter function
    /// </param>
    /// <param name="backconv">
    /// the optional target-to-source value converter function
    /// </param>
    public ColumnDefinition Bind(string prop, TargetConversion? conv, SimpleConversion? backconv)
    {
      return _Bind(prop, prop, conv, backconv);
    }

    /// <summary>
    /// Make a one-way data binding from the source property with the given name that exists on the <see cref="Panel.Data"/> object to the target property with the same name that exists on this <see cref="ColumnDefinition"/> and return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <param name="prop">
    /// the source and target property name
    /// </param>
    /// <param name="conv">
    /// the optional source-to-target value converter function
    /// </param>
    /// <param name="backconv">
    /// the optional target-to-source value converter function
    /// </param>
    public ColumnDefinition Bind(string prop, SimpleConversion? conv, BackConversion? backconv = null)
    {
      return _Bind(prop, prop, conv, backconv);
    }

    /// <summary>
    /// Make a one-way data binding from the source property with the given name that exists on the <see cref="Panel.Data"/> object to the target property with the same name that exists on this <see cref="ColumnDefinition"/> and return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <param name="prop">
    /// the source and target property name
    /// </param>
    /// <param name="conv">
    /// the optional source-to-target value converter function
    /// </param>
    /// <param name="backconv">
    /// the optional target-to-source value converter function
    /// </param>
    public ColumnDefinition Bind(string prop, SimpleConversion? conv, SimpleConversion? backconv)
    {
      return _Bind(prop, prop, conv, backconv);
    }

    /// <summary>
    /// Make a two-way data binding from the source property with the given name that exists on the <see cref="Panel.Data"/> object to the target property with the same name that exists on this <see cref="ColumnDefinition"/> and return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <param name="prop">
    /// the source and target property name
    /// </param>
    /// <param name="conv">
    /// the optional source-to-target value converter function
    /// </param>
    /// <param name="backconv">
    /// the optional target-to-source value converter function
    /// </param>
    public ColumnDefinition BindTwoWay(string prop, TargetConversion? conv = null, BackConversion? backconv = null)
    {
      return _BindTwoWay(prop, prop, conv, backconv);
    }

    /// <summary>
    /// Make a two-way data binding from the source property with the given name that exists on the <see cref="Panel.Data"/> object to the target property with the same name that exists on this <see cref="ColumnDefinition"/> and return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <param name="prop">
    /// the source and target property name
    /// </param>
    /// <param name="conv">
    /// the optional source-to-target value converter function
    /// </param>
    /// <param name="backconv">
    /// the optional target-to-source value converter function
    /// </param>
    public ColumnDefinition BindTwoWay(string prop, TargetConversion? conv, SimpleConversion? backconv)
    {
      return _BindTwoWay(prop, prop, conv, backconv);
    }

    /// <summary>
    /// Make a two-way data binding from the source property with the given name that exists on the <see cref="Panel.Data"/> object to the target property with the same name that exists on this <see cref="ColumnDefinition"/> and return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <param name="prop">
    /// the source and target property name
    /// </param>
    /// <param name="conv">
    /// the optional source-to-target value converter function
    /// </param>
    /// <param name="backconv">
    /// the optional target-to-source value converter function
    /// </param>
    public ColumnDefinition BindTwoWay(string prop, SimpleConversion? conv, BackConversion? backconv = null)
    {
      return _BindTwoWay(prop, prop, conv, backconv);
    }

    /// <summary>
    /// Make a two-way data binding from the source property with the given name that exists on the <see cref="Panel.Data"/> object to the target property with the same name that exists on this <see cref="ColumnDefinition"/> and return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <param name="prop">
    /// the source and target property name
    /// </param>
    /// <param name="conv">
    /// the optional source-to-target value converter function
    /// </param>
    /// <param name="backconv">
    /// the optional target-to-source value converter function
    /// </param>
    public ColumnDefinition BindTwoWay(string prop, SimpleConversion? conv, SimpleConversion? backconv)
    {
      return _BindTwoWay(prop, prop, conv, backconv);
    }

    /// <summary>
    /// Make a one-way data binding from the source property with the given name that exists on the model data object to the named target property that exists on this <see cref="ColumnDefinition"/> and return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <param name="targetprop">
    /// the target property name
    /// </param>
    /// <param name="sourceprop">
    /// the source property name
    /// </param>
    /// <param name="conv">
    /// the optional source-to-target value converter function
    /// </param>
    /// <param name="backconv">
    /// the optional target-to-source value converter function
    /// </param>
    public ColumnDefinition Bind(string targetprop, string sourceprop, TargetConversion? conv = null, BackConversion? backconv = null)
    {
      return _Bind(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// Make a one-way data binding from the source property with the given name that exists on the model data object to the named target property that exists on this <see cref="ColumnDefinition"/> and return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <param name="targetprop">
    /// the target property name
    /// </param>
    /// <param name="sourceprop">
    /// the source property name
    /// </param>
    /// <param name="conv">
    /// the optional source-to-target value converter function
    /// </param>
    /// <param name="backconv">
    /// the optional target-to-source value converter function
    /// </param>
    public ColumnDefinition Bind(string targetprop, string sourceprop, TargetConversion? conv, SimpleConversion? backconv)
    {
      return _Bind(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// Make a one-way data binding from the source property with the given name that exists on the model data object to the named target property that exists on this <see cref="ColumnDefinition"/> and return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <param name="targetprop">
    /// the target property name
    /// </param>
    /// <param name="sourceprop">
    /// the source property name
    /// </param>
    /// <param name="conv">
    /// the optional source-to-target value converter function
    /// </param>
    /// <param name="backconv">
    /// the optional target-to-source value converter function
    /// </param>
    public ColumnDefinition Bind(string targetprop, string sourceprop, SimpleConversion? conv, BackConversion? backconv = null)
    {
      return _Bind(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// Make a one-way data binding from the source property with the given name that exists on the model data object to the named target property that exists on this <see cref="ColumnDefinition"/> and return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <param name="targetprop">
    /// the target property name
    /// </param>
    /// <param name="sourceprop">
    /// the source property name
    /// </param>
    /// <param name="conv">
    /// the optional source-to-target value converter function
    /// </param>
    /// <param name="backconv">
    /// the optional target-to-source value converter function
    /// </param>
    public ColumnDefinition Bind(string targetprop, string sourceprop, SimpleConversion? conv, SimpleConversion? backconv)
    {
      return _Bind(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// Make a two-way data binding between the source property that exists on the model data object and the target property that exists on this <see cref="ColumnDefinition"/>, return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <remarks>
    /// An ongoing two-way data binding updates the model's properties when the target properties are modified.
    /// </remarks>
    /// <param name="targetprop">
    /// the target property name
    /// </param>
    /// <param name="sourceprop">
    /// the source property name
    /// </param>
    /// <param name="conv">
    /// the optional source-to-target value converter function
    /// </param>
    /// <param name="backconv">
    /// the optional target-to-source value converter function
    /// </param>
    public ColumnDefinition BindTwoWay(string targetprop, string sourceprop, TargetConversion? conv = null, BackConversion? backconv = null)
    {
      return _BindTwoWay(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// Make a two-way data binding between the source property that exists on the model data object and the target property that exists on this <see cref="ColumnDefinition"/>, return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <remarks>
    /// An ongoing two-way data binding updates the model's properties when the target properties are modified.
    /// </remarks>
    /// <param name="targetprop">
    /// the target property name
    /// </param>
    /// <param name="sourceprop">
    /// the source property name
    /// </param>
    /// <param name="conv">
    /// the optional source-to-target value converter function
    /// </param>
    /// <param name="backconv">
    /// the optional target-to-source value converter function
    /// </param>
    public ColumnDefinition BindTwoWay(string targetprop, string sourceprop, TargetConversion? conv, SimpleConversion? backconv)
    {
      return _BindTwoWay(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// Make a two-way data binding between the source property that exists on the model data object and the target property that exists on this <see cref="ColumnDefinition"/>, return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <remarks>
    /// An ongoing two-way data binding updates the model's properties when the target properties are modified.
    /// </remarks>
    /// <param name="targetprop">
    /// the target property name
    /// </param>
    /// <param name="sourceprop">
    /// the source property name
    /// </param>
    /// <param name="conv">
    /// the optional source-to-target value converter function
    /// </param>
    /// <param name="backconv">
    /// the optional target-to-source value converter function
    /// </param>
    public ColumnDefinition BindTwoWay(string targetprop, string sourceprop, SimpleConversion? conv, BackConversion? backconv = null)
    {
      return _BindTwoWay(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// Make a two-way data binding between the source property that exists on the model data object and the target property that exists on this <see cref="ColumnDefinition"/>, return this same <see cref="ColumnDefinition"/>.
    /// </summary>
    /// <remarks>
    /// An ongoing two-way data binding updates the model's properties when the target properties are modified.
    /// </remarks>
    /// <param name="targetprop">
    /// the target property name
    /// </param>
    /// <param name="sourceprop">
    /// the source property name
    /// </param>
    /// <param name="conv">
    /// the optional source-to-target value converter function
    /// </param>
    /// <param name="backconv">
    /// the optional target-to-source value converter function
    /// </param>
    public ColumnDefinition BindTwoWay(string targetprop, string sourceprop, SimpleConversion? conv, SimpleConversion? backconv)
    {
      return _BindTwoWay(targetprop, sourceprop, conv, backconv);
    }

    /// <summary>
    /// This function is used for chaining calls to build objects succinctly.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This function is useful when creating many similar objects with different settings.
    /// The <c>propertyname</c> is used to assign a value to the named property of this object.
    /// </para>
    /// <para>
    /// For a version of this function that assigns the properties of a second object,
    /// see <see cref="Set(ColumnDefinition?)"/>.
    /// For a version of this function that applies a function to this object, see <see cref="Apply"/>.
    /// </para>
    /// <para>
    /// Data bindings, however, are not copied to this object.
    /// To copy a <see cref="ColumnDefinition"/> including those, use <see cref="Copy"/>.
    /// </para>
    /// </remarks>
    public ColumnDefinition Set(string propertyname, object? value)
    {
      // A null property name is ignored and the method still returns this instance for chaining.
      if (propertyname != null) ModelHelper.PropertySet(this, propertyname, value, safe: false);
      return this;
    }

    /// <summary>
    /// This function is used for chaining calls to build objects succinctly.
    /// </summary>
    /// <remarks>
    /// This function is useful when creating many similar objects with different settings.
    /// Each public writable property of this object will be updated to match
    /// the corresponding property of the given <paramref name="obj"/>,
    /// unless that property has its default value.
    /// However, data bindings are not copied to this object.
    /// To copy a <see cref="ColumnDefinition"/> including those, use <see cref="Copy"/>.
    /// </remarks>
    /// <param name="obj"></param>
    public ColumnDefinition Set(ColumnDefinition? obj)
    {
      if (obj != null)
      {
        // A single default instance is shared and created lazily; it is used only to read default
        // property values.
        var defaults = _CachedInstance;
        if (defaults == null) defaults = _CachedInstance = new ColumnDefinition();

        // Reflects over the argument's runtime type, so public properties of a subclass are read
        // too.
        var todo = obj.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        for (int i = 0; i < todo.Length; i++)
        {
          var pi = todo[i];
          // Read-only properties such as Panel and TotalWidth are skipped. Column is init-only, so
          // it still reports CanWrite.
          if (!pi.CanWrite) continue;
          var val = pi.GetValue(obj);

          var defaultVal = pi.GetValue(defaults);
          // Values equal to the default are skipped, so this method cannot reset a property back
          // to its default.
          if (val == null && defaultVal == null) continue;
          if (val != null && val.Equals(defaultVal)) continue;

          ModelHelper.SafePropertySet(this, pi, val);
        }
      }
      return this;
    }

    /// <summary>
    /// This function is used for chaining calls to build objects succinctly.
    /// </summary>
    /// <remarks>
    /// This function is useful when creating many similar objects with different settings.
    /// Each property name in the argument object will be used to assign
    /// a value to the named property of this object.
    /// For example, you can set many properties using <c>Set(new { Width = 100, MinWidth = 20 })</c>.
    ///
    /// <para /> However, data bindings are not allowed to be specified here, even in place of a value for a property.
    /// Use one of the helper Binding methods instead: <see cref="Bind(string, TargetConversion?, BackConversion?)"/>,
    /// <see cref="BindTwoWay(string, TargetConversion?, BackConversion?)"/>,
    /// or <see cref="Bind(Binding?[])"/> or <see cref="Bind(IEnumerable{Binding})"/>.
    /// </remarks>
    public ColumnDefinition Set(object? props)
    {
      if (props != null)
      {
        // Every public property of the argument is applied by name, in the order reflection
        // returns them. Setters that clamp against other properties, such as the width limits, can
        // therefore depend on that order.
        var todo = props.GetType().GetProperties();
        for (int i = 0; i < todo.Length; i++)
        {
          var pi = todo[i];
          Set(pi.Name, pi.GetValue(props));
        }
      }
      return this;
    }
    /// <summary>
    /// This function is used for chaining calls to build objects succinctly.
    ///
    /// <para />
    /// This version of the function is useful for applying a function,
    /// either a static function being chained or a lambda expression taking this object as an argument.
    /// </summary>
    public ColumnDefinition Apply(System.Action<ColumnDefinition> func)
    {
      func(this);
      return this;
    }
  }
}
