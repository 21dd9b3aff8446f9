/*
 * Records one change, to a model or to a diagram, so that it can be reverted or reapplied and also
 * printed for tracing. Each event keeps a change kind, a model-change kind, a property name, the
 * affected object and an old and new value with an extra parameter for each side. Undo and Redo
 * pass the event itself to the model's or diagram's ChangeState, with a flag that selects the old
 * or the new side. The model wins when both model and diagram are set.
 */
using System;
namespace Northwoods.Go.Models {
  public class ChangedEvent {
    /// <summary>
    /// Defaults to a plain property change with no model-change kind, an empty property name and
    /// every reference null.
    /// </summary>
    public ChangedEvent() {
      _Change = ChangeType.Property;
      _ModelChange = ModelChangeType.None;
      _PropertyName = "";
      _Model = null;
      _Diagram = null;
      _Object = null;
      _OldValue = null;
      _OldParam = null;
      _NewValue = null;
      _NewParam = null;
    }

    /// <summary>
    /// Only references are released; Change, ModelChange and PropertyName keep their values.
    /// </summary>
    public void Clear() {
      _Model = null;
      _Diagram = null;
      _Object = null;
      _OldValue = null;
      _OldParam = null;
      _NewValue = null;
      _NewParam = null;
    }

    /// <summary>
    /// Shallow copy: the copy shares the same model, diagram, object and value references.
    /// </summary>
    public ChangedEvent Copy() {
      return new ChangedEvent {
        _Change = this._Change,
        _ModelChange = this._ModelChange,
        _PropertyName = this._PropertyName,
        _Model = this._Model,
        _Diagram = this._Diagram,
        _Object = this._Object,
        _OldValue = this._OldValue,
        _OldParam = this._OldParam,
        _NewValue = this._NewValue,
        _NewParam = this._NewParam,
      };
    }

    [Undocumented]
    public override string ToString() {
      // Example: a Property change on a model with PropertyName "text", Object X, old "a" and new
      // "b" yields "!m text: X  old: a  new: b".
      string x = "";
      if (this.Change == ChangeType.Transaction) {
        x += "* ";
      } else if (this.Change == ChangeType.Property) {
        x += "!" + ((this.Model != null) ? "m" : "d");
      } else {
        x += "!" + ((this.Model != null) ? "m" : "d") + Change.ToString();
      }
      if (this.PropertyName != "") x += " " + PropertyName;
      if (this.ModelChange != ModelChangeType.None) {
        // The model-change name is left out when it equals PropertyName, so it is not printed
        // twice.
        if (ModelChange.ToString() != PropertyName) {
          x += " " + ModelChange.ToString();
        }
      }
      x += ": ";
      // Transaction events print only OldValue after the colon; Object and the other values are
      // ignored.
      if (this.Change == ChangeType.Transaction) {
        if (OldValue != null) {
          x += " " + OldValue.ToString();
        }
      } else {
        if (Object != null) {
          x += Object.ToString();
        }
        if (OldValue != null) {
          x += "  old: " + OldValue.ToString();
        }
        if (OldParam != null) {
          x += " " + OldParam.ToString();
        }
        if (NewValue != null) {
          x += "  new: " + NewValue.ToString();
        }
        if (NewParam != null) {
          x += " " + NewParam.ToString();
        }
      }
      return x;
    }

    /// <summary>
    /// Undo reads the old side and redo the new side; GetParam follows the same rule.
    /// </summary>
    public object GetValue(bool undo) {
      if (undo) return this.OldValue;
      return this.NewValue;
    }

    public object GetParam(bool undo) {
      if (undo) return this.OldParam;
      return this.NewParam;
    }

    /// <summary>
    /// Only checks that a target exists, so an event with neither a model nor a diagram is a no-op
    /// in Undo.
    /// </summary>
    public bool CanUndo() {
      if (this.Model != null) return true;
      if (this.Diagram != null) return true;
      return false;
    }

    public void Undo() {
      if (this.CanUndo()) {
        if (this.Model != null) {
          // A model that does not implement IInternalModel makes this a silent no-op, and the
          // diagram is not tried even if it is set.
          var m = (this.Model as IInternalModel);
          m?.ChangeState(this, true);
        } else if (this.Diagram != null) {
          this.Diagram.ChangeState(this, true);
        }
      }
    }

    /// <summary>
    /// Identical to CanUndo; both directions need only a model or a diagram.
    /// </summary>
    public bool CanRedo() {
      if (this.Model != null) return true;
      if (this.Diagram != null) return true;
      return false;
    }

    public void Redo() {
      if (this.CanRedo()) {
        if (this.Model != null) {
          var m = (this.Model as IInternalModel);
          // False selects the redo direction, the opposite of the flag passed in Undo.
          m?.ChangeState(this, false);
        } else if (this.Diagram != null) {
          this.Diagram.ChangeState(this, false);
        }
      }
    }

    private IModel? _Model;
    public IModel? Model {
      get { return _Model; }
      set { this._Model = value; }
    }

    private Diagram? _Diagram;
    public Diagram? Diagram {
      get { return this._Diagram; }
      set { this._Diagram = value; }
    }

    private ChangeType _Change;
    public ChangeType Change {
      get { return this._Change; }
      set { this._Change = value; }
    }

    private ModelChangeType _ModelChange;
    public ModelChangeType ModelChange {
      get { return this._ModelChange; }
      set { this._ModelChange = value; }
    }

    private string _PropertyName;
    public string PropertyName {
      get { return this._PropertyName; }
      set { this._PropertyName = value; }
    }

    /// <summary>
    /// True only for Transaction events whose PropertyName is CommittedTransaction, FinishedUndo or
    /// FinishedRedo; any other name gives false.
    /// </summary>
    public bool IsTransactionFinished {
      get {
        return this.Change == ChangeType.Transaction &&
               (this._PropertyName == "CommittedTransaction" ||
                this._PropertyName == "FinishedUndo" ||
                this._PropertyName == "FinishedRedo");
      }
    }

    private object? _Object;
    public object? Object {
      get { return this._Object; }
      set { this._Object = value; }
    }

    private object? _OldValue;
    public object? OldValue {
      get { return this._OldValue; }
      set { this._OldValue = value; }
    }

    private object? _OldParam;
    public object? OldParam {
      get { return this._OldParam; }
      set { this._OldParam = value; }
    }


    private object? _NewValue;
    public object? NewValue {
      get { return this._NewValue; }
      set { this._NewValue = value; }
    }

    private object? _NewParam;
    public object? NewParam {
      get { return this._NewParam; }
      set { this._NewParam = value; }
    }
  }
}
