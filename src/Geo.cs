using System;
using System.Collections.Generic;

namespace Northwoods.Go
{
  /// <summary>
  /// This class provides static geometry utility methods and fields
  /// used for hit testing, intersections, bounds and named figures.
  /// </summary>
  internal static partial class Geo
  {
    /// <summary>
    /// The constant used to scale the control points of a Bezier curve drawn as a quarter circle.
    /// </summary>
    public static readonly double KAPPA = 4 * (System.Math.Sqrt(2) - 1) / 3;

    #region Core Geometry Utility Functions

    /// <summary>
    /// This predicate states whether two double values are within 0.5 of each other.
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <returns></returns>
    public static bool IsApprox(double x, double y)
    {
      // Strict bounds on both sides, so a difference of exactly 0.5 is not approximate; for
      // example 1.0 and 1.5 compare false while 1.0 and 1.49 compare true.
      double z = (x - y);
      return (z < 0.5 && z > -0.5);
    }

    /// <summary>
    /// This predicate states whether two double values are within 0.00000005 of each other.
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <returns></returns>
    public static bool IsApproxEqual(double x, double y)
    {
      // Tolerance is absolute, not relative, so for very large magnitudes this behaves like exact
      // equality.
      double z = x - y;
      return (z < 0.00000005 && z > -0.00000005);
    }

    /// <summary>
    /// This predicate states whether or not a rectangle that is a little larger than the
    /// given line segment contains the specified point.
    /// </summary>
    /// <param name="ax"></param>
    /// <param name="ay"></param>
    /// <param name="bx"></param>
    /// <param name="by"></param>
    /// <param name="fuzz"></param>
    /// <param name="px"></param>
    /// <param name="py"></param>
    /// <returns></returns>
    public static bool LineContainsPoint(double ax, double ay, double bx, double by, double fuzz, double px, double py)
    {
      // A zero or negative fuzz would make the band tests below reject points lying exactly on a
      // sloped line, so a tiny positive margin is used instead.
      if (fuzz <= 0)
        fuzz = 0.000001;

      double right = 0;
      double left = 0;
      double top = 0;
      double bottom = 0;

      // Order the endpoints so left <= right and bottom <= top regardless of the direction of the
      // segment.
      if (ax < bx)
      {
        left = ax;
        right = bx;
      }
      else
      {
        left = bx;
        right = ax;
      }

      if (ay < by)
      {
        bottom = ay;
        top = by;
      }
      else
      {
        bottom = by;
        top = ay;
      }

      // vertical line ?
      if (ax == bx)
      {
        // first see if past the end
        return ((bottom <= py) && (py <= top))
          // then see if it is near enough
          && (ax - fuzz <= px) && (px <= ax + fuzz);
      }

      // horizontal line ?
      if (ay == by)
      {
        // Like the vertical case, no fuzz is added along the segment's own direction, so a point
        // just past an end of a horizontal or vertical segment is rejected.
        return ((left <= px) && (px <= right))
          && (ay - fuzz <= py) && (py <= ay + fuzz);
      }

      // see if they intersect at all
      right += fuzz;
      // The bounding box is widened by fuzz on every side before the band test, so points slightly
      // past the ends of a sloped segment can still match.
      left -= fuzz;
      if ((left <= px) && (px <= right))
      {
        top += fuzz;
        bottom -= fuzz;
        if ((bottom <= py) && (py <= top))
        {
          // Interpolate along the longer axis so the division below uses the larger of the two
          // differences.
          if (right - left > top - bottom)
          {
            // more horizontal
            if (ax - bx > fuzz || bx - ax > fuzz)
            {
              // Y on the infinite line at px; for a segment from (0,0) to (10,5) and px = 4 this
              // gives yy = 2.
              double yy = (by - ay) / (bx - ax) * (px - ax) + ay;   // calculate from X to Y
              if (yy - fuzz <= py && py <= yy + fuzz)
                return true;
            }
            else
            {
              // The segment is shorter than fuzz along x, so being inside the widened box is close
              // enough.
              return true;
            }
          }
          else
          {
            // more vertical
            if (ay - by > fuzz || by - ay > fuzz)
            {
              // X on the infinite line at py; for a segment from (0,0) to (5,10) and py = 4 this
              // gives xx = 2.
              double xx = ((bx - ax) / (by - ay) * (py - ay) + ax);  // calculate from Y to X
              if (xx - fuzz <= px && px <= xx + fuzz)
                return true;
            }
            else
            {
              // The segment is shorter than fuzz along y, so being inside the widened box is close
              // enough.
              return true;
            }
          }
        }
      }
      return false;
    }

    /// <summary>
    /// This predicate states whether or not a rectangle that is a little larger than the
    /// given Bezier Curve segment contains the specified point.
    /// </summary>
    /// <param name="sx"></param>
    /// <param name="sy"></param>
    /// <param name="c1x"></param>
    /// <param name="c1y"></param>
    /// <param name="c2x"></param>
    /// <param name="c2y"></param>
    /// <param name="ex"></param>
    /// <param name="ey"></param>
    /// <param name="epsilon"></param>
    /// <param name="px"></param>
    /// <param name="py"></param>
    /// <param name="thickness"></param>
    /// <returns></returns>
    public static bool BezierContainsPoint(double sx, double sy, double c1x, double c1y, double c2x, double c2y, double ex, double ey, double epsilon, double px, double py, double thickness)
    {
      // The curve counts as flat once both control points lie within thickness of the chord; until
      // then it is split in half and each half is tested. epsilon is passed along but never used
      // here.
      if (!LineContainsPoint(sx, sy, ex, ey, thickness, c1x, c1y) || !LineContainsPoint(sx, sy, ex, ey, thickness, c2x, c2y))
      {
        // divide Bezier curve into two
        // using De Casteljau's algorithm
        double m1x = (sx + c1x) / 2;
        double m1y = (sy + c1y) / 2;
        double m2x = (c1x + c2x) / 2;
        double m2y = (c1y + c2y) / 2;
        double m3x = (c2x + ex) / 2;
        double m3y = (c2y + ey) / 2;

        double inner1x = (m1x + m2x) / 2;
        double inner1y = (m1y + m2y) / 2;
        double inner2x = (m2x + m3x) / 2;
        double inner2y = (m2y + m3y) / 2;

        double mid2x = (inner1x + inner2x) / 2;
        double mid2y = (inner1y + inner2y) / 2;

        // Short-circuit: the second half is only searched when the first half does not contain the
        // point.
        return BezierContainsPoint(sx, sy, m1x, m1y, inner1x, inner1y, mid2x, mid2y, epsilon, px, py, thickness) ||
               BezierContainsPoint(mid2x, mid2y, inner2x, inner2y, m3x, m3y, ex, ey, epsilon, px, py, thickness);
      }

      // Flat enough, so the chord stands in for the curve.
      return LineContainsPoint(sx, sy, ex, ey, thickness, px, py);
    }

    /// <summary>
    /// This function returns the middle point of the Bezier curve.
    /// </summary>
    /// <param name="sx"></param>
    /// <param name="sy"></param>
    /// <param name="c1x"></param>
    /// <param name="c1y"></param>
    /// <param name="c2x"></param>
    /// <param name="c2y"></param>
    /// <param name="ex"></param>
    /// <param name="ey"></param>
    /// <param name="midp"></param>
    /// <returns></returns>
    public static Point BezierMidPoint(double sx, double sy, double c1x, double c1y, double c2x, double c2y, double ex, double ey, out Point midp)
    {
      // De Casteljau split at t = 0.5; the resulting point equals 0.125*s + 0.375*c1 + 0.375*c2 +
      // 0.125*e.
      double ab_x = (sx + c1x) / 2;
      double ab_y = (sy + c1y) / 2;
      double bc_x = (c1x + c2x) / 2;
      double bc_y = (c1y + c2y) / 2;
      double cd_x = (c2x + ex) / 2;
      double cd_y = (c2y + ey) / 2;

      double abbc_x = (ab_x + bc_x) / 2;
      double abbc_y = (ab_y + bc_y) / 2;
      double bccd_x = (bc_x + cd_x) / 2;
      double bccd_y = (bc_y + cd_y) / 2;

      // The same point is written to the out parameter and also returned.
      midp = new Point((abbc_x + bccd_x) / 2, (abbc_y + bccd_y) / 2);
      return midp;
    }

    /// <summary>
    /// This function returns the angle at the middle of the Bezier curve, in degrees.
    /// </summary>
    /// <param name="sx"></param>
    /// <param name="sy"></param>
    /// <param name="c1x"></param>
    /// <param name="c1y"></param>
    /// <param name="c2x"></param>
    /// <param name="c2y"></param>
    /// <param name="ex"></param>
    /// <param name="ey"></param>
    /// <returns>Returns the angle, with 0 being to the right or east and 90 being down or south.</returns>
    public static double BezierMidAngle(double sx, double sy, double c1x, double c1y, double c2x, double c2y, double ex, double ey)
    {
      double ab_x = (sx + c1x) / 2;
      double ab_y = (sy + c1y) / 2;
      double bc_x = (c1x + c2x) / 2;
      double bc_y = (c1y + c2y) / 2;
      double cd_x = (c2x + ex) / 2;
      double cd_y = (c2y + ey) / 2;

      double abbc_x = (ab_x + bc_x) / 2;
      double abbc_y = (ab_y + bc_y) / 2;
      double bccd_x = (bc_x + cd_x) / 2;
      double bccd_y = (bc_y + cd_y) / 2;

      // The two innermost De Casteljau points lie on the tangent at t = 0.5, so the direction
      // between them is the curve direction at its middle.
      return Point.Direction(abbc_x, abbc_y, bccd_x, bccd_y);
    }

    /// <summary>
    /// This recursively calculates the bounding box for a Bezier curve.
    /// </summary>
    /// <param name="sx"></param>
    /// <param name="sy"></param>
    /// <param name="c1x"></param>
    /// <param name="c1y"></param>
    /// <param name="c2x"></param>
    /// <param name="c2y"></param>
    /// <param name="ex"></param>
    /// <param name="ey"></param>
    /// <param name="epsilon"></param>
    /// <param name="result"></param>
    public static Rect BezierBounds(double sx, double sy, double c1x, double c1y, double c2x, double c2y, double ex, double ey,
                                    double epsilon, ref Rect result)
    {
      // Recursion stops once both control points are within epsilon of the chord; a smaller
      // epsilon gives tighter bounds but more recursion.
      if (!LineContainsPoint(sx, sy, ex, ey, epsilon, c1x, c1y) || !LineContainsPoint(sx, sy, ex, ey, epsilon, c2x, c2y))
      {
        // divide Bezier curve into two
        // using De Casteljau's algorithm
        double m1x = (sx + c1x) / 2;
        double m1y = (sy + c1y) / 2;
        double m2x = (c1x + c2x) / 2;
        double m2y = (c1y + c2y) / 2;
        double m3x = (c2x + ex) / 2;
        double m3y = (c2y + ey) / 2;

        double inner1x = (m1x + m2x) / 2;
        double inner1y = (m1y + m2y) / 2;
        double inner2x = (m2x + m3x) / 2;
        double inner2y = (m2y + m3y) / 2;

        double mid2x = (inner1x + inner2x) / 2;
        double mid2y = (inner1y + inner2y) / 2;

        BezierBounds(sx, sy, m1x, m1y, inner1x, inner1y, mid2x, mid2y, epsilon, ref result);
        BezierBounds(mid2x, mid2y, inner2x, inner2y, m3x, m3y, ex, ey, epsilon, ref result);
      }
      else
      {
        // Only the endpoints of each flat piece are added; the curve between them can stray from
        // the chord by up to about epsilon, so the box can be off by that much.
        result = result.UnionNoCheck(sx, sy, 0, 0);
        result = result.UnionNoCheck(ex, ey, 0, 0);
      }
      // The caller's result is extended in place, so it must already hold a valid starting
      // rectangle.
      return result;
    }

    /// <summary>
    /// This function calculates the line segments forming a Bezier curve.
    /// The list remains with an even number of elements, all doubles.
    /// It allocates 
    /// the first two doubles if it's an empty list; and it allocates two more
    /// doubles each time it needs a new upper point in the list.
    /// </summary>
    /// <param name="sx">Start point x</param>
    /// <param name="sy">Start point y</param>
    /// <param name="c1x">Control point 1 x</param>
    /// <param name="c1y">Control point 1 y</param>
    /// <param name="c2x">Control point 2 x</param>
    /// <param name="c2y">Control point 2 y</param>
    /// <param name="ex">End point x</param>
    /// <param name="ey">End point y</param>
    /// <param name="epsilon">allowable round-off error when computing intersections with lines</param>
    /// <param name="result">List -- if count is 0, it starts with the start point, endpoints x and y are added</param>
    /// <returns>The same list as is passed as a parameter</returns>
    public static List<double> BezierLines(
      double sx, double sy,
      double c1x, double c1y,
      double c2x, double c2y,
      double ex, double ey, double epsilon, ref List<double> result)
    {
      // Same flatness test as BezierBounds; each flat piece contributes one line segment.
      if (!LineContainsPoint(sx, sy, ex, ey, epsilon, c1x, c1y) || !LineContainsPoint(sx, sy, ex, ey, epsilon, c2x, c2y))
      {
        double m1x = (sx + c1x) / 2;
        double m1y = (sy + c1y) / 2;
        double m2x = (c1x + c2x) / 2;
        double m2y = (c1y + c2y) / 2;
        double m3x = (c2x + ex) / 2;
        double m3y = (c2y + ey) / 2;

        double inner1x = (m1x + m2x) / 2;
        double inner1y = (m1y + m2y) / 2;
        double inner2x = (m2x + m3x) / 2;
        double inner2y = (m2y + m3y) / 2;
        double mid2x = (inner1x + inner2x) / 2;
        double mid2y = (inner1y + inner2y) / 2;

        BezierLines(sx, sy, m1x, m1y, inner1x, inner1y, mid2x, mid2y, epsilon, ref result);
        BezierLines(mid2x, mid2y, inner2x, inner2y, m3x, m3y, ex, ey, epsilon, ref result);
      }
      else
      {
        // The start point is written only once, when the list is empty; after that each piece
        // appends just its end point, so adjacent pieces share their joints. A list passed in
        // non-empty is assumed to already end at sx, sy.
        if (result.Count == 0)
        {
          result.Add(sx);
          result.Add(sy);
        }
        result.Add(ex);
        result.Add(ey);
      }
      return result;
    }

    /// <summary>
    /// This predicate states whether or not a rectangle that is a little larger than the
    /// given quadratic Bezier Curve segment contains the specified point.
    /// </summary>
    /// <param name="sx"></param>
    /// <param name="sy"></param>
    /// <param name="cx"></param>
    /// <param name="cy"></param>
    /// <param name="ex"></param>
    /// <param name="ey"></param>
    /// <param name="epsilon"></param>
    /// <param name="px"></param>
    /// <param name="py"></param>
    /// <param name="thickness"></param>
    /// <returns></returns>
    public static bool QuadraticBezierContainsPoint(double sx, double sy, double cx, double cy, double ex, double ey, double epsilon, double px, double py, double thickness)
    {
      // A quadratic curve has only one control point, so only that one needs to lie within
      // thickness of the chord before the curve is treated as flat.
      if (!LineContainsPoint(sx, sy, ex, ey, thickness, cx, cy))
      {
        // divide Bezier curve into two
        // using De Casteljau's algorithm
        double m1x = (sx + cx) / 2;
        double m1y = (sy + cy) / 2;
        double m3x = (cx + ex) / 2;
        double m3y = (cy + ey) / 2;

        // Quadratic De Casteljau split at t = 0.5: the point equals 0.25*s + 0.5*c + 0.25*e.
        double inner1x = (m1x + m3x) / 2;
        double inner1y = (m1y + m3y) / 2;

        return QuadraticBezierContainsPoint(sx, sy, m1x, m1y, inner1x, inner1y, epsilon, px, py, thickness) ||
               QuadraticBezierContainsPoint(inner1x, inner1y, m3x, m3y, ex, ey, epsilon, px, py, thickness);
      }

      return LineContainsPoint(sx, sy, ex, ey, thickness, px, py);
    }

    /// <summary>
    /// This function returns the middle point of the quadratic Bezier curve.
    /// </summary>
    /// <param name="sx"></param>
    /// <param name="sy"></param>
    /// <param name="cx"></param>
    /// <param name="cy"></param>
    /// <param name="ex"></param>
    /// <param name="ey"></param>
    /// <param name="midp"></param>
    /// <returns></returns>
    public static Point QuadraticBezierMidPoint(double sx, double sy, double cx, double cy, double ex, double ey, out Point midp)
    {
      double m1x = (sx + cx) / 2;
      double m1y = (sy + cy) / 2;
      double m3x = (cx + ex) / 2;
      double m3y = (cy + ey) / 2;

      // For s = (0,0), c = (2,4), e = (4,0) this gives (2,2).
      midp = new Point((m1x + m3x) / 2, (m1y + m3y) / 2);
      return midp;
    }

    /// <summary>
    /// This recursively calculates the bounding box for a quadratic Bezier curve.
    /// </summary>
    /// <param name="sx"></param>
    /// <param name="sy"></param>
    /// <param name="cx"></param>
    /// <param name="cy"></param>
    /// <param name="ex"></param>
    /// <param name="ey"></param>
    /// <param name="epsilon"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public static Rect QuadraticBezierBounds(double sx, double sy, double cx, double cy, double ex, double ey, double epsilon, ref Rect result)
    {
      // Same subdivision as the cubic version; only the endpoints of the flat pieces extend
      // result.
      if (!LineContainsPoint(sx, sy, ex, ey, epsilon, cx, cy))
      {
        // divide Bezier curve into two
        double m1x = (sx + cx) / 2;
        double m1y = (sy + cy) / 2;
        double m3x = (cx + ex) / 2;
        double m3y = (cy + ey) / 2;

        double inner1x = (m1x + m3x) / 2;
        double inner1y = (m1y + m3y) / 2;

        QuadraticBezierBounds(sx, sy, m1x, m1y, inner1x, inner1y, epsilon, ref result);
        QuadraticBezierBounds(inner1x, inner1y, m3x, m3y, ex, ey, epsilon, ref result);
      }
      else
      {
        result = result.UnionNoCheck(sx, sy, 0, 0);
        result = result.UnionNoCheck(ex, ey, 0, 0);
      }
      return result;
    }

    /// <summary>
    /// This recursively calculates the line segments forming a quadratic Bezier curve.
    /// </summary>
    /// <param name="sx"></param>
    /// <param name="sy"></param>
    /// <param name="cx"></param>
    /// <param name="cy"></param>
    /// <param name="ex"></param>
    /// <param name="ey"></param>
    /// <param name="epsilon"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public static List<double> QuadraticBezierLines(double sx, double sy, double cx, double cy, double ex, double ey, double epsilon, ref List<double> result)
    {
      // Same list convention as BezierLines: the start point is added only for an empty list, then
      // one end point per flat piece.
      if (!LineContainsPoint(sx, sy, ex, ey, epsilon, cx, cy))
      {
        // divide Bezier curve into two
        // using De Casteljau's algorithm
        double m1x = (sx + cx) / 2;
        double m1y = (sy + cy) / 2;
        double m3x = (cx + ex) / 2;
        double m3y = (cy + ey) / 2;

        double inner1x = (m1x + m3x) / 2;
        double inner1y = (m1y + m3y) / 2;

        QuadraticBezierLines(sx, sy, m1x, m1y, inner1x, inner1y, epsilon, ref result);
        QuadraticBezierLines(inner1x, inner1y, m3x, m3y, ex, ey, epsilon, ref result);
      }
      else
      {
        if (result.Count == 0)
        {
          result.Add(sx);
          result.Add(sy);
        }
        result.Add(ex);
        result.Add(ey);
      }
      return result;
    }

    /// <summary>
    /// This predicate states whether or not a line from P1 to P2 intersects with any
    /// line segment in a Bezier curve.
    /// </summary>
    /// <param name="sx"></param>
    /// <param name="sy"></param>
    /// <param name="c1x"></param>
    /// <param name="c1y"></param>
    /// <param name="c2x"></param>
    /// <param name="c2y"></param>
    /// <param name="ex"></param>
    /// <param name="ey"></param>
    /// <param name="p1x"></param>
    /// <param name="p1y"></param>
    /// <param name="p2x"></param>
    /// <param name="p2y"></param>
    /// <param name="epsilon"></param>
    /// <param name="R"></param>
    /// <returns></returns>
    public static bool BezierNearestIntersectionOnLine(double sx, double sy, double c1x, double c1y, double c2x, double c2y, double ex, double ey,
                                                       double p1x, double p1y, double p2x, double p2y, double epsilon, ref Point R)
    {
      // The curve is subdivided until it is flat, then each flat piece is intersected with the
      // segment from p1 to p2.
      if (!LineContainsPoint(sx, sy, ex, ey, epsilon, c1x, c1y) || !LineContainsPoint(sx, sy, ex, ey, epsilon, c2x, c2y))
      {
        double m1x = (sx + c1x) / 2;
        double m1y = (sy + c1y) / 2;
        double m2x = (c1x + c2x) / 2;
        double m2y = (c1y + c2y) / 2;
        double m3x = (c2x + ex) / 2;
        double m3y = (c2y + ey) / 2;

        double inner1x = (m1x + m2x) / 2;
        double inner1y = (m1y + m2y) / 2;
        double inner2x = (m2x + m3x) / 2;
        double inner2y = (m2y + m3y) / 2;

        double mid2x = (inner1x + inner2x) / 2;
        double mid2y = (inner1y + inner2y) / 2;

        // The halves report through the shared R, so the best candidate is held in cx, cy until
        // both halves have been searched.
        double closest = double.PositiveInfinity;
        bool success = false;
        double cx = 0, cy = 0;

        if (BezierNearestIntersectionOnLine(sx, sy, m1x, m1y, inner1x, inner1y, mid2x, mid2y, p1x, p1y, p2x, p2y, epsilon, ref R))
        {
          // Squared distance from p1 is enough to compare candidates; "nearest" means nearest to
          // p1.
          double dist2 = (R.X - p1x) * (R.X - p1x) + (R.Y - p1y) * (R.Y - p1y);
          if (dist2 < closest)
          {
            closest = dist2;
            success = true;
            cx = R.X;
            cy = R.Y;
          }
        }

        if (BezierNearestIntersectionOnLine(mid2x, mid2y, inner2x, inner2y, m3x, m3y, ex, ey, p1x, p1y, p2x, p2y, epsilon, ref R))
        {
          double dist2 = (R.X - p1x) * (R.X - p1x) + (R.Y - p1y) * (R.Y - p1y);
          if (dist2 < closest)
          {
            closest = dist2;
            success = true;
            cx = R.X;
            cy = R.Y;
          }
        }

        // R is only overwritten with the winner when some half actually hit; when neither did, R
        // keeps whatever the recursion left in it.
        if (success)
        {
          R.X = cx;
          R.Y = cy;
        }
        return success;
      }

      // Intersecting segments are checked first so that the infinite-line formula below is only
      // used when a real crossing exists.
      if (!IntersectingLineSegments(sx, sy, ex, ey, p1x, p1y, p2x, p2y))
        return false;
      // A zero determinant means the lines are parallel or collinear, so there is no single
      // intersection point.
      double denom = (sx - ex) * (p1y - p2y) - (sy - ey) * (p1x - p2x);
      if (denom == 0)
        return false;
      // Standard two-line intersection in determinant form.
      double ix = ((sx * ey - sy * ex) * (p1x - p2x) - (sx - ex) * (p1x * p2y - p1y * p2x)) / denom;
      double iy = ((sx * ey - sy * ex) * (p1y - p2y) - (sy - ey) * (p1x * p2y - p1y * p2x)) / denom;
      R = new Point(ix, iy);
      return true;
    }

    /// <summary>
    /// This function returns the Winding number for a Bezier curve of a given line segment
    /// relative to a horizontal ray from a given point.
    /// </summary>
    /// <param name="sx"></param>
    /// <param name="sy"></param>
    /// <param name="c1x"></param>
    /// <param name="c1y"></param>
    /// <param name="c2x"></param>
    /// <param name="c2y"></param>
    /// <param name="ex"></param>
    /// <param name="ey"></param>
    /// <param name="p1x"></param>
    /// <param name="p1y"></param>
    /// <param name="p2x"></param>
    /// <param name="p2y"></param>
    /// <param name="epsilon"></param>
    /// <returns></returns>
    public static int BezierWinding(double sx, double sy, double c1x, double c1y, double c2x, double c2y, double ex, double ey,
                                    double p1x, double p1y, double p2x, double p2y, double epsilon)
    {
      // Each flat piece adds +1, -1 or 0; the total comes from summing over all pieces.
      int count = 0;  // start counting from zero
      if (!LineContainsPoint(sx, sy, ex, ey, epsilon, c1x, c1y) || !LineContainsPoint(sx, sy, ex, ey, epsilon, c2x, c2y))
      {
        double m1x = (sx + c1x) / 2;
        double m1y = (sy + c1y) / 2;
        double m2x = (c1x + c2x) / 2;
        double m2y = (c1y + c2y) / 2;
        double m3x = (c2x + ex) / 2;
        double m3y = (c2y + ey) / 2;

        double side1x = (m1x + m2x) / 2;
        double side1y = (m1y + m2y) / 2;
        double side2x = (m2x + m3x) / 2;
        double side2y = (m2y + m3y) / 2;

        double mid2x = (side1x + side2x) / 2;
        double mid2y = (side1y + side2y) / 2;

        // recurse separately with each of the two halves
        count += BezierWinding(sx, sy, m1x, m1y, side1x, side1y, mid2x, mid2y, p1x, p1y, p2x, p2y, epsilon);
        count += BezierWinding(mid2x, mid2y, side2x, side2y, m3x, m3y, ex, ey, p1x, p1y, p2x, p2y, epsilon);
        return count;
      }

      // Find the line intersection; if none, the Winding number is unaffected
      double denom = (sx - ex) * (p1y - p2y) - (sy - ey) * (p1x - p2x);
      if (denom == 0)
        return count;
      double ix = ((sx * ey - sy * ex) * (p1x - p2x) - (sx - ex) * (p1x * p2y - p1y * p2x)) / denom;
      double iy = ((sx * ey - sy * ex) * (p1y - p2y) - (sy - ey) * (p1x * p2y - p1y * p2x)) / denom;
      // Only crossings strictly to the left of p2x are counted.
      if (ix >= p2x)
        return count;        // Line toward the right is not intersected

      // The intersection must lie within the extent of the segment
      double n;
      // The extent is checked along whichever axis the chord spans more of, taken from F and G.
      double F = (sx - ex);
      double G = (sy - ey);
      if (System.Math.Abs(F) < System.Math.Abs(G))
      {
        if (sy < ey)
        {
          n = sy;
        }
        else
        {
          n = ey;
        }
        // Reject an intersection that falls beyond the ends of this chord.
        if (iy < n || iy > System.Math.Max(sy, ey))
          return count;
      }
      else
      {
        if (sx < ex)
        {
          n = sx;
        }
        else
        {
          n = ex;
        }
        if (ix < n || ix > System.Math.Max(sx, ex))
          return count;
      }

      // Edge crossing, count +1 or -1 according to edge direction
      if (denom > 0)
      {
        // The sign of the determinant gives the direction in which the chord crosses the ray.
        count++;
      }
      else if (denom < 0)
      {
        count--;
      }
      return count;
    }

    /// <summary>
    /// This predicate returns true if the point at Px, Py
    /// is connected to line From to To at a right angle.
    /// </summary>
    /// <param name="Ax"></param>
    /// <param name="Ay"></param>
    /// <param name="Bx"></param>
    /// <param name="By"></param>
    /// <param name="Px"></param>
    /// <param name="Py"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public static bool NearestPointOnLine(
      double Ax, double Ay,
      double Bx, double By,
      double Px, double Py,
      out Point result)
    {
      // Vertical and horizontal segments are clamped directly, which avoids dividing by a
      // near-zero length below.
      if (IsApproxEqual(Ax, Bx))
      {
        // vertical
        double minY = 0;
        double maxY = 0;
        if (Ay < By)
        {
          minY = Ay;
          maxY = By;
        }
        else
        {
          minY = By;
          maxY = Ay;
        }
        double nearY = Py;
        if (nearY < minY)
        {
          // When the projection falls outside the segment, result holds the nearer endpoint and
          // the method returns false.
          result = new Point(Ax, minY);  // "From"
          return false;
        }
        else if (nearY > maxY)
        {
          result = new Point(Ax, maxY);  // "To"
          return false;
        }
        else
        {
          result = new Point(Ax, nearY);
          return true;
        }
      }
      if (IsApproxEqual(Ay, By))
      {
        // horizontal
        double minX = 0;
        double maxX = 0;
        if (Ax < Bx)
        {
          minX = Ax;
          maxX = Bx;
        }
        else
        {
          minX = Bx;
          maxX = Ax;
        }
        double nearX = Px;
        if (nearX < minX)
        {
          result = new Point(minX, Ay);  // "From"
          return false;
        }
        else if (nearX > maxX)
        {
          result = new Point(maxX, Ay);  // "To"
          return false;
        }
        else
        {
          result = new Point(nearX, Ay);
          return true;
        }
      }

      // A degenerate segment that fails both checks above cannot reach here, so len2 is never zero
      // at this point.
      double len2 = (Bx - Ax) * (Bx - Ax) + (By - Ay) * (By - Ay);
      // Projection parameter t of P onto AB: 0 at A and 1 at B. For A(0,0), B(10,10), P(4,6) this
      // gives t = 0.5.
      double invc = ((Ax - Px) * (Ax - Bx) + (Ay - Py) * (Ay - By)) / len2;
      // A small tolerance lets points that round to just past an endpoint still count as on the
      // segment.
      if (invc < -0.000005)
      {
        result = new Point(Ax, Ay);  // "From"
        return false;
      }
      else if (invc > 1.000005)
      {
        result = new Point(Bx, By);  // "To"
        return false;
      }
      else
      {
        double interceptX = Ax + invc * (Bx - Ax);
        double interceptY = Ay + invc * (By - Ay);
        result = new Point(interceptX, interceptY);
        return true;
      }
    }

    /// <summary>
    /// This function returns the point of intersection between the line segment
    /// from A to B and the infinite line through P and Q.
    /// </summary>
    /// <param name="Ax"></param>
    /// <param name="Ay"></param>
    /// <param name="Bx"></param>
    /// <param name="By"></param>
    /// <param name="Px"></param>
    /// <param name="Py"></param>
    /// <param name="Qx"></param>
    /// <param name="Qy"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public static bool NearestIntersectionOnLine(
      double Ax, double Ay,
      double Bx, double By,
      double Px, double Py,
      double Qx, double Qy,
      out Point result)
    {
      // A segment shorter than half a unit on both axes is treated as a point, so the result is A
      // and the method returns false.
      if (IsApprox(Ax, Bx) && IsApprox(Ay, By))
      {
        result = new Point(Ax, Ay);  // "From"
        return false;
      }

      // For a vertical line PQ, the segment's y is found at x = Px and then clamped to the
      // segment.
      if (IsApproxEqual(Px, Qx))
      {
        // vertical
        if (IsApproxEqual(Ax, Bx))
        {
          // no intersection; pick endpoints
          NearestPointOnLine(Ax, Ay, Bx, By, Px, Py, out result);
          return false;
        }
        // Ax cannot equal Bx here, so this division is defined.
        double Yint = (By - Ay) / (Bx - Ax) * (Px - Ax) + Ay;
        return NearestPointOnLine(Ax, Ay, Bx, By, Px, Yint, out result);
      }

      // From here PQ is not vertical, so its slope is finite.
      double m1 = (Qy - Py) / (Qx - Px);
      if (IsApproxEqual(Ax, Bx))
      {
        // vertical
        double Yint = m1 * (Ax - Px) + Py;
        double minY;
        double maxY;
        if (Ay < By)
        {
          minY = Ay;
          maxY = By;
        }
        else
        {
          minY = By;
          maxY = Ay;
        }
        // The line PQ meets the vertical segment's x at Yint; the result is clamped to the
        // segment's y range.
        if (Yint < minY)
        {
          result = new Point(Ax, minY); // "From"
          return false;
        }
        else if (Yint > maxY)
        {
          result = new Point(Ax, maxY); // "To"
          return false;
        }
        else
        {
          result = new Point(Ax, Yint);
          return true;
        }
      }

      // Ax differs from Bx here, so m2 is finite.
      double m2 = (By - Ay) / (Bx - Ax);
      // Parallel lines give no intersection; the nearest point on the segment to P is returned
      // instead, with false.
      if (IsApproxEqual(m1, m2))
      {
        // same slope, thus no intersection; pick endpoints
        NearestPointOnLine(Ax, Ay, Bx, By, Px, Py, out result);
        return false;
      }

      // X where the two lines y = m1(x-Px)+Py and y = m2(x-Ax)+Ay meet.
      double Xint = (m2 * Ax - m1 * Px + Py - Ay) / (m2 - m1);

      if (IsApproxEqual(m2, 0))
      {
        // horizontal
        double minX;
        double maxX;
        if (Ax < Bx)
        {
          minX = Ax;
          maxX = Bx;
        }
        else
        {
          minX = Bx;
          maxX = Ax;
        }
        if (Xint < minX)
        {
          result = new Point(minX, Ay); // "From"
          return false;
        }
        else if (Xint > maxX)
        {
          result = new Point(maxX, Ay); // "To"
          return false;
        }
        else
        {
          result = new Point(Xint, Ay);
          return true;
        }
      }

      {
        // The general case clamps through NearestPointOnLine, so a hit beyond the segment returns
        // the nearer endpoint and false.
        double Yint = m2 * (Xint - Ax) + Ay;
        return NearestPointOnLine(Ax, Ay, Bx, By, Xint, Yint, out result);
      }
    }

    /// <summary>
    /// This function returns the point of intersection between a line 
    /// and a line segment, or returns false if there is none.
    /// </summary>
    /// <param name="line1"></param>
    /// <param name="line2"></param>
    /// <param name="seg1"></param>
    /// <param name="seg2"></param>
    /// <param name="intersection"></param>
    /// <returns></returns>
    public static bool LineIntersectsWithSegment(Point line1, Point line2, Point seg1, Point seg2,
                                                 out Point intersection)
    {
      // Argument order matters: the segment goes first and the infinite line second.
      return NearestIntersectionOnLine(
        seg1.X, seg1.Y, seg2.X, seg2.Y,
        line1.X, line1.Y, line2.X, line2.Y,
        out intersection);
    }

    /// <summary>
    /// This function returns the closest intersection point of a line and an ellipse
    /// to a given line defined by a point along a ray, starting at a given result.
    /// </summary>
    /// <param name="l1x">line 1 x</param>
    /// <param name="l1y">line 1 y</param>
    /// <param name="l2x">line 2 x</param>
    /// <param name="l2y">line 2 y</param>
    /// <param name="sx">start x</param>
    /// <param name="sy">start y</param>
    /// <param name="ex">end x</param>
    /// <param name="ey">end y</param>
    /// <param name="result">provides the first guess, and receives the output point of intersection</param>
    /// <param name="sw">stroke width</param>
    /// <returns>
    /// the output point of intersection
    /// </returns>
    public static Point GetNearestLineEllipseIntersection(double l1x, double l1y, double l2x, double l2y,
                                                   double sx, double sy, double ex, double ey,
                                                   ref Point result, double sw)
    {
      // The incoming result counts as the first candidate, so it is kept unless an ellipse
      // intersection is closer to l1.
      double cdist2 = double.PositiveInfinity;

      // find closest point first
      KeepNearest(result.X, result.Y, l1x, l1y, ref cdist2, ref result);

      // calculate distance of center of ellipse, and min/max X and Y
      double minX = 0;
      double maxX = 0;
      double minY = 0;
      double maxY = 0;

      if (sx < ex)
      {
        minX = sx;
        maxX = ex;
      }
      else
      {
        minX = ex;
        maxX = sx;
      }
      if (sy < ey)
      {
        minY = sy;
        maxY = ey;
      }
      else
      {
        minY = ey;
        maxY = sy;
      }
      double ewidth = maxX - minX; // full width
      double eheight = maxY - minY; // full height

      // calculate rx and ry as half width and height independently adjusted for stroke width
      double rx = ewidth / 2 + sw;
      double ry = eheight / 2 + sw;

      // calculate h and k as horizontal and vertical center of arc
      double h = (sx + ex) / 2;
      double k = (sy + ey) / 2;

      // calculate nodes

      if (rx == 0 || ry == 0)
      {
        // if either is 0 we don't really have an ellipse
        return result;
      }

      // First check for close vertical line
      if (System.Math.Abs(l2x - l1x) < 0.5)
      {
        // Solve the ellipse equation for y at the vertical line x = l2x; a negative value means
        // the line misses the ellipse.
        double val = 1 - (l2x - h) * (l2x - h) / (rx * rx);
        if (val < 0)
          return result;

        double eval = System.Math.Sqrt(val);
        double node1y = ry * eval + k;
        double node2y = -ry * eval + k;
        KeepNearest(l2x, node1y, l1x, l1y, ref cdist2, ref result);
        KeepNearest(l2x, node2y, l1x, l1y, ref cdist2, ref result);
      }
      else
      {
        // The line is substituted as y = m1(x - l1x) + l1y into the ellipse equation, which gives
        // a quadratic in x with coefficients A, B and C.
        double m1 = (l2y - l1y) / (l2x - l1x);
        // x^2(1/a^2 + m1^2/b^2) + x(2m1(l1y - m1*l1x)/b^2 - 2m1k/b^2 - 2h/a^2) - 
        //    2m1*l1x*k/b^2 + 2l1y*k/b^2 + k^2/b^2 + h^2/a^2 - 1 + (l1y - m1*l1x)^2/b^2
        double A = 1 / (rx * rx) + m1 * m1 / (ry * ry);
        double B = 2 * m1 * (l1y - m1 * l1x) / (ry * ry) - 2 * m1 * k / (ry * ry) - 2 * h / (rx * rx);
        double C = 2 * m1 * l1x * k / (ry * ry) - 2 * l1y * k / (ry * ry) + k * k / (ry * ry) + h * h / (rx * rx) - 1
          + (l1y - m1 * l1x) * (l1y - m1 * l1x) / (ry * ry);

        // over-all quadratic equation for testing possible solutions
        double radicand = B * B - 4 * A * C;
        // A negative discriminant means the line misses the ellipse, so the first guess is kept.
        if (radicand < 0)
          return result;

        // The name epsilon is used here for the square root of the discriminant, not a tolerance.
        double epsilon = System.Math.Sqrt(radicand);
        double node1X = (-B + epsilon) / (2 * A);
        double node2X = (-B - epsilon) / (2 * A);
        // Both roots are tried, and whichever is closer to l1 wins.
        KeepNearest(node1X, m1 * node1X - m1 * l1x + l1y, l1x, l1y, ref cdist2, ref result);
        KeepNearest(node2X, m1 * node2X - m1 * l1x + l1y, l1x, l1y, ref cdist2, ref result);
      }
      return result;
    }

    // remembers the given point in result if it is closer to l1x,l1y than any point so far
    private static void KeepNearest(double x1, double y1, double l1x, double l1y, ref double cdist2, ref Point result)
    {
      double dx = x1 - l1x;
      double dy = y1 - l1y;
      // Squared distance is used so no square root is needed just to compare.
      double dist2 = dx * dx + dy * dy;  // actually dist squared
      if (dist2 < cdist2)
      {
        cdist2 = dist2;
        result = new Point(x1, y1);
      }
    }

    /// <summary>
    /// This function calculates the nearest intersection point of a line
    /// with the sides of a non-rotated rectangle.
    /// </summary>
    /// <param name="l"></param>
    /// <param name="t"></param>
    /// <param name="r"></param>
    /// <param name="b"></param>
    /// <param name="Cx"></param>
    /// <param name="Cy"></param>
    /// <param name="Dx"></param>
    /// <param name="Dy"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public static bool GetNearestLineRectIntersection(double l, double t, double r, double b,
                                               double Cx, double Cy, double Dx, double Dy,
                                               out Point result)
    {
      Point p;

      // A sentinel larger than any expected squared distance, so any hit replaces it.
      const double big = 1e21;   // A big number
      double closest = big;
      double cx = l;
      // With no hit, result falls back to the top-left corner and the method returns false.
      double cy = t;

      // Left vertical
      if (NearestIntersectionOnLine(l, t, l, b, Cx, Cy, Dx, Dy, out p))
      {
        double dist2 = (p.X - Cx) * (p.X - Cx) + (p.Y - Cy) * (p.Y - Cy);  // actually dist squared
        if (dist2 < closest)
        {
          closest = dist2;
          cx = p.X;
          cy = p.Y;
        }
      }
      // Right vertical
      if (NearestIntersectionOnLine(r, t, r, b, Cx, Cy, Dx, Dy, out p))
      {
        double dist2 = (p.X - Cx) * (p.X - Cx) + (p.Y - Cy) * (p.Y - Cy);  // actually dist squared
        if (dist2 < closest)
        {
          closest = dist2;
          cx = p.X;
          cy = p.Y;
        }
      }
      // Top horizontal
      if (NearestIntersectionOnLine(l, t, r, t, Cx, Cy, Dx, Dy, out p))
      {
        double dist2 = (p.X - Cx) * (p.X - Cx) + (p.Y - Cy) * (p.Y - Cy);  // actually dist squared
        if (dist2 < closest)
        {
          closest = dist2;
          cx = p.X;
          cy = p.Y;
        }
      }
      // Bottom horizontal
      if (NearestIntersectionOnLine(l, b, r, b, Cx, Cy, Dx, Dy, out p))
      {
        double dist2 = (p.X - Cx) * (p.X - Cx) + (p.Y - Cy) * (p.Y - Cy);  // actually dist squared
        if (dist2 < closest)
        {
          closest = dist2;
          cx = p.X;
          cy = p.Y;
        }
      }
      result = new Point(cx, cy);
      // True only if at least one side reported an intersection inside its extent.
      return closest < big;
    }

    /// <summary>
    /// This predicate determines whether a rectangle
    /// intersects the line segment from p1 to p2.
    /// </summary>
    /// <param name="rect"></param>
    /// <param name="p1"></param>
    /// <param name="p2"></param>
    /// <returns></returns>
    public static bool IntersectsLineSegment(Rect rect, Point p1, Point p2)
    {
      return IntersectsLineSegment(rect.X, rect.Y, rect.Width, rect.Height, p1.X, p1.Y, p2.X, p2.Y);
    }

    /// <summary>
    /// This predicate determines whether a rectangle
    /// intersects the line segment extending from p1x,p1y to p2x,p2y.
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <param name="w"></param>
    /// <param name="h"></param>
    /// <param name="p1x"></param>
    /// <param name="p1y"></param>
    /// <param name="p2x"></param>
    /// <param name="p2y"></param>
    /// <returns></returns>
    public static bool IntersectsLineSegment(double x, double y, double w, double h,
                             double p1x, double p1y, double p2x, double p2y)
    {
      double r1x = x;
      double r2x = x + w;
      double r1y = y;
      double r2y = y + h;
      // Vertical and horizontal segments are tested by interval overlap, which avoids the
      // orientation tests below.
      if (p1x == p2x)
      {
        double a = 0;
        double b = 0;
        if (p1y < p2y)
        {
          a = p1y;
          b = p2y;
        }
        else
        {
          a = p2y;
          b = p1y;
        }
        return (r1x <= p1x && p1x <= r2x) && (a <= r2y && b >= r1y);
      }
      if (p1y == p2y)
      {
        double a = 0;
        double b = 0;
        if (p1x < p2x)
        {
          a = p1x;
          b = p2x;
        }
        else
        {
          a = p2x;
          b = p1x;
        }
        return (r1y <= p1y && p1y <= r2y) && (a <= r2x && b >= r1x);
      }

      // Try to quit out early cheaply
      if (Rect.Contains(x, y, w, h, p1x, p1y, 0, 0))
        return true;
      if (Rect.Contains(x, y, w, h, p2x, p2y, 0, 0))
        return true;

      // Must do test on the four sides themselves
      if (IntersectingLineSegments(r1x, r1y, r2x, r1y, p1x, p1y, p2x, p2y))
        return true;
      if (IntersectingLineSegments(r2x, r1y, r2x, r2y, p1x, p1y, p2x, p2y))
        return true;
      if (IntersectingLineSegments(r2x, r2y, r1x, r2y, p1x, p1y, p2x, p2y))
        return true;
      if (IntersectingLineSegments(r1x, r2y, r1x, r1y, p1x, p1y, p2x, p2y))
        return true;

      return false;
    }

    /// <summary>
    /// Two segments intersect when each one's endpoints lie on opposite sides of, or on, the other;
    /// a product &lt;= 0 covers touching and collinear overlap.
    /// </summary>
    public static bool IntersectingLineSegments(double a1x, double a1y, double a2x, double a2y,
                                double b1x, double b1y, double b2x, double b2y)
    {
      // Handle points as a special case...
      if (a1x == a2x && a1y == a2y && b1x == b2x && b1y == b2y)
      {
        // Two single points intersect only when they are exactly equal.
        return (a1x == b1x && a1y == b1y);
      }
      return (((ComparePointWithLine(a1x, a1y, a2x, a2y, b1x, b1y) * ComparePointWithLine(a1x, a1y, a2x, a2y, b2x, b2y)) <= 0)
              && ((ComparePointWithLine(b1x, b1y, b2x, b2y, a1x, a1y) * ComparePointWithLine(b1x, b1y, b2x, b2y, a2x, a2y)) <= 0));
    }

    /// <summary>
    /// Sign gives the side of line a1-a2 on which p lies. For collinear points it is 0 when p is
    /// between the ends and nonzero when it is outside them.
    /// </summary>
    public static double ComparePointWithLine(double a1x, double a1y, double a2x, double a2y,
                               double p1x, double p1y)
    {
      double sx = a2x - a1x;
      double sy = a2y - a1y;
      double px = p1x - a1x;
      double py = p1y - a1y;
      double key;
      // determinant
      key = px * sy - py * sx;
      if (key == 0)
      {
        // it is colinear
        key = px * sx + py * sy;
        // Beyond a1 in the direction of a2; re-measure from a2 to see whether p is past a2 as
        // well.
        if (key > 0)
        {
          // difference between A1Ax and A2Ax
          px -= sx;
          py -= sy;
          key = px * sx + py * sy;
          if (key < 0)
          {
            // zero if pt is between Ax and Bx
            key = 0;
          }
        }
      }
      return key;
    }

    /// <summary>
    /// This function normalizes an angle to be between 0 and 360 degrees.
    /// </summary>
    /// <param name="a"></param>
    /// <returns></returns>
    public static double NormalizeAngle(double a)
    {
      // A single correction only: inputs must lie in the range [-360, 720) to end up in [0, 360);
      // for example, -30 becomes 330.
      if (a < 0)
        a += 360;
      if (a >= 360)
        a -= 360;
      return a;
    }

    /// <summary>
    /// This function creates a path shape for a circular arc
    /// at a given center point, with a given radius,
    /// and starting at a given angle and continuing until reaching the given
    /// ending angle.  The list contains arrays, one per quarter circle.
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <param name="radius"></param>
    /// <param name="startAngle"></param>
    /// <param name="endAngle"></param>
    /// <param name="anglesInRadians"></param>
    /// <returns></returns>
    public static List<List<double>> CreateArc(double x, double y, double radius, double startAngle, double endAngle, bool anglesInRadians)
    {
      double PI = System.Math.PI;
      if (!anglesInRadians)
      {
        // convert from degrees to radians
        startAngle *= PI / 180;
        endAngle *= PI / 180;
      }
      // Sweeping runs in either direction; the span is capped at one full turn.
      int dir = (startAngle > endAngle) ? -1 : +1;
      double eps = 0.00001;
      double PI2 = PI * 2;
      List<List<double>> result = new List<List<double>>();

      double piatom = PI / 2;
      double ang = startAngle;
      double arcRemainder = System.Math.Min(PI2, System.Math.Abs(endAngle - startAngle));
      // Below eps a Bezier arc formula would be unstable, so a straight cubic is returned with
      // both controls at the midpoint.
      if (arcRemainder < eps)
      {
        // a tiny arc is drawn as a straight curve segment
        double subEndAngle = ang + dir * System.Math.Min(arcRemainder, piatom);
        double startX = x + radius * System.Math.Cos(ang);
        double startY = y + radius * System.Math.Sin(ang);
        double endX = x + radius * System.Math.Cos(subEndAngle);
        double endY = y + radius * System.Math.Sin(subEndAngle);
        double midX = (startX + endX) / 2;
        double midY = (startY + endY) / 2;
        result.Add(new List<double>() { startX, startY, midX, midY, midX, midY, endX, endY });
        return result;
      }
      // Each pass uses at most a quarter turn, so a full circle gives 4 pieces and 135 degrees
      // gives 2 pieces, of 90 and 45 degrees.
      while (arcRemainder > eps)
      {
        double subEndAngle = ang + dir * System.Math.Min(arcRemainder, piatom);
        result.Add(CreateSmallArc(radius, ang, subEndAngle, x, y));
        arcRemainder -= System.Math.Abs(subEndAngle - ang);
        ang = subEndAngle;
      }

      return result;
    }

    /// <summary>
    /// This function creates the path data for a single
    /// quarter circle of a path arc.
    /// </summary>
    /// <param name="r"></param>
    /// <param name="a1"></param>
    /// <param name="a2"></param>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <returns></returns>
    public static List<double> CreateSmallArc(double r, double a1, double a2, double x, double y)
    {
      // The arc is built symmetric about the x axis with half-angle a, then rotated to its real
      // position by a1 + a.
      double a = (a2 - a1) / 2;
      double x4 = r * System.Math.Cos(a);
      double y4 = r * System.Math.Sin(a);
      double x1 = x4;
      double y1 = -y4;

      double f = x1 * x1 + y1 * y1;
      double bx = f + x1 * x4 + y1 * y4;
      // Control-point distance for an arc with half-angle a; for a 90 degree arc this gives the
      // same factor as KAPPA. It divides by zero when a1 equals a2.
      double kappa = 4.0 / 3 * (System.Math.Sqrt(2 * f * bx) - bx) / (x1 * y4 - y1 * x4);
      double x2 = x1 - kappa * y1;
      double y2 = y1 + kappa * x1;
      double x3 = x2;
      double y3 = -y2;

      double atot = a + a1;
      double cosatot = System.Math.Cos(atot);
      double sinatot = System.Math.Sin(atot);
      // The endpoints are taken straight from the angles so they meet adjacent pieces exactly.
      double ax1 = r * System.Math.Cos(a1);
      double ay1 = r * System.Math.Sin(a1);
      double ax2 = x2 * cosatot - y2 * sinatot;
      double ay2 = x2 * sinatot + y2 * cosatot;
      double ax3 = x3 * cosatot - y3 * sinatot;
      double ay3 = x3 * sinatot + y3 * cosatot;
      double ax4 = r * System.Math.Cos(a2);
      double ay4 = r * System.Math.Sin(a2);
      List<double> result = new List<double>();
      result.Add(x + ax1);
      result.Add(y + ay1);
      result.Add(x + ax2);
      result.Add(y + ay2);
      result.Add(x + ax3);
      result.Add(y + ay3);
      result.Add(x + ax4);
      result.Add(y + ay4);
      return result;
    }

    /// <summary>
    /// This finds the closest grid point, based on the given point, the cell width and height, and an origin point.
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <param name="originX"></param>
    /// <param name="originY"></param>
    /// <param name="cellwidth"></param>
    /// <param name="cellheight"></param>
    /// <returns></returns>
    public static Point FindNearestInfiniteGridPoint(double x, double y, double originX, double originY,
                              double cellwidth, double cellheight)
    {
      double gw = cellwidth;
      double gh = cellheight;
      // Floor snaps to the cell corner at or below the point, measured from the origin; this is
      // correct for negative offsets too.
      double gx = System.Math.Floor((x - originX) / gw) * gw + originX;
      double gy = System.Math.Floor((y - originY) / gh) * gh + originY;
      double resx = gx;
      // Moves to the next grid line when the point is past the cell's middle; for width 10, x = 16
      // becomes 20 and x = 14 becomes 10.
      if (gx + gw - x < gw / 2)
        resx = gx + gw;
      double resy = gy;
      if (gy + gh - y < gh / 2)
        resy = gy + gh;

      return new Point(resx, resy);
    }

    /// <summary>
    /// This function calculates the Greatest Common Divisor for two integers.
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <returns></returns>
    public static int Gcd(int x, int y)
    {
      // Euclid's algorithm. A zero smaller argument causes a divide by zero; for example, Gcd(12,
      // 18) = 6.
      int biggest = System.Math.Max(x, y);
      int tmp = System.Math.Min(x, y);
      int r = 1;
      int result = 1;
      do
      {
        r = biggest % tmp;
        result = tmp;
        biggest = tmp;
        tmp = r;
      } while (r > 0);

      return result;
    }

    /// <summary>
    /// Points are folded into the first quadrant by symmetry, and the larger semi-axis is passed
    /// first.
    /// </summary>
    public static double DistancePointEllipse(double e0, double e1, double p0, double p1)
    {
      /* Determine what Quadrant, and mirror points accordingly.
       * Don't forget to adjust them back!
       */
      bool mirrorX = p0 < 0;
      bool mirrorY = p1 < 0;

      int MAJOR = 0;
      int MINOR = 0;
      if (e0 < e1)
      {
        MAJOR = 1;
        MINOR = 0;
      }
      else
      {
        MAJOR = 0;
        MINOR = 1;
      }
      double a = 0;
      double b = 0;
      double r0 = 0;
      double r1 = 0;
      int j = MAJOR;
      a = (MAJOR == 0) ? e0 : e1;
      r1 = (j == 0) ? p0 : p1;
      if ((j == 0) ? mirrorX : mirrorY)
        r1 = -r1;
      int k = MINOR;
      b = (MINOR == 0) ? e0 : e1;
      r0 = (k == 0) ? p0 : p1;
      if ((k == 0) ? mirrorX : mirrorY)
        r0 = -r0;

      return DistancePointEllipseHelper(a, b, r1, r0, 0, 0);
    }

    /// <summary>
    /// Bisection on the Lagrange parameter r between f and g until the midpoint stops changing. x0
    /// and x1 are only used locally.
    /// </summary>
    public static double DistancePointEllipseHelper(double e0, double e1, double y0, double y1, double x0, double x1)
    {
      double distance = 0;
      if (y1 > 0)
      {
        if (y0 > 0)
        {
          double z0 = e0 * e0;
          double z1 = e1 * e1;
          double d0 = e0 * y0;
          double d1 = e1 * y1;
          double f = -z1 + d1;
          double g = -z1 + System.Math.Sqrt(d0 * d0 + d1 * d1);
          double r = f;
          long DISTANCE_LIMIT = 9999999999;
          // We can play around with this if we know our data well...
          double n1; double n0;
          for (int i = 0; i < DISTANCE_LIMIT; ++i)
          {
            r = 0.5 * (f + g);
            // Stops when floating-point precision is exhausted, which happens long before the
            // iteration limit.
            if (r == f || r == g)
              break;

            n0 = d0 / (r + z0);
            n1 = d1 / (r + z1);
            double G = n0 * n0 + n1 * n1 - 1;
            if (G > 0)
              f = r;
            else if (G < 0)
              g = r;
            else
              break;
          }

          x0 = z0 * y0 / (r + z0);
          x1 = z1 * y1 / (r + z1);
          n0 = x0 - y0;
          n1 = x1 - y1;
          distance = System.Math.Sqrt(n0 * n0 + n1 * n1);
        }
        else
        {
          x0 = 0;
          x1 = e1;
          distance = System.Math.Abs(y1 - e1);
        }
      }
      else
      {
        // On the major axis the nearest point is either interior, when xl < ez, or the vertex (e0,
        // 0).
        double ez = e0 * e0 - e1 * e1;
        double xl = e0 * y0;
        if (xl < ez)
        {
          double s = xl / ez;
          double sqr = s * s;
          x0 = e0 * s;
          x1 = e1 * System.Math.Sqrt(System.Math.Abs(1 - sqr));
          distance = System.Math.Sqrt((x0 - y0) * (x0 - y0) + x1 * x1);
        }
        else
        {
          x0 = e0;
          x1 = 0;
          distance = System.Math.Abs(y0 - e0);
        }
      }
      return distance;
    }
    #endregion

    #region Geometry Generators

    /// <summary>
    /// This function defines a named geometry generator.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="func">This function takes the shape, and its width and height, and it returns a Geometry.</param>
    public static void DefineFigureGeneratorSimple(String name, Func<Shape, double, double, Geometry> func)
    {
      // The registry is locked so that concurrent definitions do not corrupt the dictionary.
      lock (Geo.GeometryGenerators)
      {
        // Redefining an existing name replaces it; because lookup ignores case, names differing
        // only in case collide.
        Geo.GeometryGenerators[name] = func;
      }
    }

    #endregion

    #region Arrow Heads

    /// <summary>
    /// This function defines a named arrowhead shape.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="pathstr"></param>
    public static void DefineArrowheadSimple(String name, String pathstr)
    {
      lock (Geo.ArrowheadGeometryStrings)
      {
        // Later definitions overwrite earlier ones, with names compared case-insensitively.
        Geo.ArrowheadGeometryStrings[name] = pathstr;
      }
    }
    #endregion
  }
}
