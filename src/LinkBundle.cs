using System;
using System.Collections.Generic;

namespace Northwoods.Go
{
	/// <summary>
	/// A LinkBundle holds the links that connect the same pair of ports, in either direction,
	/// so that they can be spread apart instead of being drawn on top of each other.
	/// </summary>
	/// <remarks>
	/// Links without a <see cref="Link.Curviness"/> value join a bundle when another such link connects the same ports;
	/// each link then gets its curviness from its place in <see cref="Links"/> (see <see cref="Link.ComputeCurviness"/>).
	/// A bundle is known by both of its nodes.
	/// </remarks>
	public class LinkBundle
	{
		private List<Link> _Links = new List<Link>();

		/// <summary>
		/// Create a bundle for the links between a port of one node and a port of another (or the same) node.
		/// </summary>
		/// <param name="node1">the node at one end</param>
		/// <param name="portId1">the port identifier at that end</param>
		/// <param name="node2">the node at the other end</param>
		/// <param name="portId2">the port identifier at the other end</param>
		public LinkBundle(Node node1, string? portId1, Node node2, string? portId2)
		{
			Node1 = node1;
			PortId1 = portId1;
			Node2 = node2;
			PortId2 = portId2;
		}

		/// <summary>
		/// Gets the node at one end of the bundle; links coming from this node are the bundle's forward direction.
		/// </summary>
		public Node Node1 { get; }

		/// <summary>
		/// Gets the identifier of the port of <see cref="Node1"/>.
		/// </summary>
		public string? PortId1 { get; }

		/// <summary>
		/// Gets the node at the other end of the bundle.
		/// </summary>
		public Node Node2 { get; }

		/// <summary>
		/// Gets the identifier of the port of <see cref="Node2"/>.
		/// </summary>
		public string? PortId2 { get; }

		/// <summary>
		/// Gets or sets the links of this bundle, in the order in which they are spread.
		/// </summary>
		public List<Link> Links
		{
			get { return _Links; }
			set { _Links = value ?? new List<Link>(); }
		}

		/// <summary>
		/// Ask the diagram to spread the links of this bundle again at its next update.
		/// </summary>
		public void Invalidate()
		{
			var diagram = Node1.Diagram ?? Node2.Diagram;
			if (diagram == null) return;  // the links are routed anyway when they are added to a diagram
			diagram._InvalidLinkBundles.Add(this);
			diagram.RequestUpdate();
		}

		/// <summary>
		/// Spread the links of this bundle by having them route again.
		/// A bundle that is left with one link or none breaks up: its nodes forget it and its link no longer curves.
		/// </summary>
		public void Validate()
		{
			var links = _Links;
			if (links.Count <= 1)
			{
				Node1.RemoveBundle(this);
				Node2.RemoveBundle(this);
				foreach (var link in links)
				{
					if (link._Bundle == this)
					{
						link._Bundle = null;
						link.InvalidateRoute();
					}
				}
				links.Clear();
				return;
			}
			links[0].ArrangeBundledLinks(links, true);
		}
	}
}
