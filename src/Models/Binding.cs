using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Northwoods.Go.Models;

namespace Northwoods.Go.Models;

/// <summary>
/// This class describes a single data binding between a property value of a data object and a property value of a GraphObject.
/// </summary>
public class Binding {
  /// <summary>
  /// Create a binding between a property value of the source data and a property value of the target GraphObject.
  /// </summary>
  /// <param name="targetprop">The property of the target GraphObject to set</param>
  /// <param name="sourceprop">The property of the source object to return the value of</param>
  /// <param name="conv">The conversion function for converting the source value as produced by the specified <paramref name="sourceprop"/></param>
  /// <param name="backconv">If assigned non-null, this is a conversion function that maps from the target GraphObject property back to the source data property.</param>
  public Binding(string targetprop, string sourceprop, TargetConversion? conv = null, BackConversion? backconv = null) {
    this._TargetProperty = targetprop;
    this._SourceProperty = sourceprop;
    this._Converter = conv;
    this._BackConverter = backconv;
    // Supplying a back converter implies TwoWay; otherwise the mode stays at its default.
    if (backconv != null) this._Mode = BindingMode.TwoWay;
  }
  /// <summary>
  /// Overloads adapt single-argument conversions by dropping the extra arguments.
  /// </summary>
  public Binding(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv)
    : this(targetprop, sourceprop, conv, (target, src, model) => backconv(target)) { }
  public Binding(string targetprop, string sourceprop, SimpleConversion conv, BackConversion? backconv = null)
  : this(targetprop, sourceprop, (src, target) => conv(src), backconv) { }
  public Binding(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv)
    : this(targetprop, sourceprop, (src, target) => conv(src), (target, src, model) => backconv(target)) { }
  /// <summary>
  /// Create a binding between the same-named property values of the source data and target GraphObject.
  /// </summary>
  /// <param name="prop"></param>
  public Binding(string prop) {
    this._TargetProperty = prop;
    this._SourceProperty = prop;
  }

  /// <summary>
  /// Copy constructor.
  /// </summary>
  /// <param name="bind"></param>
  public Binding(Binding bind) {
    if (bind != null) {
      this._TargetProperty = bind._TargetProperty;
      this._TargetKind = bind._TargetKind;
      this._TargetArg = bind._TargetArg;
      this._SourceName = bind._SourceName;
      this._IsToModel = bind._IsToModel;
      this._SourceProperty = bind._SourceProperty;
      this._Converter = bind._Converter;
      this._Mode = bind._Mode;
      this._BackConverter = bind._BackConverter;
    }
  }

  /// <summary>
  /// Returns a useful string representation of this object.
  /// </summary>
  /// <returns></returns>
  [Undocumented]
  public override string ToString() {
    return "Binding(" + this.TargetProperty + ":" + this.SourceProperty +
        (this.TargetId != -1 ? " " + this.TargetId : "") + " " + this.Mode + ")";
  }

  /// <summary>
  /// While frozen, every setter reports a frozen error but still assigns the value.
  /// </summary>
  internal Binding Freeze() {
    this._IsFrozen = true;
    return this;
  }

  internal Binding Thaw() {
    this._IsFrozen = false;
    return this;
  }

  private bool _IsFrozen;

  internal object? _TargetElement;
  internal int _TargetKind;
  internal int _TargetArg;
  internal int TargetId {
    get => this._TargetId;
    set {
      if (this._IsFrozen) Trace.FrozenError(this);
      this._TargetId = value;
    }
  }
  private int _TargetId = -1;
  private string _TargetProperty = "";
  /// <summary>
  /// Gets or sets the name of the target property on the target objects,
  /// if not filled in with a converter.
  /// </summary>
  /// <remarks>
  /// Alternatively specify a <see cref="TargetConversion"/> via <see cref="Binding(string,string,TargetConversion,BackConversion)"/>
  /// or <see cref="Converter"/>.
  /// </remarks>
  public string TargetProperty {
    get => this._TargetProperty;
    set {
      if (this._IsFrozen) Trace.FrozenError(this);
      this._TargetProperty = value;
    }
  }
  private PropertyInfo? _TargetPropertyInfo;
  internal PropertyInfo? TargetPropertyInfo {
    get => this._TargetPropertyInfo;
    set {
      if (this._IsFrozen) Trace.FrozenError(this);
      this._TargetPropertyInfo = value;
    }
  }

  /// <summary>
  /// Search for a specific GraphObject to use as the data binding, in the context of the Panel holding this Binding.
  /// </summary>
  /// <remarks>
  /// You may specify &quot;.&quot; to refer to the GraphObject whose <see cref="GraphObject.Data"/> holds the data being bound.
  /// This is required for TwoWay bindings if the binding occurs on the data itself, i.e. the GraphObject does not have a property that should be bound.
  /// You may specify &quot;..&quot; to refer to the GraphObject's parent <see cref="Panel"/>,
  /// or &quot;/&quot; to refer to the <see cref="Part.Data"/> data associated with the containing part,
  /// or any name for calling <see cref="GraphObject.FindElement"/> to look for a parent GraphObject of the given name.
  /// If the name is non-null and non-empty, but the named GraphObject cannot be found, there will be a run-time error.
  /// </remarks>
  public string SourceName {
    get => this._SourceName;
    set {
      if (this._IsFrozen) Trace.FrozenError(this);
      this._SourceName = value;
      // Naming a source element turns off binding to the model.
      if (value != null) this._IsToModel = false;
    }
  }
  private string _SourceName;
  public bool IsToModel {
    get => this._IsToModel;
    set {
      if (this._IsFrozen) Trace.FrozenError(this);
      this._IsToModel = value;
    }
  }
  private bool _IsToModel;
  /// <summary>
  /// Gets or sets the name of the source data property.
  /// </summary>
  public string SourceProperty {
    get => this._SourceProperty;
    set {
      if (this._IsFrozen) Trace.FrozenError(this);
      this._SourceProperty = value;
    }
  }
  private string _SourceProperty = "";
  private PropertyInfo? _SourcePropertyInfo;
  private Type? _SourceDataType;
  private HashSet<object> _ElementsBeingEvaluated = new HashSet<object>();
  /// <summary>
  /// Get or set the target conversion function, which converts the source data property value to a target property value.
  /// </summary>
  public TargetConversion? Converter {
    get => this._Converter;
    set {
      if (this._IsFrozen) Trace.FrozenError(this);
      this._Converter = value;
    }
  }
  private TargetConversion? _Converter;
  /// <summary>
  /// Get or set the back conversion function, which converts the target property value to a source data property value and possibly other source data.
  /// </summary>
  /// <remarks>
  /// Other than <see cref="BackConversion"/>'s requirement that it return an object,
  /// the function can have many different forms:
  ///
  /// <description><code>(value, prevsrc, model) => result</code></description>
  /// <description>This signature returns the converted value, which will be set on the source data using <see cref="Set"/> with the <see cref="SourceProperty"/> name.</description>
  ///
  /// <description><code>(value, prevsrc, model) => srcdata</code></description>
  /// <description>This signature returns the source data, which is the same object as the argument named prevsrc, to replace the source data. This only applies if the <see cref="SourceProperty"/> is the empty string.</description>
  /// </remarks>
  public BackConversion? BackConverter {
    get => this._BackConverter;
    set {
      if (this._IsFrozen) Trace.FrozenError(this);
      this._BackConverter = value;
    }
  }
  private BackConversion? _BackConverter;
  /// <summary>
  /// Gets or sets the updating mode, controlling when update events are received and possible execution of <see cref="BackConverter"/>.
  /// The default value is <see cref="BindingMode.OneTime"/>.
  /// </summary>
  public BindingMode Mode {
    get => this._Mode;
    set {
      if (this._IsFrozen) Trace.FrozenError(this);
      this._Mode = value;
    }
  }
  private BindingMode _Mode;

  public Binding MakeTwoWay(BackConversion? backconv = null) {
    this.Mode = BindingMode.TwoWay;
    this.BackConverter = backconv;
    return this;
  }
  public Binding MakeTwoWay(SimpleConversion backconv) {
    this.Mode = BindingMode.TwoWay;
    this.BackConverter = (target, src, model) => backconv(target);
    return this;
  }
  /// <summary>
  /// Set the <see cref="SourceName"/> to the name given and <see cref="IsToModel"/> to false.
  /// </summary>
  /// <remarks>
  /// If given a null or an empty string, this will bind to the containing Panel of the elements being bound.
  /// </remarks>
  public Binding OfElement(string srcname = "") {
    this.SourceName = srcname;
    this.IsToModel = false;
    return this;
  }
  /// <summary>
  /// Set the <see cref="SourceName"/> to null and <see cref="IsToModel"/> to true.
  /// </summary>
  public Binding OfModel() {
    this.SourceName = null;
    this.IsToModel = true;
    return this;
  }

  /// This method is called to evaluate the SourceName for a GraphObject named in the Panel's namescope, used only by TemplateManager.ExpandPanel.
  internal GraphObject? FindSourceGraphObject(Panel binder, GraphObject? obj) {
    var name = this.SourceName;
    GraphObject? ngo = null;
    // Null or empty binds to the panel holding the binding; other names are looked up in that
    // panel.
    if (name == null || name == "") {
      ngo = binder; // .Binding within a Panel refers to the databound value of its Panel
    }
    else if (name == "/") {
      ngo = obj!.Part; // Binding referring to the whole data
    }
    else if (name == ".") {
      ngo = obj; // Binding referring back to the GraphObject itself
    }
    else if (name == "..") {
      ngo = obj!.Panel;
    }
    else {
      ngo = binder.FindElement(name);
    }
    return ngo;
  }

  /// This is called when the user manually evaluates a Binding. It must conform to the model-to-view direction (TwoWay or OneWay or OneTime?)
  /// @hidden @internal
  internal void UpdateTarget(object elt, object? data, string srcprop = "") {
    // A call for one specific source property skips bindings on any other property; an empty
    // srcprop updates all.
    if (srcprop != "" && _SourceProperty != "" && _SourceProperty != srcprop)
      return; // a Panel.VirtualBinding
    var trgtprop = this._TargetProperty;
    var conv = this._Converter;

    // Without a converter there is nothing to set on an empty target property.
    if (conv == null && trgtprop == "") {
      Trace.Error("Binding error: target property is the empty string: " + this.ToString());
      return;
    }

    if (Diagram.Debug) {
      if (trgtprop.Length > 0 && trgtprop[0] != '_' && this.TargetPropertyInfo == null) {
        Trace.Warn("Binding error: undefined target property: " + trgtprop + " on " + elt.ToString());
      }
      else if (trgtprop == "Name" && elt is GraphObject) {
        Trace.Warn("Binding error: cannot modify GraphObject.Name on " + elt.ToString());
      }
    }

    var dtaval = data;
    var srcprop2 = this._SourceProperty;
    if (srcprop2 != "") {
      var dtaType = data!.GetType();
      // The PropertyInfo is cached per data type and re-fetched when the bound data's type
      // changes.
      if (this._SourcePropertyInfo == null || this._SourceDataType != dtaType) { // first time or kind of panel changed
        this._SourceDataType = dtaType;
        this._SourcePropertyInfo = dtaType.GetProperty(srcprop2);
      }
      dtaval = ModelHelper.SafePropertyValue(data!, srcprop2, this._SourcePropertyInfo);
    }
    // A null source value leaves the target unchanged rather than clearing it.
    if (dtaval == null) return;

    if (conv == null) {
      if (trgtprop != "") {
        ModelHelper.SafePropertySet(elt, trgtprop, this.TargetPropertyInfo, dtaval);
      } // else elt could be a SpotPanel, and data could be a geometry to copy to Panel.Geometry
    }
    else {
      // Converter exceptions are swallowed; they are only reported in debug mode.
      try {
        if (trgtprop != "") {
          var val = conv(dtaval, elt);
          if (Diagram.Debug && val == null) Trace.Warn("Binding warning: conversion function returned null when setting target property " + trgtprop + " on " + elt.ToString() + ", function is: " + conv?.ToString());
          ModelHelper.SafePropertySet(elt, trgtprop, this.TargetPropertyInfo, val);
        }
        else {
          // An empty target property means the converter is called only for its side effects on
          // elt.
          conv(dtaval, elt);
        }
      }
      catch (Exception e) {
        if (Diagram.Debug) Trace.Error("Binding error: " + e.ToString() + " setting target property \"" + trgtprop + "\" on " + elt.ToString() + " with conversion function: " + conv?.ToString());
      }
    }
  }

  /// This is called when the user manually evaluates a Binding or sets the value on a GraphObject (if the Binding is TwoWay).
  /// Do not be confused by the fact that the "target" coincides with the boundly property on a GraphObject and that the "source" is the holder of the data.
  /// @hidden @internal
  internal void UpdateSource(object elt, object? data, string? trgtprop, Panel? binder) {
    // Only TwoWay bindings write back; a named target property limits this to that one binding.
    if (this._Mode != BindingMode.TwoWay) return;
    if (trgtprop != null && this._TargetProperty != trgtprop) return;

    var trgtprop2 = this._TargetProperty;
    var srcprop = this._SourceProperty;
    var conv = this._BackConverter;

    var newval = elt;
    if (trgtprop2 != "") {
      newval = ModelHelper.SafePropertyValue(elt, trgtprop2);
    }
    if (newval == null) return;
    // TwoWay binding with the same target and source properties on the same element; prevent recursion
    if (this._ElementsBeingEvaluated.Contains(elt)) return;

    try {
      this._ElementsBeingEvaluated.Add(elt);

      var model = binder?.Diagram?.Model;
      if (conv == null) {
        if (srcprop != "") {
          if (model != null) {
            if (Diagram.Debug) {
              // Writing to a node or link key property would change the data's identity; debug
              // mode reports it but the set still proceeds.
              if (model.NodeKeyProperty == srcprop && model.ContainsNodeData(data)) Trace.Error("Binding error: cannot have TwoWay Binding on node data key property: " + this.ToString());
              if (model is ILinkDataModel ldmodel && ldmodel.LinkKeyProperty == srcprop && ldmodel.ContainsLinkData(data)) Trace.Error("Binding error: cannot have TwoWay Binding on link data key property: " + this.ToString());
            }
            // With a model, model.Set is used instead of setting the property directly.
            model.Set(data!, srcprop, newval);
          }
          else {
            ModelHelper.SafePropertySet(data!, srcprop, newval);
          }
        }
        else if (model != null && binder != null && binder.ItemIndex >= 0 && binder.Panel != null && binder.Panel.ItemList != null) {
          // apparently a ListPanel element has changed; replace the data in the Model.ItemsSource collection
          var idx = binder.ItemIndex;
          var coll = binder.Panel.ItemList;
          model.RemoveListItem(coll, idx);
          model.InsertListItem(coll, idx, newval);
        }
      }
      else {
        try {
          if (srcprop != "") {
            var val = conv(newval, data, model);
            if (model != null) {
              if (Diagram.Debug) {
                if (Diagram.Debug && val == null) Trace.Warn("Binding warning: conversion function returned null when setting source property " + srcprop + " on " + data.ToString() + ", function is: " + conv?.ToString());
                if (model.NodeKeyProperty == srcprop && model.ContainsNodeData(data)) Trace.Error("Binding error: cannot have TwoWay Binding on node data key property: " + this.ToString());
                if (model is ILinkDataModel ldmodel && ldmodel.LinkKeyProperty == srcprop && ldmodel.ContainsLinkData(data)) Trace.Error("Binding error: cannot have TwoWay Binding on link data key property: " + this.ToString());
              }
              model.Set(data!, srcprop, val);
            }
            else {
              ModelHelper.SafePropertySet(data!, srcprop, val);
            }
          }
          else {
            var val = conv(newval, data, model); // ignoring what the back conversion function returned
            if (val != null && model != null && binder != null && binder.ItemIndex >= 0 && binder.Panel != null && binder.Panel.ItemList != null) {
              // apparently a ListPanel element has changed; replace the data in the Model.ItemsSource collection
              var idx = binder.ItemIndex;
              var coll = binder.Panel.ItemList;
              model.RemoveListItem(coll, idx);
              model.InsertListItem(coll, idx, val);
            }
          }
        }
        catch (Exception e) {
          if (Diagram.Debug) Trace.Error("Binding error: " + e.ToString() + " setting source property \"" + srcprop + "\" on " + data.ToString() + " with conversion function: " + conv?.ToString());
        }
      }
    }
    finally {
      this._ElementsBeingEvaluated.Remove(elt);
    }
  }
}
