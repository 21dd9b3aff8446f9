using System;
using System.Collections.Generic;

namespace Northwoods.Go
{
	/// <summary>
	/// The grid of cells over an area of the document that avoids-nodes routing searches.
	/// </summary>
	/// <remarks>
	/// Each cell is either occupied, when it overlaps the avoidable area of a node
	/// (see <see cref="Node.GetAvoidableRect"/>), or free.
	/// <see cref="Propagate"/> fills the free cells with their distance, counted in steps
	/// between neighboring cells, from the cell of the route's start point; the start cell
	/// holds 1, occupied cells hold <see cref="OccupiedDistance"/> (0) and cells the wave has
	/// not reached hold <see cref="Unreachable"/> (999999).
	/// <see cref="Link"/> then walks back from the end point through cells whose distance
	/// goes down by one at each step.
	///
	/// Cells are aligned on multiples of the cell size in document coordinates, so that the
	/// center of the cell holding x is <c>Math.Floor(x / CellWidth) * CellWidth + CellWidth / 2</c>.
	/// </remarks>
	internal class PositionArray
	{
		/// <summary>
		/// The distance of an occupied cell.
		/// </summary>
		internal const int OccupiedDistance = 0;

		/// <summary>
		/// The distance of a cell that the last propagation did not reach, and of any point outside of the grid.
		/// </summary>
		internal const int Unreachable = 999999;

		/// <summary>
		/// The most cells a grid may have; larger areas use larger cells.
		/// </summary>
		internal const int MaxCells = 4000000;

		private Rect _Bounds = new Rect(0, 0, 0, 0);
		private double _CellWidth = 8;
		private double _CellHeight = 8;
		private int _Cols = 0;
		private int _Rows = 0;
		private int[] _Distances = Array.Empty<int>();
		private bool[] _Occupied = Array.Empty<bool>();
		private int[] _Queue = Array.Empty<int>();

		// the cells reached by the last propagation, which are the cells to clear: _Queue[0 .. _Reached - 1]
		private int _Reached = 0;

		/// <summary>
		/// Set when the nodes this grid was built from have moved, changed or gone away, so that the grid must be rebuilt.
		/// </summary>
		internal bool _Invalid = false;

		/// <summary>
		/// The group whose member nodes this grid was built from, or null for the top-level nodes.
		/// </summary>
		internal Group? _Group = null;

		/// <summary>
		/// The nodes whose avoidable areas occupy cells of this grid.
		/// </summary>
		internal HashSet<Node> _Nodes = new HashSet<Node>();

		/// <summary>
		/// Create an empty grid; call <see cref="Initialize"/> to give it an area and cells.
		/// </summary>
		public PositionArray()
		{
		}

		/// <summary>
		/// Gets or sets whether the last <see cref="Propagate"/> gave up, so that the caller should not route around nodes at all.
		/// </summary>
		/// <remarks>
		/// This is set when the start or end point lies outside of the grid,
		/// or when the wave stopped at <see cref="DistanceLimit"/> before reaching the end.
		/// </remarks>
		public bool Abort { get; set; } = false;

		/// <summary>
		/// Gets the area of the document covered by the grid; its left and top are multiples of the cell size.
		/// </summary>
		public Rect Bounds
		{
			get { return _Bounds; }
		}

		/// <summary>
		/// Gets the width of each cell.
		/// </summary>
		public double CellWidth
		{
			get { return _CellWidth; }
		}

		/// <summary>
		/// Gets the height of each cell.
		/// </summary>
		public double CellHeight
		{
			get { return _CellHeight; }
		}

		/// <summary>
		/// Gets or sets the number of cells by which a route's search area first extends beyond both end nodes.
		/// The default value is 2.
		/// </summary>
		public int SmallMargin { get; set; } = 2;

		/// <summary>
		/// Gets or sets the number of columns by which the search area grows when the first search finds no route.
		/// This is the number of columns of the grid, so that the second search may use the whole width.
		/// </summary>
		public int LargeMarginX { get; set; } = 0;

		/// <summary>
		/// Gets or sets the number of rows by which the search area grows when the first search finds no route.
		/// This is the number of rows of the grid, so that the second search may use the whole height.
		/// </summary>
		public int LargeMarginY { get; set; } = 0;

		/// <summary>
		/// Gets or sets the greatest distance, in cells, that the wave of <see cref="Propagate"/> travels.
		/// The default value is 999.
		/// </summary>
		public int DistanceLimit { get; set; } = 999;

		/// <summary>
		/// Gets the number of columns of cells.
		/// </summary>
		internal int Cols
		{
			get { return _Cols; }
		}

		/// <summary>
		/// Gets the number of rows of cells.
		/// </summary>
		internal int Rows
		{
			get { return _Rows; }
		}

		/// <summary>
		/// Cover the given area with free cells of the given size.
		/// The area is widened to the cell boundaries, and the cells are enlarged when there would be more than <see cref="MaxCells"/>.
		/// </summary>
		internal void Initialize(Rect area, double cellw, double cellh)
		{
			if (!(cellw > 0) || double.IsInfinity(cellw)) cellw = 8;
			if (!(cellh > 0) || double.IsInfinity(cellh)) cellh = 8;
			if (!area.IsReal() || area.Width <= 0 || area.Height <= 0)
			{
				_CellWidth = cellw;
				_CellHeight = cellh;
				_Bounds = new Rect(0, 0, 0, 0);
				_Cols = 0;
				_Rows = 0;
				_Distances = Array.Empty<int>();
				_Occupied = Array.Empty<bool>();
				LargeMarginX = 0;
				LargeMarginY = 0;
				_Reached = 0;
				return;
			}
			// larger cells when the area would need too many of them
			double count = Math.Ceiling(area.Width / cellw + 1) * Math.Ceiling(area.Height / cellh + 1);
			if (count > MaxCells)
			{
				double factor = Math.Ceiling(Math.Sqrt(count / MaxCells));
				cellw *= factor;
				cellh *= factor;
			}
			_CellWidth = cellw;
			_CellHeight = cellh;
			double left = Math.Floor(area.X / cellw) * cellw;
			double top = Math.Floor(area.Y / cellh) * cellh;
			int cols = Math.Max(1, (int)Math.Ceiling((area.Right - left) / cellw));
			int rows = Math.Max(1, (int)Math.Ceiling((area.Bottom - top) / cellh));
			_Cols = cols;
			_Rows = rows;
			_Bounds = new Rect(left, top, cols * cellw, rows * cellh);
			int n = cols * rows;
			_Distances = new int[n];
			_Occupied = new bool[n];
			for (int i = 0; i < n; i++) _Distances[i] = Unreachable;
			LargeMarginX = cols;
			LargeMarginY = rows;
			_Reached = 0;
		}

		/// <summary>
		/// Mark as occupied every cell that overlaps the given rectangle (touching an edge is not overlapping).
		/// </summary>
		internal void Occupy(Rect r)
		{
			if (_Cols == 0 || !r.IsReal()) return;
			int c0 = Math.Max(0, ColOf(r.X));
			int r0 = Math.Max(0, RowOf(r.Y));
			int c1 = Math.Min(_Cols - 1, ColOf(r.Right));
			int r1 = Math.Min(_Rows - 1, RowOf(r.Bottom));
			for (int row = r0; row <= r1; row++)
			{
				double celltop = _Bounds.Y + row * _CellHeight;
				if (!(celltop < r.Bottom && celltop + _CellHeight > r.Y)) continue;
				for (int col = c0; col <= c1; col++)
				{
					double cellleft = _Bounds.X + col * _CellWidth;
					if (!(cellleft < r.Right && cellleft + _CellWidth > r.X)) continue;
					int i = row * _Cols + col;
					_Occupied[i] = true;
					_Distances[i] = OccupiedDistance;
				}
			}
		}

		private int ColOf(double x)
		{
			return (int)Math.Floor((x - _Bounds.X) / _CellWidth);
		}

		private int RowOf(double y)
		{
			return (int)Math.Floor((y - _Bounds.Y) / _CellHeight);
		}

		/// <summary>
		/// True when the point lies within the grid.
		/// </summary>
		public bool InBounds(double x, double y)
		{
			if (_Cols == 0 || double.IsNaN(x) || double.IsNaN(y)) return false;
			return x >= _Bounds.X && x < _Bounds.X + _Bounds.Width && y >= _Bounds.Y && y < _Bounds.Y + _Bounds.Height;
		}

		/// <summary>
		/// Gets the distance of the cell holding the point: 0 when occupied, <see cref="Unreachable"/> when not reached
		/// or outside of the grid, and otherwise the number of steps from the start cell plus one.
		/// </summary>
		public int GetDistance(double x, double y)
		{
			if (!InBounds(x, y)) return Unreachable;
			return _Distances[RowOf(y) * _Cols + ColOf(x)];
		}

		/// <summary>
		/// True when the cell holding the point overlaps the avoidable area of a node; points outside of the grid are never occupied.
		/// </summary>
		public bool IsOccupied(double x, double y)
		{
			if (!InBounds(x, y)) return false;
			return _Occupied[RowOf(y) * _Cols + ColOf(x)];
		}

		/// <summary>
		/// True when no cell overlapping the given area, including the cells on its edges, is occupied.
		/// A zero width or height makes this check a vertical or horizontal line segment.
		/// The parts of the area outside of the grid are not occupied.
		/// </summary>
		public bool IsUnoccupied(double x, double y, double w, double h)
		{
			if (_Cols == 0) return true;
			if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(w) || double.IsNaN(h)) return true;
			if (x > _Bounds.X + _Bounds.Width || y > _Bounds.Y + _Bounds.Height || x + w < _Bounds.X || y + h < _Bounds.Y) return true;
			int c0 = Math.Max(0, ColOf(x));
			int r0 = Math.Max(0, RowOf(y));
			int c1 = Math.Min(_Cols - 1, ColOf(x + w));
			int r1 = Math.Min(_Rows - 1, RowOf(y + h));
			for (int row = r0; row <= r1; row++)
			{
				int i = row * _Cols;
				for (int col = c0; col <= c1; col++)
				{
					if (_Occupied[i + col]) return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Forget the distances of the last propagation: every free cell becomes <see cref="Unreachable"/> again
		/// and every occupied cell gets back its occupied distance.
		/// </summary>
		public void ClearAllUnoccupied()
		{
			int[] queue = _Queue;
			int[] dists = _Distances;
			bool[] occupied = _Occupied;
			int n = Math.Min(_Reached, queue.Length);
			for (int k = 0; k < n; k++)
			{
				int i = queue[k];
				if (i < dists.Length) dists[i] = occupied[i] ? OccupiedDistance : Unreachable;
			}
			_Reached = 0;
		}

		/// <summary>
		/// Fill the free cells within an area with their distance from the start point, as a wave that spreads
		/// from the start cell to its four neighbors, one step at a time, until it reaches the end cell.
		/// </summary>
		/// <param name="p1">the start point, usually the end of the route's first segment</param>
		/// <param name="dir1">the direction in which the route leaves <paramref name="p1"/>: 0 (increasing X), 90 (increasing Y), 180 or 270</param>
		/// <param name="p2">the end point, usually the start of the route's last segment</param>
		/// <param name="dir2">the direction from <paramref name="p2"/> back away from the end node, in the same units; the route reaches
		/// <paramref name="p2"/> travelling in the opposite direction</param>
		/// <param name="area">the wave does not leave the cells overlapping this rectangle</param>
		/// <param name="directional">if true, the wave does not step from the start cell back against <paramref name="dir1"/>,
		/// nor into the end cell from its neighbor on the side of the end node; if false, both are allowed</param>
		/// <remarks>
		/// The start cell gets the distance 1 even when it is occupied.
		/// The distances of an earlier propagation are cleared first.
		/// Afterwards <c>GetDistance(p2.X, p2.Y)</c> is <see cref="Unreachable"/> if no route was found.
		/// </remarks>
		public void Propagate(Point p1, int dir1, Point p2, int dir2, Rect area, bool directional)
		{
			Abort = false;
			ClearAllUnoccupied();
			if (!InBounds(p1.X, p1.Y) || !InBounds(p2.X, p2.Y))
			{
				Abort = true;
				return;
			}
			int cols = _Cols;
			int rows = _Rows;
			// the range of cells that may be reached
			int minc = 0, maxc = cols - 1, minr = 0, maxr = rows - 1;
			if (area.IsReal())
			{
				minc = Math.Max(0, ColOf(area.X));
				maxc = Math.Min(cols - 1, ColOf(area.Right));
				minr = Math.Max(0, RowOf(area.Y));
				maxr = Math.Min(rows - 1, RowOf(area.Bottom));
			}
			int sc = ColOf(p1.X);
			int sr = RowOf(p1.Y);
			int ec = ColOf(p2.X);
			int er = RowOf(p2.Y);
			// both ends always belong to the searched area
			minc = Math.Min(minc, Math.Min(sc, ec));
			maxc = Math.Max(maxc, Math.Max(sc, ec));
			minr = Math.Min(minr, Math.Min(sr, er));
			maxr = Math.Max(maxr, Math.Max(sr, er));

			int start = sr * cols + sc;
			int end = er * cols + ec;
			// the neighbor of the start cell behind the start point, and the neighbor of the end cell on the end node's side
			int noStartStep = -1;
			int noEndFrom = -1;
			if (directional)
			{
				noStartStep = Neighbor(sc, sr, dir1 + 180, minc, maxc, minr, maxr);
				noEndFrom = Neighbor(ec, er, dir2 + 180, minc, maxc, minr, maxr);
			}

			// each cell enters the queue at most once, so a plain array holds it
			int[] queue = _Queue;
			if (queue.Length < _Distances.Length)
			{
				queue = new int[_Distances.Length];
				_Queue = queue;
			}
			int head = 0;
			int tail = 0;
			int[] dists = _Distances;
			bool[] occupied = _Occupied;
			dists[start] = 1;
			queue[tail++] = start;
			_Reached = tail;
			bool limited = false;
			int limit = DistanceLimit > 0 ? DistanceLimit : Unreachable - 1;
			while (head < tail)
			{
				int i = queue[head++];
				if (i == end) break;
				int d = dists[i];
				if (d >= limit)
				{
					limited = true;
					continue;
				}
				int row = i / cols;
				int col = i - row * cols;
				int nd = d + 1;
				for (int k = 0; k < 4; k++)
				{
					int j;
					switch (k)
					{
						case 0: if (col >= maxc) continue; j = i + 1; break;
						case 1: if (row >= maxr) continue; j = i + cols; break;
						case 2: if (col <= minc) continue; j = i - 1; break;
						default: if (row <= minr) continue; j = i - cols; break;
					}
					if (occupied[j]) continue;
					if (dists[j] != Unreachable) continue;  // already reached, with a smaller or equal distance
					if (i == start && j == noStartStep) continue;
					if (j == end && i == noEndFrom) continue;
					dists[j] = nd;
					queue[tail++] = j;
				}
			}
			_Reached = tail;
			if (limited && _Distances[end] == Unreachable) Abort = true;
		}

		/// <summary>
		/// The index of the neighboring cell in the given direction (0, 90, 180 or 270, in any multiple of 360),
		/// or -1 if that cell is outside of the given range.
		/// </summary>
		private int Neighbor(int col, int row, int dir, int minc, int maxc, int minr, int maxr)
		{
			dir %= 360;
			if (dir < 0) dir += 360;
			if (dir >= 315 || dir < 45) col++;
			else if (dir < 135) row++;
			else if (dir < 225) col--;
			else row--;
			if (col < minc || col > maxc || row < minr || row > maxr) return -1;
			return row * _Cols + col;
		}
	}
}
