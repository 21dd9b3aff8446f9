using System.Collections.Generic;

namespace Northwoods.Go;
#nullable disable

/// <summary>
/// TextBlock.MeasureGraduated - for all directions Left, Right, Bottom and Top.
/// </summary>
internal struct GraduatedMetrics {
    public double MaxLineWidth { get; init; }
    public double LastAvailableWidth { get; init; }
    /// <summary>
    /// Nullable, so null can mean no font height was recorded.
    /// </summary>
    public double? FontHeight { get; init; }
    public int NumLines { get; init; }
    /// <summary>
    /// As a struct, copies still share these two lists.
    /// </summary>
    public List<double> ArrSize { get; init; }
    public List<string> ArrText { get; init; }
    public string FirstLine { get; init; }
}
