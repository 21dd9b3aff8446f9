namespace Northwoods.Go
{
	/// <summary>
	/// How the <see cref="AnimationManager"/> animates the diagram when the initial layout is done
	/// and initial positioning is not used.
	/// </summary>
	public enum AnimationStyle
	{
		/// <summary>The parts move in from the top and fade in; this is the default.</summary>
		Default = 0,
		/// <summary>The parts move from where they were before to their new locations.</summary>
		AnimateLocations,
		/// <summary>No initial animation is done.</summary>
		None
	}

	/// <summary>
	/// How a <see cref="Diagram"/> scales its contents automatically to fit the viewport.
	/// </summary>
	public enum AutoScale
	{
		/// <summary>The scale is not changed automatically.</summary>
		None = 0,
		/// <summary>The whole document fits in the viewport, keeping the aspect ratio.</summary>
		Uniform,
		/// <summary>The document fills the viewport in both directions, keeping the aspect ratio; part of it may be cut off.</summary>
		UniformToFill
	}

	/// <summary>
	/// Which parents of a tree node must be collapsed for the node to be hidden.
	/// </summary>
	public enum CollapsePolicy
	{
		/// <summary>Only the tree parent's expansion state counts.</summary>
		TreeParent = 0,
		/// <summary>The node is hidden only when all of its parents are collapsed.</summary>
		AllParents,
		/// <summary>The node is hidden when any of its parents is collapsed.</summary>
		AnyParents
	}

	/// <summary>
	/// Which kinds of cycles are allowed when drawing new links or relinking.
	/// </summary>
	public enum CycleMode
	{
		/// <summary>Any link is allowed, including cycles; this is the default.</summary>
		All = 0,
		/// <summary>No directed cycles are allowed.</summary>
		NotDirected,
		/// <summary>No directed cycles, checked with a faster but less thorough search.</summary>
		NotDirectedFast,
		/// <summary>No cycles at all, ignoring link direction.</summary>
		NotUndirected,
		/// <summary>Each node has at most one link coming into it, forming trees going away from roots.</summary>
		DestinationTree,
		/// <summary>Each node has at most one link going out of it, forming trees coming towards roots.</summary>
		SourceTree
	}

	/// <summary>
	/// How an image or a text block is mirrored when drawn.
	/// </summary>
	public enum Flip
	{
		/// <summary>Drawn as is; this is the default.</summary>
		None = 0,
		/// <summary>Mirrored left to right.</summary>
		Horizontal = 1,
		/// <summary>Mirrored top to bottom.</summary>
		Vertical = 2,
		/// <summary>Mirrored in both directions.</summary>
		Both = Horizontal | Vertical
	}

	/// <summary>
	/// The unit in which a <see cref="Font"/>'s size is given.
	/// </summary>
	public enum FontUnit
	{
		/// <summary>The size is in device-independent pixels (1/96 inch); this is the default.</summary>
		Pixel = 0,
		/// <summary>The size is in points (1/72 inch).</summary>
		Point
	}

	/// <summary>
	/// The weight (thickness) of a <see cref="Font"/>.
	/// </summary>
	public enum FontWeight
	{
		/// <summary>Normal weight; this is the default.</summary>
		Regular = 0,
		/// <summary>Bold weight.</summary>
		Bold,
		/// <summary>Light weight.</summary>
		Light
	}

	/// <summary>
	/// How a <see cref="TextBlock"/> formats its text before measuring and drawing.
	/// </summary>
	public enum Format
	{
		/// <summary>The text is kept as is.</summary>
		None = 0,
		/// <summary>White space is trimmed from the ends of each line.</summary>
		Trim
	}

	/// <summary>
	/// How a <see cref="Shape"/>'s geometry is scaled to fit the shape's size.
	/// </summary>
	public enum GeometryStretch
	{
		/// <summary>The stretch depends on the geometry (<see cref="Geometry.DefaultStretch"/>).</summary>
		Default = 0,
		/// <summary>The geometry is not scaled.</summary>
		None,
		/// <summary>The geometry is scaled to fill the size, ignoring the aspect ratio.</summary>
		Fill,
		/// <summary>The geometry is scaled to fit the size, keeping the aspect ratio.</summary>
		Uniform
	}

	/// <summary>
	/// The kind of a <see cref="Geometry"/>.
	/// </summary>
	public enum GeometryType
	{
		/// <summary>A straight line from the start point to the end point.</summary>
		Line = 0,
		/// <summary>A rectangle spanning the start and end points.</summary>
		Rectangle,
		/// <summary>An ellipse inscribed in the rectangle spanning the start and end points.</summary>
		Ellipse,
		/// <summary>A path made of figures and segments.</summary>
		Path
	}

	/// <summary>
	/// How a <see cref="Picture"/>'s image is scaled into the picture's size.
	/// </summary>
	public enum ImageStretch
	{
		/// <summary>The image keeps its natural size.</summary>
		None = 0,
		/// <summary>The image is scaled to fill the size, ignoring the aspect ratio.</summary>
		Fill,
		/// <summary>The image is scaled to fit within the size, keeping the aspect ratio.</summary>
		Uniform,
		/// <summary>The image is scaled to fill the size, keeping the aspect ratio; part of it may be cut off.</summary>
		UniformToFill
	}

	/// <summary>
	/// The bit flags of the changes to a <see cref="Part"/> that invalidate its layout.
	/// </summary>
	[System.Flags]
	public enum LayoutConditions
	{
		/// <summary>No change invalidates the layout.</summary>
		None = 0,
		/// <summary>The part was added to the diagram or group.</summary>
		Added = 1 << 0,
		/// <summary>The part was removed from the diagram or group.</summary>
		Removed = 1 << 1,
		/// <summary>The part became visible.</summary>
		Shown = 1 << 2,
		/// <summary>The part became invisible.</summary>
		Hidden = 1 << 3,
		/// <summary>The node changed its size.</summary>
		NodeSized = 1 << 4,
		/// <summary>The layout of a group was performed.</summary>
		GroupLayout = 1 << 5,
		/// <summary>The node was replaced because its category changed.</summary>
		NodeReplaced = 1 << 6,
		/// <summary>The default for parts: every condition except <see cref="NodeSized"/>.</summary>
		Standard = Added | Removed | Shown | Hidden | GroupLayout | NodeReplaced,
		/// <summary>Every condition.</summary>
		All = Added | Removed | Shown | Hidden | NodeSized | GroupLayout | NodeReplaced
	}

	/// <summary>
	/// How the ends of stroked lines are drawn.
	/// </summary>
	public enum LineCap
	{
		/// <summary>The line ends flat at its end point; this is the default.</summary>
		Butt = 0,
		/// <summary>The line ends with a half circle.</summary>
		Round,
		/// <summary>The line ends with a half square beyond its end point.</summary>
		Square
	}

	/// <summary>
	/// How the corners of stroked lines are drawn.
	/// </summary>
	public enum LineJoin
	{
		/// <summary>Sharp corners, cut off at the miter limit; this is the default.</summary>
		Miter = 0,
		/// <summary>Rounded corners.</summary>
		Round,
		/// <summary>Beveled corners.</summary>
		Bevel
	}

	/// <summary>
	/// How a <see cref="Link"/> adjusts its existing route when its ends move.
	/// </summary>
	public enum LinkAdjusting
	{
		/// <summary>The route is computed anew.</summary>
		None = 0,
		/// <summary>Only the end segments are changed; the middle points are kept.</summary>
		End,
		/// <summary>The middle points are scaled and rotated with the ends.</summary>
		Scale,
		/// <summary>The middle points are stretched with the ends.</summary>
		Stretch
	}

	/// <summary>
	/// How the path of a <see cref="Link"/> is drawn through its points.
	/// </summary>
	public enum LinkCurve
	{
		/// <summary>Straight segments.</summary>
		None = 0,
		/// <summary>Bezier curves.</summary>
		Bezier,
		/// <summary>Orthogonal segments hop over the segments of links they cross.</summary>
		JumpOver,
		/// <summary>Orthogonal segments leave a gap where they cross the segments of other links.</summary>
		JumpGap
	}

	/// <summary>
	/// How the route of a <see cref="Link"/> is computed.
	/// </summary>
	/// <remarks>
	/// The values are bit-coded: avoiding routings include the <see cref="Orthogonal"/> bit and the avoids-nodes bit (4).
	/// </remarks>
	public enum LinkRouting
	{
		/// <summary>A direct route; this is the default.</summary>
		Normal = 0,
		/// <summary>A route of horizontal and vertical segments.</summary>
		Orthogonal = 2,
		/// <summary>An orthogonal route that goes around nodes.</summary>
		AvoidsNodes = Orthogonal | 4,
		/// <summary>Like <see cref="AvoidsNodes"/>, but lining up the end points to give straight routes where possible.</summary>
		AvoidsNodesStraight = AvoidsNodes | 8
	}

	/// <summary>
	/// How an element placed along a link segment is rotated.
	/// </summary>
	public enum Orientation
	{
		/// <summary>The element keeps its own angle; this is the default.</summary>
		None = 0,
		/// <summary>The element is rotated to the angle of the segment.</summary>
		Along,
		/// <summary>The element is rotated 90 degrees clockwise from the segment's angle.</summary>
		Plus90,
		/// <summary>The element is rotated 90 degrees counterclockwise from the segment's angle.</summary>
		Minus90,
		/// <summary>The element is rotated to the opposite of the segment's angle.</summary>
		Opposite,
		/// <summary>Like <see cref="Along"/>, but never upside down.</summary>
		Upright,
		/// <summary>Like <see cref="Plus90"/>, but never upside down.</summary>
		Plus90Upright,
		/// <summary>Like <see cref="Minus90"/>, but never upside down.</summary>
		Minus90Upright,
		/// <summary>Like <see cref="Along"/>, but never upside down and turned when steeper than 45 degrees.</summary>
		Upright45
	}

	/// <summary>
	/// How text that does not fit in a <see cref="TextBlock"/> is shown.
	/// </summary>
	public enum Overflow
	{
		/// <summary>The text is cut off.</summary>
		Clip = 0,
		/// <summary>The text is cut off and ends with an ellipsis.</summary>
		Ellipsis
	}

	/// <summary>
	/// How links attach along the side of a port.
	/// </summary>
	public enum PortSpreading
	{
		/// <summary>All links attach at the same point.</summary>
		None = 0,
		/// <summary>The links are spread evenly along the side; this is the default for nodes.</summary>
		Evenly,
		/// <summary>The links are packed next to each other towards a corner of the side.</summary>
		Packed,
		/// <summary>The links are packed next to each other around the middle of the side.</summary>
		Spread
	}

	/// <summary>
	/// In which directions a link segment may be reshaped.
	/// </summary>
	public enum ReshapingBehavior
	{
		/// <summary>Not reshapable.</summary>
		None = 0,
		/// <summary>Only horizontally.</summary>
		Horizontal = 1,
		/// <summary>Only vertically.</summary>
		Vertical = 2,
		/// <summary>In any direction.</summary>
		All = Horizontal | Vertical
	}

	/// <summary>
	/// How far a <see cref="Diagram"/> can be scrolled.
	/// </summary>
	public enum ScrollMode
	{
		/// <summary>Scrolling is limited to the document bounds.</summary>
		Document = 0,
		/// <summary>Scrolling is unlimited.</summary>
		Infinite
	}

	/// <summary>
	/// The kind of a <see cref="PathSegment"/>.
	/// </summary>
	public enum SegmentType
	{
		/// <summary>Moves to a point without drawing, starting a new sub-path.</summary>
		Move = 0,
		/// <summary>A straight line.</summary>
		Line,
		/// <summary>A cubic Bezier curve.</summary>
		Bezier,
		/// <summary>A quadratic Bezier curve.</summary>
		QuadraticBezier,
		/// <summary>A circular or elliptical arc given by center, radii and angles.</summary>
		Arc,
		/// <summary>An elliptical arc given as in SVG path data.</summary>
		SvgArc
	}

	/// <summary>
	/// How a row or column of a table panel takes its share of extra or missing space.
	/// </summary>
	public enum Sizing
	{
		/// <summary>Use the panel's default sizing.</summary>
		Default = 0,
		/// <summary>The row or column takes no extra space.</summary>
		None,
		/// <summary>The row or column takes a share of the extra space proportional to its size.</summary>
		ProportionalExtra,
		/// <summary>The row or column keeps its given size.</summary>
		Fixed
	}

	/// <summary>
	/// When the animation of an <see cref="AnimationTrigger"/> starts.
	/// </summary>
	public enum StartCondition
	{
		/// <summary>Immediately when outside of a transaction, else bundled with the transaction's end.</summary>
		Default = 0,
		/// <summary>Always immediately.</summary>
		Immediate,
		/// <summary>Always bundled with the end of the current transaction.</summary>
		Bundled
	}

	/// <summary>
	/// How an element is stretched to fill the space its panel gives it.
	/// </summary>
	public enum Stretch
	{
		/// <summary>Not stretched.</summary>
		None = 0,
		/// <summary>Use the panel's or the element's default.</summary>
		Default,
		/// <summary>Stretched in both directions.</summary>
		Fill,
		/// <summary>Stretched horizontally only.</summary>
		Horizontal,
		/// <summary>Stretched vertically only.</summary>
		Vertical
	}

	/// <summary>
	/// How a <see cref="TextBlock"/>'s lines are aligned.
	/// </summary>
	public enum TextAlign
	{
		/// <summary>The default alignment (start).</summary>
		Default = 0,
		/// <summary>Aligned at the start of the line.</summary>
		Start,
		/// <summary>Aligned at the end of the line.</summary>
		End,
		/// <summary>Aligned on the left.</summary>
		Left,
		/// <summary>Aligned on the right.</summary>
		Right,
		/// <summary>Centered.</summary>
		Center
	}

	/// <summary>
	/// How a Viewbox panel scales its element.
	/// </summary>
	public enum ViewboxStretch
	{
		/// <summary>Scaled to fit, keeping the aspect ratio; this is the default.</summary>
		Uniform = 0,
		/// <summary>Scaled to fill, keeping the aspect ratio; part of the element may be cut off.</summary>
		UniformToFill
	}

	/// <summary>
	/// How a <see cref="TextBlock"/> wraps its text into lines.
	/// </summary>
	public enum Wrap
	{
		/// <summary>No wrapping; lines break only at explicit newlines.</summary>
		None = 0,
		/// <summary>Wraps at the available width, then shrinks the width to the widest line.</summary>
		Fit,
		/// <summary>Wraps at the desired width and keeps that width; this is the default.</summary>
		DesiredSize,
		/// <summary>Wraps at any character, not only between words.</summary>
		BreakAll
	}
}
