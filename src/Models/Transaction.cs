/*
 * Records an ordered list of ChangedEvents under a name. Once the transaction is marked complete,
 * the changes can be undone newest first or redone in recorded order. RollbackTo undoes and drops
 * the changes recorded after a given index. Optimize compacts a completed list by dropping
 * repeated property changes on the same object.
 */
using System;
using System.Collections.Generic;

namespace Northwoods.Go.Models
{
  public class Transaction
	{
    private List<ChangedEvent> _Changes;  // of type ChangedEvent

    private string _Name;

    public Transaction()
    {
      this._Changes = new List<ChangedEvent>();
      this._Name = "";
      this.IsComplete = false;
    }

    /// <summary>
    /// Returns the name and change count, marked as incomplete when needed. Any positive details
    /// value adds one line for each non-null change.
    /// </summary>
    internal string ToString(double? details = null)
    {
      string s = "Transaction: " + this.Name +
             " " + this.Changes.Count + (this.IsComplete ? "" : ", incomplete");
      if (details.HasValue && details > 0)
      {
        for (int i = 0, len = this.Changes.Count; i < len; i++)
        {
          ChangedEvent e = this.Changes[i];
          if (e != null)
          {
            s += "\n  " + e.ToString();
          }
        }
      }
      return s;
    }

    /// <summary>
    /// Empties out the list of changes in this <see cref="Transaction"/>
    /// without performing the changes.
    /// </summary>
    public void Clear()
    {
      // Each change gets its own Clear, last first, before the list itself is emptied.
      var arr = this.Changes;
      for (int i = arr.Count - 1; i >= 0; i--)
      {
        var ch = arr[i];
        if (ch != null)
        {
          ch.Clear();
        }
      }
      arr.Clear();
    }

    public bool CanUndo()
    {
      return this.IsComplete;
    }

    /// <summary>
    /// Undo all changes in this <see cref="Transaction"/>.
    /// </summary>
    public void Undo()
    {
      // An incomplete transaction is left untouched. Changes are undone newest first, so each one
      // restores the state that the change before it left.
      if (!this.CanUndo())
        return;
      for (int i = this.Changes.Count - 1; i >= 0; i--)
      {
        var ch = this.Changes[i];
        if (ch != null)
        {
          ch.Undo();
        }
      }
    }

    public bool CanRedo()
    {
      return this.IsComplete;
    }

    /// <summary>
    /// Redo all changes in this <see cref="Transaction"/>.
    /// </summary>
    public void Redo()
    {
      if (!this.CanRedo())
        return;
      for (int i = 0, len = this.Changes.Count; i < len; i++)
      {
        var ch = this.Changes[i];
        if (ch != null)
        {
          ch.Redo();
        }
      }
    }

    /// <summary>
    /// Undoes and removes every change at index start or later, newest first, and keeps the first
    /// start changes in place. A start at or beyond the count does nothing.
    /// </summary>
    internal void RollbackTo(int start)
    {
      var arr = this.Changes;
      for (int i = arr.Count - 1; i >= start; i--)
      {
        var ch = arr[i];
        if (ch != null)
        {
          ch.Undo();
        }
        arr.RemoveAt(i);
      }
    }

    /// <summary>
    /// Optimize a completed transaction by removing unnecessary changes.
    /// </summary>
    public void Optimize()
    {
      // For each object and property name, the first and the latest property change are kept and
      // those in between are dropped. Example with changes to one property at indices 0, 2 and 5:
      // index 0 stores -1; index 2 sees -1 and stores 2; index 5 sees 2, nulls index 2 and stores
      // 5, which leaves 0 and 5. Other change types are never removed.
      if (!this.IsComplete)
        return;
      var arr = this.Changes;
      var existing = new Dictionary<object, Dictionary<object, int>>();
      for (int i = 0; i < arr.Count; i++)
      {
        var ch = arr[i];
        if (ch != null && ch.Change == ChangeType.Property && ch.Object != null)
        {
          Dictionary<object, int>? propexist;
          var foundprop = existing.TryGetValue(ch.Object, out propexist);
          if (!foundprop)
          {
            propexist = new Dictionary<object, int>();
            existing[ch.Object] = propexist;
          }
          int oldidx;
          var foundpropindex = propexist!.TryGetValue((object)ch.PropertyName!, out oldidx);
          if (!foundpropindex)
          {
            propexist[(object) ch.PropertyName!] = -1;
          }
          else
          {
            if (oldidx > 0)
              arr[oldidx] = null!;
            propexist[(object) ch.PropertyName!] = i;
          }
        }
      }
      // Shifts the surviving changes forward in their original order, then trims the leftover
      // tail.
      int count = 0;
      for (int i = 0; i < arr.Count; i++)
      {
        var ch = arr[i];
        if (ch != null)
        {
          if (i > count)
            arr[count] = ch;
          count++;
        }
      }
      while (arr.Count > count)
        arr.RemoveAt(arr.Count - 1);
    }

    /// <summary>
    /// this holds a list of ChangedEvents
    /// </summary>
    public IList<ChangedEvent> Changes { get { return this._Changes; } }

    public string Name
    {
      get { return this._Name; }
      set { this._Name = value; }
    }

    /// <summary>
    /// Must be true before Undo, Redo or Optimize does anything.
    /// </summary>
    public bool IsComplete { get; set; }
  }
}
