namespace Northwoods.Go.Tools {
  /// <summary>
  /// This predefined tool is a mode in which the user may draw new links to connect nodes.
  /// </summary>
  /// <remarks>
  /// Links can only be drawn between (from-)ports and (to-)ports.
  /// <para>
  /// The new link is added during a transaction named by this tool's Name ("Linking").
  /// </para>
  /// <para>
  /// If you want to configure the properties of links or label nodes when they are created
  /// by this tool, do so by modifying the
  /// <see cref="LinkingTool.ArchetypeLinkData">LinkingTool.ArchetypeLinkData</see> and
  /// <see cref="LinkingTool.ArchetypeLabelNodeData">LinkingTool.ArchetypeLabelNodeData</see> properties.
  /// </para>
  /// <para>
  /// If you need to do "post-processing" on a link that has been created by this tool,
  /// override the <see cref="LinkingTool.InsertLink">LinkingTool.InsertLink</see> method,
  /// call the base method (which calls PartManager.InsertLink)
  /// to do the actual data modification,
  /// and then operate on the resulting link.
  /// </para>
  /// <para>
  /// To validate or verify proposed link connections,
  /// you can set the
  /// <see cref="Node.LinkValidation">Node.LinkValidation</see> predicate
  /// or the <see cref="LinkingBaseTool.LinkValidation">LinkingTool.LinkValidation</see> predicate.
  /// </para>
  /// <para>
  /// To change the kind of link that is created,
  /// set <see cref="LinkingTool.ArchetypeLinkData">LinkingTool.ArchetypeLinkData</see>.
  /// That data may include a category value that will identify what
  /// kind of link template should be used.
  /// That data does not have to have "from" and "to" properties referring to node data;
  /// those values will be linked to the data from the real nodes that are connected.
  /// You may also choose to set ArchetypeLinkData to be a Link instance.
  /// Do not set the temporary link that this tool uses as the ArchetypeLinkData property.
  /// </para>
  /// <para>
  /// Similarly, you may specify the default data for new label nodes by
  /// setting <see cref="LinkingTool.ArchetypeLabelNodeData">LinkingTool.ArchetypeLabelNodeData</see>,
  /// either using a data object or using a Node instance.
  /// </para>
  /// </remarks>
  public class LinkingTool : LinkingBaseTool {
    /// <summary>
    /// Constructs a LinkingTool.
    /// </summary>
    public LinkingTool() : base() {  // call base constructor
      // This Name is also the transaction name and the TransactionResult on success.
      this.Name = "Linking";
      this.ArchetypeLinkData = null;
      this.ArchetypeLabelNodeData = null;
      this.Direction = LinkingDirection.Either;
      this._StartElement = null;
    }

    /// <summary>
    /// Gets or sets the object that is shared by new Link objects.
    /// </summary>
    /// <value>
    /// This defaults to null.
    /// </value>
    /// <remarks>
    /// Please read the introduction to this class
    /// for details on how to control the properties of the created Links.
    /// <para>
    /// This property value may be a Link instance.
    /// </para>
    /// </remarks>
    public object ArchetypeLinkData { get; set; }

    /// <summary>
    /// Gets or sets the object that is shared by new link label Node objects.
    /// </summary>
    /// <value>This defaults to null.</value>
    /// <remarks>
    /// <para>
    /// Please read the introduction to this class
    /// for details on how to control the properties of the created label Nodes.
    /// </para>
    /// <para>
    /// This property value may be a Node instance.
    /// </para>
    /// </remarks>
    public object ArchetypeLabelNodeData { get; set; }

    /// <summary>
    /// Gets or sets the direction value that determines
    /// whether the user may draw the link forwards, backwards, or either way.
    /// </summary>
    /// <value>
    /// <para>
    /// The default value is
    /// <see cref="Northwoods.Go.Tools.LinkingDirection.Either">LinkingDirection.Either</see>,
    /// meaning the user may draw the link forwards or backwards.
    /// </para>
    /// <para>
    /// Setting this property to
    /// <see cref="Northwoods.Go.Tools.LinkingDirection.ForwardsOnly">LinkingDirection.ForwardsOnly</see>
    /// will allow the user to draw links only going forwards,
    /// which is the typical case.
    /// </para>
    /// <para>
    /// Setting this property to
    /// <see cref="Northwoods.Go.Tools.LinkingDirection.BackwardsOnly">LinkingDirection.BackwardsOnly</see>
    /// means that a link is initiated from the "to" port and the mouse-up determines
    /// the link's "from" port.
    /// </para>
    /// </value>
    public LinkingDirection Direction { get; set; }

    private GraphObject _StartElement;
    /// <summary>
    /// Gets or sets the initial object (port) that this tool uses to draw the link.
    /// </summary>
    /// <value>This defaults to null.</value>
    /// <remarks>
    /// DoActivate will find the best port if StartElement is null, but
    /// changing StartElement in DoActivate before calling the base method
    /// (i.e. <c>base.DoActivate()</c>) will make the LinkingTool
    /// start linking at StartElement.
    /// </remarks>
    public GraphObject StartElement {
      get { return this._StartElement; }
      set { this._StartElement = value; }
    }

    /// <summary>
    /// A LinkingTool can start when the diagram is not read-only, AllowLink is true,
    /// the model supports links, the left mouse button is used, and
    /// there is a valid linkable port at the mouse down point.
    /// </summary>
    /// <returns></returns>
    public override bool CanStart() {
      if (!this.IsEnabled) return false;
      var diagram = this.Diagram;
      if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
      if (!diagram.AllowLink) return false;
      // Links can only be created in a model that implements ILinkModel.
      if (!(diagram.Model is Northwoods.Go.Models.ILinkModel)) return false;
      if (!diagram.LastInput.Left) return false;
      // if the diagram's CurrentTool isn't already this tool
      if (diagram.CurrentTool != this) {
        // check that we've moved beyond the drag distance limit
        if (!this.IsBeyondDragSize()) return false;
      }
      // and that there's a valid linkable port there:
      return (this.FindLinkablePort() != null);
    }

    /// <summary>
    /// Find a valid linkable port, depending on the current
    /// <see cref="LinkingTool.Direction">Direction</see> property value.
    /// </summary>
    /// <returns>A valid port in the current direction, or null if there isn't one.</returns>
    /// <remarks>
    /// <para>
    /// This is called by <see cref="DoActivate">DoActivate</see> and by
    ///  <see cref="CanStart">CanStart</see>.
    /// </para>
    /// <para>
    /// If Direction is Either, this function first attempts to find a port in the Forwards direction;
    /// if it fails, it attempts to find a port in the Backwards direction;
    /// if also can't find one, it returns null.
    /// </para>
    /// <para>
    /// Subclasses may override this method to find a port.
    /// It must set <see cref="LinkingBaseTool.IsForwards">IsForwards</see> before returning a valid port.
    /// </para>
    /// </remarks>
    public virtual GraphObject FindLinkablePort() {
      var diagram = this.Diagram;
      var elt = this.StartElement;
      // Without a StartElement, the search starts at the element under the first mouse-down point,
      // not the current point.
      if (elt == null) elt = diagram.FindElementAt(diagram.FirstInput.DocumentPoint);
      if (elt == null) return null;
      var node = elt.Part as/*?*/Node;
      if (node == null) return null;
      var dir = this.Direction;
      if (dir == LinkingDirection.Either || dir == LinkingDirection.ForwardsOnly) {
        // Forwards drawing starts at a from-port, so the from-side linkable flags are checked.
        var port = this.FindValidLinkablePort(elt, false);
        if (port != null) {
          this.IsForwards = true;
          return port;
        } else if (this.StartElement == node) {  // so that you can use the node as a port
          var p = node.Port;
          if (this.FindValidLinkablePort(p, false) != null) {
            this.IsForwards = true;
            return p;
          }
        }
      }
      // Tried only after forwards fails, so with Either a port that can both send and receive
      // always starts forwards.
      if (dir == LinkingDirection.Either || dir == LinkingDirection.BackwardsOnly) {
        // Backwards drawing starts at a to-port, so the to-side linkable flags are checked.
        var port = this.FindValidLinkablePort(elt, true);
        if (port != null) {
          this.IsForwards = false;
          return port;
        } else if (this.StartElement == node) {  // so that you can use the node as a port
          var p = node.Port;
          if (this.FindValidLinkablePort(p, true) != null) {
            this.IsForwards = false;
            return p;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Start drawing a new link.
    /// </summary>
    public override void DoActivate() {
      var diagram = this.Diagram;
      // determine the port object
      var port = this.FindLinkablePort();
      // The port is looked up again because the start conditions may have changed since CanStart.
      if (port == null) {
        this.StopTool();
        return;
      }
      // The transaction starts only once a port is found; DoDeactivate stops it.
      this.StartTransaction(this.Name);

      // set properties of the temporary geometries and nodes
      diagram.IsMouseCaptured = true;
      diagram.CurrentCursor = this.LinkingCursor;
      if (this.IsForwards) {
        // The end being dragged is placed at the mouse, and the fixed end copies the real port so
        // the link starts exactly at it.
        if (this.TemporaryToNode != null) this.TemporaryToNode.Location = diagram.LastInput.DocumentPoint;
        this.OriginalFromPort = port;
        var fromnode = this.OriginalFromPort.Part as/*?*/Node;
        if (fromnode != null)
          this.OriginalFromNode = fromnode;
        this.CopyPortProperties(this.OriginalFromNode, this.OriginalFromPort, this.TemporaryFromNode, this.TemporaryFromPort, /*toend:*/false);
      } else {
        if (this.TemporaryFromNode != null) this.TemporaryFromNode.Location = diagram.LastInput.DocumentPoint;
        this.OriginalToPort = port;
        var tonode = this.OriginalToPort.Part as/*?*/Node;
        if (tonode != null)
          this.OriginalToNode = tonode;
        this.CopyPortProperties(this.OriginalToNode, this.OriginalToPort, this.TemporaryToNode, this.TemporaryToPort, /*toend:*/true);
      }

      // add temporary geometry to the Diagram
      diagram.Add(this.TemporaryFromNode);
      if (this.TemporaryFromNode != null) this.TemporaryFromNode.EnsureBounds();
      diagram.Add(this.TemporaryToNode);
      if (this.TemporaryToNode != null) this.TemporaryToNode.EnsureBounds();
      var templink = this.TemporaryLink;
      if (templink != null) {
        if (this.TemporaryFromNode != null) templink.FromNode = this.TemporaryFromNode;
        if (this.TemporaryToNode != null) templink.ToNode = this.TemporaryToNode;
        // The temporary link's tree flag matches the link to be created, which IsValidCycle relies
        // on for tree modes.
        templink.IsTreeLink = this.IsNewTreeLink();
        templink.InvalidateRoute();
        diagram.Add(templink);
      }

      // waiting for mouse up
      this.IsActive = true;
    }

    /// <summary>
    /// Remove the temporary link and nodes, release the mouse, and stop the transaction.
    /// </summary>
    public override void DoDeactivate() {
      this.IsActive = false;
      var diagram = this.Diagram;
      // The temporary parts are removed but kept for the next drag.
      diagram.Remove(this.TemporaryLink);
      diagram.Remove(this.TemporaryFromNode);
      diagram.Remove(this.TemporaryToNode);
      diagram.IsMouseCaptured = false;
      diagram.CurrentCursor = "";
      this.StopTransaction();
    }

    /// <summary>
    /// Clears the original nodes and ports, the target port, and StartElement.
    /// </summary>
    /// <exclude/>
    [Undocumented]
    public override void DoStop() {
      base.DoStop();
      // StartElement applies to one drag only.
      this.StartElement = null;
    }

    /// <summary>
    /// If this tool is active (<see cref="Tool.IsActive">IsActive</see> is true), try to make a new link.
    /// </summary>
    public override void DoMouseUp() {
      if (this.IsActive) {
        var diagram = this.Diagram;
        this.TransactionResult = null;
        var fromnode = default(Node);
        var fromport = default(GraphObject);
        var tonode = default(Node);
        var toport = default(GraphObject);
        var newlink = default(Link);
        try {
          // The target is looked up again at the mouse-up point instead of reusing the last move's
          // result.
          this.TargetPort = this.FindTargetPort(this.IsForwards);
          var port = this.TargetPort;
          var good = port != null;
          if (good && port != null) {
            var node = port.Part as/*?*/Node;
            if (node != null) {
              if (this.IsForwards) {
                if (this.OriginalFromNode != null) {  // but not if the drawing is aborted
                  fromnode = this.OriginalFromNode;
                  fromport = this.OriginalFromPort;
                }
                tonode = node;
                toport = port;
              } else {
                fromnode = node;
                fromport = port;
                if (this.OriginalToNode != null) {  // but not if the drawing is aborted
                  tonode = this.OriginalToNode;
                  toport = this.OriginalToPort;
                }
              }
            }
          } else {
            // Without a target port, a link is created only when unconnected links are allowed,
            // leaving the dragged end with no node.
            if (this.IsForwards) {
              if (this.OriginalFromNode != null && this.IsUnconnectedLinkValid) {
                fromnode = this.OriginalFromNode;
                fromport = this.OriginalFromPort;
              }
            } else {
              if (this.OriginalToNode != null && this.IsUnconnectedLinkValid) {
                tonode = this.OriginalToNode;
                toport = this.OriginalToPort;
              }
            }
          }

          // If both ends are still null, nothing is created and DoNoLink receives the starting
          // end.
          if (fromnode != null || tonode != null) {
            newlink = this.InsertLink(fromnode, fromport, tonode, toport);
            if (newlink != null) {
              if (!good) {
                // With no target port, the free end is placed at the mouse-up point.
                if (this.IsForwards) newlink.DefaultToPoint = diagram.LastInput.DocumentPoint;
                else newlink.DefaultFromPoint = diagram.LastInput.DocumentPoint;
              }
              if (diagram.AllowSelect) {  // select the new Link, deselect the rest
                // The changing event is raised before clearing, and the matching changed event is
                // raised in the finally block after the tool stops.
                diagram.RaiseChangingSelection(diagram.Selection, null);
                diagram.ClearSelection(true);
                newlink.IsSelected = true;  // just this link is now selected
              }
              // Setting TransactionResult marks success; it stays null if no link was inserted.
              this.TransactionResult = this.Name;  // success
              diagram.RaiseLinkDrawn(newlink);
            } else {
              this.DoNoLink(fromnode, fromport, tonode, toport);  // subclasses may override if they wish
            }
          } else {  // link was a "stub"
            if (this.IsForwards) this.DoNoLink(this.OriginalFromNode, this.OriginalFromPort, null, null);
            else this.DoNoLink(null, null, this.OriginalToNode, this.OriginalToPort);
          }
        } finally {
          // StopTool runs even if inserting throws, so the temporary parts are removed and the
          // transaction is ended.
          this.StopTool();
          if (newlink != null && diagram.AllowSelect) {
            diagram.RaiseChangedSelection(diagram.Selection, null);
          }
        }
      }
    }

    private protected bool IsNewTreeLink() {
      var newdata = this.ArchetypeLinkData;
      // With no archetype data, a new link is assumed to be a tree link.
      if (newdata == null) return true;
      var link = newdata as/*?*/Link;
      if (link != null) return link.IsTreeLink;  // maybe explicitly specified a tree link
      var diagram = this.Diagram;
      if (diagram == null) return true;
      var cat = diagram.PartManager.GetLinkCategoryForData(newdata);
      var template = diagram.PartManager.FindLinkTemplateForCategory(cat);
      // A category with no template is also treated as a tree link.
      return template == null || template.IsTreeLink;
    }

    /// <summary>
    /// Create a new link connecting two ports, and return it.
    /// </summary>
    /// <param name="fromnode"></param>
    /// <param name="fromport"></param>
    /// <param name="tonode"></param>
    /// <param name="toport"></param>
    /// <returns>A new <see cref="Link"/>, or null if it could not connect them successfully.</returns>
    /// <remarks>
    /// The default implementation is the same as calling
    /// <see cref="PartManager.InsertLink">PartManager.InsertLink</see>.
    /// </remarks>
    public virtual Link InsertLink(Node fromnode, GraphObject fromport, Node tonode, GraphObject toport) {
      // May return null, which makes DoMouseUp call DoNoLink.
      return this.Diagram.PartManager.InsertLink(fromnode, fromport, tonode, toport);
    }

    /// <summary>
    /// This optional method is called whenever this tool fails to insert a new Link.
    /// </summary>
    /// <remarks>
    /// Subclasses may wish to override this method in order to display some form
    /// of feedback when the user attempts to draw a link where links are not allowed to go.
    /// </remarks>
    public virtual void DoNoLink(Node fromnode, GraphObject fromport, Node tonode, GraphObject toport) { }
  }  // end LinkingTool
}  // end Northwoods.Go.Tools
