using System; 
using System.Collections.Generic; 
using System.Linq; 
using Avalonia;
using Northwoods.Go;
using Northwoods.Go.Tools;
using Northwoods.Go.Models;

namespace Northwoods.Go {
  /// <summary>
  /// This class defines most of the standard behaviors for keyboard and mouse
  /// events planned for an application.  
  /// The principle methods correspond to commands that might be invoked by
  /// some user interface element or by a keyboard mouse.
  /// Each executable command, e.g. <see cref="DeleteSelection" />,
  /// has a corresponding predicate function that must return true
  /// before the command is allowed to execute, e.g. <see cref="CanDeleteSelection" />.
  ///
  /// The commands defined here are:
  /// <see cref="SelectAll" />,
  /// <see cref="DeleteSelection" />,
  /// <see cref="CopySelection" />,
  /// <see cref="CutSelection" />,
  /// <see cref="PasteSelection" />,
  /// <see cref="Undo" />,
  /// <see cref="Redo" />,
  /// <see cref="IncreaseZoom" />,
  /// <see cref="DecreaseZoom" />,
  /// <see cref="ResetZoom" />,
  /// <see cref="ZoomToFit" />,
  /// <see cref="ScrollToPart" />,
  /// <see cref="CollapseTree" />,
  /// <see cref="ExpandTree" />,
  /// <see cref="GroupSelection" />,
  /// <see cref="UngroupSelection" />,
  /// <see cref="CollapseSubGraph" />,
  /// <see cref="ExpandSubGraph" />,
  /// <see cref="EditTextBlock" />,
  /// and <see cref="ShowContextMenu" />.
  ///
  /// The methods <see cref="DoKeyDown" /> and <see cref="DoKeyUp" />
  /// are called to automatically invoke the corresponding command for a key event.
  ///
  /// When these command methods are executed, they expect a diagram to be present
  /// and frequently ignore the <see cref="InputEvent.Diagram" /> property of any
  /// input event that may be given as an argument.
  /// </summary>
  /// <seealso cref="Diagram.CommandHandler" />
  /// <category>Command</category>
  public class CommandHandler {
    /// <summary>
    /// Null until a Diagram exists; every command reads it without checking, so commands must run
    /// only after a Diagram has been constructed or assigned.
    /// </summary>
    private Diagram? _Diagram;
    private bool _CopiesClipboardData;
    private bool _CopiesConnectedLinks;
    private bool _DeletesConnectedLinks;
    private bool _CopiesTree;
    private bool _DeletesTree;
    private bool _CopiesParentKey;
    private bool _CopiesGroupKey;
    private object? _ArchetypeGroupData;
    private Func<Group, Part, bool>? _MemberValidation;
    private double _ZoomFactor;
    private IEnumerator<Part>? _ScrollToPartIterator;
    private double _ScrollToPartPause;

    /// <summary>
    /// Constructs a CommandHandler, remembering the most recently
    /// constructed <see cref="Diagram" /> as the diagram that the command methods will affect
    /// unless <see cref="Diagram" /> is set to a different Diagram.
    /// </summary>
    public CommandHandler() {
      // Binds to whichever Diagram was constructed most recently, so a handler built before its
      // Diagram is bound to an earlier one.
      _Diagram = Diagram.GetLastDiagram();
      _CopiesClipboardData = true;
      _CopiesConnectedLinks = true;
      _DeletesConnectedLinks = true;
      _CopiesTree = false;
      _DeletesTree = false;
      _CopiesParentKey = false;
      _CopiesGroupKey = false;
      _ArchetypeGroupData = null;
      _MemberValidation = null;
      // 1.05 means each Increase/DecreaseZoom step changes Scale by about 5%, for example 1.0 to
      // 1.05 or 1.0 to about 0.952.
      _ZoomFactor = 1.05;
      _ScrollToPartIterator = null;
      // Milliseconds that ScrollToPart waits between expanding each collapsed ancestor; zero makes
      // it center at once instead of stepping.
      _ScrollToPartPause = 200;
    }

    [Undocumented]
    public override string ToString() { return "CommandHandler"; }

    /// <summary>
    /// Gets or sets the <see cref="Diagram" /> that is affected by the commands.
    /// The default value is the last constructed Diagram.
    /// </summary>
    /// <value>
    /// The default value for this property is the result of calling
    /// <see cref="Diagram.GetLastDiagram" />.
    /// </value>
    public Diagram? Diagram {
      get { return _Diagram; }
      internal set { _Diagram = value; }
    }

    /// <summary>
    /// Call <see cref="DoKeyDown" /> to invoke a command as a result of a key being pressed.
    /// </summary>
    /// <remarks>
    /// This method uses the diagram's last input event.
    /// The default implementation maps key combinations to commands;
    /// keys that are not handled set the event's Bubbles flag to true.
    /// </remarks>
    public virtual void DoKeyDown() {
      // The branches below are tested in order, so a combination reaches only the first branch
      // that matches it; reordering changes which command a shortcut runs.
      var diagram = Diagram;
      var evt = diagram.LastInput;
      var ctrl = evt.Control;
      var shift = evt.Shift;
      var alt = evt.Alt;
      string? key = evt.Key;
      // Ctrl+C and Ctrl+Insert return here even when copying is not allowed, so Ctrl+Insert is
      // never treated as Shift+Insert paste further down.
      if (ctrl) {
        if (key == "C" || key == "INSERT") {
          if (CanCopySelection()) {
            CopySelection();
          }
          return;
        }
      }
      // Shift+Delete is tested before the plain Delete branch, so it cuts rather than deletes.
      if (ctrl && key == "X" || shift && key == "DELETE") {
        if (CanCutSelection()) {
          CutSelection();
          return;
        }
      } else if (ctrl && key == "V" || shift && key == "INSERT") {
        if (CanPasteSelection()) {
          PasteSelection();
          return;
        }
      } else if (ctrl && key == "Y" || alt && shift && key == "BACKSPACE") {
        if (CanRedo()) {
          Redo();
          return;
        }
      } else if (ctrl && key == "Z" || alt && key == "BACKSPACE") {
        if (CanUndo()) {
          Undo();
          return;
        }
      } else if (key == "DELETE" || key == "BACKSPACE") {
        if (CanDeleteSelection()) {
          DeleteSelection();
          return;
        }
      } else if (ctrl && key == "A") {
        if (CanSelectAll()) {
          SelectAll();
          return;
        }
      } else if (key == "ESCAPE") {
        if (CanStopCommand()) {
          StopCommand();
          return;
        }
      } else if (key == "ARROWUP") {
        if (diagram.AllowVerticalScroll) {
          // Ctrl scrolls by a pixel step and no modifier scrolls by a line step; when scrolling in
          // that direction is not allowed, the branch falls through without returning.
          if (ctrl)
            diagram.Scroll("pixel", "up");
          else
            diagram.Scroll("line", "up");
          return;
        }
      } else if (key == "ARROWDOWN") {
        if (diagram.AllowVerticalScroll) {
          if (ctrl)
            diagram.Scroll("pixel", "down");
          else
            diagram.Scroll("line", "down");
          return;
        }
      } else if (key == "ARROWLEFT") {
        if (diagram.AllowHorizontalScroll) {
          if (ctrl)
            diagram.Scroll("pixel", "left");
          else
            diagram.Scroll("line", "left");
          return;
        }
      } else if (key == "ARROWRIGHT") {
        if (diagram.AllowHorizontalScroll) {
          if (ctrl)
            diagram.Scroll("pixel", "right");
          else
            diagram.Scroll("line", "right");
          return;
        }
      } else if (key == "PAGEUP") {
        // Shift turns Page Up/Down into a horizontal page scroll; if horizontal scrolling is not
        // allowed, it falls back to a vertical page scroll.
        if (shift && diagram.AllowHorizontalScroll) {
          diagram.Scroll("page", "left");
          return;
        } else if (diagram.AllowVerticalScroll) {
          diagram.Scroll("page", "up");
          return;
        }
      } else if (key == "PAGEDOWN") {
        if (shift && diagram.AllowHorizontalScroll) {
          diagram.Scroll("page", "right");
          return;
        } else if (diagram.AllowVerticalScroll) {
          diagram.Scroll("page", "down");
          return;
        }
      } else if (key == "HOME") {
          // Ctrl+Home/End go to the top or bottom of the document, and plain Home/End go to the
          // left or right edge.
          if (ctrl && diagram.AllowVerticalScroll) {
            diagram.Scroll("document", "up");
          return;
          } else if (!ctrl && diagram.AllowHorizontalScroll) {
            diagram.Scroll("document", "left");
          return;
          }
      } else if (key == "END") {
        if (ctrl && diagram.AllowVerticalScroll) {
          diagram.Scroll("document", "down");
          return;
        } else if (!ctrl && diagram.AllowHorizontalScroll) {
            diagram.Scroll("document", "right");
          return;
        }
      } else if (key == " ") {
        if (CanScrollToPart()) {
          ScrollToPart();
          return;
        }
      } else if (key == "-") {
        if (CanDecreaseZoom()) {
          DecreaseZoom();
          return;
        }
      } else if (key == "+") {
        if (CanIncreaseZoom()) {
          IncreaseZoom();
          return;
        }
      } else if (ctrl && key == "0") {
        if (CanResetZoom()) {
          ResetZoom();
          return;
        }
      } else if (shift && key == "Z") {
        if (CanZoomToFit()) {
          ZoomToFit();
          return;
        }
      } else if (ctrl && !shift && key == "G") {
        if (CanGroupSelection()) {
          GroupSelection();
          return;
        }
      } else if (ctrl && shift && key == "G") {
        if (CanUngroupSelection()) {
          UngroupSelection();
          return;
        }
      } else if (key == "F2") {
        if (CanEditTextBlock()) {
          EditTextBlock();
          return;
        }
      } else if (key == "APPS") {
        if (CanShowContextMenu()) {
          ShowContextMenu();
          return;
        }
      } else {
        // Only keys that match no branch are marked to bubble; a recognized key whose predicate
        // fails is swallowed without bubbling.
        evt.Bubbles = true;
      }
    }

    /// <summary>
    /// Call <see cref="DoKeyUp" /> to invoke a command as a result of a key being released.
    /// </summary>
    /// <remarks>
    /// This method sets the last InputEvent's Bubbles flag to true in order to allow other
    /// key event handlers to work on this event.  The default does no command processing.
    /// </remarks>
    public virtual void DoKeyUp() {
      // Key-up runs no command and always passes the event on to other handlers.
      Diagram.LastInput.Bubbles = true;
    }

    /// <summary>
    /// This command stops a tool by running the current tool's <see cref="Tool.DoCancel" />.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Typically this method is invoked by the "Escape" key code.
    /// </para>
    /// <para>
    /// If the diagram's current tool is the <see cref="ToolManager" /> and selection is allowed,
    /// this calls <see cref="Diagram.ClearSelection" />.
    /// The current tool is then stopped with <see cref="Tool.DoCancel" />.
    /// </para>
    /// </remarks>
    /// <seealso cref="Diagram.CurrentTool" />
    public virtual void StopCommand() {
      var diagram = Diagram;
      var tool = diagram.CurrentTool;
      // Selection is cleared only when no specialized tool is running, so Escape first cancels an
      // active tool without losing the selection.
      if (tool is ToolManager && diagram.AllowSelect) {
        diagram.ClearSelection(false);
      }
      if (tool != null) {
        tool.DoCancel();
      }
    }

    /// <summary>
    /// This predicate should return true before <see cref="StopCommand"/> is allowed.
    /// </summary>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanStopCommand() {
      return true;
    }

    /// <summary>
    /// This command selects all of the selectable parts, nodes and links in the Diagram,
    /// when that is allowed.
    /// </summary>
    /// <remarks>
    /// Typically this method is invoked by the "Control-A" key code.
    /// It is a no-op unless the state of <see cref="CanSelectAll" /> is true.
    /// </remarks>
    public virtual void SelectAll() {
      var diagram = Diagram;
      // Parts, Nodes and Links are walked separately; any object met twice is only set selected
      // again, which has no further effect.
      diagram.InvalidateDraw();
      try {
        diagram.CurrentCursor = "wait";
        diagram.RaiseChangingSelection(diagram.Selection, null);
        foreach (var p in diagram.Parts) {
          // Parts on temporary layers, such as adornments, are skipped even when they are
          // selectable.
          if (p.CanSelect() && !p.Layer.IsTemporary) p.IsSelected = true;
        }
        foreach (var n in diagram.Nodes) {
          if (n.CanSelect() && !n.Layer.IsTemporary) n.IsSelected = true;
        }
        foreach (var l in diagram.Links) {
          if (l.CanSelect() && !l.Layer.IsTemporary) l.IsSelected = true;
        }
      } finally {
        // Raised in finally so that every ChangingSelection is matched by a ChangedSelection and
        // the cursor is restored even if selecting throws.
        diagram.RaiseChangedSelection(diagram.Selection, null);
        diagram.CurrentCursor = "";
      }
    }

    /// <summary>
    /// This predicate should return true before <see cref="SelectAll" /> is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this returns true if the Diagram allows selection.
    /// </para>
    /// </remarks>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanSelectAll() {
      var diagram = Diagram;
      if (!diagram.AllowSelect) return false;
      return true;
    }

    /// <summary>
    /// This command deletes the selected objects, when that is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Typically this method is invoked by the "Delete" or "Backspace" key code
    /// from <see cref="DoKeyDown" />.
    /// It is a no-op unless the state of <see cref="CanDeleteSelection" /> is true.
    /// </para>
    /// <para>
    /// This method creates a <see cref="Transaction" /> whose tname is "Delete", then calls
    /// <see cref="Diagram.RaiseSelectionDeleting" />, then <see cref="Diagram.RemoveParts" />
    /// on the resulting of collection of selected parts and their related objects,
    /// then finally <see cref="Diagram.RaiseSelectionDeleted" /> before ending its transaction.
    /// </para>
    /// <para>
    /// Setting the <see cref="DeletesConnectedLinks" /> property determines whether
    /// the operation will also include any <see cref="Link" />s connected to
    /// any of the selected <see cref="Node" />s.  Setting the <see cref="DeletesTree" />
    /// property determines whether it will also include any nodes in the
    /// spanning tree, which is defined by links that connect nodes and that go
    /// in the same direction as the arrowheads.
    /// </para>
    /// </remarks>
    public virtual void DeleteSelection() {
      var diagram = Diagram;
      try {
        diagram.CurrentCursor = "wait";
        // ChangingSelection is raised before the transaction starts and ChangedSelection after it
        // commits, so listeners see the selection bracketed around the whole delete.
        diagram.RaiseChangingSelection(diagram.Selection, null);
        diagram.StartTransaction("Delete");
        diagram.RaiseSelectionDeleting(diagram.Selection, null);

        // first gather a collection of all of the parts to delete
        var coll = new HashSet<Part>();
        foreach (var p in diagram.Selection) {
          // Depth int.MaxValue follows the whole spanning tree and depth 0 takes only the part
          // itself; the HashSet merges parts reached from several selected roots, and parts whose
          // CanDelete is false are left out.
          Part.GatherCollection(coll, p, true, (DeletesTree ? int.MaxValue : 0), DeletesConnectedLinks ? null : false, x => { return x.CanDelete(); });
        }

        // then iterate over all the parts to delete and delete them!
        diagram.RemoveParts(coll, true);

        // Receives the gathered set, which may be larger than the original selection because of
        // connected links or tree nodes.
        diagram.RaiseSelectionDeleted(coll, null);
      } finally {
        // Commit is in finally so the "Delete" transaction is always closed, even when removal
        // throws.
        diagram.CommitTransaction("Delete");
        diagram.RaiseChangedSelection(diagram.Selection, null);
        diagram.CurrentCursor = "";
      }
    }

    /// <summary>
    /// This predicate should return true before <see cref="DeleteSelection"/> is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this requires that
    /// the diagram not be <see cref="IDiagram.IsReadOnly" /> nor <see cref="IDiagram.IsModelReadOnly" />,
    /// that the diagram <see cref="IDiagram.AllowDelete" />,
    /// and that there are selected <see cref="IDiagram.Selection" /> elements.
    /// </para>
    /// </remarks>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanDeleteSelection() {
      var diagram = Diagram;
      if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
      if (!diagram.AllowDelete) return false;
      if (diagram.Selection.Count == 0) return false;
      return true;
    }

    /// <summary>
    /// This command copies the selected objects to the <see cref="Diagram.Clipboard" />
    /// using <see cref="CopyToClipboard" /> when that is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Typically this method is invoked by the "Control-C" or "Control-Insert" key code.
    /// It is a no-op unless the state of <see cref="CanCopySelection" /> is true.
    /// </para>
    /// <para>
    /// Setting the <see cref="CopiesConnectedLinks" /> property determines whether
    /// the operation will also include any <see cref="Link" />s connected to
    /// any of the selected <see cref="Node" />s.  Setting the <see cref="CopiesTree" />
    /// property determines whether it will also include any nodes in the
    /// spanning tree, which is defined by links that connect nodes and that go
    /// in the same direction as the arrowheads.
    /// </para>
    /// </remarks>
    public virtual void CopySelection() {
      var diagram = Diagram;
      var coll = new HashSet<Part>();
      foreach (var p in diagram.Selection) {
        // Uses the same gathering rules as DeleteSelection but with the copy flags and CanCopy, so
        // a cut may copy a different set than it deletes.
        Part.GatherCollection(coll, p, true, (CopiesTree ? int.MaxValue : 0), CopiesConnectedLinks, x => x.CanCopy());
      }
      CopyToClipboard(coll);
    }

    /// <summary>
    /// This predicate should return true before <see cref="CopySelection"/> is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this requires that the <see cref="IDiagram.AllowCopy" /> and <see cref="IDiagram.AllowClipboard" />
    /// properties be true and that there be selected <see cref="IDiagram.Selection" /> elements.
    /// </para>
    /// </remarks>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanCopySelection() {
      var diagram = Diagram;
      if (!diagram.AllowCopy || !diagram.AllowClipboard) return false;
      if (diagram.Selection.Count == 0) return false;
      return true;
    }

    /// <summary>
    /// This command copies the selected objects to the <see cref="Diagram.Clipboard" />
    /// using <see cref="CopyToClipboard" /> and then deletes them using
    /// <see cref="DeleteSelection" /> when that is all allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// It is a no-op unless the state of <see cref="CanCutSelection" /> is true.
    /// </para>
    /// </remarks>
    public virtual void CutSelection() {
      // Copy runs first, while the selected parts still exist; DeleteSelection then removes them
      // and any tree or link parts its own flags gather.
      CopySelection();
      DeleteSelection();
    }

    /// <summary>
    /// This predicate should return true before <see cref="CutSelection"/> is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this requires that
    /// the diagram not be <see cref="IDiagram.IsReadOnly" /> nor <see cref="IDiagram.IsModelReadOnly" />,
    /// that copying, deleting and the clipboard be allowed, and that there be selected elements.
    /// </para>
    /// </remarks>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual  bool CanCutSelection() {
      var diagram = Diagram;
      if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
      if (!diagram.AllowCopy || !diagram.AllowDelete || !diagram.AllowClipboard) return false;
      if (diagram.Selection.Count == 0) return false;
      return true;
    }

    /// <summary>
    /// Copy a collection of parts and their data to the <see cref="Diagram.Clipboard" />.
    /// </summary>
    /// <param name="coll">collection of <see cref="Part" />s</param>
    /// <remarks>
    /// <para>
    /// This method calls <see cref="Diagram.CopyParts" /> to copy the parts, using
    /// the value of <see cref="CopiesParentKey" /> and <see cref="CopiesGroupKey" />
    /// to temporarily set the corresponding model properties.
    /// If <paramref name="coll" /> is null the <see cref="Diagram.Clipboard" />
    /// is cleared.
    /// </para>
    /// </remarks>
    public virtual void CopyToClipboard(IEnumerable<Part>? coll) {
      var diagram = Diagram;
      List<Part>? copy = null;
      // A null collection empties the clipboard and sets its format to empty; ClipboardChanged is
      // still raised below with a null copy.
      if (coll == null) {
        Diagram._ClipboardParts = null;
        Diagram._ClipboardFormat = "";
      } else {
        var model = diagram.Model;
        var oldtreeparentkeyofnodedata = false;
        var oldgroupkeyofnodedata = false;
        IDictionary<Part, Part> copyparts = new Dictionary<Part, Part>();
        // The model's copy flags are overridden only for the duration of CopyParts and restored in
        // finally, so the model's own settings survive an exception.
        try {
          if (model is ITreeModel tModel) {
            oldtreeparentkeyofnodedata = tModel.CopiesParentKeyOfNodeData;
            tModel.CopiesParentKeyOfNodeData = CopiesParentKey;
          }
          if (model is IGroupModel gModel) {
            oldgroupkeyofnodedata = gModel.CopiesGroupKeyOfNodeData;
            gModel.CopiesGroupKeyOfNodeData = CopiesGroupKey;
          }
          // With a null target, the copies are not added to any diagram; the clipboard holds
          // detached copies.
          copyparts = diagram.CopyParts(coll, null, true); // still may not be all of the data
        } finally {
          if (model is ITreeModel tModel) tModel.CopiesParentKeyOfNodeData = oldtreeparentkeyofnodedata;
          if (model is IGroupModel gModel) gModel.CopiesGroupKeyOfNodeData = oldgroupkeyofnodedata;
          // Runs even when CopyParts throws, leaving the clipboard as an empty list with the
          // current format rather than its previous contents.
          copy = new List<Part>(copyparts.Values);
          Diagram._ClipboardParts = copy;
          // The data format is recorded so that a paste into a model with a different format is
          // refused.
          Diagram._ClipboardFormat = diagram.Model.DataFormat;
        }
      }
      diagram.RaiseClipboardChanged(copy, null);
    }

    /// <summary>
    /// Copy a collection of <see cref="Part" /> objects and their data from the <see cref="Diagram.Clipboard" />.
    /// </summary>
    /// <remarks>
    /// <para>
    /// All of the parts in the Diagram.Clipboard are copied, and the copies returned.
    /// If a copy has no real <see cref="Part.Location" />, it gets the original's location,
    /// or else the original's <see cref="Part.Position" />.
    /// </para>
    /// </remarks>
    /// <returns>A <see cref="IReadOnlyCollection{Part}" />.</returns>
    public virtual IReadOnlyCollection<Part> PasteFromClipboard() {
      var coll = new HashSet<Part>();
      // The clipboard is static on Diagram, so copies made in one diagram can be pasted into
      // another whose model has the same DataFormat.
      var clip = Diagram._ClipboardParts;
      if (clip == null) return coll;

      var diagram = Diagram;
      // A format mismatch yields an empty result rather than an error.
      if (Diagram._ClipboardFormat != diagram.Model.DataFormat) return coll;

      var model = diagram.Model;
      var oldtreeparentkeyofnodedata = false;
      var oldgroupkeyofnodedata = false;
      IDictionary<Part, Part> copyparts = new Dictionary<Part, Part>();
      // Uses the same save, override and restore of the model flags as CopyToClipboard, so copy
      // and paste treat parent and group keys alike.
      try {
        if (model is ITreeModel tModel) {
          oldtreeparentkeyofnodedata = tModel.CopiesParentKeyOfNodeData;
          tModel.CopiesParentKeyOfNodeData = CopiesParentKey;
        }
        if (model is IGroupModel gModel) {
          oldgroupkeyofnodedata = gModel.CopiesGroupKeyOfNodeData;
          gModel.CopiesGroupKeyOfNodeData = CopiesGroupKey;
        }
        // Copies the clipboard parts into this diagram, so each paste creates fresh parts and the
        // clipboard can be pasted repeatedly.
        copyparts = diagram.CopyParts(clip, diagram, false); // still may not be all of the data
      } finally {
        if (model is ITreeModel tModel) tModel.CopiesParentKeyOfNodeData = oldtreeparentkeyofnodedata;
        if (model is IGroupModel gModel) gModel.CopiesGroupKeyOfNodeData = oldgroupkeyofnodedata;
        foreach (KeyValuePair<Part, Part> item in copyparts) {
          var copy = item.Value;
          var orig = item.Key;
          // An explicit copy Location wins; otherwise the original Location is used, and the
          // original Position is used only if the copy has neither.
          if (!copy.Location.IsReal()) {
            if (orig.Location.IsReal()) {
              copy.Location = orig.Location;
            } else if (!copy.Position.IsReal()) {
              if (orig.Position.IsReal()) {
                copy.Position = orig.Position;
              }
            }
          }
          coll.Add(copy);
        }
      }
      return coll;
    }

    /// <summary>
    /// This command copies the objects in the <see cref="Diagram.Clipboard" />
    /// when that is allowed.
    /// </summary>
    /// <param name="pos">a position in document coordinates</param>
    /// <remarks>
    /// <para>
    /// Typically this method is invoked by the "Control-V" or "Shift-Insert" key code.
    /// It is a no-op unless the state of <see cref="CanPasteSelection" /> is true.
    /// </para>
    /// <para>
    /// This method creates a <see cref="Transaction" /> whose tname is "Paste",
    /// then copies the parts from the clipboard using <see cref="PasteFromClipboard" />.
    /// If a position is given, the transaction includes moving
    /// the copies so that the center of the copied objects is at the
    /// specified <paramref name="pos" />, retaining their relative positions.
    /// Finally <see cref="Diagram.RaiseClipboardPasted" /> is called before the
    /// transaction is ended.
    /// This method also changes the selection to be only the newly copied objects.
    /// </para>
    /// </remarks>
    public virtual void PasteSelection(Northwoods.Go.Point? pos = null) {
      var diagram = Diagram;
      try {
        diagram.CurrentCursor = "wait";
        diagram.RaiseChangingSelection(diagram.Selection, null);
        diagram.StartTransaction("Paste");
        var coll = PasteFromClipboard();
        // The selection is cleared only if something was pasted, so an empty paste keeps the
        // existing selection.
        if (coll.Count > 0) diagram.ClearSelection(true);
        foreach (var p in coll) {
          p.IsSelected = true;
        }
        if (pos != null) {
          Point ppos = pos.Value;
          // After the loop above the selection is exactly the pasted parts, so these bounds
          // enclose only the new copies.
          var r = diagram.ComputePartsBounds(diagram.Selection, false);
          if (r.IsReal()) {
            // The effective collection adds group members and similar dependents, so they move
            // along with the pasted parts.
            var eff = ComputeEffectiveCollection(diagram.Selection, diagram._DefaultDragOptions);
            // Offset moves the center of the bounds onto pos; for example a center of (100,50) and
            // pos (300,200) move everything by (200,150), keeping relative positions.
            diagram.MoveParts2(eff, new Point(ppos.X - r.CenterX, ppos.Y - r.CenterY), diagram._DefaultDragOptions, false);
          }
        }
        diagram.RaiseClipboardPasted(coll, null);
      } finally {
        // Commit, selection event and cursor reset all happen in finally, so a failed paste still
        // closes the "Paste" transaction.
        diagram.CommitTransaction("Paste");
        diagram.RaiseChangedSelection(diagram.Selection, null);
        diagram.CurrentCursor = "";
      }
    }

    /// <summary>
    /// This predicate should return true before <see cref="PasteSelection"/> is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this requires that the diagram not be <see cref="IDiagram.IsReadOnly" />
    /// nor <see cref="IDiagram.IsModelReadOnly" />, the <see cref="IDiagram.AllowInsert" /> and
    /// <see cref="IDiagram.AllowClipboard" /> properties be true,
    /// that the <see cref="Diagram.Clipboard" /> not be empty, and that
    /// the <see cref="Diagram.Clipboard" /> data was copied from a diagram
    /// whose <see cref="GraphLinksModel.DataFormat" /> matches this diagram's.
    /// </para>
    /// </remarks>
    /// <param name="pos">a position in document coordinates</param>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanPasteSelection(Northwoods.Go.Point? pos = null) {
      var diagram = Diagram;
      if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
      if (!diagram.AllowInsert || !diagram.AllowClipboard) return false;
      // Both null and an empty clipboard are rejected.
      if (Diagram._ClipboardParts == null || Diagram._ClipboardParts.Count == 0) return false;
      if (Diagram._ClipboardFormat != diagram.Model.DataFormat) return false;
      return true;
    }

    /// <summary>
    /// This command calls <see cref="UndoManager.Undo" />.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Typically this method is invoked by the "Control-Z" or "Alt-Backspace" key code.
    /// It is a no-op unless the state of <see cref="CanUndo" /> is true.
    /// </para>
    /// </remarks>
    public virtual void Undo() {
      Diagram.UndoManager.Undo();
    }

    /// <summary>
    /// This predicate should return true before <see cref="Undo"/> is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this requires that
    /// the diagram not be <see cref="IDiagram.IsReadOnly" /> nor <see cref="IDiagram.IsModelReadOnly" />,
    /// that the <see cref="IDiagram.AllowUndo" /> property be true, and
    /// that <see cref="UndoManager.CanUndo" /> returns true.
    /// </para>
    /// </remarks>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanUndo() {
      var diagram = Diagram;
      if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
      return diagram.AllowUndo && diagram.UndoManager.CanUndo();
    }

    /// <summary>
    /// This command calls <see cref="UndoManager.Redo" />.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Typically this method is invoked by the "Control-Y" or "Alt-Shift-Backspace" key code.
    /// It is a no-op unless the state of <see cref="CanRedo" /> is true.
    /// </para>
    /// </remarks>
    public virtual void Redo() {
      Diagram.UndoManager.Redo();
    }

    /// <summary>
    /// This predicate should return true before <see cref="Redo"/> is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this requires that
    /// the diagram not be <see cref="IDiagram.IsReadOnly" /> nor <see cref="IDiagram.IsModelReadOnly" />,
    /// that the <see cref="IDiagram.AllowUndo" /> property be true, and
    /// that <see cref="UndoManager.CanRedo" /> returns true. 
    /// </para>
    /// </remarks>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanRedo() {
      var diagram = Diagram;
      if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
      return diagram.AllowUndo && diagram.UndoManager.CanRedo();
    }

    /// <summary>
    /// Decrease the scale of the diagram.
    /// </summary>
    /// <param name="factor">a number typically between zero and one</param>
    /// <remarks>
    /// <para>
    /// Typically this method is invoked from the "-" key code.
    /// If -1, the factor defaults to the inverse of <see cref="ZoomFactor" />.
    /// The scale of the diagram is multiplied by the factor.
    /// This method does nothing if the diagram automatically scales or if the new scale
    /// would be outside of <see cref="Diagram.MinScale" /> and <see cref="Diagram.MaxScale" />.
    /// </para>
    /// </remarks>
    public virtual void DecreaseZoom(double factor = -1) {
      // -1 is the marker for "use the default"; with ZoomFactor 1.05 the factor becomes about
      // 0.952, so scale 2.0 becomes about 1.905.
      if (factor == -1)
        factor = 1 / ZoomFactor;
      var diagram = Diagram;
      if (diagram.AutoScale != AutoScale.None) return;
      var newscale = diagram.Scale * factor;
      // An out-of-range result is ignored rather than clamped, so the last step short of MinScale
      // never lands exactly on it.
      if (newscale < diagram.MinScale || newscale > diagram.MaxScale) return;
      diagram.Scale = newscale;
    }

    /// <summary>
    /// This predicate should return true before <see cref="DecreaseZoom"/> is allowed to execute.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this requires that
    /// the diagram's AutoScale be None,
    /// that the resulting new scale be within <see cref="Diagram.MinScale" /> and <see cref="Diagram.MaxScale" />, and
    /// that the diagram <see cref="IDiagram.AllowZoom" />.
    /// </para>
    /// </remarks>
    /// <param name="factor">a number typically between zero and one</param>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanDecreaseZoom(double factor = -1) {
      if (factor == -1)
        factor = 1 / ZoomFactor;
      var diagram = Diagram;
      if (diagram.AutoScale != AutoScale.None) return false;
      // Mirrors the computation in DecreaseZoom so the predicate and the command agree on when a
      // step is possible.
      var newscale = diagram.Scale * factor;
      if (newscale < diagram.MinScale || newscale > diagram.MaxScale) return false;
      return diagram.AllowZoom;
    }

    /// <summary>
    /// Increase the scale of the diagram.
    /// </summary>
    /// <param name="factor">a number typically larger than one</param>
    /// <remarks>
    /// <para>
    /// Typically this method is invoked from the "+" key code.
    /// If -1, the factor defaults to <see cref="ZoomFactor" />.
    /// The scale of the diagram is multiplied by the factor.
    /// This method does nothing if the diagram automatically scales or if the new scale
    /// would be outside of <see cref="Diagram.MinScale" /> and <see cref="Diagram.MaxScale" />.
    /// </para>
    /// </remarks>
    public virtual void IncreaseZoom(double factor = -1) {
      if (factor == -1)
        factor = ZoomFactor;
      var diagram = Diagram;
      if (diagram.AutoScale != AutoScale.None) return;
      // With the default factor 1.05, scale 1.0 becomes 1.05; with MaxScale 1.04 the step is
      // refused and the scale stays 1.0.
      var newscale = diagram.Scale * factor;
      if (newscale < diagram.MinScale || newscale > diagram.MaxScale) return;
      diagram.Scale = newscale;
    }

    /// <summary>
    /// This predicate should return true before <see cref="IncreaseZoom(double)"/> is allowed to execute.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this requires that
    /// the diagram's AutoScale be None,
    /// that the resulting new scale be within <see cref="Diagram.MinScale" /> and <see cref="Diagram.MaxScale" />, and
    /// that the diagram <see cref="IDiagram.AllowZoom" />.
    /// </para>
    /// </remarks>
    /// <param name="factor">a number typically larger than one</param>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanIncreaseZoom(double factor = -1) {
      if (factor == -1)
        factor = ZoomFactor;
      var diagram = Diagram;
      if (diagram.AutoScale != AutoScale.None) return false;
      var newscale = diagram.Scale * factor;
      if (newscale < diagram.MinScale || newscale > diagram.MaxScale) return false;
      return diagram.AllowZoom;
    }

    /// <summary>
    /// Resets the scale of the diagram.
    /// </summary>
    /// <param name="newscale">a number between zero and one, typically 1.0</param>
    /// <remarks>
    /// <para>
    /// Typically this method is invoked from the "Control-0" key code.
    /// This method does nothing the argument's value is less than <see cref="Diagram.MinScale" /> or greater than <see cref="Diagram.MaxScale" />.
    /// The argument defaults to <see cref="Diagram.DefaultScale" />.
    /// </para>
    /// </remarks>
    public virtual void ResetZoom(double newscale = -1) {
      // -1 means "use DefaultScale"; unlike the zoom steps, AutoScale is not checked here.
      if (newscale == -1)
        newscale = Diagram.DefaultScale;
      var diagram = Diagram;
      if (newscale < diagram.MinScale || newscale > diagram.MaxScale) return;
      diagram.Scale = newscale;
    }

    /// <summary>
    /// This predicate should return true before <see cref="ResetZoom(double)"/> is allowed to execute.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this requires that the new scale not be less than <see cref="Diagram.MinScale" />,
    /// that the new scale not be greater than <see cref="Diagram.MaxScale" />, and
    /// that the diagram <see cref="IDiagram.AllowZoom" />.
    /// </para>
    /// <para>
    /// The argument defaults to <see cref="Diagram.DefaultScale" />.
    /// </para>
    /// </remarks>
    /// <param name="newscale">a number between zero and one, typically 1.0</param>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanResetZoom(double newscale = -1) {
      if (newscale == -1)
        newscale = Diagram.DefaultScale;
      var diagram = Diagram;
      if (newscale < diagram.MinScale || newscale > diagram.MaxScale) return false;
      return diagram.AllowZoom;
    }

    /// <summary>
    /// This command calls <see cref="Diagram.ZoomToFit" />.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Typically this method is invoked from the "Shift-Z" key code.
    /// It is a no-op unless the state of <see cref="CanZoomToFit" /> is true.
    /// </para>
    /// <para>
    /// This method stops any current animation, redraws the diagram,
    /// and animates the change made by <see cref="Diagram.ZoomToFit" />.
    /// </para>
    /// </remarks>
    public virtual void ZoomToFit() {
      var diagram = Diagram;
      var animation = diagram.AnimationManager;
      // Any running animation is stopped and the diagram redrawn first, so the animation starts
      // from the current, settled view.
      animation.StopAnimation(false);
      diagram.Redraw();
      // The animation must be prepared before ZoomToFit changes the view so that it can record the
      // starting state and animate to the new one.
      animation.PrepareAutomaticAnimation("Zoom To Fit");
      diagram.ZoomToFit();
      animation.BeginAnimation();
    }

    /// <summary>
    /// This predicate should return true before <see cref="ZoomToFit"/> is allowed to execute.
    /// </summary>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanZoomToFit() {
      var diagram = Diagram;
      return diagram.AllowZoom;
    }

    /// <summary>
    /// Scroll the diagram to bring a <see cref="Part" /> into view.
    /// </summary>
    /// <param name="part">an optional <see cref="Part" /> to bring into view; default is null for automatic selection</param>
    /// <remarks>
    /// <para>
    /// Typically this method is invoked from the "Space" key code.
    /// Pass in a null argument to let this method choose which
    /// Highlighted or Selected <see cref="Part" /> to bring into view.
    /// This method does nothing unless there are highlighted or selected parts.
    /// </para>
    /// <para>
    /// If <see cref="ScrollToPartPause" /> is positive, any collapsed trees or subgraphs
    /// that hide the part are expanded one at a time, pausing between steps.
    /// If it is zero, the part is centered; if the diagram's position did not change,
    /// the animation is stopped.
    /// </para>
    /// </remarks>
    /// <see cref="Diagram.AllowHorizontalScroll" />
    /// <see cref="Diagram.AllowVerticalScroll" />
    public virtual void ScrollToPart(Part? part = null) {
      var diagram = Diagram;
      // Part bounds must be current before they are used for centering or scrolling.
      diagram.EnsureBounds();
      if (part == null) {
        try {
          // Repeated calls with no argument step through the highlighted parts, or else the
          // selection, one part per call.
          if (_ScrollToPartIterator != null) {
            if (_ScrollToPartIterator.MoveNext()) {
              part = _ScrollToPartIterator.Current;
            } else {
              _ScrollToPartIterator = null;
            }
          }
        } catch (Exception) {
          _ScrollToPartIterator = null;
        }
        // Once the iterator is exhausted a new one is created, so after the last part the next
        // call wraps around to the first.
        if (part == null) {
          // Highlighted parts take priority over selected parts.
          if (diagram.Highlighteds.Count > 0) {
            _ScrollToPartIterator = diagram.Highlighteds.GetEnumerator();
          } else if (diagram.Selection.Count > 0) {
            _ScrollToPartIterator = diagram.Selection.GetEnumerator();
          }
          if (_ScrollToPartIterator != null && _ScrollToPartIterator.MoveNext()) {
            part = _ScrollToPartIterator.Current;
          }
        }
      }
      if (part != null) {
        var AM = diagram.AnimationManager;
        AM.PrepareAutomaticAnimation("Scroll To Part");
        var pause = ScrollToPartPause;
        if (pause > 0) {
          // The target part goes in first, and collapsed ancestors are pushed on top of it,
          // outermost last, so they are popped outermost first.
          var show = new Stack<Part>();
          show.Push(part);
          show = FollowCollapsedPart(part, show);
          // A count of 1 means no collapsed tree parent or group hides the part, so it can be
          // centered at once.
          if (show.Count == 1) {
            diagram.StartTransaction("");
            diagram.CenterRect(part.ActualBounds);
            diagram.CommitTransaction("Scroll To Part");
          } else {
            EventHandler<DiagramEvent>? layoutCompleted = null;
            // Each call expands one collapsed ancestor; the LayoutCompleted that follows schedules
            // the next call, so ancestors open one after another.
            void showNext() {
              diagram.StartTransaction("");

              var p = show.Pop();
              // Skips ancestors that are already expanded, which may have happened since the stack
              // was built.
              while (show.Count > 0) {
                Node? n = p as Node;
                if (n == null || !n.IsTreeExpanded) break;
                Group? g = p as Group;
                if (g != null && !g.IsSubGraphExpanded) break;
                p = show.Pop();
              }
              // While more entries remain, scrolls toward the ancestor and expands it; the last
              // entry is the target part, which is centered instead.
              if (show.Count > 0) {
                if (p != null) diagram.ScrollToRect(p.ActualBounds);
                Node? n = p as Node;
                if (n != null && !n.IsTreeExpanded) n.IsTreeExpanded = true;
                Group? g = p as Group;
                if (g != null && !g.IsSubGraphExpanded) g.IsSubGraphExpanded = true;
              } else {
                if (p != null) diagram.CenterRect(p.ActualBounds);
                // The handler removes itself after the final step, so later layouts do not
                // schedule more steps.
                diagram.LayoutCompleted -= layoutCompleted;
              }
              diagram.CommitTransaction("Scroll To Part");
            }
            layoutCompleted = (_a, _e) => {
              // The wait is the animation duration plus the pause; for example a duration of 600
              // and a pause of 200 give 800 ms before the next step.
              Util.SetTimeout(showNext, (int)((AM.IsEnabled ? AM.Duration : 0) + pause), diagram);
            };  // end of LayoutCompleted handler 
            diagram.LayoutCompleted += layoutCompleted;
            // The first step runs immediately; the rest are driven by the LayoutCompleted handler.
            showNext();
          }  // end of else
        } else {
          var oldposition = diagram.Position;
          diagram.CenterRect(part.ActualBounds);
          // If centering did not move the view there is nothing to animate, so the prepared
          // animation is stopped.
          if (oldposition.EqualsApprox(diagram.Position)) {
            AM.StopAnimation(false);
          }
        }  // end of else==(pause==0)
      }
    }

    /// <summary>
    /// Recursively pushes onto found each collapsed tree parent and group that hides part, walking
    /// outward, and returns the same stack.
    /// </summary>
    private Stack<Part> FollowCollapsedPart(Part part, Stack<Part> found) {
      // A visible part needs nothing expanded, which ends the recursion along this path.
      if (part.IsVisible())
        return found;
      // An adornment is hidden when its adorned part is, so the search follows that part.
      if (part is Adornment ad)
        FollowCollapsedPart(ad.AdornedPart!, found);
      else if (part is Link link) {
        var n = link.FromNode;
        if (n != null)
          FollowCollapsedPart(n, found);
        var nn = link.ToNode;
        if (nn != null)
          FollowCollapsedPart(nn, found);
      }
      else {
        if (part is Node node) {
          // A link label node is hidden along with its link.
          var lbl = node.LabeledLink;
          if (lbl != null)
            FollowCollapsedPart(lbl, found);
          var par = node.FindTreeParentNode();
          if (par != null) {
            // A parent that was expanded before and has only been hidden by a higher collapse is
            // not pushed, because it will reappear when that ancestor expands.
            if (!par.IsTreeExpanded && !par.WasTreeExpanded)
              found.Push(par);
            FollowCollapsedPart(par, found);
          }
        }
        // Applies to every non-link part, including nodes, so both tree and group containment are
        // followed.
        var g = part.ContainingGroup;
        if (g != null) {
          if (!g.IsSubGraphExpanded && !g.WasSubGraphExpanded)
            found.Push(g);
          FollowCollapsedPart(g, found);
        }
      }
      return found;
    }

    /// <summary>
    /// This predicate should return true before <see cref="ScrollToPart(Part?)"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this checks that there are either selected or highlighted
    /// elements, and that this diagram allows both horizontal and vertical scrolling.
    /// </para>
    /// </remarks>
    /// <param name="part">an optional <see cref="Part" /> to bring into view; default is null for automatic selection</param>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanScrollToPart(Part? part = null) {
      if (part != null && part == null) return false;
      var diagram = Diagram;
      if (diagram.Selection.Count == 0 && diagram.Highlighteds.Count == 0) return false;
      return diagram.AllowHorizontalScroll && diagram.AllowVerticalScroll;
    }

    /// <summary>
    /// Commands a tree node to collapse its children.
    /// </summary>
    /// <param name="node">the parent tree <see cref="Node" />; if null, all selected parent tree <see cref="Node" />s will be affected</param>
    /// <remarks>
    /// <para>
    /// This method collapses each expanded node, which hides children nodes and
    /// any connecting links.  The "TreeCollapsed" event will be raised.
    /// All of these operations are within a "Collapse Tree" transaction.
    /// </para>
    /// </remarks>
    public virtual void CollapseTree(Node? node = null) {
      var diagram = Diagram;
      var tname = "Collapse Tree";
      try {
        diagram.StartTransaction(tname);
        diagram.AnimationManager.PrepareAutomaticAnimation(tname);
        var coll = new List<Node>();
        // A node that is already collapsed is ignored, and the TreeCollapsed event is still raised
        // with an empty list.
        if (node != null && node.IsTreeExpanded) {
          node.CollapseTree(1);
          coll.Add(node);
        } else if (node == null) {
          foreach (var p in diagram.Selection) {
            if (p is Node n && n.IsTreeExpanded) {
              n.CollapseTree(1);
              coll.Add(n);
            }
          }
        }
        // Raised inside the transaction, so listener changes are part of the same undo step.
        diagram.RaiseTreeCollapsed(coll, null);
      } finally {
        diagram.CommitTransaction(tname);
      }
    }

    /// <summary>
    /// This predicate should return true before <see cref="CollapseTree(Node?)"/> is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this method requires that the diagram not be <see cref="IDiagram.IsReadOnly" />.
    /// If the argument node is null,
    /// it requires that some selected node <see cref="Node.IsTreeExpanded" /> and that it have children.
    /// If the argument is non-null, it requires that the node be <see cref="Node.IsTreeExpanded" />
    /// and have have children.
    /// </para>
    /// </remarks>
    /// <param name="node">the parent tree <see cref="Node" />; if null, all selected parent tree <see cref="Node" />s will be affected</param>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanCollapseTree(Node? node = null) {
      var diagram = Diagram;
      if (diagram.IsReadOnly) return false;
      if (node != null) {
        if (node == null) return false;
        if (!node.IsTreeExpanded) return false;
        // A node with no tree children is not counted, even when it is expanded.
        if (System.Linq.Enumerable.Count(node.FindTreeChildrenLinks()) > 0) return true;
      } else {
        foreach (var p in diagram.Selection) {
          if (p is Node n && n.IsTreeExpanded && System.Linq.Enumerable.Count(n.FindTreeChildrenLinks()) > 0) {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Commands a tree node to expand and show its children.
    /// </summary>
    /// <param name="node">the parent tree <see cref="Node" />; if null, all selected parent tree <see cref="Node" />s will be affected</param>
    /// <remarks>
    /// <para>
    /// This method expands each collapsed node, which shows children nodes and
    /// any connecting links.  The "TreeExpanded" event will be raised.
    /// All of these operations are within a "Expand Tree" transaction.
    /// </para>
    /// </remarks>
    public virtual void ExpandTree(Node? node = null) {
      var diagram = Diagram;
      var tname = "Expand Tree";
      try {
        diagram.StartTransaction(tname);
        diagram.AnimationManager.PrepareAutomaticAnimation(tname);
        var coll = new List<Node>();
        // Only collapsed nodes are expanded and reported; the event is raised even when the list
        // is empty.
        if (node != null && !node.IsTreeExpanded) {
          node.ExpandTree(2);
          coll.Add(node);
        } else if (node == null) {
          foreach (var p in diagram.Selection) {
            if (p is Node n && !n.IsTreeExpanded) {
              n.ExpandTree(2);
              coll.Add(n);
            }
          }
        }
        diagram.RaiseTreeExpanded(coll, null);
      } finally {
        diagram.CommitTransaction(tname);
      }
    }

    /// <summary>
    /// This predicate should return true before <see cref="ExpandTree(Node?)"/> is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this method requires that the diagram not be <see cref="IDiagram.IsReadOnly" />.
    /// If the argument node is null,
    /// it requires that some selected node not be <see cref="Node.IsTreeExpanded" /> and that it have children.
    /// If the argument is non-null, it requires that the node not be <see cref="Node.IsTreeExpanded" />
    /// and have have children.
    /// </para>
    /// </remarks>
    /// <param name="node">the parent tree <see cref="Node" />; if null, all selected parent tree <see cref="Node" />s will be affected</param>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanExpandTree(Node? node = null) {
      var diagram = Diagram;
      if (diagram.IsReadOnly) return false;
      if (node != null) {
        if (node == null) return false;
        if (node.IsTreeExpanded) return false;
        if (System.Linq.Enumerable.Count(node.FindTreeChildrenLinks()) > 0) return true;
      } else {
        foreach (var p in diagram.Selection) {
          if (p is Node n && !n.IsTreeExpanded && System.Linq.Enumerable.Count(n.FindTreeChildrenLinks()) > 0) {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Create a new <see cref="Group" /> containing the selected <see cref="Node" />s.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This method creates a transaction named "Group" and also
    /// raises the events "ChangingSelection", "ChangedSelection", and "SelectionGrouped".
    /// </para>
    /// <para>
    /// This method does nothing unless <see cref="Diagram.Model" /> is an <see cref="IGroupModel" />
    /// and <see cref="ArchetypeGroupData" /> is non-null.
    /// If <see cref="ArchetypeGroupData" /> is a <see cref="Group" />, it is copied and added to the diagram;
    /// otherwise it must be a data object for which <see cref="IGroupModel.IsGroupForData" />
    /// returns true, and it is copied and added to the model.
    /// The new group is placed in the innermost group that contains all of the selected nodes,
    /// and each selected node becomes a member of the new group.
    /// The <see cref="Diagram.Selection" /> collection will have new group as its single element.
    /// </para>
    /// <para>
    /// Each membership is checked with <see cref="IsValidMember" />;
    /// parts that are not valid members are not added to the group.
    /// </para>
    /// </remarks>
    public virtual void GroupSelection() {
      var diagram = Diagram;
      var model = diagram.Model;
      var gmodel = model as IGroupModel;
      if (gmodel == null) return;
      var data = ArchetypeGroupData;
      if (data == null) return;
      // A Group archetype is copied as a part, and any other object must be group node data;
      // anything else is reported and the command does nothing.
      if (!(data is Group) && !gmodel.IsGroupForData(data)) {
        Trace.Error("CommandHandler.ArchetypeGroupData must be either a Group or a data object for which GraphLinksModel.IsGroupForNodeData is true: " + data);
        return;
      }
      Group? group = null;
      try {
        diagram.CurrentCursor = "wait";
        diagram.RaiseChangingSelection(diagram.Selection, null);
        diagram.StartTransaction("Group");
        var lastnode = new List<Part>();
        // Only node-like parts that allow grouping are candidates; links and other parts in the
        // selection are ignored.
        foreach (var p in diagram.Selection) {
          if (p.IsNodeLike() && p.CanGroup()) lastnode.Add(p);
        }
        var selected = new List<Part>();
        // Drops any candidate that is a member of another candidate, so a selected group's members
        // move with it instead of being regrouped on their own.
        foreach (var p in lastnode) {
          var ismember = false;
          foreach (var last in lastnode) {
            if (p.IsMemberOf(last)) {
              ismember = true;
              break;
            }
          }
          if (!ismember) selected.Add(p);
        }
        if (selected.Count > 0) {
          // Starting from the first candidate's group, walks outward until it reaches a group that
          // contains every candidate; if none does, the result is null and the new group stays top
          // level.
          var commongroup = selected.First().ContainingGroup;
          if (commongroup != null) {
            for (; commongroup != null; commongroup = commongroup.ContainingGroup) {
              var isall = false;
              foreach (var n in selected) {
                if (!n.IsMemberOf(commongroup)) {
                  isall = true;
                  break;
                }
              }
              if (!isall) break;
            }
          }
          
          if (data is Group grp) {
            // Bindings are frozen before copying the archetype Group.
            grp.FreezeBindings();
            group = (Group)grp.Copy();
            if (group != null) diagram.Add(group);
          }
          else if (gmodel.IsGroupForData(data)) {
            // Data archetypes are copied through the model, and the Group is then found from the
            // new data, so model and diagram stay in step.
            var copy = model.CopyNodeData(data);
            if (copy != null) {
              model.AddNodeData(copy);
              group = diagram.FindNodeForData(copy) as Group;
            }
          }
          if (group != null) {
            // The new group is nested only if that membership is valid; otherwise it stays top
            // level.
            if (commongroup != null && IsValidMember(commongroup, group)) {
              group.ContainingGroup = commongroup;
            }
            foreach (var part in selected) {
              // Candidates that fail validation keep their current containing group.
              if (IsValidMember(group, part))
                part.ContainingGroup = group;
            }
            diagram.ClearSelection(true);
            group.IsSelected = true;
          }
        }
        // Raised even when nothing was grouped, in which case the group argument is null.
        diagram.RaiseSelectionGrouped(group, null);
      } finally {
        diagram.CommitTransaction("Group");
        diagram.RaiseChangedSelection(diagram.Selection, null);
        diagram.CurrentCursor = "";
      }
    }

    /// <summary>
    /// This predicate should return true before <see cref="GroupSelection"/> is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this checks to make sure the diagram and its model aren't read-only,
    /// that inserting and grouping are allowed, that <see cref="Diagram.Model" />
    /// is an <see cref="IGroupModel" />,
    /// then checks to make sure that there is at least one selected node-like object
    /// capable of being grouped, as determined by <see cref="Part.IsNodeLike" /> and <see cref="Northwoods.Go.Part.CanGroup" />.
    /// This method does not ensure that any of the object can be members of the new group.
    /// </para>
    /// <para>
    /// Further, this method will check to make sure that <see cref="ArchetypeGroupData" />
    /// is non-null.  It doesn't even check to make sure it is a valid data object for a group,
    /// but it is checked in <see cref="GroupSelection" /> if it gets used.
    /// </para>
    /// </remarks>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanGroupSelection() {
      var diagram = Diagram;
      if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
      if (!diagram.AllowInsert || !diagram.AllowGroup) return false;
      if (!(diagram.Model is IGroupModel)) return false;
      if (ArchetypeGroupData == null) return false;
      foreach (var p in diagram.Selection) {
        if (p.IsNodeLike() && p.CanGroup()) return true;
      }
      return false;
    }

    /// <summary>
    /// Determine whether a given <see cref="Part" /> is a valid member of a given <see cref="Group" />.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The predicate will not allow links to be members, nor a group to become a member of itself
    /// or of one of its own members.
    /// It also checks the group's <see cref="Group.MemberValidation" /> predicate if it is not null,
    /// and requires that the group and the part either both have data or both have none.
    /// Finally it checks this object's <see cref="MemberValidation" /> predicate.
    /// Its signature is function(group: Group, part: Part) : bool.
    /// </para>
    /// </remarks>
    /// <param name="group">the <see cref="Group" />; may be null</param>
    /// <param name="part">the member <see cref="Part" />; may be null</param>
    /// <returns>true if the part is a valid member of the given group</returns>
    public virtual bool IsValidMember(Group? group, Part? part) {
      if (part == null) return false;
      // Rejects a group as its own member and a group as a member of its own member, either of
      // which would make the containment a cycle.
      if (group == part) return false;
      if (part is Link) return false;

      if (group != null) {
        if (group == part || group.IsMemberOf(part)) return false;  // would create cycle
        var vmem = group.MemberValidation;
        if (vmem != null && !vmem(group, part)) return false;
        // Both must be data-bound or both unbound, so one containment mechanism covers both.
        if (group.Data == null && part.Data != null) return false;
        if (group.Data != null && part.Data == null) return false;
      }
      var v = MemberValidation;
      // The handler's predicate runs last, so it sees only pairs the group's own checks already
      // accepted.
      return (v == null || v(group, part));
    }

    /// <summary>
    /// This command disperses all of the member parts of each selected group holder.
    /// </summary>
    /// <param name="group">the <see cref="Group" />; if null, all selected <see cref="Group" />s will be affected</param>
    /// <remarks>
    /// <para>
    /// This causes the diagram.model to remove the selected group and disperse its member parts.
    /// This operation is a no-op if there are no selected groups.
    /// </para>
    /// <para>
    /// This creates a <see cref="Transaction" /> whose tname is "Ungroup".
    /// It also calls <see cref="Diagram.RaiseChangingSelection" />, then expands each group's subgraph,
    /// moves its members into the group's containing group, removes the group,
    /// then calls <see cref="Diagram.RaiseSelectionUngrouped" />.
    /// </para>
    /// </remarks>
    public virtual void UngroupSelection(Group? group = null) {
      var diagram = Diagram;
      var model = diagram.Model;
      var gmodel = model as IGroupModel;
      if (gmodel == null) return;
      try {
        diagram.CurrentCursor = "wait";
        diagram.RaiseChangingSelection(diagram.Selection, null);
        diagram.StartTransaction("Ungroup");
        var groups = new List<Group>();
        // An explicit group is ungrouped without its CanUngroup being checked here.
        if (group != null) {
          groups.Add(group);
        }
        else {
          foreach (var p in diagram.Selection) {
            if (p is Group g2 && g2.CanUngroup()) groups.Add(g2);
          }
        }
        var parts = new List<Part>();
        if (groups.Count > 0) {
          diagram.ClearSelection(true);
          foreach (var g in groups) {
            // The subgraph is expanded first, so members hidden by a collapsed group become
            // visible once the group is gone.
            g.ExpandSubGraph();
            var pg = g.ContainingGroup;
            // Members go to the group's containing group; a null key, when there is no containing
            // group or it has no data, makes them top level.
            var pgkey = pg != null && pg.Data != null ? model.GetKeyForNodeData(pg.Data) : null;
            // Membership is snapshotted because reassigning members below changes g.MemberParts
            // while it would be enumerated.
            var members = new List<Part>(g.MemberParts);
            parts.AddRange(members);
            foreach (var part in members) {
              part.IsSelected = true;
              // Links are reselected but not reassigned, since links are not valid members.
              if (!(part is Link)) {
                var data = part.Data;
                // Data-bound members are moved through the model key so the model stays
                // authoritative; unbound members are reassigned directly.
                if (data != null) {
                  gmodel.SetGroupKeyForData(data, pgkey);
                } else {
                  part.ContainingGroup = pg;
                }
              }
            }
            // Removed only after every member has left it, so the members are not removed with it.
            diagram.Remove(g);
          }
        }
        diagram.RaiseSelectionUngrouped(groups, parts);
      } finally {
        diagram.CommitTransaction("Ungroup");
        diagram.RaiseChangedSelection(diagram.Selection, null);
        diagram.CurrentCursor = "";
      }
    }

    /// <summary>
    /// This predicate should return true before <see cref="UngroupSelection(Group?)"/> is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this method requires that the diagram not be <see cref="IDiagram.IsReadOnly" />
    /// nor <see cref="IDiagram.IsModelReadOnly" />, that the <see cref="IDiagram.AllowDelete" /> and <see cref="IDiagram.AllowUngroup" /> be true,
    /// and that the model be an <see cref="IGroupModel" />.
    /// If the argument group is null it requires that some selected group return true for <see cref="Group.CanUngroup" />.
    /// If the argument is non-null, that group must return true for <see cref="Group.CanUngroup" />.
    /// </para>
    /// </remarks>
    /// <param name="group">the <see cref="Group" />; if null, all selected <see cref="Group" />s will be affected</param>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanUngroupSelection(Group? group = null) {
      var diagram = Diagram;
      if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
      if (!diagram.AllowDelete || !diagram.AllowUngroup) return false;
      if ((diagram.Model as IGroupModel) == null) return false;
      if (group != null) {
        if (group == null) return false;
        if (group.CanUngroup()) return true;
      } else {
        foreach (var p in diagram.Selection) {
          if (p is Group g2 && g2.CanUngroup()) return true;
        }
      }
      return false;
    }

    /// <summary>
    /// For each <see cref="Part" /> in the collection, make sure this part's <see cref="Part.ContainingGroup" /> is null.
    /// </summary>
    /// <param name="coll">collection of <see cref="Part" />s</param>
    /// <param name="check">true if checking for validity of adding the part to a null container</param>
    /// <returns>true if all of the parts were valid</returns>
    public virtual bool AddTopLevelParts(IEnumerable<Part> coll, bool check = false) {
      // Only outermost parts are moved; nested members stay inside their own moved groups.
      var parts = Part.FindUnnestedNodes(coll);
      var valid = true;
      foreach (var p in parts) {
        if (p.ContainingGroup != null) {
          // Without check, parts are always detached; with check, parts that fail validation for a
          // null group keep their group and make the result false.
          if (!check || IsValidMember(null, p)) {
            p.ContainingGroup = null;
          } else {
            valid = false;
          }
        }
      }
      return valid;
    }

    /// <summary>
    /// Commands a subgraph group node to collapse its children.
    /// </summary>
    /// <param name="group">the <see cref="Group" />; if null, all selected <see cref="Group" />s will be affected</param>
    /// <remarks>
    /// <para>
    /// This method collapses the subgraph of each expanded group, which hides its members.
    /// </para>
    /// <para>
    /// This creates a <see cref="Transaction" /> whose tname is "Collapse SubGraph".
    /// It also calls <see cref="Diagram.RaiseSubGraphCollapsed" />.
    /// </para>
    /// </remarks>
    public virtual void CollapseSubGraph(Group? group = null) {
      var diagram = Diagram;
      var tname = "Collapse SubGraph";
      try {
        diagram.StartTransaction(tname);
        diagram.AnimationManager.PrepareAutomaticAnimation(tname);
        var coll = new List<Group>();
        // Groups that are already collapsed are skipped, and the event is raised even with an
        // empty list.
        if (group != null && group.IsSubGraphExpanded) {
          group.CollapseSubGraph();
          coll.Add(group);
        } else if (group == null) {
          foreach (var p in diagram.Selection) {
            if (p is Group g && g.IsSubGraphExpanded) {
              g.CollapseSubGraph();
              coll.Add(g);
            }
          }
        }
        diagram.RaiseSubGraphCollapsed(coll, null);
      } finally {
        diagram.CommitTransaction(tname);
      }
    }

    /// <summary>
    /// This predicate should return true before <see cref="CollapseSubGraph(Group?)"/> is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this method requires that
    /// the diagram not be <see cref="IDiagram.IsReadOnly" />.
    /// If the argument group is null it requires that some selected group return true for <see cref="Group.IsSubGraphExpanded" />.
    /// If the argument is non-null, that group must return true for <see cref="Group.IsSubGraphExpanded" />.
    /// </para>
    /// </remarks>
    /// <param name="group">the <see cref="Group" />; if null, all selected <see cref="Group" />s will be affected</param>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanCollapseSubGraph(Group? group = null) {
      var diagram = Diagram;
      if (diagram.IsReadOnly) return false;
      if (group != null) {
        if (group == null) return false;
        if (!group.IsSubGraphExpanded) return false;
        return true;
      } else {
        foreach (var p in diagram.Selection) {
          if (p is Group g && g.IsSubGraphExpanded) return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Commands a subgraph group node to expand and show its children.
    /// </summary>
    /// <param name="group">the <see cref="Group" />; if null, all selected <see cref="Group" />s will be affected</param>
    /// <remarks>
    /// <para>
    /// This method expands the subgraph of each collapsed group, which shows its members.
    /// </para>
    /// <para>
    /// This creates a <see cref="Transaction" /> whose tname is "Expand SubGraph".
    /// It also calls <see cref="Diagram.RaiseSubGraphExpanded" />.
    /// </para>
    /// </remarks>
    public virtual void ExpandSubGraph(Group? group = null) {
      var diagram = Diagram;
      var tname = "Expand SubGraph";
      try {
        diagram.StartTransaction(tname);
        diagram.AnimationManager.PrepareAutomaticAnimation(tname);
        var coll = new List<Group>();
        if (group != null && !group.IsSubGraphExpanded) {
          group.ExpandSubGraph();
          coll.Add(group);
        } else if (group == null) {
          foreach (var p in diagram.Selection) {
            if (p is Group g && !g.IsSubGraphExpanded) {
              g.ExpandSubGraph();
              coll.Add(g);
            }
          }
        }
        diagram.RaiseSubGraphExpanded(coll, null);
      } finally {
        diagram.CommitTransaction(tname);
      }
    }

    /// <summary>
    /// This predicate should return true before <see cref="ExpandSubGraph(Group?)"/> is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this method requires that
    /// the diagram not be <see cref="IDiagram.IsReadOnly" />.
    /// If the argument group is null it requires that some selected group not be <see cref="Group.IsSubGraphExpanded" />.
    /// If the argument is non-null, that group must not be <see cref="Group.IsSubGraphExpanded" />.
    /// </para>
    /// </remarks>
    /// <param name="group">the <see cref="Group" />; if null, all selected <see cref="Group" />s will be affected</param>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanExpandSubGraph(Group? group = null) {
      var diagram = Diagram;
      if (diagram.IsReadOnly) return false;
      if (group != null) {
        if (group == null) return false;
        if (group.IsSubGraphExpanded) return false;
        return true;
      } else {
        foreach (var p in diagram.Selection) {
          if (p is Group g && !g.IsSubGraphExpanded) return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Start editing a <see cref="TextBlock" />.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This method does nothing if the <see cref="ToolManager" /> has no "TextEditing" tool.
    /// If the argument <paramref name="textblock"/> is null,
    /// the first selected <see cref="Part" /> that <see cref="Northwoods.Go.Part.CanEdit" /> gets its
    /// visual tree searched for the first <see cref="TextBlock" /> that is <see cref="TextBlock.Editable" />.
    /// If a text block is found, it is assigned to <see cref="TextEditingTool.TextBlock" />
    /// and the tool becomes the current tool.
    /// </para>
    /// </remarks>
    public virtual void EditTextBlock(TextBlock? textblock = null) {
      var diagram = Diagram;
      var tool = diagram.ToolManager.FindTool("TextEditing") as TextEditingTool;
      if (tool == null) return;
      if (textblock == null) {
        Part? part = null;
        foreach (var p in diagram.Selection) {
          if (p.CanEdit()) { part = p; break; }
        }
        if (part == null) return;
        // Takes the first editable TextBlock in the visual tree of the first editable selected
        // part; other selected parts are not searched.
        textblock = part.FindInVisualTree(x => x is TextBlock { Editable: true }) as TextBlock;
      }
      if (textblock != null) {
        // The current tool is cleared before TextBlock is set, so any running tool stops before
        // the editor is given its target.
        diagram.CurrentTool = null;
        tool.TextBlock = textblock;
        diagram.CurrentTool = tool;
      }
    }

    /// <summary>
    /// This predicate should return true before <see cref="EditTextBlock(TextBlock?)"/> is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this method requires that the diagram not be <see cref="IDiagram.IsReadOnly" /> nor <see cref="IDiagram.IsModelReadOnly" />,
    /// that <see cref="Diagram.AllowTextEdit" /> be true,
    /// and that the <see cref="ToolManager" /> has a "TextEditing" tool.
    /// If the argument text block is not null, it requires that this <see cref="TextBlock" />'s <see cref="Part" /> be <see cref="Northwoods.Go.Part.CanEdit" />.
    /// If the text block argument is null, it requires that some selected part
    /// have some <see cref="TextBlock" /> that is <see cref="TextBlock.Editable" />.
    /// </para>
    /// </remarks>
    /// <param name="textblock">an optional <see cref="TextBlock" />; there will try to be an automatic choice if this is null</param>
    /// <returns>true if the command is allowed; otherwise false.</returns>
    public virtual bool CanEditTextBlock(TextBlock? textblock = null) {
      var diagram = Diagram;
      if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
      if (!diagram.AllowTextEdit) return false;
      if (diagram.ToolManager.FindTool("TextEditing") == null) return false;
      if (textblock != null) {
        if (textblock == null) return false;
        var part = textblock.Part;
        if (part != null && part.CanEdit()) return true;
      } else {
        foreach (var p in diagram.Selection) {
          if (p.CanEdit()) {
            textblock = p.FindInVisualTree(x => x is TextBlock { Editable: true }) as TextBlock;
            if (textblock != null) return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Bring up the context menu on this diagram, on a part, or on a node in a part.
    /// </summary>
    /// <param name="obj">a <see cref="IHasContextMenu" /></param>
    /// <remarks>
    /// <para>
    /// This method does nothing if the <see cref="ToolManager" /> has no "ContextMenu" tool.
    /// </para>
    /// <para>
    /// If the argument is null, this method uses the first selected <see cref="Part" />,
    /// or the <see cref="Diagram" /> if there are no selected parts.
    /// </para>
    /// <para>
    /// Once the appropriate object has been determined, this method gets the <see cref="ContextMenuTool" />
    /// and calls <see cref="ContextMenuTool.FindElementWithContextMenu" /> with that object as the argument.
    /// If there is a non-null result, this method makes the tool the current tool
    /// and calls its <see cref="ContextMenuTool.OpenMenu" />.
    /// </para>
    /// </remarks>
    public virtual void ShowContextMenu(IHasContextMenu? obj = null) {
      var diagram = Diagram;
      var tool = diagram.ToolManager.FindTool("ContextMenu") as ContextMenuTool;
      if (tool == null) return;
      if (obj == null) {
        if (diagram.Selection.Count > 0) {
          // First here means the selection's enumeration order.
          obj = diagram.Selection.First();
        } else {
          obj = diagram;
        }
      }
      var cmd = tool.FindElementWithContextMenu(obj);
      if (cmd != null) {
        var evt = diagram.LastInput;
        Point? p = null;
        var go = cmd as GraphObject;
        if (go != null) {
          // An element's menu is placed at the element's center in document coordinates.
          p = go.GetDocumentPoint(Spot.Center);
        } else if (!diagram.ViewportBounds.Contains(evt.DocumentPoint)) {
          // select the center of the viewport if no object is being pointed at
          var vb = diagram.ViewportBounds;
          // Falls back to the viewport center; for example viewport bounds (0,0,800,600) give
          // (400,300).
          p = new Point(vb.X + vb.Width / 2, vb.Y + vb.Height / 2);
        }
        // The last input event is rewritten to look like a right-click release at p; if no point
        // was chosen, the pointer's own location is kept.
        if (p != null) {
          evt.ViewPoint = diagram.TransformDocToView(p.Value);
          evt.DocumentPoint = p.Value;
          evt.Left = false;
          evt.Right = true;
          evt.Up = true;
        }
        diagram.CurrentTool = tool;
        tool.OpenMenu(false, cmd);
      }
    }

    /// <summary>
    /// This predicate should return true before <see cref="ShowContextMenu(IHasContextMenu?)"/> is allowed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default this method checks to make sure that there is a "ContextMenu" tool.
    /// If the argument is null it checks that the first selected part, or the diagram, has a context menu.
    /// If the argument is non-null it requires that that object have a context menu.
    /// </para>
    /// <para>
    /// The <see cref="ContextMenuTool" /> has the logic to find whether some element has a <see cref="IHasContextMenu.ContextMenu" />.
    /// </para>
    /// </remarks>
    public virtual bool CanShowContextMenu(IHasContextMenu? obj = null) {
      var diagram = Diagram;
      var tool = diagram.ToolManager.FindTool("ContextMenu") as ContextMenuTool;
      if (tool == null) return false;
      if (obj == null) {
        if (diagram.Selection.Count > 0) {
          obj = diagram.Selection.First();
        } else {
          obj = diagram;
        }
      }
      if (tool.FindElementWithContextMenu(obj) == null) return false;
      return true;
    }

    /// <summary>
    /// Gets or sets whether copy operations set the <see cref="Diagram.Clipboard" /> to a non-null collection.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The default value is true.
    /// </para>
    /// </remarks>
    internal bool CopiesClipboardData {
      // Stored and read back here, but not used by the copy methods shown.
      get { return _CopiesClipboardData; }
      set { _CopiesClipboardData = value; }
    }
    /// <summary>
    /// Gets or sets whether copy operations go beyond the <see cref="Diagram.Selection" />
    /// to also include any links connected to selected <see cref="Node" />s.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The default value is true.
    /// </para>
    /// </remarks>
    /// <value>true if links connected to selected nodes are also copied</value>
    public bool CopiesConnectedLinks { get { return _CopiesConnectedLinks; } set { _CopiesConnectedLinks = value; } }

    /// <summary>
    /// Gets or sets whether delete operations go deep to include any links
    /// connected to any of the selected nodes.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The default value is true.
    /// </para>
    /// </remarks>
    /// <value>true if links connected to selected nodes are also deleted</value>
    public bool DeletesConnectedLinks { get { return _DeletesConnectedLinks; } set { _DeletesConnectedLinks = value; } }

    /// <summary>
    /// Gets or sets whether copy operations go beyond the <see cref="Diagram.Selection" /> collection
    /// to also include any nodes in the spanning tree.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The default value is false.
    /// </para>
    /// </remarks>
    /// <value>true if all of a node's descendant nodes would also be copied</value>
    public bool CopiesTree { get { return _CopiesTree; } set { _CopiesTree = value; } }

    /// <summary>
    /// Gets or sets whether delete operations go deep to include any nodes in the
    /// spanning tree.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The default value is false.
    /// </para>
    /// </remarks>
    /// <value>true if all of a node's descendant nodes would also be deleted</value>
    public bool DeletesTree { get { return _DeletesTree; } set { _DeletesTree = value; } }

    /// <summary>
    /// Gets or sets whether copy operations copy the tree parent key of node data.
    /// </summary>
    /// <remarks>
    /// <para>
    /// If <see cref="Diagram.Model" /> is an <see cref="ITreeModel" />, then prior to doing a copy or paste
    /// operation, this command handler sets the model's CopiesParentKeyOfNodeData
    /// property to this <see cref="CopiesParentKey" /> property, and restores it afterwards.
    /// The default value is false.
    /// </para>
    /// </remarks>
    /// <value>true if node data has a reference to its parent node data</value>
    public bool CopiesParentKey { get { return _CopiesParentKey; } set { _CopiesParentKey = value; } }

    /// <summary>
    /// Gets or sets whether copy operations copy the containing group key of node data.
    /// </summary>
    /// <remarks>
    /// <para>
    /// If <see cref="Diagram.Model" /> is an <see cref="IGroupModel" />, then prior to doing a copy or paste
    /// operation, this command handler sets the model's <see cref="IGroupModel.CopiesGroupKeyOfNodeData" />
    /// property to this <see cref="CopiesGroupKey" /> property, and restores it afterwards.
    ///
    /// The default value is false.
    /// </para>
    /// </remarks>
    /// <value>true if node data has a reference to its containing group node data</value>
    public bool CopiesGroupKey { get { return _CopiesGroupKey; } set { _CopiesGroupKey = value; } }

    /// <summary>
    /// Gets or sets the group, or the data of a group node, that will be copied to make a new group.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The default value is null.
    /// If this value is a data object, it is copied with the model's CopyNodeData
    /// and added with AddNodeData, and <see cref="IGroupModel.IsGroupForData" /> must return true for it.
    /// </para>
    /// </remarks>
    /// <value>a <see cref="Group" /> or a node data object</value>
    public object? ArchetypeGroupData { get { return _ArchetypeGroupData; } set { _ArchetypeGroupData = value; } }

    /// <summary>
    /// Gets or sets a function defining whether a given <see cref="Part" /> may be
    /// a member of the being-created <see cref="Group" />.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The default value of a <see cref="CommandHandler.MemberValidation" /> property
    /// of a <see cref="CommandHandler" /> is null.
    /// This can be set to a function with the following signature:
    /// FunctionName(<see cref="Group" />, <see cref="Part" />). The first argument specifies the
    /// <see cref="Group" />, which may be null, and the second the <see cref="Part" />.
    /// The predicate should not modify the Diagram nor any of the objects passed to it.
    /// </para>
    /// </remarks>
    /// <value>A predicate used to determine validity</value>
    public Func<Group, Part, bool>? MemberValidation { get { return _MemberValidation; } set { _MemberValidation = value; } }

    /// <summary>
    /// Gets or sets the multiplicative factor by which increases or decreases to <see cref="Diagram.Scale" />
    /// take place when <see cref="IncreaseZoom"/> and <see cref="DecreaseZoom"/> are called.
    /// </summary>
    /// <value>
    /// The value must be greater than one, and defaults to 1.05 for a 5% increase.
    /// </value>
    public double ZoomFactor {
      get { return _ZoomFactor; }
      set {
        // Invalid values are reported but still stored; the setter does not refuse them.
        if (!Util.IsFinite(value)) Trace.NumberError(value, "ZoomFactor");
        if (!(value > 1)) Trace.Error("ZoomFactor must be larger than 1.0, not: " + value);
        _ZoomFactor = value;
      }
    }

    /// <summary>
    /// Gets or sets how long in milliseconds does scrolling to a <see cref="Part" /> pause per part.
    /// </summary>
    /// <value>
    /// This value must be a non-negative number.
    /// The default value is 200.0.  If the value is zero there will be no pause.
    /// </value>
    internal double ScrollToPartPause {
      get { return _ScrollToPartPause; }
      set {
        // Only non-finite values are reported; negative values are stored, and ScrollToPart treats
        // any value not above zero as no pause.
        if (!Util.IsFinite(value)) Trace.NumberError(value, "ScrollToPartPause");
        _ScrollToPartPause = value;
      }
    }

    /// <summary>
    /// Compute the effective collection of <see cref="Part" />s for dragging.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This method is an expensive operation; you should not see it in code that is executed more than once per mouse event,
    /// certainly not once per mouse-move.
    /// </para>
    /// </remarks>
    /// <param name="parts">the collection of parts from which to compute the effective collection; may be null</param>
    /// <param name="options">optional to specify options; if omitted, this will use the dragging tool's options when it is the current tool, or else the <see cref="CommandHandler.Diagram" />'s <see cref="Diagram.DefaultDragOptions" /></param>
    /// <returns>returns a <see cref="Dictionary{Part,DraggingInfo}" /> holding <see cref="Part" />s mapped to their original locations (<see cref="DraggingInfo" />), or an empty dictionary if there are no parts</returns>
    public virtual IDictionary<Part, DraggingInfo> ComputeEffectiveCollection(IEnumerable<Part>? parts, DraggingOptions? options = null) {
      var diagram = Diagram;
      var tool = diagram.ToolManager.FindTool("Dragging") as DraggingTool;
      // When the dragging tool is running, its own options and state are used for gathering.
      var iscurrent = diagram.CurrentTool == tool;
      if (options == null) options = iscurrent ? tool!.DragOptions : diagram._DefaultDragOptions;
      var coll = new Dictionary<Part, DraggingInfo>();
      if (parts == null) return coll;
      foreach (var p in parts) {
        // Gathers each part together with its dependents, such as group members, mapped to their
        // drag info.
        diagram.GatherMembers(coll, p, iscurrent, options, false);
      }
      var dl = diagram.DraggedLink;
      // When dragging a link, connected links are kept even if their nodes are not moving.
      if (dl != null && options.DragsLink) {  // special behavior when dragging a link
        return coll;
      }
      // A selected link whose from or to node is not also moving is dropped, so it stays attached
      // and reroutes instead of separating from that node.
      foreach (var p in parts) {
        var l = p as Link;
        if (l != null) {
          var frn = l.FromNode;
          if (frn != null && !coll.ContainsKey(frn)) {
            coll.Remove(p);
            continue;
          }
          var ton = l.ToNode;
          if (ton != null && !coll.ContainsKey(ton)) {
            coll.Remove(p);
            continue;
          }
        }
      }
      return coll;
    }
  }
}
