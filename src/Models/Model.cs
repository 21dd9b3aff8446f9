using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Northwoods.Go.Models
{
    [Serializable]
    public class Model<TNodeData, TNodeKey, TSharedData> : IInternalModel, IModel where TNodeData : class, new() where TNodeKey : IEquatable<TNodeKey>
    {
        #region Nested Classes
        /// <summary>
        /// This class holds the useful properties or fields of node data that should be remembered
        /// when using JSON serialization.
        /// </summary>
        public class NodeData : ICloneable
        {
            #region Constructor

            /// <summary>
            /// Constructs node data with an empty category and an unknown location.
            /// </summary>
            /// <remarks>
            /// You may add more properties in a subclass in order to remember
            /// additional data when serializing a <see cref="Model{TNodeData,TNodeKey,TSharedData}"/>.
            /// </remarks>
            /// <category>Constructors</category>
            public NodeData()
            {
            }
            #endregion

            #region Public Properties

            /// <summary>
            /// This read/write property holds the Key of the node data that is being saved by
            /// this NodeData instance.
            /// </summary>
            /// <category>Properties</category>
            public virtual TNodeKey Key { get; set; }
            /// <summary>
            /// This read/write property holds the Text of the node data that is being saved by
            /// this NodeData instance.
            /// </summary>
            /// <category>Properties</category>
            public virtual string Text { get; set; }
            /// <summary>
            /// This read/write property holds the Category of the node data that is being saved by
            /// this NodeData instance.
            /// </summary>
            /// <remarks> 
            /// For more information about Categories, see <a href="../../intro/models.html#CategoryProperty">Introduction to Models and data binding -- Node category property</a>.
            /// </remarks>
            /// <category>Properties</category>
            public virtual string Category { get; set; } = "";

            /// <summary>
            /// This read/write property holds the Location of the node data that is being saved by
            /// this NodeData instance.
            /// If the node data is not yet positioned, this will be a Point given NaN for both X and Y.
            /// </summary>
            /// <category>Properties</category>
            public virtual Point Location { get; set; } = new Point(double.NaN, double.NaN);

            public virtual object Clone()
            {
                // A shallow copy. Reference-typed properties end up shared between the original
                // and the copy.
                return MemberwiseClone();
            }
            #endregion

        }

        /// <summary>
        /// This class holds the changes of one transaction, as produced by <see cref="ToIncrementalData"/>
        /// and read by <see cref="ApplyIncrementalJson"/>.
        /// </summary>
        public class IncrementalData
        {
            /// <summary>
            /// The shared data of the model, if it was modified.
            /// </summary>
            public TSharedData SharedData { get; set; }
            /// <summary>
            /// The keys of the node data that were inserted, or null.
            /// </summary>
            public ICollection<TNodeKey> InsertedNodeKeys { get; set; }
            /// <summary>
            /// The node data that were modified, or null.
            /// </summary>
            public ICollection<TNodeData> ModifiedNodeData { get; set; }
            /// <summary>
            /// The keys of the node data that were removed, or null.
            /// </summary>
            public ICollection<TNodeKey> RemovedNodeKeys { get; set; }

            /// <summary>
            /// Every part starts out null. Only the parts the writer fills describe changes, and a
            /// null part means nothing of that kind changed.
            /// </summary>
            public IncrementalData()
            {
                SharedData = default(TSharedData);
                InsertedNodeKeys = null;
                ModifiedNodeData = null;
                RemovedNodeKeys = null;
            }
        }
        #endregion
        /// <summary>
        /// These converters are shared by all instances and added only to copies of the options, in
        /// ToJson and FromJson.
        /// </summary>
        private static ModelJsonConverter _ModelJsonConverter = new ModelJsonConverter();
        private static GLModelJsonConverter _GLModelJsonConverter = new GLModelJsonConverter();
        private static TModelJsonConverter _TModelJsonConverter = new TModelJsonConverter();

        #region Identity

        private string _Name = "";
        /// <summary>
        /// This read/write string property, by default an empty string, may be set in order to provide a name when debugging.
        /// </summary>
        /// <category>Identity</category>
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                var old = _Name;
                // Null is ignored and the same value raises no change.
                if (old != value && value != null)
                {
                    _Name = value;
                    RaiseChanged(nameof(Name), (object)old, value);
                }
            }
        }

        private string _DataFormat = "";
        /// <summary>
        /// This read-write string property, by default an empty string, may be set to describe the format of the model's data.
        /// </summary>
        /// <category>Identity</category>
        public string DataFormat
        {
            get { return _DataFormat; }
            set
            {
                var old = _DataFormat;
                // Null is ignored, like in Name.
                if (old != value && value != null)
                {
                    _DataFormat = value;
                    RaiseChanged(nameof(DataFormat), (object)old, (object)value);
                }
            }
        }

        private bool _IsReadOnly = false;
        /// <summary>
        /// This read-write boolean property says whether the Model's data is readonly or not.
        /// </summary>
        /// <category>Identity</category>
        public bool IsReadOnly
        {
            get { return _IsReadOnly; }
            set
            {
                var old = _IsReadOnly;
                if (old != value)
                {
                    _IsReadOnly = value;
                    RaiseChanged(nameof(IsReadOnly), old, value);
                }
            }
        }

        private TSharedData _SharedData;
        /// <summary>
        /// This read-write property can hold arbitrary data that is associated with the model.
        /// </summary>
        /// <remarks>
        /// When saving and loading JSON format text, this property will be converted to and from a JSON representation.
        /// If you define your own class, you must provide that class with a default constructor in order to facilitate JSON deserialization
        /// (so that <code>new TSharedData()</code> could create an instance).
        /// </remarks>
        /// <category>Data</category>
        public TSharedData SharedData
        {
            get { return _SharedData; }
            set
            {
                // A change is raised on every assignment, even of the same value, and bindings on
                // the new shared data are refreshed.
                var old = _SharedData;
                _SharedData = value;
                RaiseChanged(nameof(SharedData), (object)old, (object)value);
                this.UpdateTargetBindings((object)value);
            }
        }

        /// <summary>
        /// A cast to TSharedData throws if the value is of another type.
        /// </summary>
        object IModel.SharedData
        {
            get { return SharedData; }
            set { SharedData = (TSharedData)value; }
        }
        #endregion

        #region Changed Event

        private EventHandler<ChangedEvent> _ChangedEvent;
        /// <summary>
        /// This event handler is called when properties are modified on the Model,
        /// or when data is replaced, added to, or removed from a collection.
        /// </summary>
        /// <remarks>
        /// Unless <see cref="SkipsUndoManager"/> is true, each <see cref="ChangedEvent"/> is passed to the
        /// <see cref="UndoManager"/> before the event handlers are called.
        /// </remarks>
        /// <seealso cref="UndoManager"/>
        /// <category>Events</category>
        public event EventHandler<ChangedEvent> Changed
        {
            add { _ChangedEvent += value; }
            remove { _ChangedEvent -= value; }
        }

        internal void CallChangedListeners(ChangedEvent e)
        {
            // The UndoManager records the change before any handler sees it, so handlers that
            // start nested changes do not get ahead of it in the history.
            if (!SkipsUndoManager) UndoManager.HandleChanged(e);
            _ChangedEvent?.Invoke(this, e);
        }

        void IInternalModel.CallChangedListeners(ChangedEvent e) => CallChangedListeners(e);

        /// <summary>
        /// Creates a <see cref="ChangedEvent"/> argument that is recorded by the <see cref="UndoManager"/> or can be communicated externally.
        /// </summary>
        /// <remarks>
        /// The argument to this function is the name of property being changed,<paramref name="propertyname"/> and its values.
        /// Calling this method will cause the Model's <see cref="Changed"/> event handler to be called, if one was supplied.
        /// </remarks>
        /// <param name="change">the type of change that will be raised with a <see cref="ChangedEvent"/>
        /// that indicates the value of the <see cref="ChangedEvent.Change"/> property.</param>
        /// <param name="propertyname">the name of the model property being changed or otherwise relevant when making this change.</param>
        /// <param name="obj">the object, typically node data, being replaced, added, or removed.</param>
        /// <param name="oldval">the old value of the model property being changed.</param>
        /// <param name="newval">the new value of the model property being changed.</param>
        /// <param name="oldparam">an extra old value that depends on the context of the change.</param>
        /// <param name="newparam">an extra new value that depends on the context of the change.</param>
        /// <category>Changes</category>
        public void RaiseChangedEvent(ChangeType change, string propertyname, object obj, object oldval, object newval, object oldparam = null, object newparam = null)
        {
            RaiseModelChangedEvent(ModelChangeType.None, change, propertyname, obj, oldval, newval, oldparam, newparam);
        }

        private protected void RaiseChanged(string propertyname, object oldval, object newval, object oldparam = null, object newparam = null)
        {
            RaiseModelChangedEvent(ModelChangeType.None, ChangeType.Property, propertyname, this, oldval, newval, oldparam, newparam);
        }

        /// <summary>
        /// Raises a property change of the given data object.
        /// </summary>
        /// <param name="data">the object whose property changed</param>
        /// <param name="propertyname">the name of the property that changed</param>
        /// <param name="oldval">the old value of the property</param>
        /// <param name="newval">the new value of the property</param>
        /// <param name="oldparam">an extra old value that depends on the context of the change.</param>
        /// <param name="newparam">an extra new value that depends on the context of the change.</param>
        /// <category>Changes</category>
        public void RaiseDataChanged(object data, string propertyname, object oldval, object newval, object oldparam = null, object newparam = null)
        {
            RaiseModelChangedEvent(ModelChangeType.None, ChangeType.Property, propertyname, data, oldval, newval, oldparam, newparam);
        }

        private protected void RaiseModelChangedEvent(ModelChangeType modelchange, ChangeType change, string propertyname, object obj, object oldval, object newval, object oldparam = null, object newparam = null)
        {
            var e = new ChangedEvent
            {
                Model = this,
                Change = change,
                ModelChange = modelchange,
                PropertyName = propertyname,
                Object = obj,
                OldValue = oldval,
                OldParam = oldparam,
                NewValue = newval,
                NewParam = newparam
            };
            CallChangedListeners(e);
        }
        #endregion

        #region Undo Manager
        private UndoManager _UndoManager = null;
        /// <summary>
        /// This read/write property holds an optional, customizable object that provides support for undo and redo.
        /// </summary>
        /// <remarks>
        /// When and undoable/redoable <see cref="ChangedEvent"/> occurs,
        /// such as when a property is modified, an object replaced, added, or removed, or a new transaction 
        /// is committed or a transaction is rolled back, the UndoManager will record the information necessary
        /// to have the change reversed or re-made later.
        /// </remarks>
        /// <category>Changes</category>
        [JsonIgnore]
        public UndoManager UndoManager
        {
            get { return _UndoManager; }
            set
            {
                var old = _UndoManager;
                // Switching managers detaches this model from the old one before attaching it to
                // the new one.
                if ((object)old != (object)value)
                {
                    if (old != null) old.RemoveModel(this);
                    _UndoManager = value;
                    if (value != null) value.AddModel(this);
                }
            }
        }

        private bool _SkipsUndoManager = false;
        /// <summary>
        /// This convenience read/write property is useful when programmatically modifying the diagram while handling
        /// <see cref="Changed"/> events.
        /// </summary>
        /// <remarks>
        /// If set to true, subsequent changes <i>will not</i> be recorded by the UndoManager.
        /// Be sure to set this property to false as soon as possible so that subsequent user actions are recorded by the UndoManager.
        /// In particular, if you do not set this property back to false, the user will not be able to
        /// undo any subsequent changes.
        /// </remarks>
        /// <category>Changes</category>
        [JsonIgnore]
        public bool SkipsUndoManager
        {
            get { return _SkipsUndoManager; }
            set { _SkipsUndoManager = value; }
        }
        #endregion

        #region Transactions and Committing
        /// <summary>
        /// Applies one recorded change in the undo direction (undo true) or the redo direction.
        /// Events that belong to another model, and null events, are ignored. Transaction events
        /// carry no state and fall through without effect.
        /// </summary>
        internal virtual void ChangeState(ChangedEvent e, bool undo)
        {
            if (e is null) return;
            if ((object)e.Model != (object)this) return;
            if (e.Change == ChangeType.Property)
            {
                var obj = e.Object;
                var propname = e.PropertyName;
                var val = e.GetValue(undo);
                var d = obj as TNodeData;
                // When the key property of contained node data changes, the key map has to follow.
                // The key being left is unmapped and the key being entered is mapped to the same
                // data, so FindNodeDataForKey stays coherent in both directions.
                if (d != null && propname == NodeKeyProperty && ContainsNodeData(d))
                {
                    var newkey = (TNodeKey)val;
                    // GetValue(!undo) gives the value being replaced in this direction. On undo
                    // that is the new value, on redo the old one.
                    var oldkey = (TNodeKey)e.GetValue(!undo);
                    if (oldkey != null)
                        _MapKeyNodeData.Remove(oldkey);
                    if (newkey != null)
                        _MapKeyNodeData[newkey] = d;
                }
                ModelHelper.SafePropertySet(obj, propname, val);
            }
            else if (e.Change == ChangeType.Insert)
            {
                // For inserts the position or marker is carried in NewParam. For removes it is
                // carried in OldParam.
                var idx = (int)e.NewParam;
                if (e.ModelChange == ModelChangeType.NodeDataSource)
                {
                    var ndat = (TNodeData)e.NewValue;
                    // int.MinValue marks data that was only keyed and never placed in the
                    // collection, so there is nothing to re-add or remove.
                    if (idx != int.MinValue)
                    {
                        var k = GetKeyForNodeData(ndat);
                        if (undo)
                        {
                            if (_NodeDataSource.Contains(ndat) && _NodeDataSource is ICollection<TNodeData> coll && !coll.IsReadOnly) coll.Remove(ndat);
                            else Trace.Warn("Node data could not be removed from NodeDataSource collection.");
                            if (!ExtensionMethods.IsDefault(k)) _MapKeyNodeData.Remove(k);
                        }
                        else
                        {
                            if (!_NodeDataSource.Contains(ndat) && _NodeDataSource is ICollection<TNodeData> coll && !coll.IsReadOnly) coll.Add(ndat);
                            else Trace.Warn("Node data could not be added to NodeDataSource collection.");
                            if (!ExtensionMethods.IsDefault(k)) _MapKeyNodeData[k] = ndat;
                        }
                    }
                }
                else if (e.ModelChange == ModelChangeType.None)
                {
                    var obj = e.Object;
                    // A list change raised on an object that is not itself a list names the
                    // list-valued property in PropertyName. The list is fetched through that
                    // property before it is edited.
                    if (obj != null && !(obj is IList) && e.PropertyName != null)
                    {
                        obj = ModelHelper.SafePropertyValue(e.Object, e.PropertyName, ErrorMode.Throw);
                    }
                    if (obj is IList coll)
                    {
                        int ii = idx;
                        var val = e.NewValue;
                        if (undo)
                        {
                            // Undoing an insert removes at the recorded index. This relies on
                            // later changes in the transaction having already been undone, so the
                            // item is back at that index.
                            coll.RemoveAt(ii);
                        }
                        else
                        {
                            coll.Insert(ii, val);
                        }
                    }
                }
                else
                {
                    Trace.Error("unknown ChangeType.Insert modelChange: " + e.ToString());
                }
            }
            else if (e.Change == ChangeType.Remove)
            {
                var idx = (int)e.OldParam;
                if (e.ModelChange == ModelChangeType.NodeDataSource)
                {
                    var ndat = (TNodeData)e.OldValue;
                    if (idx != int.MinValue)
                    {
                        var k = GetKeyForNodeData(ndat);
                        if (undo)
                        {
                            if (!_NodeDataSource.Contains(ndat) && _NodeDataSource is ICollection<TNodeData> coll && !coll.IsReadOnly) coll.Add(ndat);
                            else Trace.Warn("Node data could not be added to NodeDataSource collection.");
                            if (!ExtensionMethods.IsDefault(k)) _MapKeyNodeData[k] = ndat;
                        }
                        else
                        {
                            if (_NodeDataSource.Contains(ndat) && _NodeDataSource is ICollection<TNodeData> coll && !coll.IsReadOnly) coll.Remove(ndat);
                            else Trace.Warn("Node data could not be removed from NodeDataSource collection.");
                            if (!ExtensionMethods.IsDefault(k)) _MapKeyNodeData.Remove(k);
                        }
                    }
                }
                else if (e.ModelChange == ModelChangeType.None)
                {
                    var obj = e.Object;
                    if (obj != null && !(obj is IList) && e.PropertyName != null)
                    {
                        obj = ModelHelper.SafePropertyValue(e.Object, e.PropertyName, ErrorMode.Throw);
                    }
                    if (obj is IList coll)
                    {
                        int ii = idx;
                        var val = e.OldValue;
                        if (undo)
                        {
                            // Undoing a removal reinserts the old value at its original index,
                            // which restores the list order.
                            coll.Insert(ii, val);
                        }
                        else
                        {
                            coll.RemoveAt(ii);
                        }
                    }
                }
                else
                {
                    Trace.Error("unknown ChangeType.Remove modelChange: " + e.ToString());
                }
            }
            else if (e.Change != ChangeType.Transaction)
            {
                Trace.Error("unknown ChangedEvent: " + e.ToString());
            }
        }

        void IInternalModel.ChangeState(ChangedEvent e, bool undo) => ChangeState(e, undo);

        /// <summary>
        /// Start a transaction in the <see cref="UndoManager"/> to coalesce some number of changes into one undoable
        /// and transactional unit.
        /// </summary>
        /// <remarks>
        /// Calling this method will begin a transaction inside the UndoManager in order to
        /// collect multiple changes and their corresponding old and new values in one
        /// <see cref="Transaction"/> object.  When you call the <see cref="CommitTransaction"/> method
        /// the Transaction will be transferred to the UndoManager.  If you decide not to
        /// complete the transaction you can call <see cref="RollbackTransaction"/>.
        /// </remarks>
        /// <param name="tname">an optional string describing the transaction</param>
        /// <returns>true if a new transaction was created, false if there was already a transaction in progress.</returns>
        /// <category>Undo/Redo</category>
        public bool StartTransaction(string tname = null)
        {
            return UndoManager.StartTransaction(tname);
        }

        /// <summary>
        /// Complete a transaction and send it to the <see cref="UndoManager"/> to handle
        /// undo and redo functionality.
        /// </summary>
        /// <remarks>
        /// The argument to this function is an optional string describing the transaction,<paramref name="tname"/>,
        /// which can then be accessed later in event handlers.
        /// </remarks>
        /// <param name="tname">an optional string describing the transaction</param>
        /// <returns>true if the transaction was committed, false if there was no transaction in progress.</returns>
        /// <category>Undo/Redo</category>
        public bool CommitTransaction(string tname = null)
        {
            return UndoManager.CommitTransaction(tname);
        }

        /// <summary>
        /// Abort an in-progress transaction, rolling back all of the changes since the last call to <see cref="StartTransaction">StartTransaction</see>.
        /// </summary>
        /// <returns>true if the transaction was rolled back, false if there was no transaction in progress.</returns>
        /// <category>Undo/Redo</category>
        public bool RollbackTransaction()
        {
            return UndoManager.RollbackTransaction();
        }

        /// <summary>
        /// This method supports a protocol for model changes.
        /// </summary>
        /// <remarks>
        /// The first argument is an Action/function that takes a Model as its argument,
        /// performs some changes to the model, and returns nothing.
        /// The optional second argument is the name of the transaction.
        /// Call StartTransaction, invoke the function with itself as the argument,
        /// and if no exception is thrown call CommitTransaction.
        /// If there was an exception call RollbackTransaction.
        /// If the second argument is null, set <see cref="SkipsUndoManager"/> to true before calling the function.
        /// </remarks>
        /// <param name="func"></param>
        /// <param name="tname">an optional string describing the transaction</param>
        /// <category>Undo/Redo</category>
        public void Commit(Action<Model<TNodeData, TNodeKey, TSharedData>> func, string tname = "")
        {
            var tn = tname;
            var skipsundo = SkipsUndoManager;
            if (tn == null)
            {
                // Undo recording is switched off before the transaction starts, so nothing made by
                // func can be undone.
                SkipsUndoManager = true;
                tn = "";
            }
            UndoManager.StartTransaction(tn);
            var done = false;
            try
            {
                func(this);
                done = true;
            }
            finally
            {
                if (done)
                    UndoManager.CommitTransaction(tn);
                else // an exception was thrown
                    UndoManager.RollbackTransaction();
                // This restores the caller's setting rather than forcing false, so nested Commit
                // calls leave an outer skip in place.
                SkipsUndoManager = skipsundo;
            }
        }

        void IModel.Commit(Action<IModel> func, string tname) => Commit(func, tname);

        /// <summary>
        /// Raise a change that causes the bindings on the given data to be re-evaluated.
        /// </summary>
        /// <remarks>
        /// If given the name of a model property, such as <see cref="NodeKeyProperty"/>, only those bindings that
        /// actually use that model property need to be re-evaluated.
        /// </remarks>
        /// <param name="data">a reference to the object in the model that was modified.</param>
        /// <param name="srcpropname">the name of the model data property that was modified, or the empty string if modifying the data object.</param>
        /// <category>Modification</category> 
        public void UpdateTargetBindings(object data, string srcpropname = "")
        {
            // Raised as a Transaction-type change with SourceChanged, so ChangeState does not
            // treat it as data to restore. It only asks bindings on data to re-evaluate, limited
            // to srcpropname when that is not empty.
            RaiseModelChangedEvent(ModelChangeType.SourceChanged, ChangeType.Transaction, srcpropname, data, null, null, null, null);
        }

        #endregion

        #region JSON Serialization and Deserialization

        /// <summary>
        /// The named floating-point literals let NaN be written and read, for example an unset
        /// Location (NaN, NaN). Names are written in camelCase and matched without regard to case
        /// when read.
        /// </summary>
        private protected static JsonSerializerOptions _JsonSerializerOptions = new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals, PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

        /// <summary>
        /// Returns a data class containing the state of the model corresponding to the given change.
        /// </summary>
        /// <remarks>
        /// Such an object only records enough information to make it possible to optimistically 
        /// reconstruct a new, updated model by calling <see cref="ApplyIncrementalJson"/>.
        /// All instances of <see cref="IncrementalData"/> are serializable to JSON.
        /// </remarks>
        public IncrementalData ToIncrementalData(ChangedEvent e)
        {
            // Only finished Transaction events yield data. Anything else is traced and null is
            // returned.
            if (e.Change != ChangeType.Transaction) Trace.Error("Model.ToIncrementalData argument is not a Transaction ChangedEvent:" + e.ToString());
            var val = e.Object;
            if (e.IsTransactionFinished && val is Transaction txn)
            {
                // The nested-data map is built for this one call and discarded afterwards, because
                // it refers to the diagram state of this transaction only.
                MapDataToPartData(txn);
                // "FinishedUndo" means the transaction was undone, so the writer swaps inserted
                // and removed keys to describe the reverse effect.
                var obj = WriteIncrementalModelData(txn, e.PropertyName == "FinishedUndo");
                _NestedDataPartDataMap = null;
                return obj;
            }
            return null;
        }

        /// <summary>
        /// Sorts each change of this model into node inserts, node removals, modified node data or
        /// a SharedData change. A change to an object nested inside node data is traced back to the
        /// top-level node data that holds it, first through the panel map and otherwise by a
        /// reflective search. Returns null when the transaction changed nothing that is recorded.
        /// </summary>
        private protected IncrementalData WriteIncrementalModelData(Transaction txn, bool undo)
        {
            var model = (Model<TNodeData, TNodeKey, TSharedData>)this;
            var sharedDataModified = false;
            var insertedNodeData = new HashSet<TNodeData>();
            var modifiedNodeData = new HashSet<TNodeData>();
            var removedNodeData = new HashSet<TNodeData>();
            var map = _NestedDataPartDataMap;
            foreach (var change in txn.Changes)
            {
                if ((object)change.Model == (object)model)
                {
                    // Changes to the NodeDataSource collection are classified by insert or remove.
                    // Every other change to contained node data counts as a modification.
                    if (change.ModelChange == ModelChangeType.NodeDataSource)
                    {
                        if (change.Change == ChangeType.Insert)
                        {
                            insertedNodeData.Add((TNodeData)change.NewValue);
                        }
                        else if (change.Change == ChangeType.Remove)
                        {
                            removedNodeData.Add((TNodeData)change.OldValue);
                        }
                    }
                    else if (model.ContainsNodeData(change.Object as TNodeData))
                    {
                        modifiedNodeData.Add((TNodeData)change.Object);
                    }
                    else
                    {
                        if (change.Change == ChangeType.Property && (change.Object is TSharedData || change.PropertyName == nameof(SharedData)))
                        {
                            sharedDataModified = true;
                        }
                        else if (change.Object != null)
                        {
                            // The object is data bound to an item panel. Every part data that
                            // shows it is marked modified, and the reflective search below is
                            // skipped.
                            if (map != null && map.TryGetValue(change.Object, out HashSet<object> panels))
                            {
                                foreach (var panel in panels)
                                {
                                    if (model.ContainsNodeData(panel as TNodeData))
                                    {
                                        modifiedNodeData.Add((TNodeData)panel);
                                    }
                                }
                                continue;
                            }

                            // Changes on the model itself, and changes on link data in a link
                            // model, are not nested node data. They are kept out of the costly
                            // search.
                            if (!(change.Object is IModel))
                            {
                                if ((!(((object)model) is ILinkDataModel lm) || !lm.ContainsLinkData(change.Object)))
                                {
                                    foreach (var d in FindDataInNodeData(change.Object))
                                    {
                                        modifiedNodeData.Add(d);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // These sets are shared with MergeNodeData as scratch buffers. They are cleared before
            // and after use here, so this must not run while a merge is iterating them.
            var insertedNodeKeys = _NewMergeKeys;
            insertedNodeKeys.Clear();
            foreach (var nd in insertedNodeData)
            {
                insertedNodeKeys.Add(model.GetKeyForNodeData(nd));
                // Forward direction: inserted data is also sent in full, so the receiver can
                // rebuild it with all its properties and not just its key.
                if (!undo) modifiedNodeData.Add(nd);
            }
            var removedNodeKeys = _OldMergeKeys;
            removedNodeKeys.Clear();
            foreach (var nd in removedNodeData)
            {
                removedNodeKeys.Add(model.GetKeyForNodeData(nd));
                // Undo direction: removed data come back, so their full state is sent for the
                // receiver to recreate them.
                if (undo) modifiedNodeData.Add(nd);
            }
            // A separate copy is taken so the list in the result does not share the set used while
            // collecting.
            var modifiedNodeData2 = new HashSet<TNodeData>(modifiedNodeData);
            IncrementalData goData = null;
            if (sharedDataModified)
            {
                if (goData == null) goData = new IncrementalData();
                goData.SharedData = SharedData;
            }
            if (insertedNodeKeys.Count > 0)
            {
                if (goData == null) goData = new IncrementalData();
                if (undo)
                {
                    // When undoing, data inserted by the transaction must be removed on the
                    // receiving side, so the keys change sides.
                    goData.RemovedNodeKeys = new List<TNodeKey>(insertedNodeKeys);
                }
                else
                {
                    goData.InsertedNodeKeys = new List<TNodeKey>(insertedNodeKeys);
                }
            }
            if (modifiedNodeData2.Count > 0)
            {
                if (goData == null) goData = new IncrementalData();
                goData.ModifiedNodeData = new List<TNodeData>(modifiedNodeData2);
            }
            if (removedNodeKeys.Count > 0)
            {
                if (goData == null) goData = new IncrementalData();
                if (undo)
                {
                    // When undoing, data removed by the transaction are reinserted, so their keys
                    // are listed as inserted.
                    goData.InsertedNodeKeys = new List<TNodeKey>(removedNodeKeys);
                }
                else
                {
                    goData.RemovedNodeKeys = new List<TNodeKey>(removedNodeKeys);
                }
            }
            removedNodeKeys.Clear();
            insertedNodeKeys.Clear();
            return goData;
        }

        private void ReadSharedModelData(IncrementalData obj)
        {
            if (obj.SharedData != null) SharedData = obj.SharedData;
        }

        internal Dictionary<object, HashSet<object>> _NestedDataPartDataMap;

        /// <summary>
        /// Builds, once per call of ToIncrementalData, a map from each data object bound to a panel
        /// to the part data that owns that panel. A nested data change can then be attributed to
        /// its node data. If a map already exists, nothing is rebuilt.
        /// </summary>
        private protected void MapDataToPartData(Transaction txn)
        {
            var map = _NestedDataPartDataMap;

            void AddToMap(object data, Panel panel)
            {
                var part = panel.Part;
                if (part == null) return;
                
                var partdata = part.Data;
                // The part's own data is recognized directly as node data and needs no map entry.
                if (data == partdata) return;
                
                map.TryGetValue(data, out HashSet<object> set);
                if (set == null)
                {
                    set = new HashSet<object>();
                    set.Add(partdata);
                    map[data] = set;
                }
                else
                {
                    set.Add(partdata);
                }
            }
            if (map == null)
            {
                map = new Dictionary<object, HashSet<object>>();
                foreach (var change in txn.Changes)
                {
                    // Only changes raised on diagram objects take part. Model-only changes carry
                    // no Diagram.
                    if (change.Diagram != null)
                    {
                        switch (change.Change)
                        {
                            case ChangeType.Property:
                                {
                                    if (change.Object is GraphObject g) 
                                    {
                                        var p = g.Panel;
                                        if (p != null)
                                        {
                                            var pdata = p.Data;
                                            if (pdata != null)
                                            {
                                                AddToMap(pdata, p);
                                            }
                                        }
                                    }
                                    break;
                                }
                            case ChangeType.Insert:
                            case ChangeType.Remove:
                            {
                                if (change.Object is Panel p)
                                {
                                    IList list;
                                    if ((list = p.ItemList) != null)
                                    {
                                        // For item list inserts and removes, the list itself is
                                        // the key, because the change event's object is the list.
                                        AddToMap(list, p);
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
                _NestedDataPartDataMap = map;
            }
        }

        /// <summary>
        /// Collects every top-level node data whose object graph reaches data. ElementAt on a plain
        /// IEnumerable restarts the enumeration each time, so this can cost the node count squared
        /// on top of the graph walk.
        /// </summary>
        private HashSet<TNodeData> FindDataInNodeData(object data)
        {
            var set = new HashSet<TNodeData>();
            for (int i = 0; i < NodeDataSource.Count(); i++)
            {
                var nd = NodeDataSource.ElementAt(i);
                RecurseData(data, nd, nd, set);
            }
            return set;
        }

        /// <summary>
        /// Depth-first search of data through enumerables, enumerators and the readable public
        /// properties of non-simple objects. It stops at the first match and adds toplevel, the
        /// node data the walk started from, to set. Returns true once a match is found.
        /// </summary>
        private protected bool RecurseData<T>(object data, object parent, T toplevel, HashSet<T> set)
        {
            if (parent == null) return false;
            if (parent is IEnumerable ie) 
            {
                foreach (var list in ie)
                {
                    if (Equals(list, data))
                    {
                        set.Add(toplevel);
                        return true;
                    }
                    else if (RecurseData(data, list, toplevel, set))
                    {
                        return true;
                    }
                }
            } 
            else if (parent is IEnumerator ie2) 
            {
                // Enumerators may already have been advanced by an earlier walk, so the enumerator
                // is rewound before it is scanned.
                ie2.Reset();
                while (ie2.MoveNext())
                {
                    var list = ie2.Current;
                    if (Equals(list, data))
                    {
                        set.Add(toplevel);
                        return true;
                    }
                    else if (RecurseData(data, list, toplevel, set))
                    {
                        return true;
                    }
                }
            }
            else if (!Util.IsSimpleType(parent))
            {
                foreach (var p in parent.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (p.CanRead)
                    {
                        var val2 = p.GetValue(parent);
                        if (Equals(val2, data))
                        {
                            set.Add(toplevel);
                            return true;
                        }
                        else 
                        {
                            if (RecurseData(data, val2, toplevel, set)) return true;
                        }
                    }   
                }
            }

            return false;
        }

        /// <summary>
        /// When reading an incremental data structure, do the updates to the model.
        /// </summary>
        private protected virtual void ReadIncrementalData(IncrementalData obj)
        {
            ReadSharedModelData(obj);
            var insertedNodeKeys = obj.InsertedNodeKeys;
            var modifiedNodeDatas = obj.ModifiedNodeData;
            var modifiedDataMap = new Dictionary<TNodeKey, TNodeData>();

            // Incoming modified data are indexed by key, so an inserted key can reuse its full
            // object rather than an empty new TNodeData.
            if (modifiedNodeDatas != null)
            {
                foreach (var data in modifiedNodeDatas)
                {
                    var nk = GetKeyForNodeData(data);
                    modifiedDataMap[nk] = data;
                }
            }

            if (insertedNodeKeys != null)
            {
                foreach (var nk in insertedNodeKeys)
                {
                    var nd = FindNodeDataForKey(nk);
                    // Keys that already exist are left alone, which makes applying the same insert
                    // twice harmless.
                    if (nd == null)
                    {
                        if (!modifiedDataMap.TryGetValue(nk, out TNodeData data))
                        {
                            data = new TNodeData();
                        }
                        // The key is set before AddNodeData, so the data is added under this key
                        // and not given a generated one (unless the key is already in use).
                        SetKeyForNodeData(data, nk);
                        AddNodeData(data);
                    }
                }
            }

            if (modifiedNodeDatas != null)
            {
                foreach (var data in modifiedNodeDatas)
                {
                    var nk = GetKeyForNodeData(data);
                    var nd = FindNodeDataForKey(nk);
                    if (nd != null)
                    {                
                        // Every public property except the key and the group flag is copied
                        // through Set. Each copy then raises an undoable change, and key and
                        // category go through their dedicated setters. The existing object is kept
                        // so that references to it remain valid.
                        foreach (var p in data.GetType().GetProperties())
                        {
                            if (p.Name != NodeKeyProperty)
                            {
                                if (!((this is IGroupModel im) && p.Name == im.NodeIsGroupProperty))
                                    Set(nd, p.Name, p.GetValue(data));
                            }
                        }
                        // Category is reapplied through SetCategoryForNodeData so that a
                        // NodeCategory change is raised.
                        SetKnownNodeDataProperties(data, nd);
                    }
                }
            }

            var removedNodeKeys = obj.RemovedNodeKeys;
            if (removedNodeKeys != null)
            {
                foreach (var nk in removedNodeKeys)
                {
                    var nd = FindNodeDataForKey(nk);
                    // Keys that are not present are skipped, so a removal sent twice does nothing.
                    if (nd != null)
                    {
                        RemoveNodeData(nd);   
                    }
                }
            }
        }
        public string ToIncrementalJson(ChangedEvent e)
        {
            if (e.Change != ChangeType.Transaction) Trace.Error("Model.ToIncrementalJson argument is not a Transaction ChangedEvent:" + e.ToString());
            var val = e.Object;
            // Returns null for events that are not finished transactions.
            if (!e.IsTransactionFinished || !(val is Transaction)) return null;
            var incremental = ToIncrementalData(e);
            if (incremental == null) return null;
            JsonSerializerOptions options = _JsonSerializerOptions;
            return JsonSerializer.Serialize(incremental, incremental.GetType(), options);

        }

        /// <summary>
        /// Returns a serialization of this model.
        /// </summary>
        /// <remarks>
        /// This processes the instance as specified within <see cref="ModelJsonConverter"/>,
        /// <see cref="GLModelJsonConverter"/>, and <see cref="TModelJsonConverter"/>.
        /// </remarks>
        public string ToJson()
        {
            // A copy of the shared options is used so the converters never get added to the static
            // instance, which incremental JSON uses without them.
            JsonSerializerOptions options = new JsonSerializerOptions(_JsonSerializerOptions);
            options.Converters.Add(_ModelJsonConverter);
            options.Converters.Add(_GLModelJsonConverter);
            options.Converters.Add(_TModelJsonConverter);
            return JsonSerializer.Serialize(this, GetType(), options);
        }

        /// <summary>
        /// Handle an JSON serialization of a <see cref="IncrementalData"/>.
        /// Call this method on an existing Model, to update the model with information found in
        /// the provided state. 
        /// </summary>
        /// <param name="s"></param>
        public virtual void ApplyIncrementalJson(string s)
        {
            // The whole update is wrapped in one transaction, so it can be undone as a single
            // step.
            var obj = DeserializeIncrementalJson<IncrementalData>(s);
            StartTransaction("applyIncrementalJson");
            ReadIncrementalData(obj);
            CommitTransaction("applyIncrementalJson");
        }

        private protected T DeserializeIncrementalJson<T>(string s) where T : IncrementalData
        {
            JsonSerializerOptions options = _JsonSerializerOptions;
            return JsonSerializer.Deserialize<T>(s, options);
        }


        /// <summary>
        /// Handle an JSON serialization of a <see cref="Model{TNodeData, TNodeKey, TSharedData}"/>.
        /// </summary>
        public static T FromJson<T>(string s) where T : Model<TNodeData, TNodeKey, TSharedData>, new()
        {
            JsonSerializerOptions options = new JsonSerializerOptions(_JsonSerializerOptions);
            options.Converters.Add(_ModelJsonConverter);
            options.Converters.Add(_GLModelJsonConverter);
            options.Converters.Add(_TModelJsonConverter);
            return JsonSerializer.Deserialize<T>(s, options);
        }

        #endregion

        #region Model Construction

        /// <summary>
        /// Construct a Model without setting the <see cref="NodeDataSource"/>.
        /// </summary>
        /// <remarks>
        /// Consider either calling the 1-argument constructor instead, specifying the <see cref="NodeDataSource"/>,
        /// or setting the <see cref="NodeDataSource"/> property after construction.
        /// </remarks>
        public Model() : base()
        {
            // Every model gets an UndoManager at construction. StartTransaction,
            // CommitTransaction, RollbackTransaction, Commit and Clear call it without a null
            // check.
            UndoManager = new UndoManager();
        }

        /// <summary>
        /// Construct a model with the provided node data and no links.
        /// </summary>
        public Model(IEnumerable<TNodeData> nodedatasource) : this()
        {
            if (nodedatasource != null) NodeDataSource = nodedatasource;
        }

        /// <summary>
        /// Used to copy a model.
        /// </summary>
        /// <param name="model"></param>
        protected Model(Model<TNodeData, TNodeKey, TSharedData> model) : this()
        {
            // Only configuration is copied: names, key and category property settings, and the key
            // and copy functions. Node data, SharedData and undo history are not copied, and the
            // new model keeps its own fresh UndoManager.
            if (model != null)
            {
                _Name = model._Name;
                _DataFormat = model._DataFormat;
                _IsReadOnly = model._IsReadOnly;
                _NodeKeyProperty = model._NodeKeyProperty;
                _NodeKeyPropertyInfo = model._NodeKeyPropertyInfo;
                _MakeUniqueKeyFunction = model._MakeUniqueKeyFunction;
                _CopyNodeDataFunction = model._CopyNodeDataFunction;
                _AfterCopyFunction = model._AfterCopyFunction;
                _NodeCategoryProperty = model._NodeCategoryProperty;
                _NodeCategoryPropertyInfo = model._NodeCategoryPropertyInfo;
            }
        }

        /// <summary>
        /// This method resets a model to be empty.
        /// </summary>
        /// <remarks>
        /// The <see cref="UndoManager"/> is reset to be empty, too.
        /// Certain other properties of the model remain unaffected, such as
        /// <see cref="IsReadOnly"/> or <see cref="SharedData"/>.
        /// No <see cref="Changed"/> event is raised.
        /// </remarks>
        /// <category>Identity</category>
        public virtual void Clear()
        {
            // A new list is put in place rather than clearing the existing one, so a collection
            // supplied by the caller keeps its items.
            _NodeDataSource = new List<TNodeData>();
            _MapKeyNodeData.Clear();
            _DelayedNodeReferences.Clear();
            UndoManager.Clear();
        }

        /// <exclude/>
        internal virtual string ToString(int details = 0)
        {
            if (details > 1) return ToJson();
            string s = ((Name != "") ? Name : "") + " Model";
            if (details > 0)
            {
                s += "\n node data:";
                var coll = NodeDataSource;
                for (int i = 0; i < coll.Count(); i++)
                {
                    var nd = coll.ElementAt(i);
                    s += " " + GetKeyForNodeData(nd) + ":" + ModelHelper.ToString(nd);
                }
            }
            return s;
        }
        #endregion

        #region NodeData and NodeKeys

        internal string _NodeKeyProperty = "Key";

        private PropertyInfo _NodeKeyPropertyInfo = typeof (TNodeData).GetProperty("Key");


        /// <summary>
        /// This read/write property names the property that is used to uniquely identify a node datum.
        /// </summary>
        /// <remarks>
        /// This also names the property in the node data object that holds a value which is unique
        /// among all of the node data in this model.
        /// The default value is "Key".
        /// </remarks>
        /// <category>NodeData/Key</category>
        public string NodeKeyProperty
        {
            get
            {
                return _NodeKeyProperty;
            }
            set
            {
                var oldval = _NodeKeyProperty;
                if (oldval != value)
                {
                    if (value == "") Trace.Error("Model.NodeKeyProperty may not be the empty string");
                    // The key map is filled with values of the current key property, so renaming
                    // the property while data is present would leave the map stale.
                    if (_MapKeyNodeData.Count > 0) Trace.Error("Cannot set Model.NodeKeyProperty when there is existing node data");
                    _NodeKeyProperty = value;
                    // If TNodeData has no public property of this name, the cached PropertyInfo
                    // becomes null.
                    _NodeKeyPropertyInfo = typeof(TNodeData).GetProperty(value);
                    RaiseChanged(nameof(NodeKeyProperty), oldval, value);
                }
            }
        }

        /// <summary>
        /// Get the value of a node data object's <see cref="NodeKeyProperty"/> property, which holds
        /// a value that uniquely identifies a node datum in relation to the other node data
        /// in this model.
        /// </summary>
        /// <param name="nodedata">the node data</param>
        /// <returns>The value of the key property for the given node datum, or the default value if no key had been assigned.</returns>
        /// <category>NodeData/Key</category>
        public TNodeKey GetKeyForNodeData(TNodeData nodedata)
        {
            // Null data, an empty key property name and a null key value all yield
            // default(TNodeKey), which the rest of the model treats as "no key".
            if (nodedata == null) return default(TNodeKey);
            var keyprop = _NodeKeyProperty;
            if (keyprop == "") return default(TNodeKey);
            var key = (TNodeKey) ModelHelper.SafePropertyValue(nodedata, keyprop, _NodeKeyPropertyInfo, ErrorMode.Throw);
            if (key == null) return default(TNodeKey);
            return key;
        }

        object IModel.GetKeyForNodeData(object nodedata) => GetKeyForNodeData((TNodeData) nodedata);

        /// <summary>
        /// Set the value of the <see cref="NodeKeyProperty"/> property on the given node datum.
        /// </summary>
        /// <remarks>
        /// <paramref name="key"/> must not be the default value.
        /// If the key is changed, this raises a "NodeKey" <see cref="ChangedEvent" />, and update the structure
        /// of the <see cref="Model{TNodeData,TNodeKey,TSharedData}"/>
        /// so that functions such as <see cref="FindNodeDataForKey"/> remain coherent.
        /// If another node datum already has the key, nothing is changed.
        /// </remarks>
        /// <param name="nodedata">the node data</param>
        /// <param name="key">the new value of the key property for the given node datum</param>
        /// <category>NodeData/Key</category>
        public void SetKeyForNodeData(TNodeData nodedata, TNodeKey key)
        {
            if (ExtensionMethods.IsDefault(key)) Trace.Error("Model.SetKeyForNodeData: key must not be the default value");
            if (nodedata == null) return;
            var keyprop = _NodeKeyProperty;
            if (keyprop == "") return;
            // Data outside the model is just assigned. There is nothing to keep in sync and no
            // change to record.
            if (!ContainsNodeData(nodedata))
            {  // only set the property quietly if the node data is not being used in this Model
                ModelHelper.SafePropertySet(nodedata, keyprop, _NodeKeyPropertyInfo, key);
            }
            else
            {
                var oldval = (TNodeKey) ModelHelper.SafePropertyValue(nodedata, keyprop, _NodeKeyPropertyInfo, ErrorMode.Throw);
                if (!EqualityComparer<TNodeKey>.Default.Equals(oldval, key))
                {
                    // If the key is already used by other data, the call does nothing and gives no
                    // signal. Callers that need the change must check with FindNodeDataForKey
                    // first.
                    var conflict = FindNodeDataForKey(key);
                    if (conflict != null)
                    {
                        return;
                    }
                    ModelHelper.SafePropertySet(nodedata, keyprop, _NodeKeyPropertyInfo, key);
                    // The map is updated before the change is raised, so listeners already find
                    // the data under its new key.
                    if (oldval != null) _MapKeyNodeData.Remove(oldval);
                    _MapKeyNodeData[key] = nodedata;
                    RaiseModelChangedEvent(ModelChangeType.NodeKey, ChangeType.Property, keyprop, nodedata, oldval, key, null, null);
                    if (keyprop != null)
                    {
                        var prop = keyprop;
                        this.UpdateTargetBindings(nodedata, prop);
                    }
                    // Objects waiting on the old key are carried over to the new key.
                    ReplaceAllKeyReferences(oldval, key);
                }
            }
        }

        void IModel.SetKeyForNodeData(object nodedata, object key) => SetKeyForNodeData((TNodeData) nodedata, (TNodeKey) key);

        internal Dictionary<TNodeKey, TNodeData> _MapKeyNodeData = new Dictionary<TNodeKey, TNodeData>();

        private Func<Model<TNodeData, TNodeKey, TSharedData>, TNodeData, TNodeKey> _MakeUniqueKeyFunction;
        /// <summary>
        /// This read/write property returns a function that produces a unique key for a node datum.
        /// </summary>
        /// <remarks>
        /// This function gets called only if a node data object is being added to this model without a key, or the
        /// existing key already exists for another node datum.
        /// </remarks>
        /// <category>NodeData/Key</category>
        [JsonIgnore]
        public Func<Model<TNodeData, TNodeKey, TSharedData>, TNodeData, TNodeKey> MakeUniqueKeyFunction
        {
            get
            {
                return _MakeUniqueKeyFunction;
            }
            set
            {
                var old = _MakeUniqueKeyFunction;
                if (old != value)
                {
                    _MakeUniqueKeyFunction = value;
                    RaiseChanged(nameof(MakeUniqueKeyFunction), old, value);
                }
            }
        }

        /// <summary>
        /// This predicate is true if the node datum is a member of this model.
        /// </summary>
        /// <remarks>
        /// This method returns true if and only if the specified data is a member of <see cref="NodeDataSource"/>.
        /// </remarks>
        /// <param name="nodedata">the node data</param>
        /// <returns>true if this model contains the specified node data</returns>
        /// <category>NodeData</category>
        public bool ContainsNodeData(TNodeData nodedata)
        {
            // Membership is by identity through the key map and costs O(1). A different object
            // with the same key is not contained.
            if (nodedata == null) return false;
            var k = GetKeyForNodeData(nodedata);
            if (k == null) return false;
            _MapKeyNodeData.TryGetValue(k, out TNodeData found);
            return found == nodedata;
        }

        bool IModel.ContainsNodeData(object nodedata) => ContainsNodeData(nodedata as TNodeData);

        /// <summary>
        /// This function looks up a key value and returns the corresponding node data, or null if not found.
        /// </summary>
        /// <remarks>
        /// This method will find a node datum in <see cref="NodeDataSource"/> with the given key.
        /// </remarks>
        /// <param name="key">the value of the key property for searching</param>
        /// <returns>The node datum corresponding to the given key, or null if not found.</returns>
        /// <category>NodeData/Key</category>
        public TNodeData FindNodeDataForKey(TNodeKey key)
        {
            if (ExtensionMethods.IsDefault(key)) return default(TNodeData);
            _MapKeyNodeData.TryGetValue(key, out TNodeData data);
            return data;
        }

        object IModel.FindNodeDataForKey(object key)
        {
            if (key == null) return null;
            return FindNodeDataForKey((TNodeKey) key);
        }

        IEnumerable<TNodeData> _NodeDataSource = new List<TNodeData>();
        /// <summary>
        /// This read/write property holds an enumerable (e.g. an enumerator or array) of node data that this model now holds.
        /// </summary>
        /// <remarks>
        /// If you plan to edit this collection rather than replace it, use this Model's
        /// <see cref="AddNodeData(TNodeData)"/> and <see cref="RemoveNodeData(TNodeData)"/>
        /// methods in order for the model changes to be undoable.
        /// If the collection is not a modifiable <see cref="ICollection{T}"/>, the model becomes <see cref="IsReadOnly"/>.
        /// </remarks>
        /// <category>Data</category>
        public IEnumerable<TNodeData> NodeDataSource
        {
            get
            {
                return _NodeDataSource;
            }
            // Ignores null and the same instance. Otherwise all key and reference state is rebuilt
            // from the new collection.
            set
            {
                var old = _NodeDataSource;
                if (old != value && value != null)
                {
                    _MapKeyNodeData.Clear();
                    UnresolveAllReferencesToNodeData();
                    // The count is taken once. The collection must not change while it is being
                    // processed.
                    int count = value.Count();
                    _NodeDataSource = value;
                    var bad = new List<TNodeData>();
                    // process all node data first so we can find existing nodes by key
                    for (int i = 0; i < count; i++)
                    {
                        var nd = value.ElementAt(i);
                        var k = GetKeyForNodeData(nd);
                        if (ExtensionMethods.IsDefault(k))
                        {
                            bad.Add(nd);
                        }
                        else
                        {
                            _MapKeyNodeData.TryGetValue(k, out TNodeData other);
                            if (other != null)
                            {
                                bad.Add(nd);
                            }
                            else
                            {
                                _MapKeyNodeData[k] = nd;
                            }
                        }
                    }
                    foreach (var nd in bad)
                    {
                        // Generated keys are assigned only after every original key is known, so a
                        // generated key cannot take a key that appears later in the collection.
                        MakeNodeDataKeyUnique(nd);
                        var k = GetKeyForNodeData(nd);
                        if (!ExtensionMethods.IsDefault(k) && !_MapKeyNodeData.ContainsKey(k))
                        {
                            _MapKeyNodeData[k] = nd;
                        }
                    }
                    // The change is raised before references are resolved. Listeners see the new
                    // source while links to it may still be unresolved.
                    RaiseModelChangedEvent(ModelChangeType.NodeDataSource, ChangeType.Property, "NodeDataSource", this, old, value, null, null);
                    for (int i = 0; i < count; i++)
                    {
                        var nd = value.ElementAt(i);
                        ResolveReferencesToNodeData(nd);
                        ResolveReferencesInNodeData(nd);
                    }
                    // A collection that cannot be modified makes the model read-only. This setter
                    // never sets IsReadOnly back to false.
                    if (!(value is ICollection<TNodeData> coll) || coll.IsReadOnly) IsReadOnly = true;
                }
            }
        }

        IEnumerable<object> IModel.NodeDataSource { get => NodeDataSource; set => NodeDataSource = (IEnumerable<TNodeData>)value; }

        /// <summary>
        /// Assign a unique key to the given node data.
        /// </summary>
        /// <remarks>
        /// You do not normally need to call this method, because it is called by <see cref="AddNodeData"/> and
        /// <see cref="NodeDataSource"/>.
        /// </remarks>
        /// <param name="nodedata">the node data that gets a new, unique key</param>
        /// <category>NodeData/Key</category>
        public void MakeNodeDataKeyUnique(TNodeData nodedata)
        {
            if (nodedata == null) return;
            var keyprop = _NodeKeyProperty;
            if (keyprop == "") return;
            var oldkey = GetKeyForNodeData(nodedata);
            // A key that is set and not already in the map is kept as it is.
            if (!ExtensionMethods.IsDefault(oldkey))
            {
                if (!_MapKeyNodeData.ContainsKey(oldkey))
                {  // old key is still unique
                    return;  // so keep it
                }
            }
            var func = _MakeUniqueKeyFunction;
            if (func != null)
            {
                // The result of the custom function is used only if it is set and not already
                // taken. Otherwise the automatic generator below is tried starting from that
                // result.
                oldkey = func(this, nodedata);
                if (!ExtensionMethods.IsDefault(oldkey) && !_MapKeyNodeData.ContainsKey(oldkey))
                {
                    ModelHelper.SafePropertySet(nodedata, keyprop, _NodeKeyPropertyInfo, oldkey);
                    return;
                }
            }
            if (!ModelHelper.MakeKeyUnique(oldkey, keyprop, nodedata, _MapKeyNodeData, 2))
            {
                Trace.Error("Model.MakeNodeDataKeyUnique could not automatically generate a key: " + oldkey?.ToString());
            }
        }

        /// <summary>
        /// This method adds a node datum to this model.
        /// </summary>
        /// <remarks>
        /// This method adds a node datum to the end of the <see cref="NodeDataSource"/> collection
        /// and update the structure
        /// of the <see cref="Model{TNodeData,TNodeKey,TSharedData}"/>
        /// so that functions such as <see cref="FindNodeDataForKey"/> remain coherent.
        /// <para>
        /// The key value is checked against the <see cref="GetKeyForNodeData"/> value, and if the key
        /// value is the same as some other node datum, a new key value is generated.
        /// When assigning a key, the name of the property being used is specified by <see cref="NodeKeyProperty"/>.
        /// </para>
        /// </remarks>
        /// <param name="nodedata">the node data to be inserted into the model</param>
        /// <category>NodeData</category>
        public void AddNodeData(TNodeData nodedata)
        {
            if (nodedata == null) return;
            // Data already in the model is not added again.
            if (ContainsNodeData(nodedata)) return;
            DoAddNodeData(nodedata, true);
        }

        void IModel.AddNodeData(object nodedata) => AddNodeData((TNodeData)nodedata);

        /// <summary>
        /// This method adds a collection of node data to this model.
        /// </summary>
        /// <remarks>
        /// See <see cref="AddNodeData(TNodeData)"/> for more details.
        /// This method calls AddNodeData(nd) for each node datum in the collection.
        /// </remarks>
        /// <param name="coll">the collection to be inserted into this model</param>
        /// <category>NodeData</category>
        public void AddNodeData(IEnumerable<TNodeData> coll)
        {
            foreach (var nd in coll)
            {
                AddNodeData(nd);
            }
        }

        internal void DoAddNodeData(TNodeData nodedata, bool addtoarray)
        {
            var k = GetKeyForNodeData(nodedata);
            int idx;
            if (ExtensionMethods.IsDefault(k))
            {
                MakeNodeDataKeyUnique(nodedata);
                k = GetKeyForNodeData(nodedata);
            }
            else
            {
                // Data with the key of other data gets a fresh key. The same object mapped again
                // is left unchanged.
                if (_MapKeyNodeData.TryGetValue(k, out TNodeData nd2))
                {
                    if (nd2 == nodedata) return;
                    MakeNodeDataKeyUnique(nodedata);
                    k = GetKeyForNodeData(nodedata);
                }
            }
            // If no key could be made, the data is neither mapped nor added, and no change is
            // raised.
            if (ExtensionMethods.IsDefault(k))
            {
                Trace.Error("Model.MakeNodeDataKeyUnique failed on " + nodedata + ".  Data not added to Model.");
                return;
            }
            _MapKeyNodeData[k] = nodedata;
            // idx is a marker, not a position. int.MinValue means the data was only registered by
            // key and never added to NodeDataSource, and ChangeState then skips the collection on
            // undo and redo. Any other value, here 1, means the collection was changed.
            idx = int.MinValue;
            if (addtoarray)
            {
                if (_NodeDataSource is ICollection<TNodeData> coll && !coll.IsReadOnly)
                {
                    coll.Add(nodedata);
                    // Any value other than int.MinValue tells ChangeState that the collection was
                    // modified. The actual position is never recorded, because undo and redo add
                    // or remove by identity.
                    idx = 1;
                }
                else
                {
                    Trace.Warn("Node data could not be added to NodeDataSource collection.");
                }
            }
            // Raised after the data is in the map and the collection, so undo finds it by key and
            // by identity.
            RaiseModelChangedEvent(ModelChangeType.NodeDataSource, ChangeType.Insert, "NodeDataSource", this, null, nodedata, null, idx);
            ResolveReferencesToNodeData(nodedata);
            ResolveReferencesInNodeData(nodedata);
        }

        void IInternalModel.DoAddNodeData(object nodedata, bool addtoarray) => DoAddNodeData((TNodeData) nodedata, addtoarray);

        /// <summary>
        /// This method removes a node datum from this model and the <see cref="NodeDataSource"/> collection.
        /// </summary>
        /// <remarks>
        /// This method removes a node datum from <see cref="NodeDataSource"/> and
        /// updates the structure
        /// of the <see cref="Model{TNodeData,TNodeKey,TSharedData}"/>
        /// so that functions such as <see cref="FindNodeDataForKey"/> remain coherent.
        /// </remarks>
        /// <param name="nodedata">the node data to be removed from the model</param>
        /// <category>NodeData</category>
        public void RemoveNodeData(TNodeData nodedata)
        {
            if (nodedata == null) return;
            DoRemoveNodeData(nodedata, true);
        }

        void IModel.RemoveNodeData(object nodedata) => RemoveNodeData((TNodeData)nodedata);

        /// <summary>
        /// This method removes a collection of node data from this model and from the <see cref="NodeDataSource"/> collection.
        /// </summary>
        /// <remarks>
        /// See <see cref="RemoveNodeData(TNodeData)"/> for more details.
        /// This method calls RemoveNodeData(nd) for each node datum in the collection.
        /// </remarks>
        /// <param name="coll">the collection to be removed from this model</param>
        /// <category>NodeData</category>
        public void RemoveNodeData(IEnumerable<TNodeData> coll)
        {
            foreach (var d in coll)
            {
                RemoveNodeData(d);
            }
        }

        internal void DoRemoveNodeData(TNodeData nodedata, bool removefromarray)
        {
            var k = GetKeyForNodeData(nodedata);
            // The key entry is dropped before anything else, so FindNodeDataForKey stops finding
            // this data even when the method returns early below.
            if (!ExtensionMethods.IsDefault(k)) _MapKeyNodeData.Remove(k);
            // Same marker as in DoAddNodeData. int.MinValue means the NodeDataSource collection
            // was not touched, so ChangeState will not add the data back or remove it again.
            int idx = int.MinValue;
            if (removefromarray)
            {
                // Data missing from the collection raises no change. Its key entry is already gone
                // at this point.
                if (!_NodeDataSource.Contains(nodedata)) return;
                if (_NodeDataSource is ICollection<TNodeData> coll && !coll.IsReadOnly)
                {
                    coll.Remove(nodedata);
                    idx = 1;
                }
                else
                {
                    Trace.Warn("Node data could not be removed from NodeDataSource collection.");
                }
            }
            RaiseModelChangedEvent(ModelChangeType.NodeDataSource, ChangeType.Remove, "NodeDataSource", this, nodedata, null, idx, null);
            // References to the removed data are released only after the removal has been
            // recorded.
            UnresolveReferencesInNodeData(nodedata);
        }

        void IInternalModel.DoRemoveNodeData(object nodedata, bool removefromarray) => DoRemoveNodeData((TNodeData) nodedata, removefromarray);

        /// <summary>
        /// This function updates this model's node data collection from the given collection,
        /// so that modifications are undoable and raise Model.Changed events.
        /// </summary>
        /// <remarks>
        /// The keys in the given model's node data collection are used to match the nodes.
        /// If an old node data object's key matches, the properties of the old is updated from the new.
        /// The old node datum object is preserved to retain its object references.
        /// If the old node datum object is not found, a clone of the new node datum object is inserted into this model.
        /// <para>
        /// This method calls <see cref="AssignAllDataProperties"/> to update existing nodes, but takes care to
        /// not update the actual node object in these cases, and <see cref="AddNodeData(TNodeData)"/> to
        /// add new node data.
        /// </para>
        /// <para>
        /// The nodes of this diagram whose keys are not found in the other collection
        /// are removed from the <see cref="NodeDataSource"/>.
        /// </para>
        /// </remarks>
        /// <param name="coll"></param>
        /// <category>NodeData</category>
        public void MergeNodeData(IEnumerable<TNodeData> coll)
        {
            if (coll == NodeDataSource) return;
            if (coll != null)
            {
                var oldkeys = _OldMergeKeys;
                oldkeys.Clear();
                oldkeys.UnionWith(_MapKeyNodeData.Keys);
                var newkeys = _NewMergeKeys;
                newkeys.Clear();
                foreach (var nd in coll)
                {
                    var k = GetKeyForNodeData(nd);
                    if (!ExtensionMethods.IsDefault(k))
                    {
                        newkeys.Add(k);
                        var e = FindNodeDataForKey(k);
                        if (e != nd)
                        {  // don't merge an existing object with itself
                            if (e != null)
                            {
                                // All properties are copied onto the existing object except its
                                // key, and then category is reapplied with its own change event.
                                AssignAllDataProperties(e, nd);
                                SetKnownNodeDataProperties(nd, e);
                            }
                            else
                            {
                                // Clones are added rather than the incoming objects, so this model
                                // never shares node data with coll.
                                if (nd is ICloneable nd2)
                                {
                                    var c = (TNodeData)nd2.Clone();
                                    // The clone is keyed before it is added, so it keeps the
                                    // incoming key unless that key is already taken.
                                    SetKeyForNodeData(c, k);
                                    AddNodeData(c);
                                }
                                else
                                {
                                    Trace.Error("Cannot merge new key when TNodeData is not ICloneable.");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Data with no key are cloned and receive a generated key. That key is
                        // recorded so the removal pass below keeps the new data.
                        if (nd is ICloneable nd2)
                        {
                            var c = (TNodeData)nd2.Clone();
                            AddNodeData(c);
                            newkeys.Add(GetKeyForNodeData(c));
                        }
                        else
                        {
                            Trace.Error("Cannot merge new key when TNodeData is not ICloneable.");
                        }
                    }
                }
                foreach (var k in oldkeys)
                {
                    // Only keys present before the merge are candidates for removal. Data added
                    // during the merge are never removed here.
                    if (!newkeys.Contains(k))
                    {
                        var e = FindNodeDataForKey(k);
                        if (e != null) RemoveNodeData(e);
                    }
                }
                oldkeys.Clear();
                newkeys.Clear();
            }
        }

        private HashSet<TNodeKey> _OldMergeKeys = new HashSet<TNodeKey>();
        private HashSet<TNodeKey> _NewMergeKeys = new HashSet<TNodeKey>();
        #endregion

        #region Delaying Reference Resolution

        /// <summary>
        /// Objects waiting on oldkey become waiting on newkey too. A default newkey is ignored.
        /// </summary>
        private protected virtual void ReplaceAllKeyReferences(TNodeKey oldkey, TNodeKey newkey)
        {
            if (ExtensionMethods.IsDefault(newkey)) return;
            var delayedSet = FindDelayedReferences(oldkey);
            if (delayedSet != null)
            {
                _DelayedNodeReferences[newkey] = delayedSet;
            }
        }

        /// <summary>
        /// These hooks do nothing in this class. They are called at fixed points: when the source
        /// is replaced, after data is added, and after data is removed.
        /// </summary>
        private protected virtual void UnresolveAllReferencesToNodeData()
        {
        }

        private protected virtual void ResolveReferencesToNodeData(TNodeData nodedata)
        {
        }

        private protected virtual void ResolveReferencesInNodeData(TNodeData nodedata)
        {
        }

        private protected virtual void UnresolveReferencesInNodeData(TNodeData nodedata)
        {
        }



        /// <summary>
        /// Records data that refers to a key with no node data yet, so the reference can be
        /// resolved once such data is added. A default key is ignored, and adding the same data
        /// twice is harmless.
        /// </summary>
        internal void DelayReference(TNodeKey key, object data)
        {
            if (ExtensionMethods.IsDefault(key)) return;
            if (_DelayedNodeReferences.TryGetValue(key, out HashSet<object> set))
            {
                if (!set.Contains(data))
                {
                    set.Add(data);
                }
            }
            else
            {
                _DelayedNodeReferences[key] = new HashSet<object> { data };
            }
        }

        void IInternalModel.DelayReference(object key, object data)
        {
            if (key == null) return;
            DelayReference((TNodeKey) key, data);
        }

        internal void ForgetDelayedReference(TNodeKey key, object data = null)
        {
            if (ExtensionMethods.IsDefault(key)) return;
            if (_DelayedNodeReferences.TryGetValue(key, out HashSet<object> set))
            {
                // A null data argument forgets every waiter on the key. Otherwise only that one
                // waiter is forgotten, and the entry goes away once its set is empty.
                if (data == null)
                {
                    _DelayedNodeReferences.Remove(key);
                    return;
                }
                set.Remove(data);
                if (set.Count == 0) _DelayedNodeReferences.Remove(key);
            }
        }

        void IInternalModel.ForgetDelayedReference(object key, object data)
        {
            if (key == null) return;
            ForgetDelayedReference((TNodeKey)key, data);
        }

        internal HashSet<object> FindDelayedReferences(TNodeKey key)
        {
            if (ExtensionMethods.IsDefault(key)) return null;
            if (_DelayedNodeReferences.TryGetValue(key, out HashSet<object> set))
            {
                return set;
            }
            return null;
        }

        HashSet<object> IInternalModel.FindDelayedReferences(object key)
        {
            if (key == null) return null;
            return FindDelayedReferences((TNodeKey)key);
        }

        internal void ClearUnresolvedReferences(TNodeKey key = default(TNodeKey))
        {
            // Called with no key or a default key, this clears all delayed references.
            if (key == null || ExtensionMethods.IsDefault(key)) _DelayedNodeReferences.Clear();
            else _DelayedNodeReferences.Remove(key);
        }

        private Dictionary<TNodeKey, HashSet<object>> _DelayedNodeReferences = new Dictionary<TNodeKey, HashSet<object>>();
        #endregion

        #region Copying Node Data

        private Func<TNodeData, Model<TNodeData, TNodeKey, TSharedData>, TNodeData> _CopyNodeDataFunction;
        /// <summary>
        /// This read/write property may hold a function that is called in order to make copies of node data.
        /// </summary>
        /// <remarks>
        /// This function will be called by <see cref="CopyNodeData"/>.
        /// The arguments to the function are the old node data to be copied and this model.
        /// </remarks>
        /// <category>Copying</category>
        [JsonIgnore]
        public Func<TNodeData, Model<TNodeData, TNodeKey, TSharedData>, TNodeData> CopyNodeDataFunction
        {
            get
            {
                return _CopyNodeDataFunction;
            }
            set
            {
                var old = _CopyNodeDataFunction;
                if (old != value)
                {
                    _CopyNodeDataFunction = value;
                    RaiseChanged(nameof(CopyNodeDataFunction), old, value);
                }
            }
        }

        /// <summary>
        /// Make a copy of the data object.
        /// </summary>
        /// <remarks>
        /// By default this method will use <see cref="CopyNodeDataFunction"/>, if it is non-null.
        /// Otherwise it will use the ICloneable.Clone() method, if the node data implements ICloneable.
        /// Otherwise it uses <see cref="ModelHelper.CopyByJsonSerialization{T}(T)"/> to serialize and then
        /// deserialize the node data -- this takes more time, but will perform a deep clone of all
        /// JSON-serializable properties.  Of course it does not preserve reference to other data.
        /// <para>
        /// You can always override this method and implement your own way of
        /// copying node data.
        /// Overloading this method may provide no advantage over just setting <see cref="CopyNodeDataFunction"/>.
        /// </para>
        /// </remarks>
        /// <param name="nodedata"></param>
        /// <category>Copying</category>
        public virtual TNodeData CopyNodeData(TNodeData nodedata)
        {
            // A CopyNodeDataFunction, when set, replaces the built-in copy completely.
            if (nodedata == null) return default(TNodeData);
            TNodeData val = default(TNodeData);
            var func = _CopyNodeDataFunction;
            if (func != null)
            {
                val = func(nodedata, this);
            }
            else
            {
                val = InternalCopyData(nodedata, true);
            }
            return val;
        }

        object IModel.CopyNodeData(object nodedata) => CopyNodeData((TNodeData) nodedata);

        /// <summary>
        /// Value types are returned as they are, since returning them already copies them. Next
        /// comes ICloneable, which may be shallow (NodeData uses MemberwiseClone). JSON
        /// round-tripping is the last resort. Failures are traced and give default(T).
        /// </summary>
        private protected T InternalCopyData<T>(T val, bool top)
        {
            if (val == null) return default(T);
            if (typeof(ValueType).IsAssignableFrom(typeof(T)))
                return val;
            if (val is ICloneable clon)
                return (T)clon.Clone();
            try
            {
                return ModelHelper.CopyByJsonSerialization(val);
            }
            catch (Exception e)
            {
                Trace.Error("Serialization exception in InternalCopyData: " + val.ToString() + "\n" + e.ToString());
            }
            Trace.Error("CopyNodeData: override this method to copy nodes, or have node data implement ICloneable or be Serializable");
            return default(T);
        }

        private Action<IDictionary<TNodeData, TNodeData>, Model<TNodeData, TNodeKey, TSharedData>, Model<TNodeData, TNodeKey, TSharedData>> _AfterCopyFunction;
        /// <exclude/>
        [JsonIgnore]
        [Undocumented]
        public Action<IDictionary<TNodeData, TNodeData>, Model<TNodeData, TNodeKey, TSharedData>, Model<TNodeData, TNodeKey, TSharedData>> AfterCopyFunction
        {
            get
            {
                return _AfterCopyFunction;
            }
            set
            {
                var old = _AfterCopyFunction;
                if (old != value)
                {
                    _AfterCopyFunction = value;
                    RaiseChanged(nameof(AfterCopyFunction), old, value);
                }
            }
        }
        Action<IDictionary<object, object>, IModel, IModel> IModel.AfterCopyFunction 
        {
            get => (Action<IDictionary<object, object>, IModel, IModel>)(object)AfterCopyFunction;
            set => AfterCopyFunction = (Action<IDictionary<TNodeData, TNodeData>, Model<TNodeData, TNodeKey, TSharedData>, Model<TNodeData, TNodeKey, TSharedData>>)(object)value;
        }

        /// <summary>
        /// Returns true for values that are diagram or model machinery and must not be copied as
        /// data. Types are matched by their simple Name only, so subclasses with other names are
        /// not caught by the first test. Properties starting with an underscore are skipped without
        /// a warning.
        /// </summary>
        private protected bool CheckDataReference(object data, string prop, object val)
        {
            Type type = val.GetType();
            var name = type.Name;
            // avoid certain whole classes of objects that are not model data
            if (name == "GraphObject" || name == "Diagram" ||
                name == "Layer" || name == "RowDefinition" || name == "ColumnDefinition" ||
                name == "AnimationManager" || name == "Tool" || name == "CommandHandler" ||
                name == "Layout" || name == "InputEvent" || name == "DiagramEvent")
            {
                if (prop[0] != '_')
                {
                    Trace.Debug("Warning: found GraphObject or Diagram reference when copying model data on property \"" + prop + "\" of data object: " + data.ToString() + "  \nModel data should not have any references to a Diagram or any part of a diagram, such as: " + val.ToString());
                }
                return true;
            }
            else if (val is Model<TNodeData, TNodeKey, TSharedData> || val is UndoManager || val is Transaction || val is ChangedEvent)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Given an object, on which a property is to be set, update the model so that
        /// it knows about the new value that is or will be hold in the object
        /// when the object is in use by this model.
        /// </summary>
        public virtual void Set(object data, string propname, object val)
        {
            // Key and category changes are routed to their dedicated setters, so the key map and
            // the specific change kinds stay correct. Any other property is set by reflection and
            // raises a data change only if the old and new values are not the same reference.
            if (Diagram.Debug && propname == "") Trace.Error("Model.Set: property name must not be an empty string when setting " + data + " to " + val);
            var nodedata = data as TNodeData;
            if (nodedata != null && ContainsNodeData(nodedata))
            {
                if (propname == NodeKeyProperty)
                {
                    if (val == null)
                    {
                        SetKeyForNodeData(nodedata, default(TNodeKey));
                        return;
                    }
                    SetKeyForNodeData(nodedata, (TNodeKey)val);
                    return;
                }
                else if (propname == NodeCategoryProperty)
                {
                    SetCategoryForNodeData(nodedata, (string)val);
                    return;
                }
            }
            else if (!_WarnedAboutModifyingGraphObject && (data is GraphObject))
            {
                // The flag is static, so this warning appears at most once per process for all
                // models.
                _WarnedAboutModifyingGraphObject = true;
                Trace.Debug("Model.Set is modifying a GraphObject, \"" + data + "\"");
                Trace.Debug("  Is that really your intent?");
            }
            var oldval = ModelHelper.SafePropertyValue(data, propname, ErrorMode.Throw);
            if (oldval != val)
            {
                ModelHelper.SafePropertySet(data, propname, val);
                RaiseDataChanged(data, propname, oldval, val);
            }
        }
        internal static bool _WarnedAboutModifyingGraphObject = false;

        /// <summary>
        /// Given a data object that may be in the <see cref="Model{TNodeData,TNodeKey,TSharedData}"/>,
        /// and an object whose public properties hold new values,
        /// record the new property values.
        /// </summary>
        public virtual void AssignAllDataProperties(object data, object props)
        {
            if (props == null) return;
            var ismodeldata = false;
            var nodedata = data as TNodeData;
            if (nodedata != null && ContainsNodeData(nodedata)) ismodeldata = true;
            foreach (var p in props.GetType().GetProperties())
            {
                // For model data the key is never overwritten from props. Key changes must go
                // through SetKeyForNodeData.
                if (ismodeldata && p.Name == NodeKeyProperty) continue;  // skip node key
                Set(data, p.Name, p.GetValue(props));
            }
        }

        /// <summary>
        /// This method supports a protocol for transactional model changes.
        /// Add the given value to the end of the modifiable list.
        /// </summary>
        /// <remarks>For example a new square might be added to a list held by a node data object in myDiagram.Model.NodeDataSource:
        /// <code>
        /// var thisemp = (from e in myDiagram.Model.NodeDataSource where e.Key == myKey select e).FirstOrDefault();
        /// if (thisemp != null) {
        ///   myDiagram.Model.StartTransaction("add square");
        ///   myDiagram.Model.AddListItem(thisemp.figures, squareFigure);
        ///   myDiagram.Model.CommitTransaction("add square");
        /// }
        /// </code>
        /// </remarks> 
        /// <param name="coll">the collection to add the value to</param>
        /// <param name="val">the value to be added</param>
        public void AddListItem(IList coll, object val)
        {
            InsertListItem(coll, -1, val);
        }
        /// <summary>
        /// This method supports a protocol for transactional model changes.
        /// Insert the given value into the modifiable list or array at the specified index
        /// by calling list.Insert(idx,val).
        /// </summary>
        /// <param name="list">the collection to insert the value at the index</param>
        /// <param name="idx">the index at which to insert the value, or a negative number to add it at the end</param>
        /// <param name="val">the value being inserted</param>
        public void InsertListItem(IList list, int idx, object val)
        {
            if (list == null) return;
            if (Diagram.Debug && list == _NodeDataSource) Trace.Error("Model.InsertListItem or Model.AddListItem should not be called on the Model.NodeDataSource");
            // A negative index appends. The event records the actual index, so undo removes the
            // right item.
            if (idx < 0) idx = list.Count;
            list.Insert(idx, val);
            RaiseModelChangedEvent(ModelChangeType.None, ChangeType.Insert, "", list, null, val, null, (object)idx);
        }
        /// <summary>
        /// This method supports a protocol for transactional model changes.
        /// Remove a value from the given list at the given index -- or remove the last
        /// item from the collection if no index is present.
        /// </summary>
        /// <remarks>
        /// For example, remove the last square figure that was added to the last node data object:
        /// <code>
        /// var thisemp = (from e in myDiagram.Model.NodeDataSource where e.Key == myKey select e).FirstOrDefault();
        /// if (thisemp != null && thisemp.figures != null && thisemp.figures.Count > 1) {
        ///   myDiagram.Model.StartTransaction("remove square");
        ///   myDiagram.Model.RemoveListItem(thisemp.figures);
        ///   myDiagram.Model.CommitTransaction("remove square");
        /// }
        /// </code>
        /// </remarks>
        /// <param name="list">the collection to remove the value from</param>
        /// <param name="idx">the index at which to remove that element of the collection, or -1 by default</param>
        public void RemoveListItem(IList list, int idx = -1)
        {
            if (list == null) return;
            if (Diagram.Debug && list == _NodeDataSource) Trace.Error("Model.RemoveListItem should not be called on the Model.NodeDataSource");
            // -1 means the last item. On an empty list the index becomes -1 and the indexer throws
            // before any change is raised.
            if (idx == -1) idx = (int)(list.Count - 1);
            var oldval = list[idx];
            list.RemoveAt(idx);
            // The removed value and its index are recorded, so undo can reinsert it where it was.
            RaiseModelChangedEvent(ModelChangeType.None, ChangeType.Remove, "", list, oldval, null, (object)idx, null);
        }

        #endregion

        #region Property Accessors

        private string _NodeCategoryProperty = "Category";

        private PropertyInfo _NodeCategoryPropertyInfo = typeof (TNodeData).GetProperty("Category");


        /// <summary>
        /// This gets or sets the name of the data property that names the category for a node datum.
        /// </summary>
        /// <remarks>
        /// For more information about Categories, see <a href="../../intro/models.html#CategoryProperty">Introduction to Models and data binding -- Node category property</a>.
        /// If you do not plan to have more than one category of node, you do not need to set this property.
        /// Categories are useful for models to specify different kinds of nodes or links, for giving them different looks and behaviors.
        /// </remarks>
        /// <category>Category</category>
        public string NodeCategoryProperty
        {
            get
            {
                return _NodeCategoryProperty;
            }
            set
            {
                var old = _NodeCategoryProperty;
                if (old != value)
                {
                    _NodeCategoryProperty = value;
                    _NodeCategoryPropertyInfo = typeof(TNodeData).GetProperty(value);
                    RaiseChanged(nameof(NodeCategoryProperty), old, value);
                }
            }
        }

        /// <summary>
        /// This function gets the value of data's <see cref="NodeCategoryProperty"/> property.
        /// </summary>
        /// <remarks>
        /// For more information about Categories, see <a href="../../intro/models.html#CategoryProperty">Introduction to Models and data binding -- Node category property</a>.
        /// If the <see cref="NodeCategoryProperty"/> property exists in the data, that value is returned, otherwise an empty string is returned.
        /// </remarks>
        /// <param name="nodedata">the node datum</param>
        /// <returns>A <see cref="string"/> that may be the empty string if either the <see cref="NodeCategoryProperty"/> has
        /// not been set or if the data being inspected doesn't have that property.</returns>
        /// <category>Category</category>
        public string GetCategoryForNodeData(TNodeData nodedata)
        {
            if (nodedata == null) return "";
            var catprop = _NodeCategoryProperty;
            if (catprop == "") return "";
            var cat = ModelHelper.SafePropertyValue(nodedata, catprop, _NodeCategoryPropertyInfo, ErrorMode.Throw);
            if (cat == null) return "";
            // The category must be a string. Any other type is traced and treated as an empty
            // category.
            if (cat is string s) return s;
            Trace.Error("GetCategoryForNodeData found a non-string category for " + nodedata.ToString() + ": " + cat);
            return "";
        }

        string IModel.GetCategoryForNodeData(object nodedata) => GetCategoryForNodeData((TNodeData)nodedata);

        /// <summary>
        /// This function sets the value of a data's <see cref="NodeCategoryProperty"/> property.
        /// </summary>
        /// <remarks>
        /// For more information about Categories, see <a href="../../intro/models.html#CategoryProperty">Introduction to Models and data binding -- Node category property</a>.
        /// If the data has the <see cref="NodeCategoryProperty"/> property, this sets this property to the new
        /// value, otherwise this function has no effect.
        /// This function raises a <see cref="ChangedEvent"/> so that
        /// a transaction can later record and undo this modification.
        /// To perform a large number of changes to the model, you should call <see cref="StartTransaction"/>
        /// beforehand, and <see cref="CommitTransaction"/> or <see cref="RollbackTransaction"/> afterward.
        /// </remarks>
        /// <param name="nodedata">the node datum</param>
        /// <param name="cat">the new value of the category property</param>
        /// <category>Category</category>
        public void SetCategoryForNodeData(TNodeData nodedata, string cat)
        {
            if (nodedata == null) return;
            var catprop = _NodeCategoryProperty;
            if (catprop == "") return;
            if (!ContainsNodeData(nodedata))
            {  // only set the property quietly if the node data is not being used in this Model
                ModelHelper.SafePropertySet(nodedata, catprop, _NodeCategoryPropertyInfo, cat);
            }
            else
            {
                var oldval = ModelHelper.SafePropertyValue(nodedata, catprop, _NodeCategoryPropertyInfo, ErrorMode.Throw) as string;
                // A missing category counts as "", so setting "" on such data raises no change.
                if (oldval == null) oldval = "";
                if (oldval != cat)
                {
                    ModelHelper.SafePropertySet(nodedata, catprop, _NodeCategoryPropertyInfo, cat);
                    RaiseModelChangedEvent(ModelChangeType.NodeCategory, ChangeType.Property, catprop, nodedata, oldval, cat);
                }
            }
        }
        void IModel.SetCategoryForNodeData(object nodedata, string cat) => SetCategoryForNodeData((TNodeData)nodedata, cat);

        /// <summary>
        /// Copies the category of obj onto ndata. Properties specific to a subclass are left to
        /// subclass overrides.
        /// </summary>
        private protected virtual void SetKnownNodeDataProperties(TNodeData obj, TNodeData ndata)
        {
            SetCategoryForNodeData(ndata, GetCategoryForNodeData(obj));
            // subclasses need to set their own node data properties
        }

        #endregion

    }
}
