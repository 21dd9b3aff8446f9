using System;
using System.Collections.Generic;

namespace Northwoods.Go
{
  /// <summary>
  /// This part holds the registries of named figures, arrowheads and cached geometries.
  /// </summary>
  internal static partial class Geo
  {
    /// <summary>
    /// Gets a collection of geometry generators, for identifying named methods that
    /// construct new geometries given a shape, its actual width, and its actual height.
    /// The keys are case-insensitive.
    /// </summary>
    public static Dictionary<String, Func<Shape, double, double, Geometry>> GeometryGenerators = new Dictionary<String, Func<Shape, double, double, Geometry>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This maps arrowhead names to their path strings.
    /// The keys are case-insensitive.
    /// </summary>
    public static Dictionary<String, String> ArrowheadGeometryStrings = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This contains the geometries in use by shapes of named figures.
    /// </summary>
    public static Dictionary<String, Geometry> CachedGeometries = new Dictionary<String, Geometry>();

    /// <summary>
    /// These fields are public and mutable, and nothing in this file enforces CachedGeometryMax
    /// against CachedGeometryCount.
    /// </summary>
    public static int CachedGeometryCount = 0;
    public static int CachedGeometryMax = 100;
  }
}
