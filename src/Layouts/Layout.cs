using Avalonia;

namespace Northwoods.Go.Layouts;

/// <summary>
/// A layout is responsible for positioning nodes from a collection of parts.
/// </summary>
/// <remarks>
/// <para>
/// Layouts are represented by <see cref="Layout" /> objects that are assigned to either a <see cref="Diagram" />
/// or a <see cref="Group" />.
/// You can specify the conditions for when layout should occur by setting the <see cref="IsOngoing" />,
/// <see cref="IsInitial" />, and <see cref="IsViewportSized" /> properties.
/// </para>
/// <para>
/// You can also call the <see cref="Layout.DoLayout(IEnumerable{Part}?)" /> method explicitly.
/// That method sets <see cref="Layout.IsValidLayout" /> itself after finishing, so you don't have to do that.
/// Calling <see cref="Layout.InvalidateLayout" /> will also cause the diagram to re-layout itself.
/// </para>
/// <para>
/// When laying out a <see cref="Diagram" /> or a <see cref="Group" />,
/// the default layout operates only on parts that have no defined location.
/// This allows you to create diagrams with all nodes defaulted to no location
/// and to then simply call <see cref="Layout.DoLayout(IEnumerable{Part}?)" />
/// without explicitly initializing the <see cref="Part.Location" /> of any of those nodes.
/// </para>
/// </remarks>
public class Layout
{
    /// <summary>
    /// This constructor only exists to support the <see cref="Copy" /> method.
    /// </summary>
    public Layout()
    {
    }

    // internal state
    private Diagram? _Diagram;
    private Group? _Group;
    private bool _IsViewportSized;
    private bool? _IsRealtime;
    private Func<Part, Layout, Rect>? _BoundsComputation;
    private bool _IsValidLayout;
    private bool _IsOngoing = true;
    private bool _IsInitial = true;
    private Point _ArrangementOrigin = new(0, 0);
    private bool _IsRouting = true;

    /// <summary>
    /// Produces a copy of this <see cref="Layout" />.
    /// </summary>
    /// <returns>A new Layout.</returns>
    /// <remarks>
    /// This copies only the properties declared by this class, not any more-specialized declared by subclasses.
    /// </remarks>
    public Layout Copy()
    {
        // Activator.CreateInstance needs a public parameterless constructor on the runtime type,
        // so every subclass must keep one or Copy throws.
        var c = (Layout) Activator.CreateInstance(GetType())!;
        CloneProtected(c);
        return c;
    }

    /// <summary>
    /// This virtual procedure is called when copying objects, to copy the declared properties.
    /// </summary>
    /// <param name="c">The <see cref="Layout" /> to have the properties assigned to.</param>
    protected virtual void CloneProtected(Layout c)
    {
        // Fields are written directly rather than through the setters, so copying never triggers
        // InvalidateLayout on the new instance.
        if (c is null) return;
        c._IsOngoing = _IsOngoing;
        c._IsInitial = _IsInitial;
        c._IsViewportSized = _IsViewportSized;
        c._ArrangementOrigin = _ArrangementOrigin;
        c._IsRouting = _IsRouting;
        c._IsRealtime = _IsRealtime;
        c._BoundsComputation = _BoundsComputation;
        // Diagram and Group are not copied, so the copy starts detached and already marked valid
        // until it is attached and invalidated.
        c._IsValidLayout = true;
    }

    /// <summary>
    /// Outputs diagnostic information as a string.
    /// </summary>
    [Undocumented]
    public override string ToString()
    {
        var str = GetType().Name;
        str += "(";
        if (Group != null)
            str += " in " + Group?.ToString();
        if (Diagram != null)
            str += " for " + Diagram?.ToString();
        str += ")";
        return str;
    }

    /// <summary>
    /// Gets or sets the <see cref="Diagram" /> to operate on, if not associated with a Group;
    /// default is null.
    /// </summary>
    /// <value>
    /// A <see cref="Diagram" />.
    /// </value>
    /// <remarks>
    /// This property is normally set by libraries, after this layout has been assigned
    /// to a Diagram.
    /// </remarks>
    public Diagram? Diagram
    {
        get => _Diagram;
        set => _Diagram = value;
    }

    /// <summary>
    /// Gets or sets the <see cref="Group" /> to operate on, if not acting on a whole Diagram;
    /// default is null.
    /// </summary>
    /// <value>
    /// A <see cref="Group" />.
    /// </value>
    /// <remarks>
    /// <para>
    /// This property is normally set by libraries, after this layout has been assigned to a Group.
    /// </para>
    /// <para>
    /// The collection of parts to operate on is the value of the <see cref="Group.MemberParts" />
    /// property. This field is overridden by the more generalized
    /// <see cref="Layout.DoLayout(IEnumerable{Part}?)" /> method argument.
    /// </para>
    /// <para>
    /// Setting the value of this property automatically sets the <see cref="Layout.Diagram" /> property to
    /// the
    /// value of the <see cref="Group.Diagram" /> property of the given <see cref="Group" />.
    /// </para>
    /// </remarks>
    public Group? Group
    {
        get => _Group;
        set
        {
            if (_Group != value)
            {
                // Clearing the group to null leaves Diagram as it was; only a non-null group
                // overwrites it.
                _Group = value;
                if (value is not null)
                    _Diagram = value.Diagram;
            }
        }
    }

    /// <summary>
    /// Gets or sets whether this <see cref="Layout" /> runs multiple times, when appropriate; default is true.
    /// </summary>
    /// <value>
    /// A <see langword="bool" />, defaulting to <see langword="true" />.
    /// </value>
    /// <remarks>
    /// If this property is false, invalidating the layout after the initial layout has completed
    /// will not cause the layout to run again.
    /// </remarks>
    /// <seealso cref="Layout.IsInitial" />
    /// <seealso cref="Layout.IsViewportSized" />
    public bool IsOngoing
    {
        get => _IsOngoing;
        set
        {
            if (_IsOngoing != value)
                _IsOngoing = value;
        }
    }

    /// <summary>
    /// Gets or sets whether this <see cref="Layout" /> will run initially; default is true.
    /// </summary>
    /// <value>
    /// A <see langword="bool" />, defaulting to <see langword="true" />.
    /// </value>
    /// <seealso cref="Layout.IsOngoing" />
    /// <seealso cref="Layout.IsViewportSized" />
    public bool IsInitial
    {
        get => _IsInitial;
        set
        {
            _IsInitial = value;
            // Turning IsInitial off marks the layout valid, so a pending initial layout is
            // dropped; turning it back on does not invalidate.
            if (!value) _IsValidLayout = true;
        }
    }

    /// <summary>
    /// Gets or sets whether this <see cref="Layout" /> will depend on the size of the viewport; default is false.
    /// </summary>
    /// <value>
    /// A <see langword="bool" />, defaulting to <see langword="false" />.
    /// </value>
    /// <remarks>
    /// Setting this property to true invalidates the layout.
    /// </remarks>
    public bool IsViewportSized
    {
        get => _IsViewportSized;
        set
        {
            if (_IsViewportSized != value)
            {
                _IsViewportSized = value;
                // Only switching to true invalidates; switching back to false leaves the current
                // validity alone.
                if (value) InvalidateLayout();
            }
        }
    }

    /// <summary>
    /// Gets or sets whether the links and their labels should be routed; default is true.
    /// </summary>
    /// <value>
    /// A <see langword="bool" />, defaulting to <see langword="true" />.
    /// </value>
    public bool IsRouting
    {
        get => _IsRouting;
        set
        {
            if (_IsRouting != value)
                _IsRouting = value;
        }
    }

    /// <summary>
    /// Gets or sets whether the <see cref="Part.Location" />s assigned by this layout
    /// should be applied in real time; default is null.
    /// </summary>
    public bool? IsRealtime
    {
        get => _IsRealtime;
        set
        {
            var old = _IsRealtime;
            if (old != value)
            {
                _IsRealtime = value;
            }
        }
    }

    /// <summary>
    /// Gets or sets whether the layout is up to date; if false it will run when appropriate; default is false.
    /// </summary>
    /// <value>
    /// A <see langword="bool" />, set to false to declare that the layout needs to run, or true if the layout is up to date.
    /// </value>
    /// <remarks>
    /// Setting this property to false will mark the <see cref="Layout.Diagram" /> as having an invalid layout,
    /// so that the diagram or group re-lays out.
    /// </remarks>
    public bool IsValidLayout
    {
        get => _IsValidLayout;
        set
        {
            if (_IsValidLayout != value)
            {
                _IsValidLayout = value;
                // Only the transition to false flags the diagram; setting true never clears
                // _AnyLayoutInvalid, since other layouts may still be invalid.
                if (!value && Diagram != null)
                    Diagram._AnyLayoutInvalid = true;
            }
        }
    }

    /// <summary>
    /// Requests updates for this layout.
    /// </summary>
    public void InvalidateLayout()
    {
        // Only acts on a valid layout, so repeated calls before the next run are no-ops.
        if (IsValidLayout)
        {
            // ignore layout changes if we're in the middle of ongoing animation
            if (Diagram is not { } d) return;
            // Moves made while undoing or redoing must not schedule a new layout that would
            // overwrite the restored positions.
            if (d.UndoManager.IsUndoingRedoing) return;
            var am = d.AnimationManager;
            if (am.IsTicking) return;
            // A running default animation is stopped so the new layout starts from settled
            // positions; a ticking animation instead suppresses the request.
            if (am.DefaultAnimation.IsAnimating)
                am.StopAnimation();
            // After the initial layout only ongoing layouts rerun; before it only initial ones do,
            // so a layout with both flags false is never scheduled here.
            if ((IsOngoing && d.IsInitialLayoutCompleted) || (IsInitial && !d.IsInitialLayoutCompleted))
            {
                IsValidLayout = false;
                d.RequestUpdate();
            }
        }
    }

    /// <summary>
    /// Examines the contents of the <see cref="Layout.Diagram" /> or the <see cref="Layout.Group" />, or else operates on the
    /// given iterable collection of <see cref="Part" />s and lays them all out.
    /// Then sets the <see cref="Layout.IsValidLayout" /> property to true.
    /// </summary>
    /// <param name="coll"></param>
    /// <remarks>
    /// <para>
    /// The default implementation of this method simply stacks the nodes in a grid, ordering the nodes by the order
    /// in which they are encountered in the given collection.
    /// Each cell is at least 50 units wide and high, with 20 units of spacing.
    /// </para>
    /// <para>
    /// This method ignores the <see cref="Part.Location">Location</see> of nodes being laid out.
    /// </para>
    /// <para>
    /// The collection to layout is this order for priority:
    /// <para>
    /// 1. if coll is defined, layout that collection
    /// </para>
    /// <para>
    /// 2. if this.group is defined layout that group's member parts that have no location
    /// </para>
    /// <para>
    /// 3. layout this.diagram's top-level nodes and parts that have no location
    /// </para>
    /// </para>
    /// </remarks>
    public virtual void DoLayout(IEnumerable<Part>? coll = null)
    {
        HashSet<Part>? set = null;
        // An explicit collection is taken as given: no NeedsLocation filter, no top-level check
        // and no group flattening.
        if (coll is not null)
            set = new HashSet<Part>(coll);
        else if (Group is { } g)
        {
            set = new HashSet<Part>();
            CollectAllParts(set, g.MemberParts, false, NeedsLocation, true, false, true);
        }
        else if (Diagram is not null)
        {
            set = new HashSet<Part>();
            // Nodes and Parts are both scanned; the HashSet keeps any part reached twice from
            // being placed twice.
            CollectAllParts(set, Diagram.Nodes, true, NeedsLocation, true, false, true);
            CollectAllParts(set, Diagram.Parts, true, NeedsLocation, true, false, true);
        }
        else
            return;

        var len = set.Count;
        if (len > 0)
        {
            Diagram?.StartTransaction("Layout");
            // Column count is the ceiling of the square root, so the grid is roughly square; 10
            // parts give 4 columns and rows of 4, 4 and 2.
            var c = Math.Ceiling(Math.Sqrt(len));
            // Going through the setter stores the group-adjusted origin back into the property,
            // and may call InvalidateLayout; the layout is marked valid again at the end.
            ArrangementOrigin = InitialOrigin(ArrangementOrigin);
            double x = ArrangementOrigin.X;
            double y = ArrangementOrigin.Y;
            double cx = x;
            double cy = y;
            int i = 0;
            double lastheight = 0;
            foreach (var part in set)
            {
                // Bounds must be real before MeasuredBounds is read, or an unmeasured part would
                // get a zero-sized cell.
                MaybeEnsureBounds(part);
                var bounds = part.MeasuredBounds;
                var w = bounds.Width;
                var h = bounds.Height;
                part.Move(cx, cy, false);
                if (part is Group grp)
                    grp.NeedsLocation = false;
                // Each cell is at least 50 wide plus 20 spacing; widths 30 then 80 put the next
                // parts at x+70 and x+170.
                cx += Math.Max(w, 50) + 20;
                // Row height is the tallest cell so far in the row, at least 50; it resets when
                // the row wraps.
                lastheight = Math.Max(lastheight, Math.Max(h, 50));
                // i is the column index within the row; after c cells the cursor returns to the
                // origin's X and moves down one row.
                if (i >= c - 1)
                {
                    i = 0;
                    cx = x;
                    cy += lastheight + 20;
                    lastheight = 0;
                }
                else
                {
                    i++;
                }
            }

            Diagram?.CommitTransaction("Layout");
        }

        // Set even when nothing was collected, so an empty diagram or group does not stay invalid.
        IsValidLayout = true;
    }

    /// <summary>
    /// Function to choose to operate only on those parts that require location assignment
    /// when <see cref="Layout.DoLayout(IEnumerable{Part}?)" /> is called.
    /// </summary>
    /// <param name="part"></param>
    /// <returns>
    /// True if the part has no real location, or if it is a <see cref="Group" /> that needs a location.
    /// </returns>
    private bool NeedsLocation(Part part)
    {
        // A NaN location counts as unset; a group can also ask for placement through NeedsLocation
        // even when it has a location.
        if (!part.Location.IsReal()) return true;
        if (part is Group { NeedsLocation: true }) return true;
        return false;
    }

    /// <summary>
    /// A utility procedure to gather a HashSet{Part} while flattening sub-collections.
    /// </summary>
    /// <remarks>
    /// Groups without their own <see cref="Group.Layout" /> are flattened into their member parts.
    /// The bounds of gathered nodes and node-like parts are computed if they are not yet valid.
    /// </remarks>
    /// <param name="allparts">	The resulting <see cref="HashSet{Part}" /> will be populated.</param>
    /// <param name="parts">	An iterable collection of Parts</param>
    /// <param name="toplevelonly"> Whether to include only top-level Parts.</param>
    /// <param name="pred"> A means to exclude some Parts from returned collection. If null all Parts will be included.</param>
    /// <param name="includenodes"> Whether to include Nodes.</param>
    /// <param name="includelinks"> Whether to include Links.</param>
    /// <param name="includeparts"> Whether to include node-like Parts that are not Nodes.</param>
    internal void CollectAllParts(HashSet<Part> allparts, IEnumerable<Part> parts, bool toplevelonly,
        Predicate<Part>? pred, bool includenodes, bool includelinks, bool includeparts)
    {
        foreach (var part in parts)
        {
            // Filters run before any recursion, so a rejected group's members are never visited.
            if (toplevelonly && !part.IsTopLevel) continue;
            if (pred is not null && !pred(part)) continue;
            if (!part.CanLayout()) continue;
            if (includenodes)
            {
                if (part is Node node)
                {
                    // Link label nodes are never collected here, even when nodes are wanted.
                    if (node.IsLinkLabel) continue;
                    if (node is Group group)
                    {
                        // If subgraph, flatten it. If has defined Layout, then
                        // 	lay it out as a whole.
                        if (group.Layout is null)
                        {
                            CollectAllParts(allparts, group.MemberParts, false, pred, includenodes, includelinks,
                                includeparts);
                            continue;
                        }
                    }

                    // A group with its own Layout reaches here and is added as one unit whose
                    // bounds stand for its whole subgraph.
                    MaybeEnsureBounds(node);
                    allparts.Add(node);
                    continue;
                }
            }

            // When includenodes is false a Node falls through to here but is still dropped, since
            // only links and non-Node node-like parts are accepted below.
            if (includelinks && part is Link)
                allparts.Add(part);
            else if (includeparts && part.IsNodeLike() && part is not Node)
            {
                // ignore Links and Nodes
                MaybeEnsureBounds(part);
                allparts.Add(part);
            }
        }
    }

    /// <summary>
    /// Computes the bounds of the part only if they are empty or undefined.
    /// </summary>
    /// <param name="part"></param>
    private void MaybeEnsureBounds(Part part)
    {
        var bounds = part.ActualBounds;
        // A zero or NaN width or height counts as unmeasured; a part with real non-zero bounds is
        // not remeasured.
        if (bounds.Width == 0 || bounds.Height == 0 || double.IsNaN(bounds.Width) || double.IsNaN(bounds.Height))
            part.EnsureBounds();
    }

    /// <summary>
    /// Gets the bounds to be used when layout out a particular <see cref="Part" />.
    /// </summary>
    /// <param name="part">The <see cref="Part" /> being laid out.</param>
    /// <returns>
    /// A <see cref="Rect" /> that should account for the
    /// <see cref="GraphObject.Margin">Margin</see> of the graph object.
    /// </returns>
    /// <remarks>
    /// This implementation uses the value of <see cref="BoundsComputation" />, if that is defined.
    /// Otherwise, it just returns <code>part.ActualBounds.Inflate(part.Margin)</code>.
    /// </remarks>
    public Rect GetLayoutBounds(Part part)
    {
        var f = BoundsComputation;
        // A custom computation replaces the default entirely, so it must add any Margin itself.
        if (f is not null) return f(part, this);
        return part.ActualBounds.Inflate(part.Margin);
    }

    /// <summary>
    /// Moves a part so that its layout bounds, as <see cref="GetLayoutBounds" /> gave them,
    /// start at the given point, and marks a moved Group as placed.
    /// </summary>
    /// <remarks>
    /// The part's actual top-left corner lies inside its layout bounds by its Margin
    /// (or as <see cref="BoundsComputation" /> has it).
    /// </remarks>
    internal void MoveLayoutBounds(Part part, Rect layoutbounds, double x, double y)
    {
        var ab = part.ActualBounds;
        double offx = ab.X - layoutbounds.X;
        double offy = ab.Y - layoutbounds.Y;
        if (double.IsNaN(offx) || double.IsNaN(offy))
        {
            offx = part.Margin.Left;
            offy = part.Margin.Top;
        }
        part.Move(x + offx, y + offy, false);
        if (part is Group grp)
            grp.NeedsLocation = false;
    }

    /// <summary>
    /// Gets or sets a function for determining the <see cref="Rect" /> bounds used when laying out a given
    /// <see cref="Part" />.
    /// The function takes the <see cref="Part" /> and a <see cref="Layout" />
    /// - type <code>Func{Part, Layout, Rect}</code>.
    /// Default value is null.
    /// </summary>
    public Func<Part, Layout, Rect>? BoundsComputation
    {
        get => _BoundsComputation;
        set
        {
            if (_BoundsComputation != value)
            {
                _BoundsComputation = value;
                InvalidateLayout();
            }
        }
    }

    /// <summary>
    /// A utility procedure to gather a HashSet{Part} by getting all of a diagram's top-level nodes and links.
    /// </summary>
    /// <param name="diagram">The <see cref="Diagram" /> to layout.</param>
    /// <returns>The <see cref="HashSet{Part}" /> of parts.</returns>
    protected HashSet<Part> CollectParts(Diagram diagram)
    {
        var result = new HashSet<Part>();
        // Only top-level parts are taken; members of groups that have their own layout stay inside
        // those groups.
        CollectAllParts(result, diagram.Nodes, true, null, true, true, true);
        CollectAllParts(result, diagram.Links, true, null, true, true, true);
        CollectAllParts(result, diagram.Parts, true, null, true, true, true);
        return result;
    }

    /// <summary>
    /// A utility procedure to gather a HashSet{Part} while flattening sub-collections.
    /// </summary>
    /// <param name="group">The <see cref="Group" /> to layout.</param>
    /// <returns>The <see cref="HashSet{Part}" /> of parts.</returns>
    protected HashSet<Part> CollectParts(Group group)
    {
        var result = new HashSet<Part>();
        CollectAllParts(result, group.MemberParts, false, null, true, true, true);
        return result;
    }

    /// <summary>
    /// A utility procedure to gather a HashSet{Part} by flattening the given sequence of Parts.
    /// </summary>
    /// <param name="coll">An iterable collection of Parts.</param>
    /// <returns>The <see cref="HashSet{Part}" /> of parts.</returns>
    protected HashSet<Part> CollectParts(IEnumerable<Part> coll)
    {
        var result = new HashSet<Part>();
        CollectAllParts(result, coll, false, null, true, true, true);
        return result;
    }

    /// <summary>
    /// Gets or sets the corner of the layout arrangment rectangle where the layout positions the topleft items.
    /// The default value is (0,0) - the same as the diagram's origin.
    /// </summary>
    /// <value>
    /// A <see cref="Point" />.
    /// </value>
    /// <remarks>
    /// <para>
    /// The default layout implementation will ignore this property value if there is a
    /// <see cref="Group">Group</see> whose <see cref="Part.Position">Position</see> is defined.
    /// If the group has a <see cref="Group.Placeholder">Placeholder</see>, the arrangement origin will be
    /// positioned relative to the placeholder rather than the group's position.
    /// </para>
    /// </remarks>
    public Point ArrangementOrigin
    {
        get => _ArrangementOrigin;
        set
        {
            if (_ArrangementOrigin != value)
            {
                _ArrangementOrigin = value;
                InvalidateLayout();
            }
        }
    }

    /// <summary>
    /// Computes the initial placement of the top-left node of the layout.
    /// </summary>
    /// <param name="origin">The <see cref="Point" /> to use as the point to position the top-left node at.</param>
    /// <returns>
    /// The <see cref="Point" /> where the top-left item should be positioned.
    /// </returns>
    /// <remarks>
    /// This method is called by the <see cref="Layout.DoLayout(IEnumerable{Part}?)" />.
    /// This implementation uses the value of <see cref="ArrangementOrigin" />, after
    /// perhaps adjusting by any <see cref="Group" />'s <see cref="Group.Placeholder" />.
    /// </remarks>
    protected virtual Point InitialOrigin(Point origin)
    {
        if (Group is { } group)
        {
            var pos = group.Position;
            // An unset group position falls back to the given origin; a set position wins over
            // ArrangementOrigin.
            if (double.IsNaN(pos.X) || double.IsNaN(pos.Y))
                pos = new Point(origin.X, origin.Y); // if position is not set, use diagram's origin
            var ph = group.Placeholder;
            if (ph is not null)
            {
                // A placeholder overrides the group position, and its padding shifts the start
                // inward: top-left (100,40) with padding left 10 and top 5 gives (110,45).
                pos = ph.GetDocumentPoint(Spot.TopLeft);
                if (double.IsNaN(pos.X) || double.IsNaN(pos.Y))
                    pos = new Point(origin.X, origin.Y); // if position is not set, use diagram's origin
                var pad = ph.Padding;
                pos.X += pad.Left;
                pos.Y += pad.Top;
            }

            return pos;
        }

        return origin;
    }
}

/// <summary>
/// This abstract subclass of <see cref="Layout" /> is intentionally general
/// so additional algorithms can share as much <see cref="Layout" />
/// behavior as logically possible.
/// </summary>
public abstract class NetworkLayout<N, V, E, Y> : Layout
    where N : Network<V, E, Y>
    where V : Network<V, E, Y>.Vertex
    where E : Network<V, E, Y>.Edge
    where Y : NetworkLayout<N, V, E, Y>
{
    private N? _Network;

    /// <summary>
    /// This constructor only exists to support the <see cref="Layout.Copy" /> method.
    /// </summary>
    public NetworkLayout() : base()
    {
        _Network = null;
    }

    /// <summary>
    /// Gets or sets the <see cref="Network{V,E,Y}">Network(V, E, Y)</see> used for doing graph layouts.
    /// </summary>
    /// <value>
    /// A <see cref="Network{V,E,Y}" /> of vertexes and edges, such as one created by <see cref="MakeNetwork" />.
    /// </value>
    /// <remarks>
    /// Setting this property also sets the network's Layout to this layout.
    /// </remarks>
    public N? Network
    {
        get => _Network;
        set
        {
            if (!ReferenceEquals(_Network, value))
            {
                _Network = value;
                if (value is not null)
                    value.Layout = (Y) this;
            }
        }
    }

    /// <summary>
    /// Override to supply your own network definition.
    /// </summary>
    public virtual N CreateNetwork()
    {
        // N must have a public constructor taking this layout's type, or CreateInstance throws.
        return (N) Activator.CreateInstance(typeof(N), this)!;
    }

    /// <summary>
    /// This creates a <see cref="Network{V,E,Y}">Network(V, E, Y)</see> of <see cref="Node" />s and <see cref="Link" />s.
    /// </summary>
    /// <param name="coll"></param>
    /// <remarks>
    /// <para>
    /// This should never return null.
    /// The network is created by <see cref="CreateNetwork" />.
    /// It operates on the parts in this order of priority:
    /// <para>
    /// 1. if coll is defined, layout that collection
    /// </para>
    /// <para>
    /// 2. if this.group is defined layout that group's member parts
    /// </para>
    /// <para>
    /// 3. layout this.diagram's nodes and links
    /// </para>
    /// </para>
    /// </remarks>
    public virtual N MakeNetwork(IEnumerable<Part>? coll = null)
    {
        var net = CreateNetwork();
        if (coll != null)
        {
            // Always returns a network; with no collection, group or diagram it is simply empty.
            net.AddParts(coll, false);
        }
        else if (Group is { } group)
        {
            net.AddParts(group.MemberParts, false);
        }
        else if (Diagram is { } diagram)
        {
            // Only the diagram path passes true, and the same flag is used for nodes and links.
            net.AddParts(diagram.Nodes, true);
            net.AddParts(diagram.Links, true);
        }

        return net;
    }

    /// <summary>
    /// This method is called after all vertexes and edges have been laid out.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The default implementation will move all nodes and commit all links as appropriate,
    /// within a transaction, by calling <see cref="CommitLayout" />.
    /// </para>
    /// <para>
    /// You should be very careful and considerate when you override this virtual method
    /// and <see cref="Layout.DoLayout(IEnumerable{Part}?)" />.
    /// </para>
    /// </remarks>
    public virtual void UpdateParts()
    {
        // this method can be overridden for add-on processing
        var diagram = Diagram;
        // Without a Diagram, the first vertex whose node belongs to a diagram supplies one for the
        // transaction; if none does, commits run with no transaction.
        if (diagram == null && Network is { } net)
        {
            foreach (var v in net.Vertexes)
            {
                if (v.Node is not { } node) continue;
                diagram = node.Diagram;
                if (diagram != null)
                {
                    break;
                }
            }
        }

        // Marked valid before committing, so it stays valid even if CommitLayout throws.
        IsValidLayout = true;
        try
        {
            diagram?.StartTransaction("Layout");
            CommitLayout();
        }
        finally
        {
            // The finally keeps StartTransaction and CommitTransaction paired when a commit
            // throws.
            diagram?.CommitTransaction("Layout");
        }
    }

    /// <summary>
    /// Commits each vertex of the <see cref="Network" /> to its computed position,
    /// and, if <see cref="Layout.IsRouting" /> is true, commits each edge.
    /// </summary>
    protected virtual void CommitLayout()
    {
        if (Network is not { } net) return;
        foreach (var v in net.Vertexes)
        {
            v.Commit();
        }

        // Vertices are always moved; edges are committed only when routing is on, leaving links
        // otherwise to route themselves.
        if (IsRouting)
        {
            foreach (var e in net.Edges)
            {
                e.Commit();
            }
        }
    }
}
