using System;
using System.Collections.Generic;
using System.Linq;
using Northwoods.Go.Models;

namespace Northwoods.Go.Models {

/// <summary>
/// A data model that supports tree structures
/// that are represented by a parent property in each node data object
/// that refers to the key value of its "parent" node data.
/// </summary>
/// <typeparam name="TNodeData">must implement class</typeparam>
/// <typeparam name="TNodeKey">should be a System.IEquatable</typeparam>
/// <typeparam name="TSharedData"></typeparam>
public class TreeModel<TNodeData, TNodeKey, TSharedData>
  : Model<TNodeData, TNodeKey, TSharedData>, ITreeModel
  where TNodeData: class, new()
  where TNodeKey: System.IEquatable<TNodeKey> {
  /// <summary>
  /// Off by default, so CopyNodeData clears the parent key of copies.
  /// </summary>
  bool _CopiesParentKeyOfNodeData = false;

  string _NodeParentKeyProperty = "Parent";

  string _ParentLinkCategoryProperty = "ParentLinkCategory";

  /// Constructor with data enumerable of data objects that are nodeData objects.
  public TreeModel(IEnumerable<TNodeData>? nodedatasource = null) : base(nodedatasource) {
  }

  /// Parameterless constructor, so the closed type can be created by the JSON converter.
  public TreeModel() : this((IEnumerable<TNodeData>?)null) {
  }

  /// Copying constructor.
  protected TreeModel(TreeModel<TNodeData, TNodeKey, TSharedData>? model) : base(model) {
    if (model != null) {
      _NodeParentKeyProperty = model._NodeParentKeyProperty;
      _CopiesParentKeyOfNodeData = model._CopiesParentKeyOfNodeData;
      _ParentLinkCategoryProperty = model._ParentLinkCategoryProperty;
    }
  }

  internal override string ToString(int details = 0) {
    // Details of 2 or more give the full JSON; 1 adds each node's key and data after the name.
    if (details >= 2) return ToJson();
    string s = (Name != "" ? Name : "") + " TreeModel";
    if (details > 0) {
      s += "\n node data:";
      var nds = NodeDataSource;
      for (int i = 0; i < nds.Count(); i++) {
        var node = nds.ElementAt(i);
        s += " " + GetKeyForNodeData(node) + ":" + ModelHelper.ToString(node);
      }
    }
    return s;
  }

  /// <summary>
  /// Returns the key unchanged; callers run parent keys through it before storing or delaying them.
  /// </summary>
  private protected TNodeKey MaybeEnsureLinkReference(TNodeKey key) { return key; }

  /// <summary>
  /// Gets or sets the name of the node data property that is used to specify the key of the "parent" node data.
  /// </summary>
  /// <value>The default value is <c>Parent</c>.</value>
  /// <remarks>
  /// If the value is the empty string, no such property is used to specify any parent key on a node data object.
  /// You can change this value at any time, but doing so does not update any data.
  /// </remarks>
  public string NodeParentKeyProperty {
    get { return _NodeParentKeyProperty; }
    set {
      string old = _NodeParentKeyProperty;
      if (old != value) {
        _NodeParentKeyProperty = value;
        RaiseChanged("NodeParentKeyProperty", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets whether copying node data, e.g. via <see cref="Model{TNodeData, TNodeKey, TSharedData}.CopyNodeData"/>, retains the <see cref="NodeParentKeyProperty"/> value.
  /// </summary>
  /// <value><c>false</c> by default.</value>
  [Undocumented]
  public bool CopiesParentKeyOfNodeData {
    get { return _CopiesParentKeyOfNodeData; }
    set {
      if (_CopiesParentKeyOfNodeData != value) {
        _CopiesParentKeyOfNodeData = value;
      }
    }
  }

  /// <summary>
  /// Gets or sets the key of the node data that is this node data's parent node data.
  /// </summary>
  /// <value>The default value is <code>default(TNodeKey)</code>.</value>
  /// <param name="nodedata">Given non-<c>null</c> data; if null returns <code>default(TNodeKey)</code>.</param>
  public TNodeKey GetParentKeyForNodeData(TNodeData? nodedata) {
    if (nodedata == null) return default(TNodeKey)!;
    string propname = _NodeParentKeyProperty;
    if (propname == "") return default(TNodeKey)!;
    // The cast assumes the stored value is a TNodeKey or null; a value of another type throws
    // InvalidCastException.
    TNodeKey k = (TNodeKey)ModelHelper.SafePropertyValue(nodedata, propname)!;
    if (k == null) return default(TNodeKey)!;
    return k;
  }

  object? ITreeModel.GetParentKeyForNodeData(object? nodedata) {
    return GetParentKeyForNodeData((TNodeData)nodedata!);
  }

  /// <summary>
  /// Gets or sets the key of the node data that is this node data's parent node data.
  /// </summary>
  /// <param name="nodedata">Given non-<c>null</c> data; if <c>null</c> does nothing.</param>
  /// <param name="key"></param>
  /// <return>Set the <see cref="NodeParentKeyProperty"/> to the key. If the key does not correspond to node data in the model
  /// record a delayed reference.</return>
  public void SetParentKeyForNodeData(TNodeData? nodedata, TNodeKey key) {
    if (nodedata == null) return;
    string propname = _NodeParentKeyProperty;
    if (propname == "") return;
    key = MaybeEnsureLinkReference(key);
    // Data not in the model only has its property written: no delayed reference, change event or
    // binding update, because nothing is indexed for it yet.
    if (!ContainsNodeData(nodedata)) {
      ModelHelper.SafePropertySet(nodedata, propname, key);
      return;
    }
    TNodeKey oldkey = (TNodeKey)ModelHelper.SafePropertyValue(nodedata, propname)!;
    if (!EqualityComparer<TNodeKey>.Default.Equals(oldkey, key)) {
      // The old parent key may have been waiting for its node data to arrive; drop that wait
      // before the new key is written.
      ForgetDelayedReference(oldkey, nodedata);
      ModelHelper.SafePropertySet(nodedata, propname, key);
      // When no node data has the new key yet, the child is recorded as a delayed reference, so
      // adding that parent later can fire the parent-key event.
      if (FindNodeDataForKey(key) == null) {
        DelayReference(key, nodedata);
      }
      RaiseModelChangedEvent(ModelChangeType.NodeParentKey, ChangeType.Property, propname, nodedata, oldkey, key);
      if (propname != null) {
        var proto = propname as string;
        UpdateTargetBindings(nodedata, proto);
      }
    }
  }

  void ITreeModel.SetParentKeyForNodeData(object? nodedata, object? key) {
    if (key == null) {
      SetParentKeyForNodeData((TNodeData)nodedata!, default(TNodeKey)!);
    } else {
      SetParentKeyForNodeData((TNodeData)nodedata!, (TNodeKey)key);
    }
  }

  /// <summary>
  /// Gets or sets the name of the node data property that is used to specify the category of a node data's parent link.
  /// </summary>
  /// <value>The default value is <c>ParentLinkCategory</c>.</value>
  /// <remarks>
  /// Links are implicitly formed from the <see cref="NodeParentKeyProperty"/> properties of node data.
  /// The <see cref="ParentLinkCategoryProperty"/> determines the <see cref="ILinkModel.LinkCategoryProperty">link category property</see>
  /// to be used when implicitly constructing the <see cref="Link"/> for this <see cref="TreeModel{TNodeData, TNodeKey, TSharedData}"/>.
  ///
  /// If the value is the empty string, no such property is used to separately specify any parent link category on a node data object.
  /// In that case the link category is the empty string.
  /// You can change this value at any time, but doing so does not update any data.
  /// </remarks>
  public string ParentLinkCategoryProperty {
    get { return _ParentLinkCategoryProperty; }
    set {
      string old = _ParentLinkCategoryProperty;
      if (old != value) {
        _ParentLinkCategoryProperty = value;
        RaiseChanged("ParentLinkCategoryProperty", old, value);
      }
    }
  }

  string ILinkModel.LinkCategoryProperty {
    get { return ParentLinkCategoryProperty; }
    set { ParentLinkCategoryProperty = value; }
  }

  /// <summary>
  /// Gets or sets the category of the parent link associated with a node data.
  /// </summary>
  /// <value>
  /// The initial value is an empty string, when there is no <see cref="ParentLinkCategoryProperty"/>.
  /// </value>
  /// <param name="childdata">Given non-<c>null</c> data; if <c>null</c> just returns an empty string.</param>
  public string? GetParentLinkCategoryForNodeData(TNodeData? childdata) {
    if (childdata == null) return "";
    string propname = _ParentLinkCategoryProperty;
    if (propname == "") return "";
    object? val = ModelHelper.SafePropertyValue(childdata, propname);
    if (val == null) return "";
    if (val is string category) return category;
    // A non-string value is reported and treated as no category rather than being converted.
    Trace.Error("getParentLinkCategoryForNodeData found a non-string category for " + childdata + ": " + val);
    return "";
  }

  string? ILinkModel.GetLinkCategoryForData(object? data) {
    return GetParentLinkCategoryForNodeData((TNodeData)data!);
  }

  string? ITreeModel.GetParentLinkCategoryForNodeData(object? childdata) {
    return GetParentLinkCategoryForNodeData((TNodeData)childdata!);
  }

  /// <summary>
  /// Gets or sets the category of the parent link associated with a node data.
  /// </summary>
  /// <value>
  /// The initial value is an empty string, when there is no <see cref="ParentLinkCategoryProperty"/>.
  /// </value>
  /// <param name="childdata">Given non-<c>null</c> data; if <c>null</c> just returns an empty string.</param>
  /// <param name="cat"></param>
  /// <remarks>
  /// <para>
  /// If the parent link category for this node data changes, a Changed event will be raised
  /// with <see cref="ModelChangeType"/> equal to ParentLinkCategory.
  /// </para>
  /// </remarks>
  public void SetParentLinkCategoryForNodeData(TNodeData? childdata, string cat) {
    if (childdata == null) return;
    string propname = this._ParentLinkCategoryProperty;
    if (propname == "") return;
    if (!ContainsNodeData(childdata)) {
      ModelHelper.SafePropertySet(childdata, propname, cat);
      return;
    }
    string? oldcat = ModelHelper.SafePropertyValue(childdata, propname) as string;
    // A missing or non-string old value counts as "", so setting "" on such data raises no event.
    if (oldcat == null) oldcat = "";
    if (oldcat != cat) {
      ModelHelper.SafePropertySet(childdata, propname, cat!);
      RaiseModelChangedEvent(ModelChangeType.ParentLinkCategory, ChangeType.Property, propname, childdata, oldcat, cat);
      if (propname != null) {
        var proto = propname as string;
        UpdateTargetBindings(childdata, proto);
      }
    }
  }

  void ILinkModel.SetLinkCategoryForData(object? data, string cat) {
    SetParentLinkCategoryForNodeData((TNodeData)data!, cat);
  }

  void ITreeModel.SetParentLinkCategoryForNodeData(object? childdata, string? cat) {
    SetParentLinkCategoryForNodeData((TNodeData)childdata!, cat!);
  }

  /// <summary>
  /// Given nodedata, return shallow copy of node data and ensures that the returned copy
  /// does not have <see cref="NodeParentKeyProperty"/> value unless <see cref="CopiesParentKeyOfNodeData"/> is true.
  /// </summary>
  /// <param name="nodedata"></param>
  /// <returns>
  /// Returns a <c>default(TNodeData)</c> if nodedata is null; otherwise the copy of nodedata.
  /// </returns>
  public override TNodeData? CopyNodeData(TNodeData? nodedata) {
    if (nodedata == null) return default(TNodeData);

    TNodeData? copiedData = base.CopyNodeData(nodedata);
    // Without CopiesParentKeyOfNodeData a copy starts as a root; the null write happens only when
    // a value is present, avoiding a needless set.
    if (!CopiesParentKeyOfNodeData && _NodeParentKeyProperty != "") {
      if (ModelHelper.SafePropertyValue(copiedData, _NodeParentKeyProperty) != null)
        ModelHelper.SafePropertySet(copiedData, _NodeParentKeyProperty, null);
    }
    return copiedData;
  }

  /// <summary>
  /// Sets value of a property given a non-<c>null</c> data and a non-empty property name whose types match.
  /// Raises event <see cref="ModelChangedEvent"/> when setting node data properties.
  /// </summary>
  /// <param name="data"></param>
  /// <param name="propname">If data is not a node data or <see cref="NodeKeyProperty"/>, the  property must be a non-empty string.</param>
  /// <param name="val">The type of value must match type of property being set.</param>
  public override void Set(object? data, string propname, object? val) {
    // check parameters
    if (Diagram.Debug && propname == "") {
      Trace.Error("TreeModel.Set: property name must not be an empty string when setting " + data + " to " + val);
    }
    TNodeData? ndata = data as TNodeData; // will be null for LinkData and other non-node data objects
    // Only node data already in the model is routed to the key, category and parent setters; data
    // not yet added falls through to a plain property set.
    if (ndata != null && ContainsNodeData(ndata)) {  // tell Model about any change in Node.Category or Node.Key and ignore any other property changes
      if (propname == NodeKeyProperty) {
        if (val == null) SetKeyForNodeData(ndata, default(TNodeKey)!);
        else SetKeyForNodeData(ndata, (TNodeKey)val);
        return;
      } else if (propname == NodeCategoryProperty) {
        SetCategoryForNodeData(ndata, (string)val!);
        return;
      } else if (propname == NodeParentKeyProperty) {
        // A null value is mapped to default(TNodeKey) so that value-type keys can still be cleared
        // through the untyped Set call.
        if (val == null) SetParentKeyForNodeData(ndata, default(TNodeKey)!);
        else SetParentKeyForNodeData(ndata, (TNodeKey)val);
        return;
      }
    } else if (!_WarnedAboutModifyingGraphObject && data is GraphObject) {
      _WarnedAboutModifyingGraphObject = true;
      Trace.Debug("TreeModel.Set is modifying a GraphObject, \"" + data.ToString() + "\"");
      Trace.Debug("  Is that really your intent?");
    }
    // else do same thing as base.Set without raising an event now
    object? old = ModelHelper.SafePropertyValue(data!, propname);
    if (old != val) {
      ModelHelper.SafePropertySet(data!, propname, val);
      RaiseDataChanged(data!, propname, old, val);
    }
  }

  private protected override void ReplaceAllKeyReferences(TNodeKey oldkey, TNodeKey newkey) {
    base.ReplaceAllKeyReferences(oldkey, newkey);
    // After the base pass, every node data whose parent key equals oldkey is rewritten, so
    // children follow a renamed parent.
    foreach (var d in _MapKeyNodeData.Values) {
      ReplaceKeyReferencesInNodeData(d, oldkey, newkey);
    }
  }

  /// Called to replace oldkey values in a node data object with newkey values.
  /// @hidden @internal
  private protected void ReplaceKeyReferencesInNodeData(TNodeData d, TNodeKey oldkey = default(TNodeKey)!, TNodeKey newkey = default(TNodeKey)!) {
    TNodeKey par = GetParentKeyForNodeData(d);
    if (EqualityComparer<TNodeKey>.Default.Equals(par, oldkey)) {
      string propname = _NodeParentKeyProperty;
      ModelHelper.SafePropertySet(d, propname, newkey);
      RaiseModelChangedEvent(ModelChangeType.NodeParentKey, ChangeType.Property, propname, d, oldkey, newkey);
      if (propname != null) {
        var proto = propname as string;
        UpdateTargetBindings(d, proto);
      }
    }
  }

  /// Given node data knows about another node data by its key
  /// forget about the reference and remember the reference in association with its corresponding key value
  /// in order to find the node data again later.
  private protected override void ResolveReferencesToNodeData(TNodeData nodedata) {
    base.ResolveReferencesToNodeData(nodedata);
    TNodeKey key = GetKeyForNodeData(nodedata);
    var coll = FindDelayedReferences(key);
    if (coll != null) {
      var collForgetDelayed = new List<object>();
      foreach (var l in coll) {
        if (l is not TNodeData l_Data) continue;
        // Delayed entries for data that has since been removed are skipped and kept, so only
        // children still in the model get notified.
        if (ContainsNodeData(l_Data)) {
          var parent = GetParentKeyForNodeData(l_Data);
          // A child whose parent key changed since it was delayed is left alone; only those still
          // naming this key are notified and forgotten.
          if (EqualityComparer<TNodeKey>.Default.Equals(parent, key)) {
            string propname = _NodeParentKeyProperty;
            // Old and new values are both the key: the parent key did not change, but the link it
            // implies can now be resolved.
            RaiseModelChangedEvent(ModelChangeType.NodeParentKey, ChangeType.Property, propname, l, key, key);
            if (propname != null) {
              var proto = propname as string;
              UpdateTargetBindings(l, proto);
            }
            // Forgetting is deferred to a second pass so the collection being enumerated is not
            // changed inside the foreach.
            collForgetDelayed.Add(l);
          }
        }
      }
      int count2 = collForgetDelayed.Count;
      for (int i = 0; i < count2; i++) {
        ForgetDelayedReference(key, collForgetDelayed[i]);
      }
    }
  }

  /// Given node data knows about another node data by its key
  /// remember the reference in association with its corresponding key value.
  private protected override void ResolveReferencesInNodeData(TNodeData nodedata) {
    base.ResolveReferencesInNodeData(nodedata);
    TNodeKey key = this.GetParentKeyForNodeData(nodedata);
    key = MaybeEnsureLinkReference(key);

    // A parent key with no matching node data is kept as a delayed reference, resolved in
    // ResolveReferencesToNodeData once that data is added.
    if (FindNodeDataForKey(key) == null) {
        DelayReference(key, nodedata);
      }
  }

  private protected override void UnresolveReferencesInNodeData(TNodeData nodedata) {
    base.UnresolveReferencesInNodeData(nodedata);
    // node data knows about another node data by its key
    TNodeKey key = GetParentKeyForNodeData(nodedata);
    // Removing node data drops its pending parent reference so a later node with that key does not
    // notify a child that is gone.
    ForgetDelayedReference(key, nodedata);
  }

  private protected override void SetKnownNodeDataProperties(TNodeData obj, TNodeData ndata) {
    base.SetKnownNodeDataProperties(obj, ndata);
    // The category is copied before the parent key, so when the parent key raises its change event
    // the category is already in place.
    SetParentLinkCategoryForNodeData(ndata, GetParentLinkCategoryForNodeData(obj));
    SetParentKeyForNodeData(ndata, GetParentKeyForNodeData(obj));
  }

  /// <summary>
  /// <para>
  /// This is an example implementation of the node data structure for use with <see cref="TreeModel{TNodeData, TNodeKey, TSharedData}"/>.
  /// This example class is not actually required to be used with TreeModel.
  /// </para>
  /// </summary>
  public class NodeData : Model<TNodeData, TNodeKey, TSharedData>.NodeData {
    /// <summary>
    /// Gets or sets the key of the parent node data object.
    /// </summary>
    public virtual TNodeKey Parent { get; set; }

  }

} // end TreeModel

internal class TModelJsonConverter : ModelJsonConverter
{
  public override bool CanConvert(Type typeToConvert) {
    // Closed TreeModel types and non-generic subclasses whose direct base is a TreeModel are
    // accepted; other generics are rejected at once.
    if (typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() != typeof(TreeModel<,,>)) {
      return false;
    }

    if (typeToConvert.IsGenericType && !typeToConvert.IsGenericTypeDefinition) {
      return true;
    }

    var baseType = typeToConvert.BaseType;

    // Only the direct base is checked, so a class two levels below TreeModel is not handled by
    // this converter.
    if (baseType is null || !baseType.IsGenericType) {
      return false;
    }
    var baseGenTypeDef = baseType.GetGenericTypeDefinition();

    if (baseGenTypeDef != typeof(TreeModel<,,>)) {
      return false;
    }

    return true;
  }

  public override System.Text.Json.Serialization.JsonConverter CreateConverter
  (
      Type typeToConvert,
      System.Text.Json.JsonSerializerOptions options
  ) {
    Type nodeDataType; Type nKeyType; Type sharedDType;
    var baseType = typeToConvert.BaseType;

    if (typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(TreeModel<,,>)) {
      nodeDataType = typeToConvert.GetGenericArguments()[0];
      nKeyType = typeToConvert.GetGenericArguments()[1];
      sharedDType = typeToConvert.GetGenericArguments()[2];
    }
    else if (baseType!.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(TreeModel<,,>)) {
      nodeDataType = baseType.GetGenericArguments()[0];
      nKeyType = baseType.GetGenericArguments()[1];
      sharedDType = baseType.GetGenericArguments()[2];
    } else {
      throw Trace.Error(new System.Text.Json.JsonException());
    }

    System.Text.Json.Serialization.JsonConverter converter = (System.Text.Json.Serialization.JsonConverter)Activator.CreateInstance(
            typeof(TModelConverterInner<,,,>).MakeGenericType(
                [typeToConvert, nodeDataType!, nKeyType!, sharedDType!]),
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
            binder: null,
            args: [options],
            culture: null)!;
    return converter;
  }

  // Inner converter class to read and write objects using model's nodeDataType, nodeKeyType, and sharedDataType.
  // Extends ModelConverterInner, only supersedes ModelConverterInner ReadJsonProp () and WriteJsonProps () methods
  protected class TModelConverterInner<TModel, TNData, TNKey, TMData> : ModelConverterInner<TModel, TNData, TNKey, TMData>
  where TModel : TreeModel<TNData, TNKey, TMData>, new()
  where TNData : class, new()
  where TNKey : IEquatable<TNKey> {
    public TModelConverterInner(System.Text.Json.JsonSerializerOptions options) : base(options) { }

    protected override void ReadJsonProp(
      ref System.Text.Json.Utf8JsonReader reader, 
      System.Text.Json.JsonSerializerOptions options, 
      TModel m, 
      string propertyName) {
      if (propertyName == "NodeParentKeyProperty") {
        // Advances from the property name to its value token; the value must be a JSON string.
        reader.Read();
        m.NodeParentKeyProperty = reader.GetString()!;
      } else {
        base.ReadJsonProp(ref reader, options, m, propertyName);
      }
    }

    protected override void WriteJsonProps(
      System.Text.Json.Utf8JsonWriter writer, 
      TModel m, 
      System.Text.Json.JsonSerializerOptions options) {
      base.WriteJsonProps(writer, m, options);
      // The property is written only when it differs from the default "Parent", keeping the common
      // case out of the JSON.
      if (m.NodeParentKeyProperty != "Parent") writer.WriteString("NodeParentKeyProperty", m.NodeParentKeyProperty);
    }
  }
}
} // end Northwoods.Go.Models namespace
