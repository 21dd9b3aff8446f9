namespace Northwoods.Go;
#nullable disable

/// <summary>
///     Settings for rendering object's strokes.
/// </summary>
internal class StrokeSettings {
    public LineCap _StrokeCap;
    public LineJoin _StrokeJoin;
    /// <summary>
    /// Defaults to 10 unless set, so a new instance starts with a miter limit of 10.
    /// </summary>
    public double _StrokeMiterLimit = 10;
    public float _StrokeDashOffset;
    public GraphObject _PathPattern;

    /// <summary>
    /// Copies a stroke settings.
    /// </summary>
    public StrokeSettings Copy() {
        // The copy is shallow, so both instances share the same _PathPattern object while the
        // value fields are independent.
        return new StrokeSettings() {
            _StrokeCap = _StrokeCap,
            _StrokeJoin = _StrokeJoin,
            _StrokeMiterLimit = _StrokeMiterLimit,
            _StrokeDashOffset = _StrokeDashOffset,
            _PathPattern = _PathPattern
        };
    }
}
