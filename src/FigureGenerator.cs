/*
 * Registers named figure generators, each a function that takes a shape and a desired width and
 * height and returns a Geometry sized to them. Init must run before any of these names are looked
 * up, and the aliases near the end read generators already registered earlier in Init, so their
 * order matters. Rectangle, Square, RoundedRectangle, Ellipse and Circle memoize their results in
 * the shared Geo.CachedGeometries table, keyed by a short type prefix plus the size. The same
 * Geometry instance is then handed to every later caller with that key. The triangle, diamond and
 * line figures build a new Geometry on every call.
 */
using System;

namespace Northwoods.Go {

  // The Figure Generators produce Geometries that depend on the shape's desired size.
  static class FigureGenerator {

    /// <summary>
    /// Each registration pairs a figure name with a generator delegate. Calling Init again
    /// re-registers the same names.
    /// </summary>
    public static void Init() {
      // Cache lookup first: a key such as "r100,50" for w=100, h=50 returns the stored Geometry
      // instead of building a new one.
      Geo.DefineFigureGeneratorSimple("Rectangle", (Shape shape, double w, double h) => {
        var ts = "r" + w.ToString() + "," + h.ToString();
        if (Geo.CachedGeometries.ContainsKey(ts)) {
          return Geo.CachedGeometries[ts];
        } else {
          Geometry geo = new Geometry(GeometryType.Rectangle);
          geo.EndX = w;
          geo.EndY = h;
          // Once CachedGeometryCount reaches CachedGeometryMax, new geometries are still returned
          // but no longer stored. Entries already cached stay in use.
          if (Geo.CachedGeometryCount < Geo.CachedGeometryMax) {
            Geo.CachedGeometries[ts] = geo;
            Geo.CachedGeometryCount++;
          }
          return geo;
        }
      });

      Geo.DefineFigureGeneratorSimple("Square", (Shape shape, double w, double h) => {
        // The "s" prefix keeps Square entries apart from Rectangle entries of the same size,
        // because only Square sets uniform stretch. Sharing a key would hand one figure the
        // other's stretch setting.
        var ts = "s" + w.ToString() + "," + h.ToString();
        if (Geo.CachedGeometries.ContainsKey(ts)) {
          return Geo.CachedGeometries[ts];
        } else {
          Geometry geo = new Geometry(GeometryType.Rectangle);
          geo.EndX = w;
          geo.EndY = h;
          geo.DefaultStretch = GeometryStretch.Uniform;
          if (Geo.CachedGeometryCount < Geo.CachedGeometryMax) {
            Geo.CachedGeometries[ts] = geo;
            Geo.CachedGeometryCount++;
          }
          return geo;
        }
      });

      Geo.DefineFigureGeneratorSimple("RoundedRectangle", (Shape shape, double w, double h) => {
        // A null shape, a NaN Parameter1 or a negative Parameter1 all fall back to a corner radius
        // of 5.
        var param1 = shape != null ? shape.Parameter1 : double.NaN;
        var r = double.IsNaN(param1) || param1 < 0 ? 5 : param1;  // corner curvature
        // The radius is capped at a third of each side. For example, w=60, h=12 with no parameter
        // gives r=5, then min(5,20)=5, then min(5,4)=4. The corners therefore always leave
        // straight edges between them.
        r = Math.Min(r, w / 3);  // assure reasonable values by capping max corner radius
        r = Math.Min(r, h / 3);

        // The key includes the final radius, so different Parameter1 values that clamp to the same
        // r share one cached geometry.
        var ts = "rr" + w.ToString() + "," + h.ToString() + "," + r.ToString();
        if (Geo.CachedGeometries.ContainsKey(ts)) {
          return Geo.CachedGeometries[ts];
        } else {
          // k_r sets the distance of the Bezier control points from each corner. Each Bezier
          // segment below lists its end point first and then two control points. The outline runs
          // clockwise from (r,0), and the last segment is closed back to the start.
          double k_r = r * Geo.KAPPA;
          Geometry geo = new Geometry(GeometryType.Path)
            .Add(new PathFigure(r, 0, filled: true, shadowed: true)
              .Add(new PathSegment(SegmentType.Line, w - r, 0))
              .Add(new PathSegment(SegmentType.Bezier, w, r, w - k_r, 0, w, k_r))
              .Add(new PathSegment(SegmentType.Line, w, h - r))
              .Add(new PathSegment(SegmentType.Bezier, w - r, h, w, h - k_r, w - k_r, h))
              .Add(new PathSegment(SegmentType.Line, r, h))
              .Add(new PathSegment(SegmentType.Bezier, 0, h - r, k_r, h, 0, h - k_r))
              .Add(new PathSegment(SegmentType.Line, 0, r))
              .Add(new PathSegment(SegmentType.Bezier, r, 0, 0, k_r, k_r, 0).Close())
            );
          // Spot1 and Spot2 are the top-left corner moved in by k_r and the bottom-right corner
          // moved in by k_r. This keeps the inner area off the curved corners.
          if (k_r > 1) {  // don't bother to include spots when almost rectangular
            geo.Spot1 = new Spot(0, 0, k_r, k_r);
            geo.Spot2 = new Spot(1, 1, -k_r, -k_r);
          }
          if (Geo.CachedGeometryCount < Geo.CachedGeometryMax) {
            Geo.CachedGeometries[ts] = geo;
            Geo.CachedGeometryCount++;
          }
          return geo;
        }
      });

      // Border reuses the RoundedRectangle delegate itself, so both names share the "rr" cache
      // keys. The lookup only succeeds because RoundedRectangle is registered above.
      Geo.DefineFigureGeneratorSimple("Border", Geo.GeometryGenerators["RoundedRectangle"]);

      Geo.DefineFigureGeneratorSimple("Ellipse", (Shape shape, double w, double h) => {
        var ts = "e" + w.ToString() + "," + h.ToString();
        if (Geo.CachedGeometries.ContainsKey(ts)) {
          return Geo.CachedGeometries[ts];
        } else {
          Geometry geo = new Geometry(GeometryType.Ellipse);
          geo.EndX = w;
          geo.EndY = h;
          geo.Spot1 = Spot.GeneratorEllipseSpot1;
          geo.Spot2 = Spot.GeneratorEllipseSpot2;
          if (Geo.CachedGeometryCount < Geo.CachedGeometryMax) {
            Geo.CachedGeometries[ts] = geo;
            Geo.CachedGeometryCount++;
          }
          return geo;
        }
      });

      Geo.DefineFigureGeneratorSimple("Circle", (Shape shape, double w, double h) => {
        // The "c" prefix separates Circle from Ellipse entries for the same reason Square differs
        // from Rectangle: only Circle sets uniform stretch.
        var ts = "c" + w.ToString() + "," + h.ToString();
        if (Geo.CachedGeometries.ContainsKey(ts)) {
          return Geo.CachedGeometries[ts];
        } else {
          Geometry geo = new Geometry(GeometryType.Ellipse);
          geo.EndX = w;
          geo.EndY = h;
          geo.Spot1 = Spot.GeneratorEllipseSpot1;
          geo.Spot2 = Spot.GeneratorEllipseSpot2;
          geo.DefaultStretch = GeometryStretch.Uniform;
          if (Geo.CachedGeometryCount < Geo.CachedGeometryMax) {
            Geo.CachedGeometries[ts] = geo;
            Geo.CachedGeometryCount++;
          }
          return geo;
        }
      });

      Geo.DefineFigureGeneratorSimple("TriangleRight", (Shape shape, double w, double h) => {
        // SetSpots takes fractions of the bounds. For w=100, h=40 the triangle is (0,0), (100,20),
        // (0,40), and the spot area spans x 0–50 and y 10–30, which lies inside the triangle.
        Geometry geo = new Geometry(GeometryType.Path)
          .Add(new PathFigure(0, 0, filled: true, shadowed: true)
            .Add(new PathSegment(SegmentType.Line, w, h * 0.5))
            .Add(new PathSegment(SegmentType.Line, 0, h).Close()))
          .SetSpots(0, 0.25, 0.5, 0.75);
        return geo;
      });

      Geo.DefineFigureGeneratorSimple("TriangleDown", (Shape shape, double w, double h) => {
        Geometry geo = new Geometry(GeometryType.Path)
          .Add(new PathFigure(0, 0, filled: true, shadowed: true)
            .Add(new PathSegment(SegmentType.Line, w, 0))
            .Add(new PathSegment(SegmentType.Line, w * 0.5, h).Close()))
          .SetSpots(0.25, 0, 0.75, 0.5);
        return geo;
      });

      Geo.DefineFigureGeneratorSimple("TriangleLeft", (Shape shape, double w, double h) => {
        Geometry geo = new Geometry(GeometryType.Path)
          .Add(new PathFigure(w, h, filled: true, shadowed: true)
            .Add(new PathSegment(SegmentType.Line, 0, h * 0.5))
            .Add(new PathSegment(SegmentType.Line, w, 0).Close()))
          .SetSpots(0.5, 0.25, 1, 0.75);
        return geo;
      });

      Geo.DefineFigureGeneratorSimple("TriangleUp", (Shape shape, double w, double h) => {
        Geometry geo = new Geometry(GeometryType.Path)
          .Add(new PathFigure(w, h, filled: true, shadowed: true)
            .Add(new PathSegment(SegmentType.Line, 0, h))
            .Add(new PathSegment(SegmentType.Line, w * 0.5, 0).Close()))
          .SetSpots(0.25, 0.5, 0.75, 1);
        return geo;
      });

      // Triangle is an alias for the TriangleUp generator, so it must stay after that
      // registration.
      Geo.DefineFigureGeneratorSimple("Triangle", Geo.GeometryGenerators["TriangleUp"]);

      Geo.DefineFigureGeneratorSimple("Diamond", (Shape shape, double w, double h) => {
        // The outline runs from the top middle through the left, bottom and right midpoints. The
        // spots mark the central square whose corners lie on the diamond's edges.
        Geometry geo = new Geometry(GeometryType.Path)
          .Add(new PathFigure(w * 0.5, 0, filled: true, shadowed: true)
            .Add(new PathSegment(SegmentType.Line, 0, h * 0.5))
            .Add(new PathSegment(SegmentType.Line, w * 0.5, h))
            .Add(new PathSegment(SegmentType.Line, w, h * 0.5).Close()))
          .SetSpots(0.25, 0.25, 0.75, 0.75);
        return geo;
      });

      // horizontal line in the middle
      Geo.DefineFigureGeneratorSimple("LineH", (Shape shape, double w, double h) => {
        // A Line geometry carries only its two end points, so the stroke sits at half the height
        // and spans the full width.
        return new Geometry(GeometryType.Line) { StartX = 0, StartY = h / 2, EndX = w, EndY = h / 2 };
      });

      // vertical line in the middle
      Geo.DefineFigureGeneratorSimple("LineV", (Shape shape, double w, double h) => {
        return new Geometry(GeometryType.Line) { StartX = w / 2, StartY = 0, EndX = w / 2, EndY = h };
      });

      // some aliases
      Func<Shape, double, double, Geometry> makegeometry_rectangle = Geo.GeometryGenerators["Rectangle"];
      // None, BarH and BarV all reuse the Rectangle delegate and its "r" cache entries. MinusLine
      // reuses LineH.
      Geo.DefineFigureGeneratorSimple("None", makegeometry_rectangle);
      Geo.DefineFigureGeneratorSimple("BarH", makegeometry_rectangle);
      Geo.DefineFigureGeneratorSimple("BarV", makegeometry_rectangle);
      Geo.DefineFigureGeneratorSimple("MinusLine", Geo.GeometryGenerators["LineH"]);

      Geo.DefineFigureGeneratorSimple("PlusLine", (Shape shape, double w, double h) => {
        // The figure is unfilled. The Move segment lifts the pen, so a single figure draws two
        // separate strokes: the horizontal bar, then the vertical bar.
        return new Geometry(GeometryType.Path)
          .Add(new PathFigure(0, h / 2, filled: false, shadowed: true)
          .Add(new PathSegment(SegmentType.Line, w, h / 2))
          .Add(new PathSegment(SegmentType.Move, w / 2, 0))
          .Add(new PathSegment(SegmentType.Line, w / 2, h)));
      });

      Geo.DefineFigureGeneratorSimple("XLine", (Shape shape, double w, double h) => {
        // This works like PlusLine but with the two diagonals. The first stroke runs from
        // bottom-left to top-right, and after the Move the second runs from top-left to
        // bottom-right.
        return new Geometry(GeometryType.Path)
          .Add(new PathFigure(0, h, filled: false, shadowed: true)
          .Add(new PathSegment(SegmentType.Line, w, 0))
          .Add(new PathSegment(SegmentType.Move, 0, 0))
          .Add(new PathSegment(SegmentType.Line, w, h)));
      });

      Geo.DefineFigureGeneratorSimple("LineRight", (Shape shape, double w, double h) => {
        // An open two-segment chevron inside the middle half of the width, pointing right. For
        // w=40, h=20 it runs (10,0), (30,10), (10,20).
        return new Geometry(GeometryType.Path)
          .Add(new PathFigure(w * 0.25, 0, filled: false, shadowed: true)
          .Add(new PathSegment(SegmentType.Line, w * 0.75, h * 0.5))
          .Add(new PathSegment(SegmentType.Line, w * 0.25, h)));
      });

      Geo.DefineFigureGeneratorSimple("LineDown", (Shape shape, double w, double h) => {
        // The same chevron turned to point down, inside the middle half of the height.
        return new Geometry(GeometryType.Path)
          .Add(new PathFigure(0, h * 0.25, filled: false, shadowed: true)
          .Add(new PathSegment(SegmentType.Line, w * 0.5, h * 0.75))
          .Add(new PathSegment(SegmentType.Line, w, h * 0.25)));
      });

      Geo.DefineFigureGeneratorSimple("LineLeft", (Shape shape, double w, double h) => {
        // A mirror of LineRight: the tip sits at a quarter of the width, and the arms end at three
        // quarters.
        return new Geometry(GeometryType.Path)
          .Add(new PathFigure(w * 0.75, 0, filled: false, shadowed: true)
          .Add(new PathSegment(SegmentType.Line, w * 0.25, h * 0.5))
          .Add(new PathSegment(SegmentType.Line, w * 0.75, h)));
      });

      Geo.DefineFigureGeneratorSimple("LineUp", (Shape shape, double w, double h) => {
        // A mirror of LineDown: the tip sits at a quarter of the height, and the arms end at three
        // quarters.
        return new Geometry(GeometryType.Path)
          .Add(new PathFigure(0, h * 0.75, filled: false, shadowed: true)
          .Add(new PathSegment(SegmentType.Line, w * 0.5, h * 0.25))
          .Add(new PathSegment(SegmentType.Line, w, h * 0.75)));
      });
    }  // end Init()
  }

} // end Northwoods.Go
