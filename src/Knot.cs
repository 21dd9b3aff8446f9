using System;
using System.Collections.Generic;

namespace Northwoods.Go
{
	/// <summary>
	/// The "knot" of a port: how the links that end at that port with a side spot
	/// (such as <see cref="Spot.TopSide"/>) are spread along its sides.
	/// </summary>
	/// <remarks>
	/// A Knot is kept in the port's <see cref="GraphObject._PortInfo"/>.
	/// It holds a <see cref="LinkInfo"/> for each such link: the side where the link ends,
	/// its index among the links on that side, its link point and its end segment length.
	/// The infos are computed for all of the port's links at once, when first asked for after <see cref="Invalidate"/>.
	/// The side codes are 1 (top), 2 (left), 4 (right) and 8 (bottom), in the port's own coordinates.
	/// </remarks>
	internal class Knot
	{
		internal const int TopSide = 1;
		internal const int LeftSide = 2;
		internal const int RightSide = 4;
		internal const int BottomSide = 8;

		/// <summary>
		/// The greatest distance between links that are packed next to one another, and between the
		/// turns of the end segments of orthogonal links on one side.
		/// </summary>
		internal const double Spacing = 8;

		private readonly Dictionary<Link, LinkInfo> _Infos = new Dictionary<Link, LinkInfo>();
		// the links looked at by the last validation, including those that got no info
		private readonly HashSet<Link> _Considered = new HashSet<Link>();
		private bool _Valid = false;
		private bool _Validating = false;

		/// <summary>
		/// Create an empty knot; set <see cref="Port"/> and <see cref="Node"/> before use.
		/// </summary>
		public Knot()
		{
		}

		/// <summary>
		/// Gets or sets the port whose links this knot spreads.
		/// </summary>
		public GraphObject? Port { get; set; }

		/// <summary>
		/// Gets or sets the node of the <see cref="Port"/>, whose <see cref="Node.PortSpreading"/> is used.
		/// </summary>
		public Node? Node { get; set; }

		/// <summary>
		/// Forget the computed infos, so that they are computed again when next asked for.
		/// </summary>
		public void Invalidate()
		{
			_Valid = false;
		}

		/// <summary>
		/// Gets the info of the given link at this port, computing the infos of all the port's links if needed.
		/// Returns null when the link does not end at this port with a side spot.
		/// </summary>
		/// <remarks>
		/// While the infos are being computed, this returns what is known so far without computing again,
		/// because computing the infos of one port asks for the link points at the other ends.
		/// </remarks>
		public LinkInfo? FindLinkInfo(Link link)
		{
			if (link == null) return null;
			if (!_Validating && (!_Valid || !_Considered.Contains(link)))
			{
				Validate(link);
			}
			return _Infos.TryGetValue(link, out var info) ? info : null;
		}

		/// <summary>
		/// Compute the infos of all the links ending at the port with a side spot, plus the given link if it ends at the port.
		/// </summary>
		private void Validate(Link? extra)
		{
			_Validating = true;
			try
			{
				_Infos.Clear();
				_Considered.Clear();
				_Valid = true;
				var port = Port;
				if (port == null) return;
				var node = Node ?? port.Part as Node;
				if (node == null) return;
				var links = new List<Link>();
				var seen = new HashSet<Link>();
				GatherLinks(node, links, seen);
				if (extra != null && seen.Add(extra)) links.Add(extra);
				foreach (var l in links) _Considered.Add(l);

				Rect nb = port.NaturalBounds;
				double w = nb.Width;
				double h = nb.Height;
				if (double.IsNaN(w) || double.IsNaN(h)) return;
				Point center = port.GetDocumentPoint(Spot.Center);
				double hw = Math.Max(w / 2, 0.0001);
				double hh = Math.Max(h / 2, 0.0001);

				// one list of infos per side
				var sides = new Dictionary<int, List<(LinkInfo Info, Point Local, bool From, int Order)>>();
				int order = 0;
				foreach (var link in links)
				{
					bool from;
					if (EffectivePort(link, true, out _) == port) from = true;
					else if (EffectivePort(link, false, out _) == port) from = false;
					else continue;
					Spot spot = link.ComputeSpot(from, port);
					if (!spot.IsSide()) continue;
					GraphObject? otherport = EffectivePort(link, !from, out Node? othernode);
					if (otherport == null || othernode == null) continue;
					Point other = link.ComputeOtherPoint(othernode, otherport);
					if (!other.IsReal()) other = otherport.GetDocumentPoint(Spot.Center);
					Point local = port.GetLocalPoint(other);
					double nx = (local.X - w / 2) / hw;
					double ny = (local.Y - h / 2) / hh;
					// the allowed side that best faces the other end
					int side = 0;
					double best = double.NegativeInfinity;
					if (spot.IncludesSide(Spot.RightSide) && nx > best) { side = RightSide; best = nx; }
					if (spot.IncludesSide(Spot.BottomSide) && ny > best) { side = BottomSide; best = ny; }
					if (spot.IncludesSide(Spot.LeftSide) && -nx > best) { side = LeftSide; best = -nx; }
					if (spot.IncludesSide(Spot.TopSide) && -ny > best) { side = TopSide; best = -ny; }
					if (side == 0) continue;
					var info = new LinkInfo(link, center.Direction(other), side);
					info.OtherPoint = other;
					if (!sides.TryGetValue(side, out var list))
					{
						list = new List<(LinkInfo, Point, bool, int)>();
						sides[side] = list;
					}
					list.Add((info, local, from, order++));
					_Infos[link] = info;
				}

				var spreading = node.PortSpreading;
				double scale = port.GetDocumentScale();
				if (!(scale > 0)) scale = 1;
				foreach (var pair in sides)
				{
					int side = pair.Key;
					var list = pair.Value;
					bool horizontal = side == TopSide || side == BottomSide;  // the side runs along X
					double len = horizontal ? w : h;
					if (spreading == PortSpreading.Evenly || spreading == PortSpreading.None)
					{
						// order along the side by the direction toward the other end, so that the links do not cross
						list.Sort((a, b) =>
						{
							int c = SideKey(side, a.Local, w, h).CompareTo(SideKey(side, b.Local, w, h));
							return c != 0 ? c : a.Order.CompareTo(b.Order);
						});
					}
					int n = list.Count;
					double thick = 1;
					foreach (var item in list) thick = Math.Max(thick, item.Info.Link.ComputeThickness());
					// the distance between neighboring link points, in local units
					double gap = len / (n + 1);
					double packed = Math.Min(gap, Math.Max(Spacing, thick + 2) / scale);
					var alongs = new double[n];
					for (int i = 0; i < n; i++)
					{
						double t;
						switch (spreading)
						{
							case PortSpreading.None: t = len / 2; break;
							case PortSpreading.Packed: t = (i + 1) * packed; break;
							case PortSpreading.Spread: t = len / 2 + (i - (n - 1) / 2.0) * packed; break;
							default: t = (i + 1) * gap; break;
						}
						alongs[i] = t;
						var item = list[i];
						LinkInfo info = item.Info;
						info.IndexOnSide = i;
						info.CountOnSide = n;
						info.LinkPoint = ComputeLinkPoint(item.Info.Link, node, port, side, t, w, h, item.From);
					}
					// end segment lengths, staggered for orthogonal links that turn the same way,
					// so that their turns do not cross the end segments of their neighbors
					double step = Math.Max(2, Math.Min(Spacing, gap * scale));
					int lowRank = 0;
					for (int i = 0; i < n; i++)
					{
						var item = list[i];
						double basis = BaseEndSegmentLength(item.Info.Link, port, item.From);
						double o = horizontal ? item.Local.X : item.Local.Y;
						if (item.Info.Link.IsOrthogonal && o < alongs[i] - 0.5)
						{
							item.Info.EndSegmentLength = basis + lowRank * step;
							lowRank++;
						}
						else
						{
							item.Info.EndSegmentLength = basis;
						}
					}
					int highRank = 0;
					for (int i = n - 1; i >= 0; i--)
					{
						var item = list[i];
						double o = horizontal ? item.Local.X : item.Local.Y;
						if (item.Info.Link.IsOrthogonal && o > alongs[i] + 0.5)
						{
							item.Info.EndSegmentLength += highRank * step;
							highRank++;
						}
					}
				}
			}
			finally
			{
				_Validating = false;
			}
		}

		/// <summary>
		/// A value that grows along the side (left to right, or top to bottom) with the direction from the
		/// port's center toward the local point, so that sorting by it keeps the links from crossing.
		/// </summary>
		private static double SideKey(int side, Point local, double w, double h)
		{
			double a = Point.Direction(w / 2, h / 2, local.X, local.Y);  // 0 to the right, 90 down, in [0, 360)
			switch (side)
			{
				case TopSide: return a < 90 ? a + 360 : a;  // left 180, up 270, right 360
				case BottomSide: return -(a > 270 ? a - 360 : a);  // left -180, down -90, right 0
				case LeftSide: return a < 90 ? -(a + 360) : -a;  // up -270, left -180, down -90
				default: return a >= 180 ? a - 360 : a;  // right side: up -90, right 0, down 90
			}
		}

		/// <summary>
		/// The document point where a link meets the port on the given side, at the local distance t along that side.
		/// </summary>
		private static Point ComputeLinkPoint(Link link, Node node, GraphObject port, int side, double t, double w, double h, bool from)
		{
			double fx, fy;
			switch (side)
			{
				case TopSide: fx = t; fy = 0; break;
				case BottomSide: fx = t; fy = h; break;
				case LeftSide: fx = 0; fy = t; break;
				default: fx = w; fy = t; break;
			}
			Point edge = port.GetDocumentPoint(new Point(fx, fy));
			// for ports that are not rectangular, find where the port's shape is crossed on the way in from outside that side
			double far = w + h + 100;
			double ix = fx, iy = fy;
			double ox = fx, oy = fy;
			switch (side)
			{
				case TopSide: iy = h / 2; oy = -far; break;
				case BottomSide: iy = h / 2; oy = h + far; break;
				case LeftSide: ix = w / 2; ox = -far; break;
				default: ix = w / 2; ox = w + far; break;
			}
			Point focus = port.GetDocumentPoint(new Point(ix, iy));
			Point outside = port.GetDocumentPoint(new Point(ox, oy));
			Point p = link.GetLinkPointFromPoint(node, port, focus, outside, from);
			if (!p.IsReal()) return edge;
			// keep the edge point if the intersection went astray
			if (Math.Abs(p.X - edge.X) + Math.Abs(p.Y - edge.Y) > w + h) return edge;
			return p;
		}

		/// <summary>
		/// The end segment length of a link at this port before staggering: the link's own value, else the port's, else 10.
		/// </summary>
		private static double BaseEndSegmentLength(Link link, GraphObject port, bool from)
		{
			double len = from ? link.FromEndSegmentLength : link.ToEndSegmentLength;
			if (double.IsNaN(len)) len = from ? port.FromEndSegmentLength : port.ToEndSegmentLength;
			if (double.IsNaN(len)) len = 10;
			return len;
		}

		/// <summary>
		/// Collect the links connected with the node, and with any members of it that are not visible,
		/// since those links are drawn to the node's port.
		/// </summary>
		private static void GatherLinks(Node node, List<Link> links, HashSet<Link> seen)
		{
			foreach (var l in node._LinksConnected)
			{
				if (seen.Add(l)) links.Add(l);
			}
			if (node is Group g)
			{
				foreach (var m in g.MemberParts)
				{
					if (m is Node mn && !mn.IsVisible()) GatherLinks(mn, links, seen);
				}
			}
		}

		/// <summary>
		/// The port used by one end of a link while routing: the port of the nearest visible node,
		/// or its nearest panel that has real bounds and is visible.
		/// </summary>
		internal static GraphObject? EffectivePort(Link link, bool from, out Node? node)
		{
			node = from ? link.FromNode : link.ToNode;
			GraphObject? port = from ? link.FromPort : link.ToPort;
			if (node == null || port == null)
			{
				node = null;
				return null;
			}
			if (!node.IsVisible())
			{
				Node? vis = node.FindVisibleNode();
				if (vis != null && vis != node)
				{
					node = vis;
					port = vis.Port;
				}
				else
				{
					node = vis;
				}
			}
			if (node == null) return null;
			while (port != null)
			{
				if (port.ActualBounds.IsReal() && port.IsVisibleElement()) break;
				port = port.Panel;
			}
			return port;
		}
	}
}
