using System;
using System.Collections.Generic;

namespace Northwoods.Go
{
	/// <summary>
	/// This part holds the support of the Diagram for links that route around nodes:
	/// the grids of occupied cells (<see cref="PositionArray"/>) and the cache of groups' external links.
	/// </summary>
	public partial class Diagram
	{
		/// <summary>
		/// The grids of the member nodes of groups, for links that belong to a group; the top-level grid is <c>_Positions</c>.
		/// </summary>
		private Dictionary<Group, PositionArray>? _GroupPositions = null;

		/// <summary>
		/// Gets the grid of cells occupied by the avoidable nodes at one level of the diagram,
		/// building it again if it has been invalidated since it was last built.
		/// </summary>
		/// <param name="clearUnoccupied">if true, the distances left by an earlier <see cref="PositionArray.Propagate"/> are cleared</param>
		/// <param name="group">the group whose member nodes are avoided, or null for the top-level nodes</param>
		/// <param name="ignore">parts that are not avoided; if this holds any parts, a new grid is built just for this call and not kept</param>
		internal PositionArray GetPositions(bool clearUnoccupied, Group? group, HashSet<Part>? ignore)
		{
			if (ignore != null && ignore.Count > 0)
			{
				var temp = new PositionArray();
				_BuildPositions(temp, group, ignore);
				return temp;
			}
			PositionArray? positions = null;
			if (group == null)
			{
				positions = _Positions;
				if (positions == null)
				{
					positions = new PositionArray();
					positions._Invalid = true;
					_Positions = positions;
				}
			}
			else
			{
				if (_GroupPositions == null) _GroupPositions = new Dictionary<Group, PositionArray>();
				if (!_GroupPositions.TryGetValue(group, out positions))
				{
					positions = new PositionArray();
					positions._Invalid = true;
					_GroupPositions[group] = positions;
				}
			}
			if (positions._Invalid || positions._Group != group)
			{
				_BuildPositions(positions, group, null);  // a new grid has no distances to clear
			}
			else if (clearUnoccupied)
			{
				positions.ClearAllUnoccupied();
			}
			return positions;
		}

		/// <summary>
		/// Cover the nodes of the given level with a new grid, and occupy the avoidable area of each avoidable node.
		/// </summary>
		private void _BuildPositions(PositionArray positions, Group? group, HashSet<Part>? ignore)
		{
			positions._Nodes.Clear();
			positions._Group = group;
			positions._Invalid = false;
			positions.DistanceLimit = (_AvoidanceLimit >= 1 && _AvoidanceLimit < PositionArray.Unreachable) ? (int)_AvoidanceLimit : PositionArray.Unreachable - 1;
			IEnumerable<Part> candidates;
			if (group == null)
				candidates = this.Nodes;
			else
				candidates = group.MemberParts;
			var avoided = new List<Rect>();
			Rect area = new Rect(double.NaN, double.NaN, double.NaN, double.NaN);
			foreach (var part in candidates)
			{
				if (!(part is Node node)) continue;
				if (group == null && node.ContainingGroup != null) continue;  // only top-level nodes
				var layer = node.Layer;
				if (layer == null || layer.IsTemporary) continue;
				if (!node.IsVisible()) continue;
				Rect b = node.ActualBounds;
				if (!b.IsReal()) continue;
				positions._Nodes.Add(node);
				// every node is covered, so that the ends of links at nodes that are not avoided lie in the grid too
				area = area.IsReal() ? area.Union(b) : b;
				if (!node.CanAvoid()) continue;
				if (ignore != null && ignore.Contains(node)) continue;
				Rect r = node.GetAvoidableRect();
				if (!r.IsReal()) continue;
				avoided.Add(r);
				area = area.Union(r);
			}
			double cellw = _AvoidanceCellSize.Width;
			double cellh = _AvoidanceCellSize.Height;
			if (!(cellw > 0)) cellw = 8;
			if (!(cellh > 0)) cellh = 8;
			if (area.IsReal())
			{
				// room for the end segments of links and for going around the outermost nodes
				double margin = Math.Max(cellw, cellh) * (positions.SmallMargin + 4);
				area = area.Inflate(margin, margin);
			}
			positions.Initialize(area, cellw, cellh);
			foreach (var r in avoided)
			{
				positions.Occupy(r);
			}
		}

		/// <summary>
		/// Invalidate the grids that depend on the given part, because it was moved, resized, removed,
		/// or changed whether or how it is avoided.
		/// </summary>
		internal void InvalidatePositionArray(Part part)
		{
			if (part == null)
			{
				if (_Positions != null) _Positions._Invalid = true;
				if (_GroupPositions != null) _GroupPositions.Clear();
				return;
			}
			if (!(part is Node node)) return;
			var g = part.ContainingGroup;
			if (g == null)
			{
				if (_Positions != null) _Positions._Invalid = true;
			}
			else if (_GroupPositions != null && _GroupPositions.TryGetValue(g, out var gpos))
			{
				gpos._Invalid = true;
			}
			// a node may have been in another grid, before changing its containing group
			if (_Positions != null && _Positions._Nodes.Contains(node)) _Positions._Invalid = true;
			if (_GroupPositions != null)
			{
				// a group's own grid is simply dropped; it is built again when needed
				if (node is Group grp) _GroupPositions.Remove(grp);
				foreach (var pos in _GroupPositions.Values)
				{
					if (!pos._Invalid && pos._Nodes.Contains(node)) pos._Invalid = true;
				}
			}
		}

		/// <summary>
		/// Whether links may route around nodes now; not while an animation is running or routing is suspended,
		/// because nodes are then not at their final places.
		/// </summary>
		internal bool CanAvoidNodes()
		{
			if (_SuspendedRouting) return false;
			if (AnimationManager.DefaultAnimation.IsAnimating) return false;
			return true;
		}

		/// <summary>
		/// Turn on or off the caching of <see cref="Group.FindExternalLinksConnected"/>, as during a drag,
		/// when the groups and their links do not change. Either way the cached collections are forgotten.
		/// </summary>
		internal void CacheGroupExternalLinks(bool cache)
		{
			_UseGroupExternalLinkCache = cache;
			foreach (var n in this.Nodes)
			{
				if (n is Group g) g._ExternalLinksConnected = null;
			}
		}
	}
}
