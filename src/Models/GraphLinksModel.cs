using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Northwoods.Go.Models {

  /// <summary>
  /// A <see cref="GraphLinksModel{TNodeData,TNodeKey,TSharedData,TLinkData,TLinkKey,TPort}"/> is an implementation
  /// of the <see cref="IGraphLinksModel"/> interface, extending <see cref="Model{TNodeData,TNodeKey,TSharedData}"/>.
  /// This uses an <see cref="IEnumerable{T}"/>
  /// of node data, which can change, to provide the necessary data model for a <see cref="Diagram"/>
  /// and establish the connections represented by an <see cref="IEnumerable{T}"/>
  /// of link data, which also can change.
  /// <p>
  /// Each node data is represented solely by an object, typically of type <c>TNodeData</c> that extends
  /// <see cref="GraphLinksModel{TNodeData,TNodeKey,TSharedData,TLinkData,TLinkKey,TPort}.NodeData"/>.
  /// Each link data is represented solely by an object, typically of type <c>TLinkData</c> that extends
  /// <see cref="GraphLinksModel{TNodeData,TNodeKey,TSharedData,TLinkData,TLinkKey,TPort}.LinkData"/>.
  /// </p>
  ///
  /// <para>
  /// By default node data objects are expected to have
  /// members with the names "Key", "Category", "Group" and "IsGroup",
  /// and link data objects are expected to have members with the names
  /// "Key", "From", "To" and "Category".
  /// </para>
  /// <para>
  /// You may refer to a different property name for each of these well-known properties
  /// by setting the corresponding "...Property" properties of the model.
  /// </para>
  /// </summary>
  /// <typeparam name="TNodeData">the type of node data</typeparam>
  /// <typeparam name="TNodeKey">the type of the identifier for each node data</typeparam>
  /// <typeparam name="TSharedData">the type of shared data</typeparam>
  /// <typeparam name="TLinkData">the type of link data</typeparam>
  /// <typeparam name="TLinkKey">the type of the identifier for each link data</typeparam>
  /// <typeparam name="TPort">the type of the port identifier for each link data</typeparam>
  public class GraphLinksModel<TNodeData, TNodeKey, TSharedData, TLinkData, TLinkKey, TPort> : Model<TNodeData, TNodeKey, TSharedData>, IGraphLinksModel, IInternalLinkDataModel
                                                                                                where TNodeData : class, new()
                                                                                                where TNodeKey : IEquatable<TNodeKey>
                                                                                                where TLinkData : class, new()
                                                                                                where TLinkKey : IEquatable<TLinkKey>
                                                                                                where TPort : IEquatable<TPort> {

    /// <summary>
    /// Constructs an empty model.
    /// </summary>
    /// <param name="nodedatasource">initial collection of node data</param>
    /// <param name="linkdatasource">initial collection of link data</param>
    public GraphLinksModel(IEnumerable<TNodeData> nodedatasource = null, IEnumerable<TLinkData> linkdatasource = null) : base(nodedatasource) {
      if (linkdatasource != null) { this.LinkDataSource = linkdatasource; }
    }

    /// <summary>
    /// This internal constructor that copes data and other properties from the parameter.
    /// </summary>
    /// <param name="model"></param>
    protected GraphLinksModel(GraphLinksModel<TNodeData, TNodeKey, TSharedData, TLinkData, TLinkKey, TPort> model) : base(model) {
      if (model != null) {
        this._LinkKeyProperty = model._LinkKeyProperty;
        this._LinkKeyPropertyInfo = model._LinkKeyPropertyInfo;
        this._MakeUniqueLinkKeyFunction = model._MakeUniqueLinkKeyFunction;
        this._CopyLinkDataFunction = model._CopyLinkDataFunction;
        this._LinkFromKeyProperty = model._LinkFromKeyProperty;
        this._LinkFromKeyPropertyInfo = model._LinkFromKeyPropertyInfo;
        this._LinkToKeyProperty = model._LinkToKeyProperty;
        this._LinkToKeyPropertyInfo = model._LinkToKeyPropertyInfo;
        this._LinkFromPortIdProperty = model._LinkFromPortIdProperty;
        this._LinkToPortIdProperty = model._LinkToPortIdProperty;
        this._LinkCategoryProperty = model._LinkCategoryProperty;
        this._LinkCategoryPropertyInfo = model._LinkCategoryPropertyInfo;
        this._LinkLabelKeysProperty = model._LinkLabelKeysProperty;
        this._NodeIsGroupProperty = model._NodeIsGroupProperty;
        this._NodeIsGroupPropertyInfo = model._NodeIsGroupPropertyInfo;
        this._NodeGroupKeyProperty = model._NodeGroupKeyProperty;
        this._NodeGroupKeyPropertyInfo = model._NodeGroupKeyPropertyInfo;
        this._CopiesGroupKeyOfNodeData = model._CopiesGroupKeyOfNodeData;
      }
    }

    /// @hidden @internal
    /// Overrides to also remove link data.
    [Undocumented]
    public override void Clear() {
      base.Clear();
      this._LinkDataSource = new List<TLinkData>();
      this._MapKeyLinkData.Clear();
      this._LinkDataSet.Clear();
    }

    internal override string ToString(int details = 0) {
      if (details >= 2) return ToJson();
      var s = (this.Name != "" ? this.Name : "") + " GraphLinksModel";
      if (details > 0) {
        s += "\n node data:";
        var nds = this.NodeDataSource;
        for (var i = 0; i < nds.Count(); i++) {
          var nd = nds.ElementAt(i);
          s += " " + this.GetKeyForNodeData(nd) + ":" + ModelHelper.ToString(nd);
        }
        s += "\n link data:";
        var lds = this.LinkDataSource;
        for (var i = 0; i < lds.Count(); i++) {
          var ld = lds.ElementAt(i);
          s += " " + this.GetNodeKeyForLinkData(ld, true) + "-->" + this.GetNodeKeyForLinkData(ld, false);
        }
      }
      return s;
    }

    /// <summary>
    /// Gather all of the changed data.
    /// This is a delta from before the current transaction began until after the current transaction completed.
    /// </summary>
    /// <param name="e">Should be a completed <see cref="Transaction"/> object, but could be null</param>
    /// <returns>This returns null if there is no completed transaction.</returns>
    /// <seealso cref="WriteIncrementalModelData(Transaction,bool)"/>
    public IncrementalGLData ToIncrementalData(ChangedEvent e) {
      if (e.Change != ChangeType.Transaction) Trace.Error("Model.ToIncrementalData argument is not a Transaction ChangedEvent:" + e.ToString());
      var txobj = e.Object;
      if (!e.IsTransactionFinished || !(txobj is Transaction)) return null;
      var txn = (Transaction)txobj;
      MapDataToPartData(txn);
      var rslt = WriteIncrementalModelData(txn, e.PropertyName == "FinishedUndo");
      _NestedDataPartDataMap = null;
      return rslt;
    }

    /// <summary>
    /// Builds the link part of an incremental update from a finished transaction, on top of the
    /// node part built by the base class. A link that is both inserted and modified appears in both
    /// lists, so a receiver can create it by key and then fill in its properties.
    /// </summary>
    private protected IncrementalGLData WriteIncrementalModelData(Transaction txn, bool undo) {
      if (this.LinkKeyProperty == "") Trace.Error("GraphLinksModel.LinkKeyProperty must not be an empty string for .ToIncrementalData() to succeed.");
      // The base returns null when no node data changed, as in a transaction that only edits links.
      var objdata = base.WriteIncrementalModelData(txn, undo) ?? new IncrementalData();
      var obj = new GraphLinksModel<TNodeData, TNodeKey, TSharedData, TLinkData, TLinkKey, TPort>.IncrementalGLData() {
        SharedData = objdata.SharedData,
        InsertedNodeKeys = objdata.InsertedNodeKeys,
        ModifiedNodeData = objdata.ModifiedNodeData,
        RemovedNodeKeys = objdata.RemovedNodeKeys
      };
      var model = this;
      var modifiedLinks = new HashSet<TLinkData>();
      var insertedLinks = new HashSet<TLinkData>();
      var removedLinks = new HashSet<TLinkData>();
      var nestedParts = _NestedDataPartDataMap;
      // build a set of all link data modified, over all changes
      foreach (var e in txn.Changes) {
        // Only changes made to this model count, because a transaction may also record changes
        // from other models.
        if (e.Model != model) continue;
        if (e.ModelChange == ModelChangeType.LinkDataSource) {
          if (e.Change == ChangeType.Insert) {
            insertedLinks.Add((TLinkData)e.NewValue);
          } else if (e.Change == ChangeType.Remove) {
            removedLinks.Add((TLinkData)e.OldValue);
          }
        } else if (model.ContainsLinkData(e.Object as TLinkData)) {
          modifiedLinks.Add((TLinkData)e.Object);
        } else if (e.Object != null) {
          if (nestedParts != null && nestedParts.TryGetValue(e.Object, out HashSet<object> set)) {
            // this object is further up the visual tree than any container for a node data
            foreach (var x in set) {
              if (model.ContainsLinkData(x as TLinkData)) {
                modifiedLinks.Add((TLinkData)x);
              }
            }
          } else if (!(e.Object is IModel) && !model.ContainsNodeData(e.Object as TNodeData)) {
            // this object either doesn't have a data or is in some un-tracked container
            foreach (var x in model.FindDataInLinkData(e.Object)) {
              modifiedLinks.Add(x);
            }
          }
        }
      }
      // The merge key sets are shared scratch fields. They are cleared before use here and again
      // before returning, so MergeLinkData always starts from empty sets.
      var mergekeys = _NewMergeKeys;
      mergekeys.Clear();
      foreach (var ld in insertedLinks) {
        mergekeys.Add(model.GetKeyForLinkData(ld));
        // After a forward commit, a link inserted in the transaction must also be listed with its
        // full data, so that a receiver can fill in the blank link it creates from the key.
        if (!undo) modifiedLinks.Add(ld); // ensure this is in modifiedLinks
      }
      var delmergekeys = _OldMergeKeys;
      delmergekeys.Clear();
      foreach (var ld in removedLinks) {
        delmergekeys.Add(model.GetKeyForLinkData(ld));
        // During undo, a removed link comes back, so its full data is sent for the same reason.
        if (undo) modifiedLinks.Add(ld); // ensure this is in modifiedLinks
      }
      // Copying into a new set keeps ModifiedLinkData free of duplicates even when several changes
      // touch the same link.
      var orderedLinks = new HashSet<TLinkData>(modifiedLinks);
      if (mergekeys.Count > 0) {
        if (obj == null) obj = new GraphLinksModel<TNodeData, TNodeKey, TSharedData, TLinkData, TLinkKey, TPort>.IncrementalGLData();
        // During undo, insertions and removals swap roles. Links that the transaction added are
        // reported as removed, and links it removed are reported as inserted.
        if (undo) {
          obj.RemovedLinkKeys = new List<TLinkKey>(mergekeys);
        } else {
          obj.InsertedLinkKeys = new List<TLinkKey>(mergekeys);
        }
      }
      if (orderedLinks.Count > 0) {
        if (obj == null) obj = new GraphLinksModel<TNodeData, TNodeKey, TSharedData, TLinkData, TLinkKey, TPort>.IncrementalGLData();
        obj.ModifiedLinkData = new List<TLinkData>(orderedLinks);
      }
      if (delmergekeys.Count > 0) {
        if (obj == null) obj = new GraphLinksModel<TNodeData, TNodeKey, TSharedData, TLinkData, TLinkKey, TPort>.IncrementalGLData();
        if (undo) {
          obj.InsertedLinkKeys = new List<TLinkKey>(delmergekeys);
        } else {
          obj.RemovedLinkKeys = new List<TLinkKey>(delmergekeys);
        }
      }
      delmergekeys.Clear();
      mergekeys.Clear();
      return obj;
    }

    private HashSet<TLinkData> FindDataInLinkData(object data) {
      var set = new HashSet<TLinkData>();
      var lds = this.LinkDataSource;
      for (var i = 0; i < lds.Count(); i++) {
        var link = lds.ElementAt(i);
        RecurseData<TLinkData>(data, link, link, set);
      }
      return set;
    }

    /// <summary>
    /// Applies link deltas in the order insert, modify, remove. Inserted keys produce bare link
    /// data that the modified entries then fill in, and removals come last so that a link listed in
    /// both places does not survive.
    /// </summary>
    private protected void ReadIncrementalData(IncrementalGLData obj) {
      base.ReadIncrementalData(obj);
      var linkkeys = obj.InsertedLinkKeys;
      if (linkkeys != null) {
        foreach (var key in linkkeys) {
          var link = this.FindLinkDataForKey(key);
          // A key that already exists is not inserted again, so applying the same delta twice does
          // not create duplicate links.
          if (link == null) {
            link = new TLinkData();
            this.SetKeyForLinkData(link, key);
            this.AddLinkData(link);
          }
        }
      }
      var linkdata = obj.ModifiedLinkData;
      if (linkdata != null) {
        foreach (var ld in linkdata) {
          var key = this.GetKeyForLinkData(ld);
          var link = this.FindLinkDataForKey(key);
          if (link != null) {
            var props = ld.GetType().GetProperties();
            foreach (var p in props) {
              // The key is never copied from the incoming data. The link was already found by that
              // key, and copying it through Set would try to re-key it.
              if (p.Name == this.LinkKeyProperty) continue;
              this.Set(link, p.Name, p.GetValue(ld, null));
            }
            // Reflection sets values through the generic Set, which already routes well-known
            // property names to the coordinating setters. This call then reapplies the category,
            // from/to keys, label keys and ports explicitly, so the delayed references and model
            // events are maintained.
            SetKnownLinkDataProperties(ld, link);
          }
        }
      }
      linkkeys = obj.RemovedLinkKeys;
      if (linkkeys != null) {
        foreach (var key in linkkeys) {
          var link = this.FindLinkDataForKey(key);
          if (link != null) {
            this.RemoveLinkData(link);
          }
        }
      }
    }

    /// <summary>
    /// Converts a <see cref="ChangedEvent"/> of type <see cref="ChangeType.Transaction"/> into a set of incremental data in JSON format.
    /// </summary>
    /// <param name="e">Should be a completed <see cref="Transaction"/> object, but could be null</param>
    /// <returns>The JSON string if there was a completed transaction.  Otherwise it returns null.</returns>
    public string ToIncrementalJson(ChangedEvent e) {
      if (e.Change != ChangeType.Transaction) Trace.Error("Model.ToIncrementalJson argument is not a Transaction ChangedEvent:" + e.ToString());
      var txobj = e.Object;
      if (!e.IsTransactionFinished || !(txobj is Transaction)) return null;
      // ToIncrementalData returns null when the transaction is not finished, but this guard
      // returns earlier, so obj is never null when its GetType is called.
      var obj = ToIncrementalData(e);
      var serializerOptions = _JsonSerializerOptions;
      var json = JsonSerializer.Serialize(obj, obj.GetType(), serializerOptions);
      return json;
    }

    /// <summary>
    /// @hidden @internal
    /// </summary>
    /// <param name="s"></param>
    public override void ApplyIncrementalJson(string s) {
      var obj = DeserializeIncrementalJson<IncrementalGLData>(s);
      // The whole delta is applied inside one transaction, so it can be undone in a single step.
      this.StartTransaction("applyIncrementalJson");
      this.ReadIncrementalData(obj);
      this.CommitTransaction("applyIncrementalJson");
    }

    /// <summary>
    /// Undo and redo of link-level state is replayed here rather than by calling the public
    /// setters, so that no new change events are recorded during the replay. Events that belong to
    /// another model are ignored, and anything not handled below falls through to the base class.
    /// </summary>
    internal override void ChangeState(ChangedEvent e, bool undo) {
      // can't call another Model's methods
      if (e == null || (object)e.Model != (object)this) {
        return;
      }
      // values to restore
      if (e.Change == ChangeType.Property) {
        var obj = e.Object;
        var propname = e.PropertyName;
        var link = obj as TLinkData;
        // A change to a link key is replayed only for link data still in the model. The key map
        // has to move the entry along with the property value, or later lookups by key would
        // return nothing or the wrong link.
        if (link != null && propname == this.LinkKeyProperty && ContainsLinkData(link)) {
          // Link key
          var oldkey = (TLinkKey)e.GetValue(undo);
          var newkey = (TLinkKey)e.GetValue(!undo);
          if (newkey != null) {
            // The map entry for the key being left is removed before the restored key is mapped.
            // If both keys are equal, the entry therefore still ends up pointing at this link.
            _MapKeyLinkData.Remove(newkey);
          }
          if (oldkey != null) {
            _MapKeyLinkData[oldkey] = link;
          }
          ModelHelper.SafePropertySet(obj, propname, oldkey);
          return;
        }
      } else if (e.Change == ChangeType.Insert) {  // added/attached
        var i = (int)e.NewParam;
        if (e.ModelChange == ModelChangeType.LinkDataSource) {
          var link = (TLinkData)e.NewValue;
          // int.MinValue is the insert index recorded by DoAddLinkData when the link was not
          // placed into the collection. In that case there is nothing in LinkDataSource to undo or
          // redo, so the collection and the maps are left alone.
          if (i != int.MinValue) {
            var key = GetKeyForLinkData(link);
            if (undo) {
              _LinkDataSet.Remove(link);
              // The link can be taken out only when the source is a writable ICollection that
              // still holds it. A read-only or plain IEnumerable source can only produce a
              // warning, and the set and the key map are updated anyway.
              if (_LinkDataSource.Contains(link) && _LinkDataSource is ICollection<TLinkData> coll && !coll.IsReadOnly) {
                coll.Remove(link);
              } else {
                Trace.Warn("Link data could not be removed from LinkDataSource collection.");
              }
              if (!key.IsDefault<TLinkKey>()) {
                this._MapKeyLinkData.Remove(key);
              }
            } else {
              this._LinkDataSet.Add(link);
              if (!this._LinkDataSource.Contains(link) && _LinkDataSource is ICollection<TLinkData> coll && !coll.IsReadOnly) {
                coll.Add(link);
              } else {
                Trace.Warn("Link data could not be added to LinkDataSource collection.");
              }
              if (!key.IsDefault<TLinkKey>()) {
                this._MapKeyLinkData[key] = link;
              }
            }
          }
          return;
        } else if (e.ModelChange == ModelChangeType.LinkLabelKeys) {
          // A label key event carries a single key, so replay adds or removes just that one entry.
          // Contains checks keep the collection free of duplicates when the same step is replayed
          // twice.
          var arr = this.GetLabelKeysForLinkData((TLinkData)e.Object);
          var key = (TNodeKey)e.NewValue;
          if (undo) {
            if (arr.Contains(key)) arr.Remove(key);
          } else {
            if (!arr.Contains(key)) arr.Add(key);
          }
          return;
        }
      } else if (e.Change == ChangeType.Remove) {  // removed/detached or deleted
        // Removal is the mirror image of insertion: undo puts the link back into the set, the
        // collection and the key map, and redo takes it out of all three.
        var i = (int)e.OldParam;
        if (e.ModelChange == ModelChangeType.LinkDataSource) {
          var link = (TLinkData)e.OldValue;
          if (i != int.MinValue) {
            var key = GetKeyForLinkData(link);
            if (undo) {
              _LinkDataSet.Add(link);
              if (!this._LinkDataSource.Contains(link) && _LinkDataSource is ICollection<TLinkData> coll && !coll.IsReadOnly) {
                coll.Add(link);
              } else {
                Trace.Warn("Link data could not be added to LinkDataSource collection.");
              }
              if (!key.IsDefault<TLinkKey>()) {
                this._MapKeyLinkData[key] = link;
              }
            } else {
              _LinkDataSet.Remove(link);
              if (_LinkDataSource.Contains(link) && _LinkDataSource is ICollection<TLinkData> coll && !coll.IsReadOnly) {
                coll.Remove(link);
              } else {
                Trace.Warn("Link data could not be removed from LinkDataSource collection.");
              }
              if (!key.IsDefault<TLinkKey>()) {
                this._MapKeyLinkData.Remove(key);
              }
            }
          }
          return;
        } else if (e.ModelChange == ModelChangeType.LinkLabelKeys) {
          var arr = this.GetLabelKeysForLinkData((TLinkData)e.Object);
          var key = (TNodeKey)e.OldValue;
          if (undo) {
            if (!arr.Contains(key)) arr.Add(key);
          } else {
            if (arr.Contains(key)) arr.Remove(key);
          }
          return;
        }
      }
      base.ChangeState(e, undo);
    }

    // node data binding

    private TNodeData _ArchetypeNodeData;
    /// <summary>
    /// This read-write initially null property is the node data object used when you
    /// establish a link from a previously non-existent node data key
    /// and you have not yet identified a node data object to represent that node data.
    /// When starting a new link, if you have set this value, that archetype data will be copied
    /// and the node data's link property that you have specified as the <see cref="NodeKeyProperty"/>
    /// will be set to the actual key value.
    /// </summary>
    /// <value>A value for <see cref="TNodeData"/>.</value>
    public TNodeData ArchetypeNodeData {
      get { return this._ArchetypeNodeData; }
      set {
        var old = this._ArchetypeNodeData;
        if (old != value) {
          this._ArchetypeNodeData = value;
          RaiseChanged("ArchetypeNodeData", old, value);
        }
      }
    }

    /// @hidden @internal
    object ILinkDataModel.ArchetypeNodeData {
      get { return _ArchetypeNodeData; }
      set { _ArchetypeNodeData = (TNodeData)value; }
    }

    /// <summary>
    /// When ArchetypeNodeData is set, this creates a missing node data by copying the archetype and
    /// giving the copy the referenced key. A link can then always point at an existing node.
    /// Without an archetype, the key is returned unchanged and stays a delayed reference.
    /// </summary>
    private protected TNodeKey MaybeEnsureLinkReference(TNodeKey key) {
      // A null key is returned as default and never triggers creation of an archetype copy.
      if (key == null) return default;
      var archetype = _ArchetypeNodeData;
      if (archetype != null) {
        var found = this.FindNodeDataForKey(key);
        if (found == null) {
          found = this.CopyNodeData(archetype);
          ModelHelper.SafePropertySet(found, this.NodeKeyProperty, key);
          this.AddNodeData(found);
        }
      }
      return key;
    }

    // LINK DATA

    private string _LinkFromKeyProperty = "From";
    private PropertyInfo _LinkFromKeyPropertyInfo = typeof(TLinkData).GetProperty("From");
    /// <summary>
    /// Gets or sets the property name for reference to the value that should be
    /// can the <see cref="TNodeKey"/> of the data represented by the node at the start of a link.
    /// </summary>
    /// <value>
    /// Provides the name of the "From" node key reference; default is "From".
    /// </value>
    public string LinkFromKeyProperty {
      get { return this._LinkFromKeyProperty; }
      set {
        var old = this._LinkFromKeyProperty;
        if (old != value) {
          this._LinkFromKeyProperty = value;
          this._LinkFromKeyPropertyInfo = typeof(TLinkData).GetProperty(value);
          RaiseChanged("LinkFromKeyProperty", old, value);
        }
      }
    }

    /// <summary>
    /// This read-only property returns the value of the property of the link data that is named
    /// by the <see cref="LinkFromKeyProperty" />.
    /// </summary>
    /// <param name="linkdata">a link data object</param>
    /// <returns>The value bound to the link, or null.</returns>
    public TNodeKey GetFromKeyForLinkData(TLinkData linkdata) {
      return GetNodeKeyForLinkData(linkdata, true);
    }

    /// <summary>
    /// Change the value to be used for this link's start node data.
    /// </summary>
    /// <param name="linkdata"></param>
    /// <param name="key"></param>
    public void SetFromKeyForLinkData(TLinkData linkdata, TNodeKey key) {
      SetNodeKeyForLinkData(linkdata, key, true);
    }

    private string _LinkToKeyProperty = "To";
    private PropertyInfo _LinkToKeyPropertyInfo = typeof(TLinkData).GetProperty("To");
    /// <summary>
    /// Gets or sets the property name for reference to the value that should be
    /// the <see cref="TNodeKey"/> of the data represented by the node at the end of a link.
    /// </summary>
    /// <value>
    /// Provides the name of the "To" node key reference; default is "To".
    /// </value>
    public string LinkToKeyProperty {
      get { return this._LinkToKeyProperty; }
      set {
        var old = this._LinkToKeyProperty;
        if (old != value) {
          this._LinkToKeyProperty = value;
          this._LinkToKeyPropertyInfo = typeof(TLinkData).GetProperty(value);
          RaiseChanged("LinkToKeyProperty", old, value);
        }
      }
    }

    /// <summary>
    /// This read-only property returns the value of the property of the link data that is named
    /// by the <see cref="LinkToKeyProperty"/>.
    /// </summary>
    /// <param name="linkdata">a link data object</param>
    /// <returns>The value bound to the link, or null.</returns>
    public TNodeKey GetToKeyForLinkData(TLinkData linkdata) {
      return GetNodeKeyForLinkData(linkdata, false);
    }

    /// <summary>
    /// Change the value to be used for this link's end node data.
    /// </summary>
    /// <param name="linkdata"></param>
    /// <param name="key"></param>
    public void SetToKeyForLinkData(TLinkData linkdata, TNodeKey key) {
      SetNodeKeyForLinkData(linkdata, key, false);
    }

    /// <summary>
    /// internal method uses LinkFromKeyProperty or LinkToKeyProperty
    /// to determine the value recorded on the link data
    /// for identifying the node data that is the beginning or end of the specified link data.
    /// </summary>
    /// <param name="linkdata"></param>
    /// <param name="isfrom"></param>
    /// <returns>The value bound to the link, or null.</returns>
    internal TNodeKey GetNodeKeyForLinkData(TLinkData linkdata, bool isfrom) {
      if (linkdata == null) return default;
      var propname = (isfrom ? this._LinkFromKeyProperty : this._LinkToKeyProperty);
      if (propname == "") return default;
      // for efficient access to non-static properties of data objects with statically known names
      // when the Go library data-bound properties are on the real data rather than on a surrogate data.
      var prop = (isfrom ? this._LinkFromKeyPropertyInfo : this._LinkToKeyPropertyInfo);
      var key = (TNodeKey)ModelHelper.SafePropertyValue(linkdata, propname, prop, ErrorMode.Throw);
      if (key == null) return default;
      return key;
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    object ILinkDataModel.GetNodeKeyForLinkData(object linkdata, bool isfrom) { return GetNodeKeyForLinkData((TLinkData)linkdata, isfrom); }

    /// <summary>
    /// internal method that uses either LinkFromKeyProperty or LinkToKeyProperty
    /// to determine the value recorded on the link data
    /// for identifying the node data that is the beginning or end of the specified link data.
    /// </summary>
    /// <param name="linkdata"></param>
    /// <param name="key"></param>
    /// <param name="isfrom"></param>
    internal void SetNodeKeyForLinkData(TLinkData linkdata, TNodeKey key, bool isfrom) {
      if (linkdata == null) return;
      var propname = (isfrom ? this._LinkFromKeyProperty : this._LinkToKeyProperty);
      if (propname == "") return;
      var prop = (isfrom ? this._LinkFromKeyPropertyInfo : this._LinkToKeyPropertyInfo);
      // This runs before the ContainsLinkData check, so even setting a key on a link that is not
      // yet in the model can add an archetype node to the model.
      key = MaybeEnsureLinkReference(key);
      // Link data not yet in the model is only assigned a value. No events are raised and no
      // references are tracked, because adding the link later resolves its references.
      if (!ContainsLinkData(linkdata)) {
        ModelHelper.SafePropertySet(linkdata, propname, prop, key);
        return;
      }
      var old = (TNodeKey)ModelHelper.SafePropertyValue(linkdata, propname, prop, ErrorMode.Throw);
      if (!Object.Equals(old, key)) {
        // The delayed reference to the old key is dropped before the value changes. Otherwise the
        // link would stay registered under a node key it no longer refers to and would get a
        // spurious update when that node appears.
        this.ForgetDelayedReference(old, linkdata);
        // modify the link data
        ModelHelper.SafePropertySet(linkdata, propname, prop, key);
        // A key with no matching node data is remembered, so the link is updated when node data
        // with that key is added.
        if (FindNodeDataForKey(key) == null) {
          this.DelayReference(key, linkdata);
        }
        RaiseModelChangedEvent(isfrom ? ModelChangeType.LinkFromKey : ModelChangeType.LinkToKey, ChangeType.Property,
          propname, linkdata, old, key);
        if (propname != null) UpdateTargetBindings(linkdata, propname);
      }
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    void ILinkDataModel.SetNodeKeyForLinkData(object linkdata, object key, bool isfrom) {
      if (key == null) { SetNodeKeyForLinkData((TLinkData)linkdata, default(TNodeKey), isfrom); return; }
      SetNodeKeyForLinkData((TLinkData)linkdata, (TNodeKey)key, isfrom);
    }

    private string _LinkFromPortIdProperty = "";
    /// <summary>
    /// This read-write string property names an optional property on link data objects
    /// whose value identifies the port the link goes to at its beginning.
    /// </summary>
    /// <remarks>
    /// <para>
    /// When the link data has a non-null value for the property specified by this property,
    /// the <see cref="Link"/> will attempt to get a <see cref="GraphObject"/> from the target
    /// <see cref="Node"/> whose <see cref="GraphObject.PortId">PortId</see> matches that value.
    /// If found and the <see cref="GraphObject.IsPort"/> property is true (usually after setting
    /// <see cref="GraphObject.IsPort">IsPort</see>, and <see cref="GraphObject.PortId">PortId</see>
    /// on that <see cref="GraphObject"/>), the link will attach to that port.
    /// Otherwise the link will use its normal search for a connection port on the target node,
    /// determined by <see cref="Node.FindConnectablePort"/>.
    /// </para>
    /// <para>
    /// Since "port" is not a well-known property name for link data, the initial value of this property is
    /// the empty string since "FromPort" is conventionally used as a name.
    /// </para>
    /// </remarks>
    /// <value>
    /// Setting this property to the empty string says to ignore the use of a port id, and instead just search the target node.
    /// </value>
    public string LinkFromPortIdProperty {
      get { return this._LinkFromPortIdProperty; }
      set {
        var old = this._LinkFromPortIdProperty;
        if (old != value) {
          // Because && binds tighter than ||, the check against LinkToKeyProperty runs even when
          // Diagram.Debug is false, and only the check against LinkFromKeyProperty depends on it.
          if (Diagram.Debug && value == this.LinkFromKeyProperty || value == this.LinkToKeyProperty) {
            Trace.Error("LinkFromPortIdProperty name must not be the same as the GraphLinksModel.LinkFromKeyProperty or LinkToKeyProperty: " + value);
          }
          this._LinkFromPortIdProperty = value;
          RaiseChanged("LinkFromPortIdProperty", old, value);
        }
      }
    }

    /// <summary>
    /// This read-only method returns the value of the property of a link data object that is named
    /// by the string property <see cref="LinkFromPortIdProperty"/>.
    /// <para>
    /// If the value is null, or if <see cref="LinkFromPortIdProperty"/> is an empty string,
    /// this method returns the default value for the type.
    /// </para>
    /// </summary>
    /// <param name="linkdata"></param>
    /// <returns>The value bound to the link, or the default value for type.</returns>
    public TPort GetFromPortIdForLinkData(TLinkData linkdata) {
      return GetPortIdForLinkData(linkdata, true);
    }

    /// <summary>
    /// Change the value to be used for this link's start port.
    /// </summary>
    /// <param name="linkdata"></param>
    /// <param name="portid">a value; "" is converted to default(TPort is not string)</param>
    public void SetFromPortIdForLinkData(TLinkData linkdata, TPort portid) {
      SetPortIdForLinkData(linkdata, portid, true);
    }

    private string _LinkToPortIdProperty = "";
    /// <summary>
    /// This read-write string property names an optional property on link data objects
    /// whose value identifies the port the link goes to at its end.
    /// </summary>
    /// <remarks>
    /// <para>
    /// When the link data has a non-null value for the property specified by this property,
    /// the <see cref="Link"/> will attempt to get a <see cref="GraphObject"/> from the target
    /// <see cref="Node"/> whose <see cref="GraphObject.PortId">PortId</see> matches that value.
    /// If found and the <see cref="GraphObject.IsPort"/> property is true (usually after setting
    /// <see cref="GraphObject.IsPort">IsPort</see>, and <see cref="GraphObject.PortId">PortId</see>
    /// on that <see cref="GraphObject"/>), the link will attach to that port.
    /// Otherwise the link will use its normal search for a connection port on the target node,
    /// determined by <see cref="Node.FindConnectablePort"/>.
    /// </para>
    /// <para>
    /// Since "port" is not a well-known property name for link data, the initial value of this property is
    /// the empty string since "ToPort" is conventionally used as a name.
    /// </para>
    /// </remarks>
    /// <value>
    /// Setting this property to the empty string says to ignore the use of a port id, and instead just search the target node.
    /// </value>
    public string LinkToPortIdProperty {
      get { return this._LinkToPortIdProperty; }
      set {
        var old = this._LinkToPortIdProperty;
        if (old != value) {
          if (Diagram.Debug && value == this.LinkFromKeyProperty || value == this.LinkToKeyProperty) {
            Trace.Error("LinkToPortIdProperty name must not be the same as the GraphLinksModel.LinkFromKeyProperty or LinkToKeyProperty: " + value);
          }
          this._LinkToPortIdProperty = value;
          RaiseChanged("LinkToPortIdProperty", old, value);
        }
      }
    }

    /// <summary>
    /// This read-only method returns the value of the property of a link data object that is named
    /// by the string property <see cref="LinkToPortIdProperty"/>.
    /// <para>
    /// If the value is null, or if <see cref="LinkToPortIdProperty"/> is an empty string,
    /// this method returns the default value for the type.
    /// </para>
    /// </summary>
    /// <param name="linkdata"></param>
    /// <returns>The value bound to the link, or the default value for type.</returns>
    public TPort GetToPortIdForLinkData(TLinkData linkdata) {
      return GetPortIdForLinkData(linkdata, false);
    }

    /// <summary>
    /// Change the value to be used for this link's end port.
    /// </summary>
    /// <param name="linkdata"></param>
    /// <param name="portid">a value; "" is converted to default(TPort is not string)</param>
    public void SetToPortIdForLinkData(TLinkData linkdata, TPort portid) {
      SetPortIdForLinkData(linkdata, portid, false);
    }

    /// <summary>
    /// internal method uses LinkFromPortIdProperty or LinkToPortIdProperty
    /// to determine the value recorded on the link data
    /// for identifying the port within the target node that this link is connected.
    /// </summary>
    /// <param name="linkdata"></param>
    /// <param name="isfrom"></param>
    /// <returns>The port id value, or the default value for type if null.</returns>
    internal TPort GetPortIdForLinkData(TLinkData linkdata, bool isfrom) {
      if (linkdata == null) return default(TPort);
      var propname = (isfrom ? this._LinkFromPortIdProperty : this._LinkToPortIdProperty);
      if (propname == "") return default(TPort);
      var val = (TPort)ModelHelper.SafePropertyValue(linkdata, propname, ErrorMode.Throw);
      if (val == null) return default(TPort);
      return val;
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    object ILinkPortsModel.GetPortIdForLinkData(object linkdata, bool isfrom) {
      var val = GetPortIdForLinkData((TLinkData)linkdata, isfrom);
      // The untyped interface reports an unset port as "" rather than as default(TPort). For a
      // value type this means a real port id equal to the default, such as 0, also reads as "".
      if (Object.Equals(val, default(TPort))) return "";
      return val.ToString();
    }

    /// <summary>
    /// internal method uses LinkFromPortIdProperty or LinkToPortIdProperty
    /// to determine the value recorded on the link data
    /// for identifying the port within the target node that this link is connected.
    /// </summary>
    /// <param name="linkdata"></param>
    /// <param name="portid">the value; "" is converted to default(TPort)</param>
    /// <param name="isfrom"></param>
    internal void SetPortIdForLinkData(TLinkData linkdata, TPort portid, bool isfrom) {
      if (linkdata == null) return;
      var propname = (isfrom ? this._LinkFromPortIdProperty : this._LinkToPortIdProperty);
      if (propname == "") return;
      if (!ContainsLinkData(linkdata)) {
        ModelHelper.SafePropertySet(linkdata, propname, portid);
        return;
      }
      // Ports are not node references, so unlike the key setters this method does no
      // delayed-reference bookkeeping.
      var old = (TPort)ModelHelper.SafePropertyValue(linkdata, propname, ErrorMode.Throw);
      if (old == null) old = default;
      if (!Object.Equals(old, portid)) {
        ModelHelper.SafePropertySet(linkdata, propname, portid);
        RaiseModelChangedEvent(isfrom ? ModelChangeType.LinkFromPortId : ModelChangeType.LinkToPortId, ChangeType.Property,
          propname, linkdata, old, portid);
        if (propname != null) UpdateTargetBindings(linkdata, propname);
      }
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    void ILinkPortsModel.SetPortIdForLinkData(object linkdata, object portid, bool isfrom) {
      if (portid == null || (portid is string ps && ps.Length == 0 && !(portid is TPort))) { SetPortIdForLinkData((TLinkData)linkdata, default(TPort), isfrom); return; }
      SetPortIdForLinkData((TLinkData)linkdata, (TPort)portid, isfrom);
    }

    private string _LinkLabelKeysProperty = "";
    /// <summary>
    /// This read-write string property names an optional property on link data objects
    /// whose value is a collection of node keys identifying link label node data
    /// that are displayed in link labels for this link.
    /// </summary>
    /// <value>
    /// This is typically used for bound properties that are Lists.
    /// Setting this property to the empty string says to ignore any links defined by the link data.
    /// Since "labelKeys" is not a well-known property name for link data, the initial value of this property is
    /// the empty string.
    /// </value>
    public string LinkLabelKeysProperty {
      get { return this._LinkLabelKeysProperty; }
      set {
        var old = this._LinkLabelKeysProperty;
        if (old != value) {
          this._LinkLabelKeysProperty = value;
          RaiseChanged("LinkLabelKeysProperty", old, value);
        }
      }
    }

    /// <summary>
    /// This read-only method returns the value of the property of a link data object that is named
    /// by the string property <see cref="LinkLabelKeysProperty"/>.
    /// <para>
    /// If the value is null, or if <see cref="LinkLabelKeysProperty"/> is an empty string,
    /// this method returns an empty collection.
    /// </para>
    /// </summary>
    /// <param name="linkdata"></param>
    /// <returns>The collection referred to by the link, or an empty collection.</returns>
    public ICollection<TNodeKey> GetLabelKeysForLinkData(TLinkData linkdata) {
      // Array.Empty is returned for every "no labels" case. It is fixed-size, so callers that Add
      // to the result must first set a real collection, as AddLabelKeyForLinkData does.
      if (linkdata == null) return Array.Empty<TNodeKey>();
      var propname = this._LinkLabelKeysProperty;
      if (propname == "") return Array.Empty<TNodeKey>();
      // A property whose value is not an ICollection of TNodeKey, such as an array of a different
      // element type, is treated the same as a missing value and yields an empty collection.
      var x = ModelHelper.SafePropertyValue(linkdata, propname, ErrorMode.Throw) as ICollection<TNodeKey>;
      if (x == null) return Array.Empty<TNodeKey>();
      return x;
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    ICollection ILinkLabelsModel.GetLabelKeysForLinkData(object linkdata) {
      return (ICollection)GetLabelKeysForLinkData((TLinkData)linkdata);
    }

    /// <summary>
    /// This sets the value of the property that is named by the <see cref="LinkLabelKeysProperty"/>
    /// for the given link data to the given collection.
    /// </summary>
    /// <param name="linkdata"></param>
    /// <param name="arr"></param>
    public void SetLabelKeysForLinkData(TLinkData linkdata, ICollection<TNodeKey> arr) {
      if (linkdata == null) return;
      var propname = this._LinkLabelKeysProperty;
      if (propname == "") return;
      if (!ContainsLinkData(linkdata)) {
        ModelHelper.SafePropertySet(linkdata, propname, arr);
        return;
      }
      var old = ModelHelper.SafePropertyValue(linkdata, propname, ErrorMode.Throw) as ICollection<TNodeKey>;
      if (old == null) old = Array.Empty<TNodeKey>();
      // Only reference identity is compared. Passing back the same collection after changing it in
      // place raises no event and does not refresh the delayed references.
      if (!ReferenceEquals(old, arr)) {
        // handle delayed labels
        foreach (var key in old) {
          this.ForgetDelayedReference(key, linkdata);
        }
        // modify the link data
        ModelHelper.SafePropertySet(linkdata, propname, arr);
        foreach (var key in arr) {
          if (FindNodeDataForKey(key) == null) {
            this.DelayReference(key, linkdata);
          }
        }
        RaiseModelChangedEvent(ModelChangeType.LinkLabelKeys, ChangeType.Property,
          propname, linkdata, old, arr);
        if (propname != null) UpdateTargetBindings(linkdata, propname);
      }
    }

    /// <summary>
    /// Add a single key to the ICollection that is the value of the link's
    /// <see cref="LinkLabelKeysProperty" /> property.
    /// </summary>
    /// <remarks>
    /// If there is no property value yet, create one and add the single key to it.
    /// </remarks>
    /// <param name="linkdata"></param>
    /// <param name="key"></param>
    public void AddLabelKeyForLinkData(TLinkData linkdata, TNodeKey key) {
      // A default key, for example null, 0 or an empty Guid, is never added as a label key.
      if (key.IsDefault<TNodeKey>()) return;
      if (linkdata == null) return;
      var propname = this._LinkLabelKeysProperty;
      if (propname == "") return;
      var arr = ModelHelper.SafePropertyValue(linkdata, propname, ErrorMode.Throw) as ICollection<TNodeKey>;
      // When the link has no collection yet, one is created through SetLabelKeysForLinkData, so
      // the whole-collection change event and the reference tracking happen there instead of here.
      if (arr == null) {
        List<TNodeKey> coll = new List<TNodeKey>();
        coll.Add(key);
        SetLabelKeysForLinkData(linkdata, coll);
        return;
      }
      if (arr.Contains(key)) return;  // already present
      // The existing collection is changed in place, so it must be mutable. A fixed-size
      // collection, such as the Array.Empty returned by GetLabelKeysForLinkData, would throw here.
      arr.Add(key);
      // As with the other setters, events and reference tracking apply only to links already in
      // the model.
      if (ContainsLinkData(linkdata)) {
        if (FindNodeDataForKey(key) == null) {
          this.DelayReference(key, linkdata);
        }
        RaiseModelChangedEvent(ModelChangeType.LinkLabelKeys, ChangeType.Insert,
          propname, linkdata, null, key);
      }
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    void ILinkLabelsModel.AddLabelKeyForLinkData(object linkdata, object key) {
      if (key == null) return;
      AddLabelKeyForLinkData((TLinkData)linkdata, (TNodeKey)key);
    }

    /// <summary>
    /// Removes a single key from the <see cref="ICollection"/> that is the value of the given link's
    /// <see cref="LinkLabelKeysProperty" /> property.
    /// </summary>
    /// <param name="linkdata"></param>
    /// <param name="key"></param>
    public void RemoveLabelKeyForLinkData(TLinkData linkdata, TNodeKey key) {
      if (key.IsDefault<TNodeKey>()) return;
      if (linkdata == null) return;
      var propname = this._LinkLabelKeysProperty;
      if (propname == "") return;
      var val = ModelHelper.SafePropertyValue(linkdata, propname, ErrorMode.Throw);
      var arr = val as ICollection<TNodeKey>;
      if (arr != null) {
        if (!arr.Contains(key)) return;  // key not found
        arr.Remove(key);
        if (ContainsLinkData(linkdata)) {
          this.ForgetDelayedReference(key, linkdata);
          // This event passes the removed key as the old value, which ChangeState reads back when
          // it replays the removal.
          RaiseModelChangedEvent(ModelChangeType.LinkLabelKeys, ChangeType.Remove,
            propname, linkdata, key, null);
        }
      } else if (val != null) {
        Trace.Error("" + propname + " property is not a collection; cannot RemoveLabelKeyforLinkData: " + linkdata?.ToString());
      }
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    void ILinkLabelsModel.RemoveLabelKeyForLinkData(object linkdata, object key) {
      if (key == null) return;
      RemoveLabelKeyForLinkData((TLinkData)linkdata, (TNodeKey)key);
    }

    private IEnumerable<TLinkData> _LinkDataSource = new List<TLinkData>();
    private HashSet<TLinkData> _LinkDataSet = new HashSet<TLinkData>();
    /// <summary>
    /// This read-write property contains the actual collection of link data.
    /// You may assume that any change to this collection is coordinated with the model.
    /// </summary>
    /// <value>this is usually a List of link descriptions.</value>
    public IEnumerable<TLinkData> LinkDataSource {
      get { return this._LinkDataSource; }
      set {
        var old = this._LinkDataSource;
        if (old != value) {
          // Replacing the whole source rebuilds the key map from scratch. The first occurrence of
          // a key wins, and links with a default key or a repeated key are collected to be
          // re-keyed afterwards.
          this._MapKeyLinkData.Clear();
          // The source is enumerated several times through Count and ElementAt, so it must give
          // the same sequence each time. For a list that is not indexed this costs quadratic time.
          var ndc = value.Count();
          this._LinkDataSource = value;
          List<TLinkData> withbadkeys = new List<TLinkData>();
          // gather all bad key link data as it is added to the new link array
          for (var i = 0; i < ndc; i++) {
            var link = value.ElementAt(i);
            var key = GetKeyForLinkData(link);
            if (key.IsDefault<TLinkKey>()) {
              withbadkeys.Add(link);  // don't bother to check for repeated keys
            } else {
              this._MapKeyLinkData.TryGetValue(key, out TLinkData exist);
              if (exist != null) {
                withbadkeys.Add(link);  // also go through withbadkeys
              } else {
                this._MapKeyLinkData[key] = link;
              }
            }
          }
          // create new keys for link data without any, checking for conflicts
          foreach (var link in withbadkeys) {
            MakeLinkDataKeyUnique(link);
            var key = GetKeyForLinkData(link);
            if (!key.IsDefault<TLinkKey>()) this._MapKeyLinkData[key] = link;
          }
          var set = new HashSet<TLinkData>();
          for (var i = 0; i < ndc; i++) {
            var link = value.ElementAt(i);
            set.Add(link);
          }
          // The membership set is replaced only now, so ContainsLinkData keeps answering for the
          // old links until the key map is complete.
          _LinkDataSet = set;
          // raise the Changed event
          RaiseModelChangedEvent(ModelChangeType.LinkDataSource, ChangeType.Property,
            "LinkDataSource", this, old, value);
          // now resolve reference to node data
          for (var i = 0; i < ndc; i++) {
            var link = value.ElementAt(i);
            ResolveReferencesInLinkData(link);
          }
        }
      }
    }

    // property "linkDataSource" gets or sets the entire collection of link data

    /// @hidden @internal
    /// Conforms to the <see cref="ILinkDataModel.LinkDataSource"/> interface.
    IEnumerable<object> ILinkDataModel.LinkDataSource {
      get => LinkDataSource;
      // The untyped setter casts to List, so any other IEnumerable passed through the interface
      // throws InvalidCastException.
      set => LinkDataSource = (List<TLinkData>)value;
    }

    // property "linkKeyProperty" gets or sets the property name for which the
    // value of that property on link data is that link data's key value.

    private string _LinkKeyProperty = "Key";
    private PropertyInfo _LinkKeyPropertyInfo = typeof(TLinkData).GetProperty("Key");
    /// <summary>
    /// This read-write property must be a property that (only) exists on link data objects,
    /// whose value is the key of the link.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Although the default property value is "Key", the properties of link data that are
    /// intended or required to be unique should be named with distinct values.
    /// Changing this property will reset the keys of each link data in the bound collection.
    /// If a link data has no key value, and you have assigned
    /// a function to <see cref="MakeUniqueLinkKeyFunction"/>, that function will be called
    /// in order to assign a non-conflicting value to the link data.
    /// </para>
    /// <para>
    /// This key must not have the same value as that of the <see cref="LinkToKeyProperty"/> or that of the <see cref="LinkFromKeyProperty"/>.
    /// </para>
    /// </remarks>
    /// <value>
    /// This is usually a property whose value is a string.
    /// This cannot be set to the empty string.
    /// </value>
    public string LinkKeyProperty {
      get { return this._LinkKeyProperty; }
      set {
        var old = this._LinkKeyProperty;
        if (old != value) {
          this._LinkKeyProperty = value;
          this._LinkKeyPropertyInfo = typeof(TLinkData).GetProperty(value);
          // A new key property invalidates every map entry. Each link is then re-keyed under the
          // new name, and links without a value get a generated key.
          this._MapKeyLinkData.Clear();
          var lds = this.LinkDataSource;
          var ldsc = lds.Count();
          for (var i = 0; i < ldsc; i++) {
            var ld = lds.ElementAt(i);
            var key = GetKeyForLinkData(ld);
            if (key.IsDefault<TLinkKey>()) {
              MakeLinkDataKeyUnique(ld);
              key = GetKeyForLinkData(ld);
            }
            if (!key.IsDefault<TLinkKey>()) this._MapKeyLinkData[key] = ld;
          }
          RaiseChanged("LinkKeyProperty", old, value);
        }
      }
    }

    /// <summary>
    /// Supports graph links.
    /// This returns the key value of link data for efficiently identifying this data.
    /// </summary>
    /// <param name="linkdata"></param>
    /// <returns>
    /// The key value for link data.
    /// </returns>
    public TLinkKey GetKeyForLinkData(TLinkData linkdata) {
      if (linkdata == null) return default;
      var propname = this._LinkKeyProperty;
      if (propname == "") return default;
      // for efficient access to non-static properties of data objects with statically known names
      // when the Go library data-bound properties are on the real data rather than on a surrogate data.
      var key = ModelHelper.SafePropertyValue(linkdata, propname, this._LinkKeyPropertyInfo, ErrorMode.Throw);
      if (key == null) return default;
      return (TLinkKey)key;
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    object ILinkDataModel.GetKeyForLinkData(object linkdata) { return GetKeyForLinkData((TLinkData)linkdata); }


    /// <summary>
    /// Supports link data model.
    /// Changes the value of the key for the given data.
    /// </summary>
    /// <param name="linkdata">a link data object that must exist in the model</param>
    /// <param name="key">a value of the <see cref="TLinkKey"/> type that will be unique and set as the value of the key property on the data</param>
    public void SetKeyForLinkData(TLinkData linkdata, TLinkKey key) {
      if (key.IsDefault<TLinkKey>()) Trace.Error("GraphLinksModel.SetKeyForLinkData: key must not be the default value");
      if (linkdata == null) return;
      var propname = this._LinkKeyProperty;
      if (propname == "") return;
      // A link not yet in the model simply gets the value. Uniqueness is enforced later, when
      // DoAddLinkData adds it.
      if (!ContainsLinkData(linkdata)) {
        ModelHelper.SafePropertySet(linkdata, propname, this._LinkKeyPropertyInfo, key);
        return;
      }
      var old = (TLinkKey)ModelHelper.SafePropertyValue(linkdata, propname, this._LinkKeyPropertyInfo, ErrorMode.Throw);
      if (!Object.Equals(old, key)) {
        // The change is refused silently when another link already holds the key, so two links
        // never share a key in the map.
        if (FindLinkDataForKey(key) != null) return; // can't add another link data with existing key
        ModelHelper.SafePropertySet(linkdata, propname, this._LinkKeyPropertyInfo, key);
        // remove old mapping
        if (!old.IsDefault<TLinkKey>()) {
          this._MapKeyLinkData.Remove(old);
        }
        // record the new key
        this._MapKeyLinkData[key] = linkdata;
        RaiseModelChangedEvent(ModelChangeType.LinkKey, ChangeType.Property,
          propname, linkdata, old, key);
        if (propname != null) UpdateTargetBindings(linkdata, propname);
      }
    }

    /// <summary>
    /// A function that takes two arguments, this model and a link data,
    /// and returns a unique key value.
    /// </summary>
    /// <value>
    /// The default value is null, which means to just use the default key generation.
    /// You may assign a function to choose a different proposed key.
    /// </value>
    /// <remarks>
    /// <para>
    /// This function does not have to assign a new number to the data.
    /// If this function returns a key that is not unique, the default behavior will next be take place.
    /// </para>
    /// </remarks>
    public Func<GraphLinksModel<TNodeData, TNodeKey, TSharedData, TLinkData, TLinkKey, TPort>, TLinkData, TLinkKey> MakeUniqueLinkKeyFunction {
      get { return this._MakeUniqueLinkKeyFunction; }
      set {
        var old = this._MakeUniqueLinkKeyFunction;
        if (old != value) {
          this._MakeUniqueLinkKeyFunction = value;
          RaiseChanged("MakeUniqueLinkKeyFunction", old, value);
        }
      }
    }
    private Func<GraphLinksModel<TNodeData, TNodeKey, TSharedData, TLinkData, TLinkKey, TPort>, TLinkData, TLinkKey> _MakeUniqueLinkKeyFunction = null;

    // efficiently identify link data for a key value
    private Dictionary<TLinkKey, TLinkData> _MapKeyLinkData = new Dictionary<TLinkKey, TLinkData>();

    /// <summary>
    /// Supports graph links.
    /// Return the link data object for a given key value.
    /// </summary>
    /// <param name="key"></param>
    /// <returns>
    /// Returns null if the key is null or if the key cannot be found.
    /// </returns>
    public TLinkData FindLinkDataForKey(TLinkKey key) {
      if (key.IsDefault<TLinkKey>()) return default;
      this._MapKeyLinkData.TryGetValue(key, out TLinkData link);
      return link;
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    object ILinkDataModel.FindLinkDataForKey(object key) {
      if (key == null) Trace.Error("ILinkDataModel.FindLinkDataForKey:key must not be null");
      return FindLinkDataForKey((TLinkKey)key);
    }

    /// <summary>
    /// Modify the key of a link data object so that it is
    /// unique among the link data in this model.
    /// </summary>
    /// <remarks>
    /// Nothing is changed when the existing key is not the default value and does not conflict with data already in the model.
    /// Otherwise this first calls <see cref="MakeUniqueLinkKeyFunction"/>, if any,
    /// and then falls back on automatic key generation.
    /// </remarks>
    /// <param name="linkdata">a link data object</param>
    public void MakeLinkDataKeyUnique(TLinkData linkdata) {
      if (linkdata == null) return;
      var propname = this._LinkKeyProperty;
      if (propname == "") return;
      var key = GetKeyForLinkData(linkdata);
      // An existing key is kept when it is set and not already in the map. A link that is mapped
      // under its own key therefore counts as a conflict, so callers such as DoAddLinkData call
      // this only after finding a different owner for the key.
      if (!key.IsDefault<TLinkKey>() && !this._MapKeyLinkData.ContainsKey(key)) return;
      var func = this._MakeUniqueLinkKeyFunction;
      if (func != null) {
        // A key from the custom function is used only if it is set and unused. Otherwise
        // generation falls back to ModelHelper.MakeKeyUnique, starting from the original key.
        key = func(this, linkdata);
        if (!key.IsDefault<TLinkKey>() && !this._MapKeyLinkData.ContainsKey(key)) {
          ModelHelper.SafePropertySet(linkdata, propname, this._LinkKeyPropertyInfo, key);
          return;
        }
      }
      // The automatic fallback can generate only string, int and Guid keys. Other key types report
      // an error and stay unchanged.
      if (!ModelHelper.MakeKeyUnique(key, propname, linkdata, this._MapKeyLinkData, 2)) Trace.Error("Model.MakeLinkDataKeyUnique could not automatically generate a key: " + key + ". Automatic generation works for strings, ints, and Guids.");
    }

    /// <summary>
    /// Supports graph links.
    /// Returns true if the link data is present in this model.
    /// </summary>
    /// <param name="linkdata"></param>
    /// <returns>Returns true if this model contains the link data</returns>
    public bool ContainsLinkData(TLinkData linkdata) {
      if (linkdata == null) return false;
      return this._LinkDataSet.Contains(linkdata);
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    bool ILinkDataModel.ContainsLinkData(object linkdata) {
      return ContainsLinkData(linkdata as TLinkData);
    }

    /// <summary>
    /// Supports graph links.
    /// If the link data is not already in the model, add it.
    /// It may get a key if it does not already have one.
    /// </summary>
    /// <param name="linkdata"></param>
    /// <remarks>
    /// If the link data already has a key and is already in this model, nothing happens.
    /// </remarks>
    public void AddLinkData(TLinkData linkdata) {
      if (linkdata == null) return;
      if (!ContainsLinkData(linkdata)) {
        DoAddLinkData(linkdata, true);
      }
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    void ILinkDataModel.AddLinkData(object linkdata) { AddLinkData((TLinkData)linkdata); }

    /// <summary>
    /// Supports graph links.
    /// Add all of the data in a collection.
    /// </summary>
    /// <param name="coll"></param>
    public void AddLinkData(IEnumerable<TLinkData> coll) {
      foreach (var ld in coll) {
        AddLinkData(ld);
      }
    }

    /// <summary>
    /// Adds a link to the set, the key map and, when addtoarray is true, the source collection,
    /// then raises the insert event and resolves its references. A caller passing false is expected
    /// to have placed the link in the collection already.
    /// </summary>
    internal void DoAddLinkData(TLinkData linkdata, bool addtoarray) {
      var key = GetKeyForLinkData(linkdata);
      if (key.IsDefault<TLinkKey>()) {
        MakeLinkDataKeyUnique(linkdata);
        key = GetKeyForLinkData(linkdata);
      } else {
        this._MapKeyLinkData.TryGetValue(key, out TLinkData exist);
        if (exist != null) {
          // The same instance already mapped under its key is treated as present, so nothing is
          // added or raised twice.
          if (exist == linkdata) return;  // already in
          MakeLinkDataKeyUnique(linkdata);
          key = GetKeyForLinkData(linkdata);
        }
      }
      // A link is never admitted without a key, because undo, merging and incremental data all
      // find links by key.
      if (key.IsDefault<TLinkKey>()) {
        Trace.Error("GraphLinksModel.MakeLinkDataKeyUnique failed on " + linkdata?.ToString() + ". Data not added to model.");
        return;
      }
      this._MapKeyLinkData[key] = linkdata;
      this._LinkDataSet.Add(linkdata);
      // int.MinValue in the insert event marks the link as not placed into the collection, and
      // ChangeState then skips the collection update. The value 1 means only "placed", not a real
      // position.
      var insertindex = int.MinValue;
      if (addtoarray) {
        if (this._LinkDataSource is ICollection<TLinkData> coll && !coll.IsReadOnly) {
          coll.Add(linkdata);
          insertindex = 1;
        } else {
          Trace.Warn("Link data could not be added to NodeDataSource collection.");
        }
      }
      RaiseModelChangedEvent(ModelChangeType.LinkDataSource, ChangeType.Insert, "LinkDataSource", this,
        null, linkdata, null, insertindex);
      ResolveReferencesInLinkData(linkdata);
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    void IInternalLinkDataModel.DoAddLinkData(object linkdata, bool addtoarray) { DoAddLinkData((TLinkData)linkdata, addtoarray); }

    /// <summary>
    /// Supports graph links.
    /// Remove link data from the model.
    /// </summary>
    /// <param name="linkdata"></param>
    public void RemoveLinkData(TLinkData linkdata) {
      if (linkdata == null) return;
      DoRemoveLinkData(linkdata, true);
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    void ILinkDataModel.RemoveLinkData(object linkdata) { RemoveLinkData((TLinkData)linkdata); }

    /// <summary>
    /// Supports graph links.
    /// Remove all of the given link data.
    /// </summary>
    /// <param name="coll"></param>
    public void RemoveLinkData(IEnumerable<TLinkData> coll) {
      foreach (var ld in coll) {
        RemoveLinkData(ld);
      }
    }

    internal void DoRemoveLinkData(TLinkData linkdata, bool removefromarray) {
      // The set and the key map are cleared before the collection check. A link missing from the
      // source collection therefore still leaves the model, but no event is raised and its
      // references stay delayed.
      this._LinkDataSet.Remove(linkdata);
      var key = GetKeyForLinkData(linkdata);
      if (!key.IsDefault<TLinkKey>()) {
        this._MapKeyLinkData.Remove(key);
      }
      var removeindex = int.MinValue;
      if (removefromarray) {
        if (!this._LinkDataSource.Contains(linkdata)) return;
        if (this._LinkDataSource is ICollection<TLinkData> coll && !coll.IsReadOnly) {
          coll.Remove(linkdata);
          removeindex = 1;
        } else {
          Trace.Warn("Link data could not be removed from NodeDataSource collection.");
        }
      }
      RaiseModelChangedEvent(ModelChangeType.LinkDataSource, ChangeType.Remove, "LinkDataSource", this,
        linkdata, null, removeindex);
      // References are forgotten after the event is raised, so a removed link stops being updated
      // when a missing node is later added.
      UnresolveReferencesInLinkData(linkdata);
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    void IInternalLinkDataModel.DoRemoveLinkData(object linkdata, bool removefromarray) { DoRemoveLinkData((TLinkData)linkdata, removefromarray); }

    /// <summary>
    /// This creates a new instance of the template class <see cref="TLinkData"/>.
    /// </summary>
    /// <remarks>
    /// All classes must have a default constructor in order to instantiate new data objects.
    /// </remarks>
    /// <returns>a new instance of <see cref="TLinkData"/></returns>
    [Undocumented]
    public TLinkData CreateLinkData() {
      return new TLinkData();
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    object ILinkDataModel.CreateLinkData() { return CreateLinkData(); }

    private HashSet<TLinkKey> _OldMergeKeys = new HashSet<TLinkKey>();
    private HashSet<TLinkKey> _NewMergeKeys = new HashSet<TLinkKey>();

    /// <summary>
    /// Merge a collection of link data with the existing link data,
    /// behaving as if this collection were to become <see cref="LinkDataSource"/>.
    /// </summary>
    /// <param name="coll"></param>
    /// <remarks>
    /// This is useful when changes to the model require a new collection of link data to be identified:
    /// removal of all data for links that are not in the new collection,
    /// addition of all data for links that are newly both in the document and in the new collection,
    /// and modification of all data for links that were and are both in the document and in the new collection.
    /// Of course if the argument is the same reference as <see cref="LinkDataSource"/>
    /// then nothing is changed.
    /// </remarks>
    public void MergeLinkData(IEnumerable<TLinkData> coll) {
      if (this.LinkKeyProperty == "") Trace.Error("GraphLinksModel.LinkKeyProperty must not be an empty string for .MergeLinkData() to succeed.");
      // Passing the live source would compare it with itself, so the merge is skipped.
      if (coll == this.LinkDataSource) return; // same reference, so same contents, so nothing changes
      if (coll == null) return;
      var oldkeys = _OldMergeKeys;
      oldkeys.Clear();
      // oldkeys captures every key present before the merge. Any of them not seen again in coll is
      // removed at the end, so the model ends up with exactly the keyed links in coll.
      oldkeys.UnionWith(this._MapKeyLinkData.Keys);
      var newkeys = _NewMergeKeys;
      newkeys.Clear();
      foreach (TLinkData ld in coll) {
        var key = GetKeyForLinkData(ld);
        if (!key.IsDefault<TLinkKey>()) {
          newkeys.Add(key);
          var found = FindLinkDataForKey(key);
          // An entry that is the same instance as the one in the model needs no copying. A
          // different instance with the same key has its values copied onto the model's link, and
          // new keys are added as clones, so the caller's objects never join the model.
          if (found != ld) {
            if (found != null) {
              AssignAllDataProperties(found, ld);
              // AssignAllDataProperties already routes well-known names through Set. This
              // reapplies them through the coordinating setters, the same as in
              // ReadIncrementalData.
              SetKnownLinkDataProperties(ld, found);
            } else {
              // attempt to make a copy of link data for addition to model
              if (ld is ICloneable cpy) {
                var cop = (TLinkData)cpy.Clone();
                // The clone starts with the incoming key. Because the clone is not yet in the
                // model, SetKeyForLinkData only assigns the value, and the key stays as long as no
                // other link holds it.
                SetKeyForLinkData(cop, key);
                AddLinkData(cop);
              } else {
                Trace.Error("Cannot merge new key when TLinkData is not ICloneable.");
              }
            }
          }
        } else {
          if (ld is ICloneable cpy) {
            // as we need to assign keyes to all new data
            var cop = (TLinkData)cpy.Clone();
            AddLinkData(cop);
            // The key is read from the uncloned ld, which keeps a default key. Adding that to
            // newkeys protects nothing, and the key generated for the clone is absent from
            // oldkeys, so the clone is not removed.
            newkeys.Add(GetKeyForLinkData(ld));
          } else {
            Trace.Error("Cannot merge new key when TLinkData is not ICloneable.");
          }
        }
      }
      foreach (TLinkKey key in oldkeys) {
        if (!newkeys.Contains(key)) {
          TLinkData link = FindLinkDataForKey(key);
          if (link != null) {
            // attempt to remove from model
            RemoveLinkData(link);
          }
        }
      }
      oldkeys.Clear();
      newkeys.Clear();
    }

    /// @hidden @internal
    private protected void ResolveReferencesInLinkData(TLinkData data) {
      // Both ends go through MaybeEnsureLinkReference, so with an archetype set, missing end nodes
      // are created here. Label keys never create nodes and are only delayed.
      var key = this.GetNodeKeyForLinkData(data, true);
      key = MaybeEnsureLinkReference(key);
      // A null end key stays default. FindNodeDataForKey and DelayReference then receive that
      // default, and it is up to the base class how each one handles it.
      if (FindNodeDataForKey(key) == null) {
        this.DelayReference(key, data);
      }
      key = this.GetNodeKeyForLinkData(data, false);
      key = MaybeEnsureLinkReference(key);
      if (FindNodeDataForKey(key) == null) {
        this.DelayReference(key, data);
      }
      var arr = this.GetLabelKeysForLinkData(data);
      if (arr != null) {
        foreach (TNodeKey key2 in arr) {
          if (FindNodeDataForKey(key2) == null) {
            this.DelayReference(key2, data);
          }
        }
      }
    }

    /// @hidden @internal
    private protected void UnresolveReferencesInLinkData(TLinkData data) {
      var key = this.GetNodeKeyForLinkData(data, true);
      this.ForgetDelayedReference(key, data);
      key = this.GetNodeKeyForLinkData(data, false);
      this.ForgetDelayedReference(key, data);
      var arr = this.GetLabelKeysForLinkData(data);
      if (arr != null) {
        foreach (TNodeKey key2 in arr) {
          this.ForgetDelayedReference(key2, data);
        }
      }
    }

    /// <summary>
    /// This read-write property holds a function taking a <see cref="TLinkData"/>
    /// and the model that returns a new copy.
    /// </summary>
    /// <remarks>
    /// This property should normally return a value whose dynamic type is the same as that of the given data argument,
    /// but you may assign a function that performs proprties differently than the default, such as copying a surrogate linkdata
    /// instead of the data itself.
    /// </remarks>
    public Func<TLinkData, GraphLinksModel<TNodeData, TNodeKey, TSharedData, TLinkData, TLinkKey, TPort>, TLinkData> CopyLinkDataFunction {
      get { return this._CopyLinkDataFunction; }
      set {
        var old = this._CopyLinkDataFunction;
        if (old != value) {
          this._CopyLinkDataFunction = value;
          RaiseChanged("CopyLinkDataFunction", old, value);
        }
      }
    }
    private Func<TLinkData, GraphLinksModel<TNodeData, TNodeKey, TSharedData, TLinkData, TLinkKey, TPort>, TLinkData> _CopyLinkDataFunction = null;

    /// <summary>
    /// Supports graph links.
    /// Create a copy of a given link data object based on <see cref="TLinkData"/>.
    /// This uses the <see cref="CopyLinkDataFunction"/> if it is not null.
    /// </summary>
    /// <param name="linkdata"></param>
    /// <returns></returns>
    public TLinkData CopyLinkData(TLinkData linkdata) {
      if (linkdata == null) return default;
      var cop = default(TLinkData);
      var cpy = _CopyLinkDataFunction;
      if (cpy != null) {
        cop = cpy(linkdata, this);
      } else {
        cop = InternalCopyData<TLinkData>(linkdata, true);
      }
      // don't copy the link data's from/to keys nor its label keys
      if (cop != null) {
        if (this._LinkFromKeyProperty != "") {
          ModelHelper.SafePropertySet(cop, this._LinkFromKeyProperty, this._LinkFromKeyPropertyInfo, null);
        }
        if (this._LinkToKeyProperty != "") {
          ModelHelper.SafePropertySet(cop, this._LinkToKeyProperty, this._LinkToKeyPropertyInfo, null);
        }
        if (this._LinkLabelKeysProperty != "") {
          ModelHelper.SafePropertySet(cop, this._LinkLabelKeysProperty, new List<TNodeKey>());
        }
      }
      return cop;
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    object ILinkDataModel.CopyLinkData(object linkdata) { return CopyLinkData((TLinkData)linkdata); }

    private string _NodeIsGroupProperty = "IsGroup";
    private PropertyInfo _NodeIsGroupPropertyInfo = typeof(TNodeData).GetProperty("IsGroup");
    /// <summary>
    /// This read-write string property names a property on node data that declares
    /// whether the node is a group or not.
    /// </summary>
    /// <remarks>
    /// Intitially this property is set to "IsGroup", indicating that a node data's
    /// member named "IsGroup" indicates whether its node is a group or not.
    /// </remarks>
    public string NodeIsGroupProperty {
      get { return this._NodeIsGroupProperty; }
      set {
        var old = this._NodeIsGroupProperty;
        if (old != value) {
          this._NodeIsGroupProperty = value;
          this._NodeIsGroupPropertyInfo = typeof(TNodeData).GetProperty(value);
          RaiseChanged("NodeIsGroupProperty", old, value);
        }
      }
    }


    /// <summary>
    /// Returns true if the node data represents a group.
    /// </summary>
    /// <param name="nodedata"></param>
    /// <returns>Returns false if the node data is null.</returns>
    /// <remarks>
    /// This property returns false if the value of member named by <see cref="NodeIsGroupProperty"/>
    /// is missing or false.
    /// </remarks>
    public bool IsGroupForNodeData(TNodeData nodedata) {
      if (nodedata == null) return false;
      var propname = this._NodeIsGroupProperty;
      if (propname == "") return false;
      // for efficient access to non-static properties of data objects with statically known names
      // when the Go library data-bound properties are on the real data rather than on a surrogate data.
      var isgrp = ModelHelper.SafePropertyValue(nodedata, propname, this._NodeIsGroupPropertyInfo, ErrorMode.Throw);
      if (isgrp == null) return false;
      return (bool)isgrp;
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    bool IGroupModel.IsGroupForData(object data) { return IsGroupForNodeData((TNodeData)data); }


    private string _NodeGroupKeyProperty = "Group";
    private PropertyInfo _NodeGroupKeyPropertyInfo = typeof(TNodeData).GetProperty("Group");
    /// <summary>
    /// This read-write string property holds the name of the property on node data
    /// object to find the value of the <see cref="TNodeKey"/> of the assigned group.
    /// </summary>
    /// <remarks>
    /// Intitially this property is set to "Group", indicating that a node data's
    /// member named "Group" holds a key that may identify another node.
    /// If the node data's member value for the property "Group" is null, the node is not a member of a group,
    /// and is considered to be "outside" any group.
    /// </remarks>
    public string NodeGroupKeyProperty {
      get { return this._NodeGroupKeyProperty; }
      set {
        var old = this._NodeGroupKeyProperty;
        if (old != value) {
          this._NodeGroupKeyProperty = value;
          this._NodeGroupKeyPropertyInfo = typeof(TNodeData).GetProperty(value);
          RaiseChanged("NodeGroupKeyProperty", old, value);
        }
      }
    }

    private bool _CopiesGroupKeyOfNodeData = false;
    /// <summary>
    /// Gets or sets whether this kind of model requires that the <see cref="NodeGroupKeyProperty" /> must be copied using <see cref="CopyNodeData(TNodeData)" />.
    /// </summary>
    /// <remarks>
    /// By default GraphLinksModels do not copy the group key of node data.
    /// As an optimization the default value for this property is false.
    /// </remarks>
    [Undocumented]
    public bool CopiesGroupKeyOfNodeData {
      get => _CopiesGroupKeyOfNodeData;
      set {
        if (_CopiesGroupKeyOfNodeData != value) {
          _CopiesGroupKeyOfNodeData = value;
        }
      }
    }

    /// <summary>
    /// Supports graph links.
    /// Return the <see cref="TNodeKey"/> for the node data that identifies the group containing the given node, or null.
    /// </summary>
    /// <param name="nodedata"></param>
    /// <returns>
    /// Returns null if the node is not in a group or if the data cannot be identified, given the current value of
    /// <see cref="NodeGroupKeyProperty"/>.
    /// </returns>
    public TNodeKey GetGroupKeyForNodeData(TNodeData nodedata) {
      if (nodedata == null) return default;
      var propname = this._NodeGroupKeyProperty;
      if (propname == "") return default;
      // for efficient access to non-static properties of data objects with statically known names
      // when the Go library data-bound properties are on the real data rather than on a surrogate data.
      var groupkey = ModelHelper.SafePropertyValue(nodedata, propname, this._NodeGroupKeyPropertyInfo, ErrorMode.Throw);
      if (groupkey == null) return default;
      return (TNodeKey)groupkey;
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    object IGroupModel.GetGroupKeyForData(object data) { return GetGroupKeyForNodeData((TNodeData)data); }


    /// <summary>
    /// Supports graph links.
    /// Set the <see cref="NodeGroupKeyProperty"/> of the node data
    /// to refer to the group node data's key.
    /// </summary>
    /// <param name="nodedata"></param>
    /// <param name="key"></param>
    public void SetGroupKeyForNodeData(TNodeData nodedata, TNodeKey key) {
      if (nodedata == null) return;
      var propname = this._NodeGroupKeyProperty;
      if (propname == "") return;
      if (!ContainsNodeData(nodedata)) {
        ModelHelper.SafePropertySet(nodedata, propname, this._NodeGroupKeyPropertyInfo, key);  // uses reflection!
        return;
      }
      var oldkey = (TNodeKey)ModelHelper.SafePropertyValue(nodedata, propname, this._NodeGroupKeyPropertyInfo, ErrorMode.Throw);
      if (!Object.Equals(oldkey, key)) {
        this.ForgetDelayedReference(oldkey, nodedata);
        ModelHelper.SafePropertySet(nodedata, propname, this._NodeGroupKeyPropertyInfo, key);  // uses reflection!
        if (FindNodeDataForKey(key) == null) {
          this.DelayReference(key, nodedata);
        }
        RaiseModelChangedEvent(ModelChangeType.NodeGroupKey, ChangeType.Property,
          propname, nodedata, oldkey, key);
        if (propname != null) UpdateTargetBindings(nodedata, propname);
      }
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    void IGroupModel.SetGroupKeyForData(object data, object pkey) {
      if (pkey == null) { SetGroupKeyForNodeData((TNodeData)data, default(TNodeKey)); return; }
      SetGroupKeyForNodeData((TNodeData)data, (TNodeKey)pkey);
    }

    /// <summary>
    /// Supports node data model.
    /// Copy a single node data, without determining the node data's links or subgraph members.
    /// The group key is cleared unless <see cref="CopiesGroupKeyOfNodeData"/> is true.
    /// </summary>
    /// <param name="nodedata"></param>
    /// <returns></returns>
    public override TNodeData CopyNodeData(TNodeData nodedata) {
      if (nodedata == null) return default;
      TNodeData cop = base.CopyNodeData(nodedata);
      // The group key is read before it is cleared, so that a copy whose group is already null
      // gets no extra reflective write.
      if (!this.CopiesGroupKeyOfNodeData && this._NodeGroupKeyProperty != "" &&
      ModelHelper.SafePropertyValue(cop, this._NodeGroupKeyProperty, this._NodeGroupKeyPropertyInfo, ErrorMode.Throw) != null) {
        ModelHelper.SafePropertySet(cop, this._NodeGroupKeyProperty, this._NodeGroupKeyPropertyInfo, null);
      }
      return cop;
    }


    /// @hidden @internal
    /// <summary>
    /// This method coordinates changes to the well-known properties of node and link data in this model
    /// with the model, or else sets the property value via reflection and raises a data change.
    /// </summary>
    /// <param name="data">a node data object</param>
    /// <param name="propname">the name of a property for which we wish to set its associated value</param>
    /// <param name="val">the new value that we will set</param>
    public override void Set(object data, string propname, object val) {
      if (Diagram.Debug && propname == "") Trace.Error("GraphLinksModel.Set: property name must not be an empty string when setting " + data + " to " + val);
      var nd = data as TNodeData;
      // Well-known properties of data in the model go through their dedicated setters, which
      // maintain the key maps, delayed references and typed events. Everything else falls through
      // to a plain reflective set with a generic data-changed event.
      if (nd != null && ContainsNodeData(nd)) {
        // different properties have to be coordinated with the model
        if (propname == this.NodeKeyProperty) {
          if (val == null) { SetKeyForNodeData(nd, default(TNodeKey)); return; }
          SetKeyForNodeData(nd, (TNodeKey)val); return;
        } else if (propname == this.NodeCategoryProperty) {
          SetCategoryForNodeData(nd, (string)val); return;
        } else if (propname == this.NodeGroupKeyProperty) {
          if (val == null) { SetGroupKeyForNodeData(nd, default(TNodeKey)); return; }
          SetGroupKeyForNodeData(nd, (TNodeKey)val); return;
        } else if (Diagram.Debug && propname == this.NodeIsGroupProperty) {
          Trace.Error("GraphLinksModel.Set: property name must not be the NodeIsGroupProperty: " + propname);
        }
      } else {
        var ld = data as TLinkData;
        if (ld != null && ContainsLinkData(ld)) {
          // different properties have to be coordinated with the model
          if (propname == this.LinkFromKeyProperty) {
            if (val == null) { SetNodeKeyForLinkData(ld, default(TNodeKey), true); return; }
            SetNodeKeyForLinkData(ld, (TNodeKey)val, true); return;
          } else if (propname == this.LinkToKeyProperty) {
            if (val == null) { SetNodeKeyForLinkData(ld, default(TNodeKey), false); return; }
            SetNodeKeyForLinkData(ld, (TNodeKey)val, false); return;
          } else if (propname == this.LinkFromPortIdProperty) {
            if (val == null) { SetPortIdForLinkData(ld, default(TPort), true); return; }
            SetPortIdForLinkData(ld, (TPort)val, true); return;
          } else if (propname == this.LinkToPortIdProperty) {
            if (val == null) { SetPortIdForLinkData(ld, default(TPort), false); return; }
            SetPortIdForLinkData(ld, (TPort)val, false); return;
          } else if (propname == this.LinkKeyProperty) {
            if (val == null) { SetKeyForLinkData(ld, default(TLinkKey)); return; }
            SetKeyForLinkData(ld, (TLinkKey)val); return;
          } else if (propname == this.LinkCategoryProperty) {
            SetCategoryForLinkData(ld, (string)val); return;
          } else if (propname == this.LinkLabelKeysProperty) {
            // Label keys must be passed as a List of TNodeKey here. Any other collection type
            // fails the cast.
            SetLabelKeysForLinkData(ld, (List<TNodeKey>)val); return;
          }
        } else if (!_WarnedAboutModifyingGraphObject && data is GraphObject) {
          _WarnedAboutModifyingGraphObject = true;
          Trace.Debug("GraphLinksModel.Set is modifying a GraphObject, \"" + data + "\"");
          Trace.Debug("  Is that really your intent?");
        }
      }
      var old = ModelHelper.SafePropertyValue(data, propname, ErrorMode.Throw);
      // Values are compared with != on object, which tests reference identity. A boxed value type
      // equal to the current value still counts as changed and raises an event.
      if (old != val) {
        ModelHelper.SafePropertySet(data, propname, val);
        RaiseDataChanged(data, propname, old, val);
      }
    }

    /// <summary>
    /// Assign all of the property values of another object onto a node or link data object,
    /// except for the key of node or link data that are in this model.
    /// </summary>
    /// <param name="data">a node or link data object that is in this node</param>
    /// <param name="props">a dynamic anonymous object with properties like a node or link data object</param>
    [Undocumented]
    public override void AssignAllDataProperties(object data, object props) {
      if (props == null) return;
      var isnode = false;
      var nodedata = data as TNodeData;
      if (nodedata != null && ContainsNodeData(nodedata)) {
        isnode = true;
      }
      var islink = false;
      var ld = data as TLinkData;
      if (ld != null && ContainsLinkData(ld)) {
        islink = true;
      }
      var propertiestoassign = props.GetType().GetProperties();
      for (var i = 0; i < propertiestoassign.Length; i++) {
        var p = propertiestoassign[i];
        if (isnode && p.Name == NodeKeyProperty) {
          continue;
        }
        // IsGroup is skipped only when the value is unchanged. Because both sides are boxed bools
        // compared with ==, which tests reference identity, this is normally false, so the value
        // is reassigned anyway.
        if (isnode && p.Name == NodeIsGroupProperty && ModelHelper.SafePropertyValue(data, p.Name, ErrorMode.Throw) == p.GetValue(props)) {
          continue;
        }
        if (islink && p.Name == LinkKeyProperty) {
          continue;
        }
        Set(data, p.Name, p.GetValue(props, null));
      }
    }

    /// @hidden @internal
    private protected override void ReplaceAllKeyReferences(TNodeKey oldkey, TNodeKey newkey) {
      // The ReplaceAllKeys method in model will give this model a chance to replace all references to the old key with references to the new key
      base.ReplaceAllKeyReferences(oldkey, newkey);
      // After a node key changes, every group key and every link end or label that used the old
      // key is rewritten, so references follow the renamed node.
      foreach (var nd in this._MapKeyNodeData.Values) {
        ReplaceKeyReferencesInNodeData(nd, oldkey, newkey);
      }
      foreach (var ld in this._LinkDataSet) {
        ReplaceKeyReferencesInLinkData(ld, oldkey, newkey);
      }
    }

    /// @hidden @internal
    private protected void ReplaceKeyReferencesInNodeData(TNodeData d, TNodeKey oldkey = default, TNodeKey newkey = default) {
      var gkey = GetGroupKeyForNodeData(d);
      if (EqualityComparer<TNodeKey>.Default.Equals(gkey, oldkey)) {
        var groupkeyprop = this._NodeGroupKeyProperty;
        ModelHelper.SafePropertySet(d, groupkeyprop, this._NodeGroupKeyPropertyInfo, newkey);  // uses reflection!
        RaiseModelChangedEvent(ModelChangeType.NodeGroupKey, ChangeType.Property,
          groupkeyprop, d, oldkey, newkey);
        if (groupkeyprop != null) UpdateTargetBindings(d, groupkeyprop);
      }
    }

    /// @hidden @internal
    private protected void ReplaceKeyReferencesInLinkData(TLinkData d, TNodeKey oldkey = default, TNodeKey newkey = default) {
      var key = GetNodeKeyForLinkData(d, true);
      if (EqualityComparer<TNodeKey>.Default.Equals(key, oldkey)) {
        var propname = this._LinkFromKeyProperty;
        ModelHelper.SafePropertySet(d, propname, this._LinkFromKeyPropertyInfo, newkey);  // uses reflection!
        RaiseModelChangedEvent(ModelChangeType.LinkFromKey, ChangeType.Property,
          propname, d, oldkey, newkey);
        if (propname != null) UpdateTargetBindings(d, propname);
      }
      key = GetNodeKeyForLinkData(d, false);
      if (EqualityComparer<TNodeKey>.Default.Equals(key, oldkey)) {
        var propname = this._LinkToKeyProperty;
        ModelHelper.SafePropertySet(d, propname, this._LinkToKeyPropertyInfo, newkey);  // uses reflection!
        RaiseModelChangedEvent(ModelChangeType.LinkToKey, ChangeType.Property,
          propname, d, oldkey, newkey);
        if (propname != null) UpdateTargetBindings(d, propname);
      }
      var arr = this.GetLabelKeysForLinkData(d);
      if (arr != null) {
        var n = arr.Count;
        var propname = this._LinkLabelKeysProperty;
        // The loop runs over a snapshot because the collection is changed while it is scanned.
        // Remove takes out one occurrence per match, so each duplicate is replaced in turn.
        foreach (var k in arr.ToList()) {
          if (EqualityComparer<TNodeKey>.Default.Equals(k, oldkey)) {
            arr.Remove(oldkey);
            arr.Add(newkey);
            // The replacement raises an Insert event whose old value is the old key and whose new
            // value is the new key.
            RaiseModelChangedEvent(ModelChangeType.LinkLabelKeys, ChangeType.Insert,
              propname, d, oldkey, newkey);
          }
        }
      }
    }

    // handle updating node data and link data (LinkFromKeyProperty, LinkToKeyProperty, LinkLabelKeysProperty) --> resolveNodeRef,resolveLinkRef, etc
    // handle updating group data via GroupKeyProperty --> maybe groupAddFunc, groupRemoveFunc
    // this depends on the model not to raise ReferencesResolved events until after it has done its own updating of node and/or link data

    private protected override void UnresolveAllReferencesToNodeData() {
      base.UnresolveAllReferencesToNodeData();
      var lds = this.LinkDataSource;
      // Despite its name, this override re-runs resolution for every link. Links pointing at nodes
      // that are now missing are then recorded as delayed references again.
      var ldsc = lds.Count();
      for (var i = 0; i < ldsc; i++) {
        var ld = lds.ElementAt(i);
        ResolveReferencesInLinkData(ld);
      }
    }

    /// <summary>
    /// When node data with this key arrives, every item waiting on the key receives an event with
    /// identical old and new values. This prompts listeners to rebind, and the item is then dropped
    /// from the waiting set.
    /// </summary>
    private protected override void ResolveReferencesToNodeData(TNodeData nodedata) {
      base.ResolveReferencesToNodeData(nodedata);
      var key = GetKeyForNodeData(nodedata);
      var set = FindDelayedReferences(key);
      if (set != null) {
        var done = new List<object>();
        foreach (var item in set) {
          var nd = item as TNodeData;
          if (nd != null && ContainsNodeData(nd)) {
            // update anything that refers to the new node data
            var gkey = this.GetGroupKeyForNodeData(nd);
            // A waiting item is notified only if it still refers to this key. Items that changed
            // their reference since being delayed stay in the set, because done lists only
            // notified items.
            if (EqualityComparer<TNodeKey>.Default.Equals(gkey, key)) {
              // only "previously resolved" data actually refer to it, when gkey == key
              var groupkeyprop = this._NodeGroupKeyProperty;
              RaiseModelChangedEvent(ModelChangeType.NodeGroupKey, ChangeType.Property,
                groupkeyprop, item, key, key);
              if (groupkeyprop != null) UpdateTargetBindings(item, groupkeyprop);
              done.Add(item);
            }
          } else {
            var ld = item as TLinkData;
            if (ld != null && ContainsLinkData(ld)) {
              var fromkey = this.GetNodeKeyForLinkData(ld, true);
              if (EqualityComparer<TNodeKey>.Default.Equals(fromkey, key)) {
                var propname = this._LinkFromKeyProperty;
                RaiseModelChangedEvent(ModelChangeType.LinkFromKey, ChangeType.Property,
                  propname, item, key, key);
                if (propname != null) UpdateTargetBindings(item, propname);
                done.Add(item);
              }
              var tokey = this.GetNodeKeyForLinkData(ld, false);
              if (EqualityComparer<TNodeKey>.Default.Equals(tokey, key)) {
                var propname = this._LinkToKeyProperty;
                RaiseModelChangedEvent(ModelChangeType.LinkToKey, ChangeType.Property,
                  propname, item, key, key);
                if (propname != null) UpdateTargetBindings(item, propname);
                done.Add(item);
              }
              var arr = this.GetLabelKeysForLinkData(ld);
              if (arr != null) {
                var n = arr.Count;
                var propname = this._LinkLabelKeysProperty;
                foreach (var k in arr) {
                  if (EqualityComparer<TNodeKey>.Default.Equals(k, key)) {
                    RaiseModelChangedEvent(ModelChangeType.LinkLabelKeys, ChangeType.Insert,
                      propname, item, key, key);
                    done.Add(item);
                  }
                }
              }
            }
          }
        }
        // forget the delayed references that have now been resolved
        for (var i = 0; i < done.Count; i++) {
          this.ForgetDelayedReference(key, done[i]);
        }
      }
    }

    private protected override void ResolveReferencesInNodeData(TNodeData nodedata) {
      base.ResolveReferencesInNodeData(nodedata);
      // A node whose group data does not exist yet is delayed, so it is updated once the group
      // node data is added.
      var key = this.GetGroupKeyForNodeData(nodedata);
      if (FindNodeDataForKey(key) == null) {
        this.DelayReference(key, nodedata);
      }
    }

    private protected override void UnresolveReferencesInNodeData(TNodeData nodedata) {
      base.UnresolveReferencesInNodeData(nodedata);
      var key = this.GetGroupKeyForNodeData(nodedata);
      this.ForgetDelayedReference(key, nodedata);
    }

    private string _LinkCategoryProperty = "Category";
    private PropertyInfo _LinkCategoryPropertyInfo = typeof(TLinkData).GetProperty("Category");
    /// <summary>
    /// This read-write string property holds the name of the property on link data
    /// whose value is the category of the link.
    /// </summary>
    /// <remarks>
    /// Intitially this property is set to "Category".
    /// Setting this property to the empty string means that link data have no category.
    /// </remarks>
    public string LinkCategoryProperty {
      get { return this._LinkCategoryProperty; }
      set {
        var old = this._LinkCategoryProperty;
        if (old != value) {
          this._LinkCategoryProperty = value;
          this._LinkCategoryPropertyInfo = typeof(TLinkData).GetProperty(value);
          RaiseChanged("LinkCategoryProperty", old, value);
        }
      }
    }

    /// @hidden @internal
    public string GetCategoryForLinkData(TLinkData linkdata) {
      if (linkdata == null) return "";
      var propname = this._LinkCategoryProperty;
      if (propname == "") return "";
      // for efficient access to non-static properties of data objects with statically known names
      // when the Go library data-bound properties are on the real data rather than on a surrogate data.
      var catval = ModelHelper.SafePropertyValue(linkdata, propname, _LinkCategoryPropertyInfo, ErrorMode.Throw);
      if (catval == null) return "";
      var cat = catval as string;
      if (cat != null) return cat;
      // A non-string category is reported and treated as having no category rather than throwing.
      Trace.Error("getCategoryForLinkData found a non-string category for " + linkdata + ": " + catval);
      return "";
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    string ILinkModel.GetLinkCategoryForData(object data) { return GetCategoryForLinkData((TLinkData)data); }

    /// @hidden @internal
    public void SetCategoryForLinkData(TLinkData linkdata, string cat) {
      if (linkdata == null) return;
      var propname = this._LinkCategoryProperty;
      if (propname == "") return;
      if (!ContainsLinkData(linkdata)) {
        ModelHelper.SafePropertySet(linkdata, propname, _LinkCategoryPropertyInfo, cat);
        return;
      }
      var old = ModelHelper.SafePropertyValue(linkdata, propname, _LinkCategoryPropertyInfo, ErrorMode.Throw) as string;
      // A null category is read as "", so setting "" on a link with a null category raises no
      // event.
      if (old == null) old = "";
      if (old != cat) {
        ModelHelper.SafePropertySet(linkdata, propname, _LinkCategoryPropertyInfo, cat);
        RaiseModelChangedEvent(ModelChangeType.LinkCategory, ChangeType.Property,
          propname, linkdata, old, cat);
        if (propname != null) UpdateTargetBindings(linkdata, propname);
      }
    }

    /// @hidden @internal
    /// C# 8 is too old to directly implement the update
    /// of an interface via a default implementation.
    void ILinkModel.SetLinkCategoryForData(object data, string cat) { SetCategoryForLinkData((TLinkData)data, cat); }

    // helper method for SetKnownNodeDataProperties
    /// @hidden @internal
    private protected override void SetKnownNodeDataProperties(TNodeData obj, TNodeData ndata) {
      base.SetKnownNodeDataProperties(obj, ndata);
      // Applying the group key through the coordinating setter keeps the delayed references for
      // group membership consistent.
      SetGroupKeyForNodeData(ndata, GetGroupKeyForNodeData(obj));
    }


    // helper method for SetKnownLinkDataProperties
    /// @hidden @internal
    private protected void SetKnownLinkDataProperties(TLinkData obj, TLinkData ldata) {
      // The category is set first and ports last. Setting the end keys may create archetype nodes
      // and delayed references.
      SetCategoryForLinkData(ldata, GetCategoryForLinkData(obj));
      SetFromKeyForLinkData(ldata, GetFromKeyForLinkData(obj));
      SetToKeyForLinkData(ldata, GetToKeyForLinkData(obj));
      SetLabelKeysForLinkData(ldata, GetLabelKeysForLinkData(obj));
      SetFromPortIdForLinkData(ldata, GetFromPortIdForLinkData(obj));
      SetToPortIdForLinkData(ldata, GetToPortIdForLinkData(obj));
    }

    #region Nested Data Classes

    /// <summary>
    /// A convenient base class for node data in a <see cref="GraphLinksModel{TNodeData,TNodeKey,TSharedData,TLinkData,TLinkKey,TPort}"/>,
    /// adding group membership and group state to the basic node data.
    /// </summary>
    public class NodeData : Model<TNodeData, TNodeKey, TSharedData>.NodeData {

      /// <summary>
      /// This property must always have a value of type <see cref="TNodeKey"/>.
      /// </summary>
      /// <remarks>
      /// <para>
      /// This property holds the value of the key of the container node for this node data.
      /// If the value is null, this node is "outside" of any group.
      /// </para>
      /// </remarks>
      /// <value>
      /// The type of value must be assignable to <see cref="TNodeKey"/>.
      /// </value>
      public virtual TNodeKey Group { get; set; }

      /// <summary>
      /// This optional property must have a value of type bool.
      /// </summary>
      /// <remarks>
      /// The resulting value identifies group nodes.
      /// </remarks>
      /// <value>
      /// The type of value must be the bool.
      /// </value>
      public virtual bool IsGroup { get; set; } = false;

      /// <summary>
      /// This optional property tracks whether a group has been expanded (true) or collapsed (false).
      /// Initially this value is false.
      /// </summary>
      public virtual bool WasSubGraphExpanded { get; set; }

      /// <summary>
      /// This optional property tracks whether a group is supposed to try to display its subgraph (true) or not (false).
      /// Initially this value is true.
      /// </summary>
      public virtual bool IsSubGraphExpanded { get; set; } = true;

    } // end NodeData

    /// <summary>
    /// A convenient base class for link data in a <see cref="GraphLinksModel{TNodeData,TNodeKey,TSharedData,TLinkData,TLinkKey,TPort}"/>,
    /// with a key, the keys of the connected nodes, optional port ids, a category and a text.
    /// </summary>
    public class LinkData : ICloneable {
      /// <summary>
      /// Gets or sets the key value of the link.
      /// </summary>
      public virtual TLinkKey Key { get; set; }

      /// <summary>
      /// Gets or sets the key value of the source node of the link.
      /// </summary>
      public virtual TNodeKey From { get; set; }

      /// <summary>
      /// Gets or sets the port id at the source node of the link.
      /// </summary>
      public virtual TPort FromPort { get; set; }

      /// <summary>
      /// Gets or sets the key value of the destination node of the link.
      /// </summary>
      public virtual TNodeKey To { get; set; }

      /// <summary>
      /// Gets or sets the port id at the destination node of the link.
      /// </summary>
      public virtual TPort ToPort { get; set; }

      /// <summary>
      /// Gets or sets the link's category.
      /// This is optional data used to declare that a link has a link template different than the default.
      /// </summary>
      public virtual string Category { get; set; } = "";

      /// <summary>
      /// This optional string property holds a text for the link.
      /// </summary>
      /// <remarks>
      /// The default value is null.
      /// </remarks>
      public virtual string Text { get; set; }

      /// @hidden @internal
      public virtual object Clone() {
        // MemberwiseClone is shallow, so a clone shares any reference-typed values with the
        // original, such as a label-key collection. CopyLinkData replaces the label keys for this
        // reason.
        return this.MemberwiseClone();
      }
    } // end LinkData

    #endregion LinkData

    #region IncrementalGLData Class

    /// <summary>
    /// An object that contains modified graph model data for incremental updates.
    /// </summary>
    public class IncrementalGLData : Model<TNodeData, TNodeKey, TSharedData>.IncrementalData {
      /// <summary>
      /// Gets or sets a list of link keys to be inserted.
      /// </summary>
      public ICollection<TLinkKey> InsertedLinkKeys { get; set; }

      /// <summary>
      /// Gets or sets a collection of link data to be modified.
      /// </summary>
      public ICollection<TLinkData> ModifiedLinkData { get; set; }

      /// <summary>
      /// Gets or sets a collection of link keys to be deleted.
      /// </summary>
      public ICollection<TLinkKey> RemovedLinkKeys { get; set; }

      /// <summary>
      /// Initializes a new instance of the <see cref="IncrementalGLData"/> class.
      /// </summary>
      public IncrementalGLData() : base() {
        // Null marks a list with nothing to report. WriteIncrementalModelData fills only the lists
        // that have entries, and ReadIncrementalData skips the null ones.
        this.InsertedLinkKeys = null;
        this.ModifiedLinkData = null;
        this.RemovedLinkKeys = null;
      }
    }

    #endregion
  }
}
