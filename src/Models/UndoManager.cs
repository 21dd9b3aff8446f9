using System;
using System.Collections.Generic;

#pragma warning disable 1591

namespace Northwoods.Go.Models {

  /// <summary>
  /// The diagram's command handler supports undo and redo, available by setting
  /// the <see cref="UndoManager.IsEnabled"/> property.
  /// </summary>
  /// <remarks>
  /// <para>
  /// A model's undo manager is an object that keeps track of the changes that a user has made.
  /// It records changes in a historical list.  Those and any newly-changed objects can then be undone or redone,
  /// as controlled by the <see cref="UndoManager.Undo"/> and <see cref="UndoManager.Redo"/> commands.
  /// </para>
  /// <para>
  /// Transactions are sequences of changes that are undone and redone as a group.
  /// Changes can be included within transactions explicitly by calling <see cref="Model.StartTransaction"/> and <see cref="Model.CommitTransaction"/>.
  /// </para>
  /// <para>
  /// The setting of <see cref="UndoManager.IsInTransaction"/> indicates when there may be uncertainty about whether a transaction <see cref="UndoManager.CommitTransaction"/> is desired
  /// or whether the transaction should be cancelled. <see cref="UndoManager.IsInTransaction"/> is true when
  /// code calls <see cref="Model.StartTransaction"/> and has not yet performed a corresponding call to <see cref="UndoManager.CommitTransaction"/> or <see cref="UndoManager.RollbackTransaction"/>,
  /// which correspondingly finish the transaction.
  /// </para>
  /// </remarks>
  public class UndoManager {
    private HashSet<IModel> _Models;
    private bool _IsEnabled = false;
    private List<Transaction> _History;
    private bool _ChecksTransactionLevel = false;
    private List<string> _NestedTransactionNames;
    private List<int> _NestedTransactionStarts;
    private bool _FirstTransaction;
    /// <summary>
    /// Return a string representation of this object, for debugging purposes.
    /// </summary>
    /// <param name="details">The optional parameter details, when greater than 0, will cause each <see cref="Transaction"/> in the <see cref="History"/> to be included as well.</param>
    /// <returns>A string that contains this object's properties.</returns>
    /// @hidden @internal
    internal string ToString(double? details = null) {
      string s = "UndoManager " + HistoryIndex + "<" + History.Count + "<=" + MaxHistoryLength +
        "[";
      int ntn = NestedTransactionNames.Count;
      for (int i = 0; i < ntn; i++) {
        if (i > 0) s += " ";
        s += NestedTransactionNames[i];
      }
      s += "]";
      if (details.HasValue) {
        if (details > 0) {
          int len = History.Count;
          for (int i = 0; i < len; i++) {
            s += "\n " + History[i].ToString(
              details - 1);
          }
        }
      }
      return s;
    }

    private bool _IsPendingClear = false;
    private bool _IsPendingUnmodified = false;

    private bool _IsJustDiscarded;
    private bool _IsInternalTransaction;

    public UndoManager() {
      _Models = new HashSet<IModel>();
      _IsEnabled = false;
      _History = new List<Transaction>();
      HistoryIndex = -1;
      MaxHistoryLength = 999;
      IsUndoingRedoing = false;
      CurrentTransaction = null;
      TransactionLevel = 0;
      _ChecksTransactionLevel = false;
      _NestedTransactionNames = new List<string>();
      _NestedTransactionStarts = new List<int>();
      _FirstTransaction = true;
      _IsPendingClear = false;
      _IsPendingUnmodified = false;
      _IsJustDiscarded = false;
      _IsInternalTransaction = false;
    }

    /// <summary>
    /// Each transaction is cleared from the newest down before the list is emptied, and all nesting
    /// state is reset as well.
    /// </summary>
    public void Clear() {
      IList<Transaction> his = History;
      for (int i = his.Count - 1; i >= 0; i--) {
        Transaction? t = his[i];
        if (t != null) t!.Clear();
      }
      his.Clear();
      HistoryIndex = -1;
      IsUndoingRedoing = false;
      CurrentTransaction = null;
      TransactionLevel = 0;
      _NestedTransactionNames.Clear();
      _NestedTransactionStarts.Clear();
      _IsPendingClear = false;
      _IsPendingUnmodified = false;
      _IsJustDiscarded = false;
      _IsInternalTransaction = false;
    }

    [Undocumented]
    public void CopyProperties(UndoManager old) {
      IsEnabled = old.IsEnabled;
      MaxHistoryLength = old.MaxHistoryLength;
      ChecksTransactionLevel = old.ChecksTransactionLevel;
    }

    public void AddModel(IModel model) {
      _Models.Add(model);
    }

    public void RemoveModel(IModel model) {
      _Models.Remove(model);
    }

    /// <summary>
    /// Enumerate the <see cref="IModel"/> that normally share this undo manager.
    /// </summary>
    public IEnumerable<IModel> Models { get { return _Models; } }

    /// <summary>
    /// Gets or sets whether the <see cref="Diagram"/> maintains a history of changes that can be <see cref="UndoManager.Undo"/>ne and <see cref="UndoManager.Redo"/>ne.
    /// </summary>
    /// <value>
    /// Default value is false.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property may be set at any point in time,
    /// and does not affect the <see cref="CurrentTransaction"/> if any exists.
    /// If it is set to true while there is a current transaction,
    /// that current transaction is likely to be included in the history.
    /// But if this command handler was not originally enabled when a
    /// transaction was started, then the transaction will probably
    /// never be recorded and cannot be undone.
    /// </para>
    /// </remarks>
    public bool IsEnabled {
      get { return _IsEnabled; }
      set {
        _IsEnabled = value;
      }
    }

    /// <summary>
    /// Gets the transaction in the <see cref="History"/> collection that might one day be undone.
    /// </summary>
    /// <value>
    /// If the history is empty or there's nothing to undo, this will be null.
    /// </value>
    public Transaction TransactionToUndo {
      // Null when HistoryIndex is -1, meaning everything has been undone or nothing was ever
      // committed.
      get {
        if (HistoryIndex >= 0 && HistoryIndex <= History.Count - 1) {
          return History[HistoryIndex];
        }
        return null;
      }
    }

    /// <summary>
    /// Gets the transaction whose changes might next be redone.
    /// </summary>
    /// <value>
    /// If the history is empty or there's nothing to <see cref="Redo"/>, this will be null.
    /// </value>
    public Transaction TransactionToRedo {
      get {
        // Null when HistoryIndex is at the last entry; an empty history has index -1 and count -1,
        // so it also yields null.
        if (HistoryIndex < History.Count - 1) {
          return History[HistoryIndex + 1];
        }
        return null;
      }
    }

    /// <summary>
    /// Gets whether any changes are occurring or have occurred
    /// because <see cref="Undo"/> or <see cref="Redo"/>
    /// have been called.
    /// </summary>
    public bool IsUndoingRedoing { get; private set; }

    /// <summary>
    /// Get the list of committed <see cref="Transaction"/>S in the order in which
    /// they were committed, all currently available for "undo" with the <see cref="Undo"/> function.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This collection will be empty if the transactions are not yet being recorded,
    /// that is, if <see cref="IsEnabled"/> is false.
    /// </para>
    /// <para>
    /// The <see cref="UndoManager.HistoryIndex"/> will always point to the
    /// last committed transaction that has not been undone.  If it is negative,
    /// there is nothing to undo.  If it is greater than or equal to the number
    /// of items in this collection, there is nothing to redo.
    /// </para>
    /// </remarks>
    public IList<Transaction> History { get { return _History; } }

    /// <summary>
    /// Gets or sets the maximum number of committed transactions saved in the <see cref="History"/>.
    /// </summary>
    /// <value>
    /// Default value is 999.
    /// If the value is negative, there is effectively no limit.
    /// If the value is zero, the <see cref="History"/> list will not contain any transactions.
    /// </value>
    public double MaxHistoryLength { get; set; }

    /// <summary>
    /// Gets the zero-based index in the <see cref="History"/> of the next <see cref="Transaction"/> to be
    /// <see cref="Transaction.Undo"/>ne or <see cref="Transaction.Redo"/>ne.
    /// </summary>
    /// <remarks>
    /// <para>
    /// If the value is negative or greater than or equal to the count of the <see cref="History"/>,
    /// there is no transaction available for <see cref="Transaction.Undo"/> or <see cref="Transaction.Redo"/>.
    /// </para>
    /// <para>
    /// Every time a <see cref="Transaction"/> is undone, this index becomes one smaller,
    /// putting it closer to negative one.
    /// When doing more <see cref="Redo"/>s, the index gets larger, closer to the count of the <see cref="History"/>.
    /// </para>
    /// </remarks>
    public int HistoryIndex { get; private set; }

    /// <summary>
    /// If <see cref="IsInTransaction"/> is true, this holds the transaction being accumulated; otherwise it is null.
    /// </summary>
    public Transaction CurrentTransaction { get; private set; }

    /// <summary>
    /// Gets or sets the zero-based number of calls to <see cref="StartTransaction"/> for which no <see cref="CommitTransaction"/> or <see cref="RollbackTransaction"/> has happened yet.
    /// </summary>
    /// <value>
    /// Initially and <see cref="Clear"/>ed this property has the value 0.
    /// <see cref="StartTransaction"/> will return true when the value of this property changes from 0 to 1.
    /// <see cref="CommitTransaction"/> and <see cref="RollbackTransaction"/> will return true when the value of this property changes from 1 to 0.
    /// </value>
    /// <remarks>
    /// <para>
    /// The setting of this <see cref="IsInTransaction"/> indicates when there may be uncertainty about whether a transaction is supposed to be <see cref="CommitTransaction"/>ed
    /// or whether the transaction should be <see cref="RollbackTransaction"/>ed -- committed or cancelled.
    /// The transaction level is incremented by <see cref="StartTransaction"/>
    /// and decremented by <see cref="CommitTransaction"/> and <see cref="RollbackTransaction"/>.
    /// </para>
    /// <para>
    /// Here is an example method that does an operation only if the <see cref="Diagram"/> is not already doing a transaction.
    /// In this case <see cref="StartTransaction"/>/<see cref="CommitTransaction"/> will only do something if they are called when
    /// the transaction level is zero.
    /// <code>
    /// public void M(Diagram diagram) {
    ///   // always record transaction, even if something else has already done this
    ///   diagram.StartTransaction("name");
    ///   try {
    ///     // ...
    ///   } finally {
    ///     diagram.CommitTransaction("name");
    ///   }
    ///
    ///   // record transaction only if nothing else has already started a transaction
    ///   if (!diagram.IsInTransaction) {
    ///     diagram.StartTransaction("name");
    ///     try {
    ///       // ...
    ///     } finally {
    ///       diagram.CommitTransaction("name");
    ///   }
    /// }
    ///
    /// // something else might do this:
    /// public void N(Diagram diagram) {
    ///   diagram.StartTransaction("outer");
    ///   try {
    ///     M(diagram);
    ///   } catch (Exception e) {
    ///     diagram.RollbackTransaction("cancel"); // don't commit an exceptional outer transaction
    ///     throw; // and rethrow the exception
    ///   } finally {
    ///     // based on some other criterion, make sure that the diagram transaction gets committed or not
    ///     if (finished()) {
    ///       diagram.CommitTransaction("outer"); // if finished is not true, the transaction level will be more than 0 and not commit
    ///     } else {
    ///       Diagram.CommandHandler.RollbackTransaction("cancel"); // don't record this aborted transaction, since the level will still be non-zero
    ///     }
    ///   }
    /// }
    /// </code>
    /// </para>
    /// </remarks>
    public double TransactionLevel { get; private set; }

    /// <summary>
    /// Gets whether any changes are occurring within a transaction.
    /// </summary>
    /// <value>
    /// This is simply <code>(TransactionLevel > 0)</code>.
    /// </value>
    public bool IsInTransaction => TransactionLevel > 0;

    internal bool ChecksTransactionLevel {
      get { return _ChecksTransactionLevel; }
      set { _ChecksTransactionLevel = value; }
    }

    /// <summary>
    /// A <see cref="System.Collections.Generic.List{T}"/> of <see cref="System.String"/>S for any nested <see cref="Transaction"/>S.
    /// </summary>
    /// <value>
    /// This is an empty list before <see cref="Diagram.StartTransaction"/>
    /// and after <see cref="Diagram.CommitTransaction"/> returns.
    /// It only has values while a transaction is occurring.
    /// </value>
    /// <remarks>
    /// This list grows as <see cref="Diagram.StartTransaction"/> is called,
    /// and shrinks back to empty as <see cref="Diagram.CommitTransaction"/> is called.
    /// </remarks>
    public IList<string> NestedTransactionNames {
      get { return _NestedTransactionNames; }
    }

    internal bool IsPendingClear {
      get { return _IsPendingClear; }
      set { _IsPendingClear = value; }
    }

    internal bool IsPendingUnmodified {
      get { return _IsPendingUnmodified; }
      set { _IsPendingUnmodified = value; }
    }

    /// <summary>
    /// Gets or sets whether the current transaction is internal, in which case no transaction Changed events are raised for it.
    /// </summary>
    /// <value>
    /// The default value is false.
    /// </value>
    internal bool IsInternalTransaction {
      get { return _IsInternalTransaction; }
      set { _IsInternalTransaction = value; }
    }

    internal bool IsJustDiscarded { get { return _IsJustDiscarded; } }

    // transaction functions //
    /// <summary>
    /// This begins a new transaction, or nests a sub-transaction.
    /// Each transaction begins with a call to this method and ends with
    /// a call to <see cref="CommitTransaction"/> or <see cref="RollbackTransaction"/>.
    /// </summary>
    /// <param name="tname">a <see cref="String"/> for the name to appear in the ChangedEvent. By default this is an empty string</param>
    /// <returns>
    /// Whereas <see cref="RollbackTransaction"/> and <see cref="CommitTransaction"/>
    /// return true only when finishing the outermost transaction,
    /// StartTransaction returns true only if this call is the beginning of the outermost
    /// transation.  It returns false if this call is the nested start of a sub-transaction.
    /// </returns>
    /// <remarks>
    /// <para>
    /// Each call to this method increments the <see cref="TransactionLevel"/>,
    /// and each call to the other <see cref="CommitTransaction"/> or <see cref="RollbackTransaction"/> decrements the level.
    /// The level does not go below zero.
    /// </para>
    /// <para>
    /// This changes the <see cref="IsInTransaction"/>, <see cref="CurrentTransaction"/>, and <see cref="NestedTransactionNames"/> properties.
    /// When the value of <see cref="NestedTransactionNames"/> has more than one item,
    /// it means that there are nested sub-transactions.
    /// </para>
    /// <para>
    /// This raises a <see cref="ModelChangedEvent"/> with <see cref="ModelChangedEvent.ChangeType"/> <see cref="ChangeType.Transaction"/>,
    /// <see cref="ModelChangedEvent.PropertyName"/> equal to "StartedTransaction" only when this is the outermost transaction (not a nested transaction).
    /// </para>
    /// <para>
    /// Thus it is possible to determine if a sub-tranction (a nested transaction) is occurring as opposed to a top-level transaction:
    /// if <see cref="StartTransaction"/> returns false, the transaction is nested.
    /// </para>
    /// </remarks>
    public bool StartTransaction(string? tname = null) {
      if (tname == null) tname = "";
      if (tname == null) tname = "";
      // Changes replayed by undo or redo must not open transactions of their own.
      if (IsUndoingRedoing) return false;
      // The first start ever raises "StartingFirstTransaction" with the level briefly raised to 1,
      // so listeners see it as inside a transaction; the level is then put back before the normal
      // start.
      if (_FirstTransaction) {
        _FirstTransaction = false; // switch to not the first transaction
        TransactionLevel += 1;
        if (!IsInternalTransaction) _RaiseChanged("StartingFirstTransaction", tname!, CurrentTransaction!);

        if (TransactionLevel > 0) {
          TransactionLevel -= 1;
        }
      }

      // Names and start offsets are pushed only while enabled; _EndTransaction pops them under the
      // same condition, keeping the two stacks aligned.
      if (IsEnabled) {
        _NestedTransactionNames.Add(tname);
        if (CurrentTransaction == null) {
          _NestedTransactionStarts.Add(0);
        }
        else {
          // Records how many changes existed when this nested level began, so a nested rollback
          // can trim back to exactly this point.
          _NestedTransactionStarts.Add(CurrentTransaction.Changes.Count);
        }
      }
      TransactionLevel += 1;
      // Only the 0 to 1 step counts as a new outermost transaction; nested starts return false and
      // raise no event.
      bool newt = TransactionLevel == 1;
      if (newt && !IsInternalTransaction) _RaiseChanged("StartedTransaction", tname!, CurrentTransaction!);
      return newt;
    }

    /// <summary>
    /// Indicates the completion of recording changes within the transaction previously indicated by <see cref="StartTransaction"/>.
    /// </summary>
    /// <param name="tname"> a <see cref="String"/> for naming the transaction being committed. default is an empty string.</param>
    /// <returns> true only if this ends the outermost transaction, meaning that it is not a nested sub-transaction</returns>
    /// <remarks>
    /// <para>
    /// Each call to this method decrements the <see cref="TransactionLevel"/>, which incremenented by <see cref="StartTransaction"/>.
    /// The value of the level does not go below zero.
    /// </para>
    /// <para>
    /// Use <see cref="UndoManager.NestedTransactionNames"/> to obtain a sequence of the nested <see cref="Transaction"/> names when within this method.
    /// </para>
    /// </remarks>
    public bool CommitTransaction(string tname = "") {
      return _EndTransaction(true, tname);
    }

    /// <summary>
    /// Indicates the abandonment of the transaction previously indicated by <see cref="StartTransaction"/>,
    /// throwing away any recorded changes.
    /// </summary>
    /// <returns>true only if this returns from the outermost transaction, meaning that it is not a nested sub-transaction.</returns>
    /// <remarks>
    /// <para>
    /// Each call to this method decrements the <see cref="TransactionLevel"/>, which incremenented by <see cref="StartTransaction"/>.
    /// The level does not go below zero.
    /// </para>
    /// <para>
    /// Use <see cref="UndoManager.NestedTransactionNames"/> to obtain a sequence of the nested <see cref="Transaction"/> names when within this method.
    /// </para>
    /// </remarks>
    public bool RollbackTransaction() {
      return _EndTransaction(false, "");
    }

    // commit or rollback a transaction
    private bool _EndTransaction(bool commit, string tname) {
      if (IsUndoingRedoing) return false;
      if (ChecksTransactionLevel && TransactionLevel < 1) {
        Trace.Debug("Ending transaction without having started a transaction: " + tname!);
      }
      // Captured before the level is decremented: true only when this call ends the outermost
      // transaction.
      bool isInitialEnd = TransactionLevel == 1;
      Transaction? currTrans = CurrentTransaction;
      if ((isInitialEnd) && commit && !IsInternalTransaction) _RaiseChanged("CommittingTransaction", tname!, currTrans!);
      int transStart = 0;
      if (TransactionLevel > 0) {
        TransactionLevel -= 1;
        if (IsEnabled) { // only do history replacement if it's enabled
          int cnt = _NestedTransactionNames.Count;
          if (cnt > 0) {
            // An unnamed commit takes the outermost start name, e.g. starts "Move" then "Snap"
            // committed with "" records "Move".
            if (tname == "") tname = _NestedTransactionNames[0];
            _NestedTransactionNames.RemoveAt(cnt - 1);
          }

          int tstlen = _NestedTransactionStarts!.Count;
          if (tstlen > 0) {
            transStart = _NestedTransactionStarts[tstlen - 1];
            _NestedTransactionStarts.RemoveAt(tstlen - 1);
          }
        }
      }

      // transaction ending
      if (isInitialEnd) {
        if (commit) {// commit entire transaction
          _IsJustDiscarded = false;
          // With no recorded changes currTrans is null; a named commit then rereads
          // CurrentTransaction, which is normally still null.
          if (currTrans == null && tname != "") currTrans = CurrentTransaction; // though there were no changes, it's an explicit transaction
          if (IsEnabled && currTrans != null) {
            Transaction trans = currTrans;
            if (!trans.IsComplete) {
              trans.IsComplete = true;
              trans.Name = tname;
            }

            // remove any more recent transactions in the history
            IList<Transaction> his = History;
            // Committing after some undos discards the redoable tail above HistoryIndex, e.g. 5
            // entries at index 2 drop entries 4 and 3.
            for (int i = his.Count - 1; i > HistoryIndex; i--) {
              Transaction? t = his[i];
              if (t != null) t!.Clear();
              his.RemoveAt(i);
              _IsJustDiscarded = true;
            }
            // enforce maximum length constraint
            double? len = MaxHistoryLength;
            // A negative MaxHistoryLength skips all trimming, giving an unbounded history.
            if (len >= 0) {
              if (len == 0) {
                // A length of zero keeps nothing, and the append below is skipped too.
                his.Clear(); // no history to keep
                HistoryIndex = -1;
              }
              else if (his.Count >= len) {
                Transaction? t = his[0];
                if (t != null) t!.Clear();
                his.RemoveAt(0);
                HistoryIndex--;
              }
            }
            // remember this transaction for possible undo and redo
            if (len != 0) {
              // Guards against appending the same transaction twice when it is already last in the
              // history.
              if (his.Count == 0 || his[his.Count - 1] != trans) { // avoid duplicate appends
                his.Add(trans);
                HistoryIndex++;
              }
            }
            currTrans = trans;
          }
          // notify observers of end of transaction
          if (!IsInternalTransaction) _RaiseChanged("CommittedTransaction", tname!, currTrans!);
        }
        else {  // normal rollback of the entire transaction
          // Set so HandleChanged ignores the changes produced by undoing the aborted transaction.
          IsUndoingRedoing = true; // don't log the changes we are about to do
          try {
            if (IsEnabled && currTrans != null) {
              currTrans.IsComplete = true;
              currTrans.Undo();
            }
          }
          finally {
            // notify observers that we're done undoing changes of the aborted transaction
            if (!IsInternalTransaction) _RaiseChanged("RolledBackTransaction", tname!, currTrans!);
            IsUndoingRedoing = false;
          }
          // don't re-use an aborted transaction
          if (currTrans != null) currTrans.Clear();
        }
        // reset Command-relaated state for subsequent changes
        CurrentTransaction = null;
        // A clear requested during the transaction runs only now, after the transaction has ended.
        if (IsPendingClear) Clear();
        IsPendingClear = false;
        IsPendingUnmodified = false;
        return true;
      }
      else {
        if (IsEnabled && !commit && currTrans != null) {
          // roll back accumulated changes of nested transaction
          currTrans.RollbackTo(transStart);
        }
      }
      return false;
    }

    /// <summary>
    /// It is presumed that before this is called the diagram has either already StartedTransation on the
    /// UndoManger or this method will be called with inverted negatives to exit temp off blocks.
    /// </summary>
    /// <param name="n"></param>
    internal void TemporarilyChangeTransactionLevel(int n) {
      // The level is clamped at zero so a larger negative step cannot leave it below zero.
      TransactionLevel += n;
      if (TransactionLevel < 0) {
        TransactionLevel = 0;
      }
    }

    /// <summary>
    /// Gets whether there is an earlier <see cref="Transaction"/> available to <see cref="UndoManager.Undo"/>.
    /// </summary>
    public bool CanUndo() {
      if (!IsEnabled) return false;
      // Undo and redo are refused while a transaction is open, so history is never replayed under
      // changes still being recorded.
      if (TransactionLevel > 0) return false;
      Transaction t = TransactionToUndo;
      if (t != null && t.CanUndo()) return true;
      return false;
    }

    /// <summary>
    /// This method undoes a previously performed transaction.
    /// </summary>
    /// <remarks>
    /// When <see cref="IsUndoingRedoing"/> is true,
    /// this raises a ModelChangedEvent twice: with <see cref="ModelChangedEvent.ChangeType"/> <see cref="ChangeType.Transaction"/>,
    /// <see cref="ModelChangedEvent.PropertyName"/> equal to "StartingUndo"
    /// right before the start of undo; and with <see cref="ModelChangedEvent.PropertyName"/> equal to "FinishedUndo" right after the end of undo.
    /// The actual undo involves changes to object properties and takes place between those two events.
    /// The <see cref="UndoManager.HistoryIndex"/> will be one less during the "FinishedUndo" event than during the "StartingUndo" event.
    /// </remarks>
    public void Undo() {
      if (!CanUndo()) return;
      Transaction trans = TransactionToUndo;
      try {
        IsUndoingRedoing = true;
        _RaiseChanged("StartingUndo", "Undo", trans);
        // The index moves before the transaction is undone, so "FinishedUndo" sees it one lower
        // even if Undo throws.
        HistoryIndex--;
        trans.Undo();
      }
      catch (Exception err) {
        Trace.Debug("undo error: " + err.ToString());
      }
      finally {
        _RaiseChanged("FinishedUndo", "Undo", trans);
        IsUndoingRedoing = false;
      }
    }

    /// <summary>
    /// Gets whether there is a later <see cref="Transaction"/> available to <see cref="UndoManager.Redo"/>.
    /// </summary>
    public bool CanRedo() {
      if (!IsEnabled) return false;
      if (TransactionLevel > 0) return false;
      Transaction? t = TransactionToRedo;
      if (t != null && t.CanRedo()) return true;
      return false;
    }

    /// <summary>
    /// This method re-does a previously undone transaction.
    /// </summary>
    /// <remarks>
    /// When <see cref="IsUndoingRedoing"/> is true,
    /// this raises a ModelChangedEvent twice: with <see cref="ModelChangedEvent.ChangeType"/> <see cref="ChangeType.Transaction"/>,
    /// <see cref="ModelChangedEvent.PropertyName"/> equal to "StartingRedo"
    /// right before the start of redo; and with <see cref="ModelChangedEvent.PropertyName"/> equal to "FinishedRedo" right after the end of redo.
    /// The actual redo involves changes to object properties and takes place between those two events.
    /// The <see cref="UndoManager.HistoryIndex"/> will be one greater during the "FinishedRedo" event than during the "StartingRedo" event.
    /// </remarks>
    public void Redo() {
      if (!CanRedo()) return;
      Transaction trans = TransactionToRedo;
      try {
        IsUndoingRedoing = true;
        _RaiseChanged("StartingRedo", "Redo", trans);
        // Moved before Redo runs, mirroring Undo, so listeners of "FinishedRedo" see the index one
        // higher.
        HistoryIndex++;
        trans.Redo();
      }
      catch (Exception err) {
        Trace.Debug("redo error: " + err.ToString());
      }
      finally {
        _RaiseChanged("FinishedRedo", "Redo", trans);
        IsUndoingRedoing = false;
      }
    }

    /// <summary>
    /// One event object is reused for every model; only Model is reassigned per listener call.
    /// </summary>
    private void _RaiseChanged(string ch, string tname, Transaction val = null) {
      var evt = new ChangedEvent() {
        Change = ChangeType.Transaction,
        PropertyName = ch,
        Object = val,
        OldValue = tname,
      };
      foreach (var m in Models) {
        evt.Model = m;
        (m as IInternalModel)?.CallChangedListeners(evt);
      }
    }

    public void HandleChanged(ChangedEvent e) {
      if (!IsEnabled) return;
      if (IsUndoingRedoing) return;
      if (SkipsEvent(e)) return;
      var curr = CurrentTransaction; // is where changes act
      // Changes made outside any transaction start a CurrentTransaction lazily, and the next
      // outermost commit collects them.
      if (curr == null) {
        curr = new Transaction();
        CurrentTransaction = curr;
      }
      // A copy is stored so that later reuse of the event object does not alter recorded history.
      var ee = e.Copy();
      curr.Changes.Add(ee);
      if (ChecksTransactionLevel && TransactionLevel <= 0 && !this._FirstTransaction) {
        // If we're not within a transaction, maybe complain
        Diagram? dia = e.Diagram;
        // Changes before the initial layout completes are recorded but not reported as outside a
        // transaction.
        if (dia != null && !dia.IsInitialLayoutCompleted) return;
        Trace.Debug("Change not within a transaction: " + ee!);
      }
    }

    public bool SkipsEvent(ChangedEvent? e) {
      if (e == null) return true;
      if (e.Change == ChangeType.None) return true; // skip "None" changes
      object? obj = e.Object;
      // Objects in temporary layers are never recorded, so undo never touches them.
      if (obj is GraphObject && ((GraphObject)obj).Layer != null) { // skip changes in Layers with IsTemporary = true
        Layer? layer = ((GraphObject)obj).Layer;
        if (layer != null && layer.IsTemporary) return true;
      }
      else if (obj is Layer && ((Layer)obj).IsTemporary) { // skip changes in Layers with IsTemporary = true
          return true;
      }
      return false;
    }
  }
} // end Northwoods.Go.Models namespace
#pragma warning restore 1591
