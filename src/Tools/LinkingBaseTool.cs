using System;
using System.Collections.Generic;
using System.Linq;
using Northwoods.Go.Models;
namespace Northwoods.Go.Tools {
  /// <summary>
  /// Shared base for tools that drag one end of a link to a port; it owns the temporary link and
  /// port nodes used as feedback and the validity rules for a candidate connection.
  /// </summary>
  public abstract class LinkingBaseTool : Tool {
    public LinkingBaseTool() {
      // Gravity is compared against document-space distances in FindTargetPort, so it does not
      // shrink or grow with the diagram zoom.
      _PortGravity = 100;/*kept in model coordinates*/
      _IsUnconnectedLinkValid = false;
      _Cursor = "pointer";
      // properties of parts used to show feedback for a new link
      // the "Tool" layer is pre-existing and normally not visible
      var templink = new Link();
      var tllinkfromshape = new Shape(); tllinkfromshape.IsPanelMain = true; tllinkfromshape.Stroke = "blue";
      templink.Add(tllinkfromshape);
      var tllinktoshape = new Shape(); tllinktoshape.ToArrow = "Standard"; tllinktoshape.Fill = "blue"; tllinktoshape.Stroke = "blue";
      templink.Add(tllinktoshape);
      // Placing the temporary parts in the "Tool" layer keeps FindElementsNear from returning
      // them, so the moving feedback port can never be chosen as its own target.
      templink.LayerName = "Tool";  // so that it doesn't participate in any Diagram.FindElementsNear searches
      _TemporaryLink = templink;
      var fromnode = new Node();
      // An empty PortId makes this shape the node's default port; the one-unit size is what
      // SetNoTargetPortProperties restores when nothing is targeted.
      var fromshape = new Shape(); fromshape.PortId = ""; fromshape.Figure = "Rectangle"; fromshape.Fill = null; fromshape.Stroke = "magenta"; fromshape.StrokeWidth = 2; fromshape.DesiredSize = Size.OneSize;
      fromnode.Add(fromshape);
      fromnode.Selectable = false;  // conceal temporary nodes
      fromnode.LayerName = "Tool";
      _TemporaryFromNode = fromnode;
      _TemporaryFromPort = fromshape;
      var tonode = new Node();
      var toshape = new Shape(); toshape.PortId = ""; toshape.Figure = "Rectangle"; toshape.Fill = null; toshape.Stroke = "magenta"; toshape.StrokeWidth = 2; toshape.DesiredSize = Size.OneSize;
      tonode.Add(toshape);
      tonode.Selectable = false;  // conceal temporary nodes
      tonode.LayerName = "Tool";
      _TemporaryToNode = tonode;
      _TemporaryToPort = toshape;
      _OriginalLink = null;
      _OriginalFromNode = null;
      _OriginalFromPort = null;
      _OriginalToNode = null;
      _OriginalToPort = null;
      _IsForwards = true;
      // Maps each port already tested to the result of IsValidLink, so a port is validated at most
      // once per drag; DoStop clears it because the answers depend on the original ports of this
      // drag.
      _ValidPortsCache = new Dictionary<GraphObject, bool>();
      _TargetPort = null;
      _LinkValidation = null;
      _PortTargeted = null;
    }

    [Undocumented]
    public override void DoStop() {
      // Everything below describes only the drag that just ended, so it is reset here; the
      // temporary parts are kept and reused by the next drag.
      Diagram.StopAutoScroll();
      OriginalLink = null;
      OriginalFromNode = null;
      OriginalFromPort = null;
      OriginalToNode = null;
      OriginalToPort = null;
      ValidPortsCache.Clear();
      TargetPort = null;
    }

    private double _PortGravity;
    /// <summary>
    /// Gets or sets how close the mouse has to be to a valid port to show it as the target port.
    /// A non-negative number in document units.
    /// The default value is 100.
    /// </summary>
    public double PortGravity {
      get { return this._PortGravity; }
      // Negative values are ignored and the previous gravity is kept; zero is accepted here but
      // FindTargetPort raises it to a small positive radius.
      set { if (value >= 0) this._PortGravity = value; }
    }

    private bool _IsUnconnectedLinkValid;
    /// <summary>
    /// Gets or sets whether links may be dragged from, or to, nothing.
    /// The default value is false.
    /// </summary>
    public bool IsUnconnectedLinkValid {
      get { return this._IsUnconnectedLinkValid; }
      set { this._IsUnconnectedLinkValid = value; }
    }

    private string _Cursor;
    /// <summary>
    /// Gets or sets the Diagram.CurrentCursor value to use while this tool is active.
    /// The default value is "pointer".
    /// </summary>
    public string LinkingCursor {
      get { return this._Cursor; }
      set { this._Cursor = value; }
    }

    private Link _TemporaryLink;
    /// <summary>
    /// Gets or sets a temporary link drawn visually by this tool.
    /// </summary>
    /// <value>This is a <see cref="Northwoods.Go.Link">Link</see>.</value>
    /// <remarks>
    /// When this tool starts it draws this Link in the diagram.
    /// </remarks>
    public Link TemporaryLink {
      get { return this._TemporaryLink; }
      set { this._TemporaryLink = value; }
    }

    private Node _TemporaryFromNode;
    /// <summary>
    /// Gets or sets a temporary node drawn visually by this tool.
    /// </summary>
    /// <value>This is a <see cref="Northwoods.Go.Node">Node</see>.</value>
    public Node TemporaryFromNode {
      get { return this._TemporaryFromNode; }
      // Replacing the node also re-points the port field at the new node's main port, bypassing
      // the TemporaryFromPort setter so no panel element is swapped.
      set { this._TemporaryFromNode = value; if (value != null) this._TemporaryFromPort = value.Port; }
    }

    private GraphObject _TemporaryFromPort;
    /// <summary>
    /// Gets or sets a temporary port object drawn visually by this tool.
    /// </summary>
    /// <value>This is a <see cref="Northwoods.Go.GraphObject">GraphObject</see>.</value>
    /// <remarks>
    /// Usually the port is the main element of the <see cref="TemporaryFromNode">temporary from-Node</see>.
    /// </remarks>
    public GraphObject TemporaryFromPort {
      get { return this._TemporaryFromPort; }
      set {
        // Setting the port swaps the new object into the same panel slot as the old one, so the
        // temporary node shows the new port without a change to its element order.
        if (this._TemporaryFromPort != null) {
          var pan = this._TemporaryFromPort.Panel;
          if (pan != null) {
            // If the old port is not in its panel's element list, the index is -1 and the
            // RemoveAt/InsertAt calls receive that index.
            var idx = pan._Elements.IndexOf(this._TemporaryFromPort);
            pan.RemoveAt(idx);
            pan.InsertAt(idx, value);
          }
        }
        this._TemporaryFromPort = value;
      }
    }

    private Node _TemporaryToNode;
    /// <summary>
    /// Gets or sets a temporary node drawn visually by this tool.
    /// </summary>
    /// <value>This is a <see cref="Northwoods.Go.Node">Node</see>.</value>
    public Node TemporaryToNode {
      get { return this._TemporaryToNode; }
      // Same rule as TemporaryFromNode: the node's main port becomes the to-port without going
      // through the TemporaryToPort setter.
      set { this._TemporaryToNode = value; if (value != null) this._TemporaryToPort = value.Port; }
    }

    private GraphObject _TemporaryToPort;
    /// <summary>
    /// Gets or sets a temporary port object drawn visually by this tool.
    /// </summary>
    /// <value>This is a <see cref="Northwoods.Go.GraphObject">GraphObject</see>.</value>
    /// <remarks>
    /// Usually the port is the main element of the <see cref="TemporaryToNode">temporary to-Node</see>.
    /// </remarks>
    public GraphObject TemporaryToPort {
      get { return this._TemporaryToPort; }
      set {
        // Same slot swap as TemporaryFromPort: the replacement keeps the old port's position
        // within its panel.
        if (this._TemporaryToPort != null) {
          var pan = this._TemporaryToPort.Panel;
          if (pan != null) {
            var idx = pan._Elements.IndexOf(this._TemporaryToPort);
            pan.RemoveAt(idx);
            pan.InsertAt(idx, value);
          }
        }
        this._TemporaryToPort = value;
      }
    }

    private Link _OriginalLink;
    /// <summary>
    /// Gets or sets the original Link when drawing or re-linking from a LinkingTool.
    /// </summary>
    /// <value>This is a <see cref="Northwoods.Go.Link">Link</see> and defaults to null.</value>
    public Link OriginalLink {
      get { return this._OriginalLink; }
      set { this._OriginalLink = value; }
    }

    private Node _OriginalFromNode;
    /// <summary>
    /// Gets or sets the original from-Node when drawing a link from a LinkingTool or re-linking from a RelinkingTool.
    /// </summary>
    /// <value>This is a <see cref="Northwoods.Go.Node">Node</see> and defaults to null.</value>
    public Node OriginalFromNode {
      get { return this._OriginalFromNode; }
      set { this._OriginalFromNode = value; }
    }

    private GraphObject _OriginalFromPort;
    /// <summary>
    /// Gets or sets the original from-port when drawing a link from a LinkingTool or re-linking from a RelinkingTool.
    /// </summary>
    /// <value>This is a <see cref="Northwoods.Go.GraphObject">GraphObject</see> and defaults to null.</value>
    public GraphObject OriginalFromPort {
      get { return this._OriginalFromPort; }
      set { this._OriginalFromPort = value; }
    }

    private Node _OriginalToNode;
    /// <summary>
    /// Gets or sets the original to-Node when drawing a link from a LinkingTool or re-linking from a RelinkingTool.
    /// </summary>
    /// <value>This is a <see cref="Northwoods.Go.Node">Node</see> and defaults to null.</value>
    public Node OriginalToNode {
      get { return this._OriginalToNode; }
      set { this._OriginalToNode = value; }
    }

    private GraphObject _OriginalToPort;
    /// <summary>
    /// Gets or sets the original to-port when drawing a link from a LinkingTool or re-linking from a RelinkingTool.
    /// </summary>
    /// <value>This is a <see cref="Northwoods.Go.GraphObject">GraphObject</see> and defaults to null.</value>
    public GraphObject OriginalToPort {
      get { return this._OriginalToPort; }
      set { this._OriginalToPort = value; }
    }

    private bool _IsForwards;
    /// <summary>
    /// Gets or sets whether this link is being drawn forwards or backwards.
    /// </summary>
    /// <value>The default value is true.</value>
    public bool IsForwards {
      get { return this._IsForwards; }
      set { this._IsForwards = value; }
    }
    
    /// <summary>
    /// Keyed by port object identity; entries are only valid while OriginalFromPort and
    /// OriginalToPort stay the same.
    /// </summary>
    Dictionary<GraphObject, bool> _ValidPortsCache;
    internal Dictionary<GraphObject, bool> ValidPortsCache { get { return this._ValidPortsCache; } }

    private GraphObject _TargetPort;
    /// <summary>
    /// Gets or set the target port while the user is dragging with this tool.
    /// </summary>
    /// <value>This is a <see cref="Northwoods.Go.GraphObject">GraphObject</see> and defaults to null.</value>
    public GraphObject TargetPort {
      get { return this._TargetPort; }
      set { this._TargetPort = value; }
    }

    /// <summary>
    /// Change the temporary Link (or temporary port Node) to share its connecting port's geometry and context.
    /// </summary>
    /// <param name="realnode"></param>
    /// <param name="realport"></param>
    /// <param name="tempnode"></param>
    /// <param name="tempport"></param>
    /// <param name="toend"></param>
    /// <remarks>
    /// This is called during a mouse-move when there is a good target port.
    /// </remarks>
    protected virtual void CopyPortProperties(Node realnode, GraphObject realport, Node tempnode, GraphObject tempport, bool toend) {
      if (realnode == null || realport == null || tempnode == null || tempport == null) return;
      // The temporary port has no scaled container, so the real port's natural size is multiplied
      // by its document scale to match its on-screen size; e.g. a 10x6 port at scale 2 gives a
      // 20x12 temporary port.
      var scale = realport.GetDocumentScale();
      tempport.DesiredSize = new Size(realport.NaturalBounds.Width * scale, realport.NaturalBounds.Height * scale);
      // Only the spot and end-segment length for the end being dragged are copied; the other end
      // of the temporary port keeps its values.
      if (toend) {
        tempport.ToSpot = realport.ToSpot;
        tempport.ToEndSegmentLength = realport.ToEndSegmentLength;
      } else {
        tempport.FromSpot = realport.FromSpot;
        tempport.FromEndSegmentLength = realport.FromEndSegmentLength;
      }
      // Centering the temporary node on the real port's center point makes the two overlap
      // exactly, whatever the temporary port size.
      tempnode.LocationSpot = Spot.Center;
      tempnode.Location = realport.GetDocumentPoint(Spot.Center);
      tempport.Angle = realport.GetDocumentAngle();
      if (PortTargeted != null) PortTargeted(realnode, realport, tempnode, tempport, /*linktoend:*/toend);
    }

    /// <summary>
    /// Change the temporary Link (or temporary port Node) to not have any port.
    /// </summary>
    /// <param name="tempnode"></param>
    /// <param name="tempport"></param>
    /// <param name="toend"></param>
    /// <remarks>
    /// This is called during a mouse-move when there is no target port.
    /// </remarks>
    protected virtual void SetNoTargetPortProperties(Node tempnode, GraphObject tempport, bool toend) {
      if (tempport != null) {
        // With no target, the port shrinks back to one unit with no spots so the link end appears
        // to follow the mouse point.
        tempport.DesiredSize = Size.OneSize;
        tempport.FromSpot = Spot.None;
        tempport.ToSpot = Spot.None;
      }
      if (tempnode != null) {
        tempnode.Location = Diagram.LastInput.DocumentPoint;
      }
      if (PortTargeted != null) PortTargeted(null, null, tempnode, tempport, /*linktoend:*/toend);
    }

    /// <summary>
    /// This is called during a mouse-down, to show the temporary link and/or nodes, but only if this tool is active.
    /// </summary>
    /// <exclude/>
    [Undocumented]
    public override void DoMouseDown() {
      // A mouse-down while already active refreshes the feedback at once instead of waiting for
      // the first move.
      if (IsActive) DoMouseMove();
    }

    // It's all about showing the temporary link and/or nodes as the mouse moves.
    /// <summary>
    /// This is called during mouse-move to show the temporary link and/or nodes.
    /// </summary>
    public override void DoMouseMove() {
      if (IsActive) {
        var diagram = Diagram;
        // The result is stored even when null so that TargetPort always reflects the latest mouse
        // position.
        var newport = FindTargetPort(IsForwards);
        TargetPort = newport;
        // Only ports whose part is a Node are copied; anything else is handled as having no
        // target.
        var p = newport != null ? newport.Part as Node : null;
        if (p != null) {
          if (IsForwards) CopyPortProperties(p, newport, TemporaryToNode, TemporaryToPort, /*toend:*/true);
          else CopyPortProperties(p, newport, TemporaryFromNode, TemporaryFromPort, /*toend:*/false);
        } else {
          if (IsForwards) SetNoTargetPortProperties(TemporaryToNode, TemporaryToPort, /*toend:*/true);
          else SetNoTargetPortProperties(TemporaryFromNode, TemporaryFromPort, /*toend:*/false);
        }

        // Scrolling is attempted only if the diagram allows it in at least one direction.
        if (diagram.AllowHorizontalScroll || diagram.AllowVerticalScroll) {
          // changing the location of the feedback node will cause an autoscroll (per the tool's AutoScroll property)
          diagram.DoAutoScroll(diagram.LastInput.ViewPoint);
        }
      }
    }

    /// <summary>
    /// Find the given element or an ancestor element of it, within a <see cref="Node"/>,
    /// that is a valid linkable port.
    /// </summary>
    /// <param name="obj">A <see cref="GraphObject"/> that might be the desired port.</param>
    /// <param name="toend"></param>
    /// <returns>A <see cref="GraphObject"/> that is a port; may be null if it does not find a valid port.</returns>
    /// <remarks>
    /// <para>
    /// A "valid port" is an object whose ancestor Part is a Node, whose FromLinkable or
    /// ToLinkable property is true, that has a non-null PortId or is the Node itself,
    /// and that passes <see cref="IsValidFrom">IsValidFrom</see> or <see cref="IsValidTo">IsValidTo</see>.
    /// </para>
    /// <para>
    /// Subclasses could override this method to allow ports to be represented by objects that are not in Nodes,
    /// or to restrict which elements can be ports on a node.
    /// </para>
    /// <para>
    /// If this function found a valid port, but it was a port that this tool does not allow to be linked,
    /// this function will continue to look up the visual tree, unless that element's linkable property is explicitly false.
    /// </para>
    /// </remarks>
    /// <exclude/>
    [Undocumented]
    public virtual GraphObject FindValidLinkablePort(GraphObject obj, bool toend) {
      if (obj == null) return null;
      var node = obj.Part as/*?*/Node;
      if (node == null) return null;
      // The walk stops at the first element whose linkable flag is explicitly false, so a
      // non-linkable container hides any linkable ports above it.
      while (obj != null) {  // walk up the visual tree until something is a valid port
        // now check that fromport or toport is really a port and is linkable
        var linkable = toend ? obj.ToLinkable : obj.FromLinkable;  // don't check "linkable != null" because we might find a better port
        if (linkable == true) {
          // A port needs a non-null PortId, except the node itself, which counts as a port without
          // one.
          if (obj.PortId != null || obj is Node) {  // and with a valid PortId
            // A linkable element that fails the link-count check does not stop the search; an
            // ancestor port may still accept the link.
            if (toend ? IsValidTo(node, obj) : IsValidFrom(node, obj)) {  // with ports that support more links
              return obj;
            }
          }
        } else if (linkable == false) {  // due to an explicit false value, prevent link
          return null;
        }
        obj = obj.Panel;
      }
      return null;
    }

    /// <summary>
    /// Choose the best target port for a new link or re-linked connection,
    /// given the mouse point in the diagram and the mouse gravity.
    /// </summary>
    /// <returns>A <see cref="GraphObject"/> that is a port; may be null if it does not find a valid port.</returns>
    /// <remarks>
    /// <para>
    /// For each port found near the mouse point, this calls
    /// <see cref="IsValidLink">IsValidLink</see> to check whether the candidate would-be link would be allowed.
    /// </para>
    /// <para>
    /// If there are several that are valid, choose the one whose center is closest to the mouse point.
    /// </para>
    /// </remarks>
    public virtual GraphObject FindTargetPort(bool toend) {
      var diagram = Diagram;
      var mousepoint = diagram.LastInput.DocumentPoint;
      var gravity = PortGravity;
      // FindElementsNear needs a positive radius, so zero or negative gravity is replaced by 0.1
      // document units.
      if (gravity <= 0) gravity = .1;  // must be positive
      var tool = this;
      // FindValidLinkablePort maps each element near the mouse to its valid port, so the loop only
      // sees ports or nothing for non-ports.
      var ports = diagram.FindElementsNear(mousepoint, gravity, (GraphObject x) => { return tool.FindValidLinkablePort(x, toend); }, null, true, null);
      var closestdist = Double.PositiveInfinity;
      GraphObject closestport = null;
      foreach (var port in ports) {
        var node = port.Part as Node;
        if (node != null) {
          var center = port.GetDocumentPoint(Spot.Center);
          var dx = mousepoint.X - center.X;
          var dy = mousepoint.Y - center.Y;
          // Squared distances are compared to avoid a square root; e.g. a port center 3 right and
          // 4 below the mouse scores 25.
          var dsq = dx * dx + dy * dy;
          // A port is only validated if it would be closer than the current best, so farther ports
          // may never reach IsValidLink.
          if (dsq < closestdist) {
            bool result;
            if (ValidPortsCache.TryGetValue(port, out result)) {
              if (result) {
                closestport = port;
                closestdist = dsq;
              }
            } else {
              // The new port replaces the fixed end of the drag: as the to-end when going
              // forwards, as the from-end when going backwards.
              if ((toend && IsValidLink(OriginalFromNode, OriginalFromPort, node, port)) ||
                  (!toend && IsValidLink(node, port, OriginalToNode, OriginalToPort))) {
                ValidPortsCache[port] = true;
                closestport = port;
                closestdist = dsq;
              } else {
                ValidPortsCache[port] = false;
              }
            }
          }
        }
      }
      if (closestport != null) {
        var p = closestport.Part as Node;
        // A node in a layer that disallows linking is rejected after selection, so a nearer
        // blocked port yields null instead of a farther allowed one.
        if (p != null && (p.Layer == null || p.Layer.AllowLink))
          return closestport;
      }
      return null;
    }

    /// <summary>
    /// Decide whether the given node and port could be the beginning of a link.
    /// </summary>
    /// <param name="fromnode"></param>
    /// <param name="fromport"></param>
    /// <returns></returns>
    /// <remarks>
    /// The default implementation checks whether the number of links already going out of
    /// the same port is fewer than <see cref="GraphObject.FromMaxLinks">fromPort.FromMaxLinks</see>.
    /// </remarks>
    public virtual bool IsValidFrom(Node fromnode, GraphObject fromport) {
      // A missing end is valid only when unconnected links are allowed.
      if (fromnode == null || fromport == null) return IsUnconnectedLinkValid;  // can't start a link at nothing, only at a port
      // The layer and linkable checks apply only while this tool is the current tool, so outside
      // calls test just the link count.
      if (Diagram.CurrentTool == this) {
        var layer = fromnode.Layer;
        if (layer != null && !layer.AllowLink)
          return false;
        if (fromport.FromLinkable != true)
          return false;
      }
      var max = fromport.FromMaxLinks;
      // An infinite maximum means no limit, so links are not counted.
      if (max < Double.PositiveInfinity) {
        // count number of links connected out of this port
        if (OriginalLink != null && fromnode == OriginalFromNode && fromport == OriginalFromPort) {
          return true;
        } else {
          // A null PortId is looked up as the empty string, which names the node's default port.
          var id = fromport.PortId ?? "";
          if (fromnode.FindLinksOutOf(id).Count() >= max) return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Decide whether the given node and port could be the end of a link.
    /// </summary>
    /// <param name="tonode"></param>
    /// <param name="toport"></param>
    /// <returns></returns>
    /// <remarks>
    /// The default implementation checks whether the number of links already coming into
    /// the same port is fewer than <see cref="GraphObject.ToMaxLinks">toPort.ToMaxLinks</see>.
    /// </remarks>
    public virtual bool IsValidTo(Node tonode, GraphObject toport) {
      // A missing end is valid only when unconnected links are allowed.
      if (tonode == null || toport == null) return IsUnconnectedLinkValid;  // can't end a link at nothing, only at a port
      if (Diagram.CurrentTool == this) {
        var layer = tonode.Layer;
        if (layer != null && !layer.AllowLink)
          return false;
        if (toport.ToLinkable != true)
          return false;
      }
      var max = toport.ToMaxLinks;
      if (max < Double.PositiveInfinity) {
        // count number of links connected into this port
        if (OriginalLink != null && tonode == OriginalToNode && toport == OriginalToPort) {
          return true;
        } else {
          var id = toport.PortId ?? "";
          if (tonode.FindLinksInto(id).Count() >= max) return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Decide whether the given ports are the ports of the same node.
    /// </summary>
    /// <param name="fromport"></param>
    /// <param name="toport"></param>
    /// <returns></returns>
    public virtual bool IsInSameNode(GraphObject fromport, GraphObject toport) {
      if (fromport == null || toport == null) return false;
      // The same object as both ends counts as the same node even if it has no Part.
      if (fromport == toport)
        return true;
      var a = fromport.Part;
      var b = toport.Part;
      // Two ports with no Part are not treated as the same node.
      return a != null && a == b;
    }

    /// <summary>
    /// Decide whether the given ports are already linked.
    /// </summary>
    /// <param name="fromport"></param>
    /// <param name="toport"></param>
    /// <returns></returns>
    /// <remarks>
    /// This only checks whether fromport and toport belong to nodes
    /// that are already connected by some link between those ports.  It does not check whether those two ports
    /// are actually capable of being linkable ports.
    /// </remarks>
    public virtual bool IsLinked(GraphObject fromport, GraphObject toport) {
      if (fromport == null || toport == null) return false;
      var fromnode = fromport.Part;
      if (!(fromnode is Node)) return false;
      var fromid = fromport.PortId ?? "";
      var tonode = toport.Part as Node;
      if (tonode == null) return false;
      var toid = toport.PortId ?? "";
      // Only links into the to-port are scanned, comparing the from-node and from-port id, so a
      // link in the opposite direction is not a duplicate.
      foreach (var link in tonode.FindLinksInto(toid)) {
        if (link.FromNode == fromnode && link.FromPortId == fromid) return true;
      }
      return false;
    }

    /// <summary>
    /// Check whether a new link could be made between the given ports.
    /// </summary>
    /// <param name="fromnode"></param>
    /// <param name="fromport"></param>
    /// <param name="tonode"></param>
    /// <param name="toport"></param>
    /// <returns></returns>
    /// <remarks>
    /// This calls the predicates <see cref="IsValidFrom">IsValidFrom</see>
    /// and <see cref="IsValidTo">IsValidTo</see> for the both nodes and ports, in case there are multiple links attached
    /// to the same port, according to the port's <see cref="GraphObject.FromMaxLinks">FromMaxLinks</see> and
    /// <see cref="GraphObject.ToMaxLinks">ToMaxLinks</see> properties.
    /// It then calls <see cref="IsValidCycle">IsValidCycle</see> with the
    /// <see cref="OriginalLink">original link</see>, if any, to be ignored.
    /// Finally this function calls the link validation predicate, if any, for the
    /// <see cref="Node.LinkValidation">Node.LinkValidation</see> of the nodes that the
    /// candidate link would connect with and for the <see cref="LinkingBaseTool.LinkValidation">LinkingBaseTool.LinkValidation</see>
    /// for this tool.
    /// </remarks>
    public virtual bool IsValidLink(Node fromnode, GraphObject fromport, Node tonode, GraphObject toport) {
      if (!IsValidFrom(fromnode, fromport)) return false;  // maximum links counted inside
      if (!IsValidTo(tonode, toport)) return false;
      if (fromport != null && toport != null) {  // both must be non-null to do any of these tests
        // Self-links are rejected unless both ends permit them.
        if (!fromport.FromLinkableSelfNode || !toport.ToLinkableSelfNode) {
          if (IsInSameNode(fromport, toport)) return false;
        }
        // Duplicate links are rejected unless both ends permit them.
        if (!fromport.FromLinkableDuplicates || !toport.ToLinkableDuplicates) {
          if (IsLinked(fromport, toport)) return false;
        }
      }
      if (OriginalLink != null) {
        // A label node whose labeled link is the link being re-linked, directly or through other
        // label nodes, cannot be its end, since the link would then depend on itself.
        if (fromnode != null) if (IsLabelDependentOnLink(fromnode, OriginalLink)) return false;
        if (tonode != null) if (IsLabelDependentOnLink(tonode, OriginalLink)) return false;
      }
      // can't be linked to/from simple data node
      if (fromnode != null && tonode != null) {
        // A node with model data and one without cannot be linked together; two data-less nodes
        // can.
        if (fromnode.Data == null && tonode.Data != null) return false;
        if (fromnode.Data != null && tonode.Data == null) return false;
      }

      // Cycle rules are checked with the original link ignored, so re-linking is not blocked by
      // the link being moved.
      if (!IsValidCycle(fromnode, tonode, OriginalLink)) return false;

      // The from-node predicate runs first, then the to-node predicate, then the tool's own; the
      // first false stops the check.
      var proc1 = default(Func<Node, GraphObject, Node, GraphObject, Link, bool>);
      if (fromnode != null) {
        proc1 = fromnode.LinkValidation;
        if (proc1 != null && !proc1(fromnode, fromport, tonode, toport, OriginalLink)) return false;
      }
      if (tonode != null) {
        proc1 = tonode.LinkValidation;
        if (proc1 != null && !proc1(fromnode, fromport, tonode, toport, OriginalLink)) return false;
      }
      proc1 = this.LinkValidation;
      if (proc1 != null && !proc1(fromnode, fromport, tonode, toport, OriginalLink)) return false;
      return true;
    }

    /// <summary>
    /// Decide whether the given node should not be connected to nodes that
    /// are connected (indirectly) with the given link.
    /// </summary>
    /// <param name="node"></param>
    /// <param name="link"></param>
    /// <returns>True if the node's LabeledLink is the link or depends on it through other link label nodes.</returns>
    /// <seealso cref="GraphObject.IsLinkLabel"/>
    [Undocumented]
    protected virtual bool IsLabelDependentOnLink(Node node, Link link) {
      if (node == null) return false;
      var l = node.LabeledLink;
      if (l == null) return false;  // doesn't represent a link, so it doesn't matter if linked with it
      if (l == link) return true;
      // The starting label node is recorded before walking the link chain.
      var labelnodes = new HashSet<Node>();
      labelnodes.Add(node);
      return _IsLinkDependent(l, link, labelnodes);
    }
    private bool _IsLinkDependent(Link l, Link link, System.Collections.Generic.HashSet<Node> labelnodes) {
      if (l == link) return true;
      var f = l.FromNode;
      // Only ends that are themselves link label nodes are followed, so the recursion climbs
      // labels on labels and stops at ordinary nodes.
      if (f != null && f.IsLinkLabel) {  // recursively check link label nodes of link label nodes
        labelnodes.Add(f);
        if (_IsLinkDependent(f.LabeledLink, link, labelnodes)) return true;
      }
      var t = l.ToNode;
      if (t != null && t.IsLinkLabel) {
        labelnodes.Add(t);
        if (_IsLinkDependent(t.LabeledLink, link, labelnodes)) return true;
      }
      return false;
    }

    /// <summary>
    /// Test the two given nodes as if there was a link connected between them.
    /// </summary>
    /// <param name="from"></param>
    /// <param name="to"></param>
    /// <param name="ignore"></param>
    /// <returns>True if the addition of a link between the two nodes is allowed.</returns>
    /// <remarks>
    /// The given link, if any, is ignored when testing cycles.
    /// </remarks>
    public virtual bool IsValidCycle(Node from, Node to, Link ignore = null) {
      // With a missing end there is no cycle to test, so the result is whether unconnected links
      // are allowed.
      if (from == null || to == null) return IsUnconnectedLinkValid;
      switch (Diagram.ValidCycle) {
      // Any mode not listed, including no cycle restriction, permits every link.
      default: return true;
      case CycleMode.DestinationTree: {
        // When not re-linking, the temporary link's tree flag stands for the new link; a non-tree
        // link is never limited by tree rules.
        var orig = (ignore != null) ? ignore : TemporaryLink;
        if (orig != null && !orig.IsTreeLink)  // ignore new or reconnected link when testing cycles
          return true;
        // In a destination tree each node has at most one tree link coming in, so a second tree
        // parent for 'to' is refused.
        foreach (var connlink in to.LinksConnected) {
          if (connlink != ignore && connlink.IsTreeLink) {
            if (connlink.ToNode == to) {
              return false;  // if linked as tree into 'to' node, that would make it no longer a tree
            }
          }
        }
        return !_MakesDirectedCycleFast(from, to, ignore, true);
      }
      case CycleMode.SourceTree: {
        var orig = (ignore != null) ? ignore : TemporaryLink;
        if (orig != null && !orig.IsTreeLink)  // ignore new or reconnected link when testing cycles
          return true;
        // In a source tree each node has at most one tree link going out, so a second tree link
        // leaving 'from' is refused.
        foreach (var connlink in from.LinksConnected) {
          if (connlink != ignore && connlink.IsTreeLink) {
            if (connlink.FromNode == from) {
              return false;  // if linked as tree out of 'from' node, that would make it no longer a tree
            }
          }
        }
        return !_MakesDirectedCycleFast(from, to, ignore, true);
      }
      case CycleMode.NotDirected: return !_MakesDirectedCycle(from, to, ignore);
      case CycleMode.NotDirectedFast: return !_MakesDirectedCycleFast(from, to, ignore, false);
      case CycleMode.NotUndirected: return !_MakesUndirectedCycle(from, to, ignore);
      }
    }

    // This does not detect cycles correctly.  It does as much as it can without recursion and short-circuits in the recursion.
    internal bool _MakesDirectedCycleFast(Node a, Node b, Link ignore, bool tree) {
      if (a == b) return true;  // cycle back to where we started
      if (a == null || b == null) return false;  // reached the end point
      // follow all input links of a, looking for b
      // if anywhere that isn't a itself points to a, recurse on that other node looking for b
      foreach (Link e in a.LinksConnected) {
        if (e == ignore) continue;
        // In tree mode only tree links count as edges.
        if (tree && !e.IsTreeLink) continue;
        if (e.ToNode == a) {  // only if we reached a over some other node
          Node o = e.FromNode;
          // Self-loops are skipped so the walk does not recurse on the same node forever.
          if (o != a /*self-loop*/ && _MakesDirectedCycleFast(o, b, ignore, tree)) return true;
        }
      }
      return false;
    }
    // This does detect cycles properly.  It returns true if from==to.
    private bool _MakesDirectedCycle(Node a, Node b, Link ignore) {
      if (a == b) return true;  // cycle back to where we started
      var seen = new HashSet<Node>();
      // 'b' is marked seen at the start so that no path through it is re-entered before it is
      // matched as the target.
      seen.Add(b);
      return _MakesDirectedCycle1(seen, a, b, ignore);
    }
    private bool _MakesDirectedCycle1(System.Collections.Generic.HashSet<Node> seen, Node a, Node b, Link ignore) {
      if (a == b) return true;  // cycle back to where we started
      if (a == null || b == null) return false;  // reached the end point
      // Each node is expanded at most once, which guarantees termination and bounds the work by
      // the number of links.
      if (seen.Contains(a)) return false;  // been here before?
      seen.Add(a);  // avoids redundant paths
      // follow all input links of a, looking for b
      // if anywhere that isn't a itself points to a, recurse on that other node looking for b
      foreach (Link e in a.LinksConnected) {
        if (e == ignore) continue;
        if (e.ToNode == a) {  // only if we reached a over some other node
          Node o = e.FromNode;
          if (o != a /*self-loop*/ && _MakesDirectedCycle1(seen, o, b, ignore)) return true;
        }
      }
      return false;
    }
    // This does detect cycles properly.  It returns true if from==to.
    private bool _MakesUndirectedCycle(Node a, Node b, Link ignore) {
      if (a == b) return true;  // cycle back to where we started
      var seen = new HashSet<Node>();
      seen.Add(b);
      return _MakesUndirectedCycle1(seen, a, b, ignore);
    }
    private bool _MakesUndirectedCycle1(System.Collections.Generic.HashSet<Node> seen, Node a, Node b, Link ignore) {
      if (a == b) return true;  // cycle back to where we started
      if (a == null || b == null) return false;  // reached the end point
      if (seen.Contains(a)) return false;  // been here before?
      seen.Add(a);  // avoids redundant paths
      // follow any link of a, looking for b
      // if anywhere that isn't a itself points to a, recurse on that node looking for b
      foreach (Link e in a.LinksConnected) {  // a's links
        if (e == ignore) continue;
          var f = e.FromNode;
          var t = e.ToNode;
          // The neighbor is whichever end is not 'a'; a self-loop gives 'a' back and is skipped.
          var o = (f == a) ? t : f;  // ignoring the direction of the links
          if (o != a && _MakesUndirectedCycle1(seen, o, b, ignore)) return true;
      }
      return false;
    }


    /// <summary>
    /// This optional predicate allows you to provide additional checking
    /// to determine whether the link connection is valid.
    /// </summary>
    /// <value>This defaults to null.</value>
    /// <remarks>
    /// This function is called by <see cref="IsValidLink">IsValidLink</see> only after the
    /// <see cref="Node.LinkValidation">Node.LinkValidation</see> predicates of both nodes, if any, have returned true.
    /// <para>
    /// For handling new links or re-linking existing links, this predicate may
    /// check <see cref="IsUnconnectedLinkValid">IsUnconnectedLinkValid</see> in order to see whether its overall
    /// result should be true for the case when a link end is not connected to any node (port).
    /// </para>
    /// </remarks>
    public Func<Node, GraphObject, Node, GraphObject, Link, bool> LinkValidation {
      get { return this._LinkValidation; }
      set { this._LinkValidation = value; }
    }
    private Func<Node, GraphObject, Node, GraphObject, Link, bool> _LinkValidation;

    /// <summary>
    /// This optional handler is called whenever the temporary port is updated,
    /// both when there is a good target port and when there is none.
    /// </summary>
    public Action<Node, GraphObject, Node, GraphObject, bool> PortTargeted {
      get { return this._PortTargeted; }
      set { this._PortTargeted = value; }
    }
    private Action<Node, GraphObject, Node, GraphObject, bool> _PortTargeted;
  }  // end LinkingBaseTool class
}  // end Northwoods.Go.Tools namespace
