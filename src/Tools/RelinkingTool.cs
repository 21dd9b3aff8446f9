using System.Collections.Generic;
using Northwoods.Go;
using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;

namespace Northwoods.Go.Tools;

/// <summary>
/// This tool lets the user reconnect an existing link by dragging a selected link's endpoint.
/// </summary>
/// <remarks>
/// <para>
/// While an existing link is being relinked, a temporary link (<see cref="LinkingBaseTool.TemporaryLink"/>) is shown and
/// reshaped instead of the original link.
/// Only when the mouse-up event occurs and the relinking is successful does the
/// original Link receive a new from- or to-node and possibly a new to- or from- port.
/// The attempted relinking fails when the mouse-up event does not occur over a valid port,
/// unless unconnected links are valid.
/// In such cases, the temporary link disappears and the original link is left unchanged.
/// </para>
/// <para>
/// This tool operates on a selected <see cref="Link"/>.
/// This tool creates a temporary <see cref="Adornment"/>,
/// whose <see cref="Panel.Type"/> is <see cref="PanelLayoutLink.Instance"/>,
/// containing copies of <see cref="RelinkingTool.FromHandleArchetype"/>
/// and <see cref="RelinkingTool.ToHandleArchetype"/>,
/// at each end of the selected <see cref="Link"/>.
/// </para>
/// <para>
/// As with all Tools, there is a cycle of calling
/// <see cref="Tool.CanStart()"/>, then <see cref="Tool.DoActivate()"/>, and eventually
/// <see cref="Tool.DoDeactivate()"/> or <see cref="Tool.DoCancel()"/>.
/// Since this tool runs when the mouse is over a link's endpoint handle,
/// its <see cref="CanStart()"/> method checks to see that the mouse-down event is over such a handle.
/// </para>
/// </remarks>
/// <category>Tool</category>
/// <seealso cref="Diagram.AllowRelink"/>
/// <seealso cref="Link.CanRelinkFrom"/>
/// <seealso cref="Link.CanRelinkTo"/>
/// <seealso cref="LinkingTool"/>
/// <seealso cref="LinkReshapingTool"/>
/// <seealso cref="GraphObject.PortId"/>
public class RelinkingTool : LinkingBaseTool
{
    private GraphObject? _FromHandleArchetype;
    private GraphObject? _ToHandleArchetype;
    private GraphObject? _Handle;

    private Rect _OriginalLinkBounds;

    /// <summary>
    /// Constructs a RelinkingTool.
    /// </summary>
    public RelinkingTool()
    {
        Name = "Relinking";
        _FromHandleArchetype = new Shape
        {
            Figure = "Diamond",
            DesiredSize = Size.EightSize,
            Fill = (Brush)"lightblue",
            Stroke = (Brush)"dodgerblue",
            Cursor = LinkingCursor,
            SegmentIndex = 0
        };
        _ToHandleArchetype = new Shape
        {
            Figure = "Diamond",
            DesiredSize = Size.EightSize,
            Fill = (Brush)"lightblue",
            Stroke = (Brush)"dodgerblue",
            Cursor = LinkingCursor,
            SegmentIndex = -1
        };
        _Handle = null;
        _OriginalLinkBounds = new Rect();
    }

    /// <summary>
    /// Maintain the "RelinkFrom" and "RelinkTo" adornments on the currently selected Link.
    /// </summary>
    /// <param name="part"></param>
    public override void UpdateAdornments(Part part)
    {
        // Only links get relinking handles; any other part is ignored.
        if (part == null || part is not Link link) return;
        string name = "RelinkFrom";
        Adornment? adornment = null;
        if (part.IsSelected && !Diagram.IsReadOnly)
        {  // show a "RelinkFrom" adornment
            var selelt = part.SelectionElement;
            if (selelt != null && link.CanRelinkFrom())
            {
                if (part.ActualBounds.IsReal() && part.IsVisible())
                {
                    if (selelt.ActualBounds.IsReal() && selelt.IsVisibleElement())
                    {  // make a new adornment if there isn't one already
                        adornment = part.FindAdornment(name);
                        if (adornment is null)
                        {
                            adornment = MakeAdornment(selelt, false);
                            part.AddAdornment(name, adornment);
                        }
                    }
                }
            }
        }
        // The name is removed whenever no adornment was found or made, so deselecting, making the
        // diagram read-only, disallowing relinking or hiding the link all drop the handle.
        if (adornment == null) part.RemoveAdornment(name);

        name = "RelinkTo";
        adornment = null;
        if (part.IsSelected && !Diagram.IsReadOnly)
        {  // show a "RelinkTo" adornment
            var selelt = part.SelectionElement;
            if (selelt != null && link.CanRelinkTo())
            {
                if (part.ActualBounds.IsReal() && part.IsVisible())
                {
                    if (selelt.ActualBounds.IsReal() && selelt.IsVisibleElement())
                    {  // make a new adornment if there isn't one already
                        adornment = part.FindAdornment(name);
                        if (adornment is null)
                        {
                            adornment = MakeAdornment(selelt, true);
                            part.AddAdornment(name, adornment);
                        }
                        else
                        {  // if it has been measured and arranged, make sure it is re-elaborated
                            // Unlike the "RelinkFrom" branch, an existing "RelinkTo" adornment is
                            // remeasured on every update, so its handle is laid out again at the
                            // current end of the link.
                            adornment.InvalidateMeasure(false);
                        }
                    }
                }
            }
        }
        if (adornment == null) part.RemoveAdornment(name);
    }

    /// <summary>
    /// Make an adornment for the given selection element at the "from" or "to" end of a link,
    /// holding a copy of <see cref="FromHandleArchetype"/> or <see cref="ToHandleArchetype"/>.
    /// </summary>
    /// <param name="selelt"></param>
    /// <param name="toend"></param>
    /// <returns></returns>
    [Undocumented]
    public virtual Adornment MakeAdornment(GraphObject selelt, bool toend)
    {
        var adornment = new Adornment
        {
            Type = PanelLayoutLink.Instance
        };
        var handle = toend ? ToHandleArchetype : FromHandleArchetype;
        if (handle != null) adornment.Add(handle.Copy());
        adornment.AdornedElement = selelt;
        return adornment;
    }

    /// <summary>
    /// Gets or sets an element that is copied as the handle at the "from" end of a selected link.
    /// </summary>
    public GraphObject? FromHandleArchetype
    {
        get => _FromHandleArchetype;
        set => _FromHandleArchetype = value;
    }

    /// <summary>
    /// Gets or sets an element that is copied as the handle at the "to" end of a selected link.
    /// </summary>
    public GraphObject? ToHandleArchetype
    {
        get => _ToHandleArchetype;
        set => _ToHandleArchetype = value;
    }

    /// <summary>
    /// Gets or sets the handle that the user is dragging.
    /// The handle is expected to be in an <see cref="Adornment"/>.
    /// </summary>
    public GraphObject? Handle
    {
        get => _Handle;
        set
        {
            // A non-adornment handle is reported through Trace but still assigned.
            if (value != null && value.Part is not Adornment)
            {
                Trace.Error("new handle is not in an Adornment: " + value?.ToString());
            }
            _Handle = value;
        }
    }

    /// <summary>
    /// This predicate is a precondition for this tool to be able to start running.
    /// This only returns true if the left mouse button is down (including pen mode) over
    /// an adornment for this <see cref="RelinkingTool"/> (<see cref="Handle"/>).
    /// If the <see cref="Diagram.IsReadOnly"/> property is true, this returns false.
    /// </summary>
    /// <returns></returns>
    public override bool CanStart()
    {
        if (!IsEnabled) return false;
        var diagram = Diagram;
        if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
        if (!diagram.AllowRelink) return false;
        if (diagram.Model is not ILinkModel) return false;
        // The button is read from LastInput, but the handle is searched for at FirstInput, the
        // mouse-down point.
        if (!diagram.LastInput.Left) return false;  // require left button
        // The "RelinkFrom" handle is checked first, so when both handles overlap, the from end is
        // dragged.
        var handle = FindToolHandleAt(diagram.FirstInput.DocumentPoint, "RelinkFrom");
        if (handle == null) handle = FindToolHandleAt(diagram.FirstInput.DocumentPoint, "RelinkTo");
        return handle != null; // require mouse-down on a tool handle
    }

    /// <summary>
    /// The <see cref="Tool.IsActive"/> property should be set to true after doing whatever
    /// starting actions are needed before <see cref="DoMouseMove"/> is called.
    /// </summary>
    public override void DoActivate()
    {
        var diagram = Diagram;

        if (OriginalLink == null)
        {  // didn't have a link yet
            var handle = Handle;  // but maybe we already set the handle to use
            if (handle == null)
            {
                handle = FindToolHandleAt(diagram.FirstInput.DocumentPoint, "RelinkFrom");
                if (handle == null) handle = FindToolHandleAt(diagram.FirstInput.DocumentPoint, "RelinkTo");
            }
            if (handle == null) return;  // nothing to relink!
            var adorn = handle.Part;
            if (adorn is not Adornment adornment) return;  // error checking for unknown Adornments
            if (adornment.AdornedPart is not Link) return;  // error checking for unknown parents
            Handle = handle;
            // This is true only for the "RelinkTo" handle, so dragging the "RelinkFrom" handle
            // moves the from end. The null test cannot succeed here, because the Adornment check
            // above has already returned for a null part.
            IsForwards = (adorn == null || adorn.Category == "RelinkTo");
            OriginalLink = adornment.AdornedPart as Link;
        }

        // The transaction begins here and is stopped in DoDeactivate; a null TransactionResult at
        // that point marks the relink as failed.
        StartTransaction(Name);
        diagram.IsMouseCaptured = true;
        diagram.CurrentCursor = LinkingCursor;

        // save information needed to undo the relinking, or to fixup links to avoid them crossing
        OriginalFromPort = OriginalLink!.FromPort;
        OriginalFromNode = OriginalLink.FromNode;
        OriginalToPort = OriginalLink.ToPort;
        OriginalToNode = OriginalLink.ToNode;
        // The bounds are captured before the relink so that the other links crossing the old route
        // can be invalidated after the link moves.
        _OriginalLinkBounds = OriginalLink.ActualBounds;

        // so that TemporaryLink.updateRoute doesn't use the spot to compute it
        if (OriginalLink != null && OriginalLink.PointsCount > 0)
        {
            // When an end is unconnected, a zero-size temporary port is placed at that end's
            // point, so the temporary route starts exactly where the original one did.
            if (OriginalLink.FromNode == null)
            {
                if (TemporaryFromPort != null) TemporaryFromPort.DesiredSize = Size.ZeroSize;
                if (TemporaryFromNode != null) TemporaryFromNode.Location = OriginalLink.GetPoint(0);
            }
            if (OriginalLink.ToNode == null)
            {
                if (TemporaryToPort != null) TemporaryToPort.DesiredSize = Size.ZeroSize;
                // GetPoint(PointsCount - 1) is the last route point, the "to" end; for example,
                // with 4 points it is GetPoint(3).
                if (TemporaryToNode != null) TemporaryToNode.Location = OriginalLink.GetPoint(OriginalLink.PointsCount - 1);
            }
        }

        // show the temporary nodes in place of the original ports
        CopyPortProperties(OriginalFromNode, OriginalFromPort, TemporaryFromNode, TemporaryFromPort, false);
        CopyPortProperties(OriginalToNode, OriginalToPort, TemporaryToNode, TemporaryToPort, true);
        diagram.Add(TemporaryFromNode);
        diagram.Add(TemporaryToNode);

        // connect and show the temporary link
        if (TemporaryLink != null)
        {
            // The temporary link must be connected to the temporary nodes before its route is
            // invalidated; otherwise it would route from the wrong ends.
            if (TemporaryFromNode != null) TemporaryLink.FromNode = TemporaryFromNode;
            if (TemporaryToNode != null) TemporaryLink.ToNode = TemporaryToNode;
            CopyLinkProperties(OriginalLink, TemporaryLink);
            TemporaryLink.InvalidateRoute();
            diagram.Add(TemporaryLink);
        }

        IsActive = true;
    }

    /// <summary>
    /// This copies the appropriate link template properties from <paramref name="reallink"/>
    /// to <paramref name="templink"/>.
    /// </summary>
    /// <param name="reallink"></param>
    /// <param name="templink"></param>
    protected virtual void CopyLinkProperties(Link reallink, Link templink)
    {
        if (reallink == null || templink == null) return;
        templink.Adjusting = reallink.Adjusting;
        templink.Corner = reallink.Corner;
        LinkCurve curve = reallink.Curve;
        // Jump curves are swapped for None on the temporary link, and only there; the original
        // link keeps its own Curve.
        if (curve == LinkCurve.JumpGap || curve == LinkCurve.JumpOver) curve = LinkCurve.None;
        templink.Curve = curve;
        templink.Curviness = reallink.Curviness;
        templink.IsTreeLink = reallink.IsTreeLink;
        // A new list is built so that rerouting the temporary link while dragging does not change
        // the original link's point list.
        templink.Points = new List<Point>(reallink.Points);
        templink.Routing = reallink.Routing;
        templink.Smoothness = reallink.Smoothness;
        templink.FromSpot = reallink.FromSpot;
        templink.FromEndSegmentLength = reallink.FromEndSegmentLength;
        templink.FromShortLength = reallink.FromShortLength;
        templink.ToSpot = reallink.ToSpot;
        templink.ToEndSegmentLength = reallink.ToEndSegmentLength;
        templink.ToShortLength = reallink.ToShortLength;
    }

    /// <summary>
    /// This method completes the <see cref="RelinkingTool"/>, removing temporary links and nodes and setting
    /// <see cref="Tool.IsActive"/> to false.
    /// </summary>
    public override void DoDeactivate()
    {
        // IsActive is cleared before the cleanup, so other code checking it during removal sees
        // the tool as stopped.
        IsActive = false;
        var diagram = Diagram;
        diagram.Remove(TemporaryLink);
        diagram.Remove(TemporaryFromNode);
        diagram.Remove(TemporaryToNode);
        diagram.IsMouseCaptured = false;
        diagram.CurrentCursor = "";
        StopTransaction();
    }

    /// <summary>
    /// This ends the relinking operation, stopping this tool and clearing the <see cref="RelinkingTool.Handle"/> property.
    /// </summary>
    [Undocumented]
    public override void DoStop()
    {
        base.DoStop();
        // Handle is cleared after the base stop, so the next activation searches for a handle
        // again unless one is set beforehand.
        Handle = null;
    }

    /// <summary>
    /// This implements how the tool responds to mouse-up events.
    /// If the tool <see cref="Tool.IsActive"/>, an attempt is made to relink the link
    /// to the port found by <see cref="LinkingBaseTool.FindTargetPort"/>.
    /// If successful, this tool updates the <see cref="Link.FromNode"/> or <see cref="Link.ToNode"/>.
    /// </summary>
    /// <remarks>
    /// Regardless of success or failure to relink, this tool
    /// ends with a call to <see cref="Tool.StopTool"/>.
    /// </remarks>
    public override void DoMouseUp()
    {
        if (IsActive)
        {
            var diagram = this.Diagram;
            // TransactionResult is set to Name only when the relink succeeds; if it stays null,
            // the transaction is rolled back when the tool stops.
            TransactionResult = null; // to detect failure to relink

            // remember original values, for undo or fixups
            Node? fromnode = OriginalFromNode;
            GraphObject? fromport = OriginalFromPort;
            Node? tonode = OriginalToNode;
            GraphObject? toport = OriginalToPort;
            Link? reallink = OriginalLink;

            try
            {
                TargetPort = FindTargetPort(IsForwards);
                if (TargetPort != null)
                {
                    // A target port whose part is not a Node leaves both ends as they were, but
                    // the link is still reconnected to the same node and port.
                    if (TargetPort.Part is Node node)
                    {
                        if (IsForwards)
                        {
                            tonode = node;
                            toport = TargetPort;
                        }
                        else
                        {
                            fromnode = node;
                            fromport = TargetPort;
                        }
                    }
                }
                else if (IsUnconnectedLinkValid)
                {
                    // no new port, link is disconnected at this end
                    if (IsForwards)
                    {
                        tonode = null;
                        toport = null;
                    }
                    else
                    {
                        fromnode = null;
                        fromport = null;
                    }
                }
                else
                {
                    // failure to (re)connect link
                    reallink = null;  // cancel any relinking
                }

                // now finish, notify, or cleanup
                if (reallink != null)
                {
                    // update link
                    ReconnectLink(reallink, IsForwards ? tonode : fromnode, IsForwards ? toport : fromport, IsForwards);

                    // With no target port, the dragged end is now unconnected; it is pinned at the
                    // mouse-up point through the default point and rerouted.
                    if (TargetPort == null)
                    { // link is disconnected, set end point
                        if (IsForwards)
                        {
                            reallink.DefaultToPoint = diagram.LastInput.DocumentPoint;
                        }
                        else
                        {
                            reallink.DefaultFromPoint = diagram.LastInput.DocumentPoint;
                        }
                        reallink.InvalidateRoute();
                    }
                    // notify and finish
                    TransactionResult = Name;
                    // The handler receives the port that was disconnected, not the new one.
                    diagram.RaiseLinkRelinked(reallink, IsForwards ? OriginalToPort : OriginalFromPort);
                }
                else
                {
                    DoNoRelink(OriginalLink!, IsForwards);
                }

                // finally, avoid needing more updates before others test again for crossing links
                OriginalLink!.InvalidateOtherJumpOvers(_OriginalLinkBounds);
            }
            finally
            {
                // finish the tool, removing temporary stuff
                StopTool();
            }
        }
    }

    /// <summary>
    /// Reconnect an existing <see cref="Link"/> with the given new Node and GraphObject/port.
    /// </summary>
    /// <param name="existinglink"></param>
    /// <param name="newnode"></param>
    /// <param name="newport"></param>
    /// <param name="toend"></param>
    /// <returns></returns>
    public virtual bool ReconnectLink(Link existinglink, Node? newnode, GraphObject? newport, bool toend)
    {
        // A null newport or a null PortId becomes the empty port id.
        string portid = (newport != null && newport.PortId != null) ? newport.PortId : "";
        if (toend)
        {
            existinglink.ToNode = newnode;
            existinglink.ToPortId = portid;
        }
        else
        {
            existinglink.FromNode = newnode;
            existinglink.FromPortId = portid;
        }
        // This always returns true; DoMouseUp ignores the result.
        return true;
    }

    /// <summary>
    /// This method is called when the relinking fails to find a valid port
    /// and an unconnected link is not valid, so the link is left unchanged.
    /// </summary>
    /// <param name="existinglink"></param>
    /// <param name="toend"></param>
    public virtual void DoNoRelink(Link existinglink, bool toend)
    {
    }

    internal void DoDraggingMouseMove(Node? fromnode, GraphObject? fromport, Node? tonode, GraphObject? toport)
    {
        // A null node means there is no port under the pointer at that end, so its temporary node
        // is removed and that side of the temporary link is hidden.
        if (fromnode != null)
        {
            CopyPortProperties(fromnode, fromport, TemporaryFromNode, TemporaryFromPort, false);
            Diagram.Add(TemporaryFromNode);
        }
        else
        { // hide the "from" side of the temporary link
            Diagram.Remove(TemporaryFromNode);
        }
        if (tonode != null)
        {
            CopyPortProperties(tonode, toport, TemporaryToNode, TemporaryToPort, true);
            Diagram.Add(TemporaryToNode);
        }
        else
        { // hide the "to" side of the temporary link
            Diagram.Remove(TemporaryToNode);
        }
    }

    internal void StopDraggingMouseMove()
    {
        Diagram.Remove(TemporaryFromNode);
        Diagram.Remove(TemporaryToNode);
    }
}
