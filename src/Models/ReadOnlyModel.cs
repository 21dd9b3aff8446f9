/*
 * Provides one shared placeholder model that holds no node data and accepts no changes to it.
 * Property getters return fixed values such as an empty name, read-only true and key property
 * "Key", and setters only report an error through Trace.Error that tells the caller to set
 * Diagram.Model. The data, key, list, transaction and JSON methods throw an
 * InvalidOperationException that is first passed through Trace.Error. The instance still owns an
 * UndoManager, registered with it on construction, so Clear and change notification keep working:
 * CallChangedListeners feeds that UndoManager unless SkipsUndoManager is set, then raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Northwoods.Go.Models
{
  /// <summary>
  /// A read-only model that only has the properties of a Model,
  /// with an empty array of node data.
  /// </summary>
  [Undocumented]
  internal sealed class ReadOnlyModel : IInternalModel
  {
    /// <summary>
    /// Lazy creates the single instance the first time Instance is read; the default Lazy mode
    /// makes that creation thread-safe.
    /// </summary>
    private static readonly Lazy<ReadOnlyModel> _Lazy = new(() => new ReadOnlyModel());

    private UndoManager _UndoManager;
    private bool _SkipsUndoManager;

    private EventHandler<ChangedEvent>? _ChangedEvent;

    public static ReadOnlyModel Instance
    {
      get => _Lazy.Value;
    }

    /// <summary>
    /// Private, so Instance is the only way to get this model. The constructor registers the model
    /// with its own new UndoManager, which later receives the changes passed on by
    /// CallChangedListeners.
    /// </summary>
    private ReadOnlyModel()
    {
      this._UndoManager = new UndoManager();
      _UndoManager.AddModel(this);
    }

    /// <summary>
    /// A string naming this model.
    /// Most often empty, but may be useful in reports.
    /// </summary>
    public string Name
    {
      get => "";
      set => Trace.Error("Set Diagram.Model to a model.");
    }

    /// <summary>
    /// Gets or sets whether this model is read-only.
    /// </summary>
    public bool IsReadOnly
    {
      get => true;
      set => Trace.Error("Set Diagram.Model to a model.");
    }

    public object SharedData
    {
      // Returns null despite the non-nullable object type, so callers reading SharedData from this
      // model get no shared data.
      get => null!;
      set => Trace.Error("Set Diagram.Model to a model.");
    }

    public UndoManager UndoManager
    {
      get => this._UndoManager;
      // The UndoManager cannot be replaced, so the one created in the constructor stays with this
      // model for its whole lifetime.
      set => Trace.Error("Set Diagram.Model to a model.");
    }

    /// <summary>
    /// The only setting that really changes state here. It decides whether CallChangedListeners
    /// passes events to the UndoManager.
    /// </summary>
    public bool SkipsUndoManager
    {
      get => this._SkipsUndoManager;
      set
      {
        if (this._SkipsUndoManager != value)
        {
          this._SkipsUndoManager = value;
        }
      }
    }

    /// <summary>
    /// This read-only property returns an empty IEnumerable.
    /// </summary>
    public IEnumerable<object> NodeDataSource
    {
      // An empty sequence, since this model never holds node data.
      get => Enumerable.Empty<object>();
      set => Trace.Error("Set Diagram.Model to a model.");
    }

    public string NodeKeyProperty
    {
      get => "Key";
      set => Trace.Error("Set Diagram.Model to a model.");
    }

    public string DataFormat
    {
      get => "";
      set => Trace.Error("Set Diagram.Model to a model.");
    }

    public Action<IDictionary<object, object>, IModel, IModel>? AfterCopyFunction
    {
      get => null;
      set => Trace.Error("Set Diagram.Model to a model.");
    }

    /// <summary>
    /// This and the methods like it below throw the exception that Trace.Error returns. Code
    /// holding this model can therefore read its settings, but cannot add, find or change data
    /// through it.
    /// </summary>
    public void AddNodeData(object nodedata)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public void ApplyIncrementalJson(string s)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    /// <summary>
    /// Unlike the methods around it, Clear does not throw: it empties the undo history kept by this
    /// model's UndoManager.
    /// </summary>
    public void Clear()
    {
      this.UndoManager.Clear();
    }

    public void Commit(Action<IModel> func, string tname = "")
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public bool CommitTransaction(string tname)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public bool ContainsNodeData(object nodedata)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public object CopyNodeData(object nodedata)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public object? FindNodeDataForKey(object key)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public string GetCategoryForNodeData(object nodedata)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public object? GetKeyForNodeData(object nodedata)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public void SetKeyForNodeData(object nodedata, object key)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public void InsertListItem(System.Collections.IList list, int idx, object val)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public void RemoveListItem(System.Collections.IList list, int idx = -1)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public void RemoveNodeData(object nodedata)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public bool RollbackTransaction()
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public void SetCategoryForNodeData(object nodedata, string cat)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public void Set(object data, string propname, object val)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public bool StartTransaction(string tname)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public void DoAddNodeData(object nodedata, bool addtoarray)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public void DoRemoveNodeData(object nodedata, bool removefromarray)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public void ChangeState(ChangedEvent e, bool undo)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public void DelayReference(object key, object data)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public void ForgetDelayedReference(object key, object? data = null)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public HashSet<object> FindDelayedReferences(object key)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public string ToJson()
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    public string ToIncrementalJson(ChangedEvent e)
    {
      throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
    }

    /// <summary>
    /// Handlers are kept in a private delegate so that CallChangedListeners can raise the event.
    /// </summary>
    public event EventHandler<ChangedEvent>? Changed
    {
      add => _ChangedEvent += value;
      remove => _ChangedEvent -= value;
    }

    /// <summary>
    /// The UndoManager sees each change before the Changed handlers run. It is skipped entirely
    /// while SkipsUndoManager is true, but the handlers still run then.
    /// </summary>
    public void CallChangedListeners(ChangedEvent e)
    {
      if (!this.SkipsUndoManager)
        this.UndoManager.HandleChanged(e);
      this._ChangedEvent?.Invoke(this, e);
    }
  }
}
