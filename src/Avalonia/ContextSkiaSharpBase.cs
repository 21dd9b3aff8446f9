/*
 * Replays an HTML-canvas-style 2D drawing interface onto a SkiaSharp canvas. Path calls add to one
 * shared SKPath that Fill, Stroke and Clip then draw or clip with the current fill or stroke
 * paint. Rotate, Scale, Translate and Transform only update a cached matrix, which reaches the
 * canvas when CommitTransform runs, directly or through Save and ClearRect. Gradients are built
 * once per brush and size, kept as paints in a list indexed by the reference's UID, and swapped in
 * as the current fill or stroke; when a style is replaced, a paint from that list is never
 * disposed. Subclasses must assign Canvas in BeginDraw before any drawing call.
 */
using Avalonia.Media;
using SkiaSharp;
using SkiaSharp.Extended.Svg;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brush = Northwoods.Go.Brush;

namespace Northwoods.Go.Avalonia
{
    internal abstract class ContextSkiaSharpBase : IDrawingContext
    {
        /// <summary>
        /// The one path that MoveTo, LineTo, Arc, Rect and the curve calls append to. Only
        /// BeginPath empties it, so the same path can be filled, then stroked, then used as a clip.
        /// </summary>
        private readonly SKPath _CurrentPath = new();
        /// <summary>
        /// Pixel size of the surface a subclass records into; only Resize changes it.
        /// </summary>
        public int Width { get; private set; } = 400;
        public int Height { get; private set; } = 400;

        /// <summary>
        /// Starting font; ClearContextCache(true) builds an identical one.
        /// </summary>
        private SKFont _CurrentFont { get; set; } = new SKFont() { Typeface = SKTypeface.CreateDefault(), Size = 13, Subpixel = true };

        /// <summary>
        /// Fill and stroke paints are replaced by the style setters and ClearContextCache, which
        /// dispose the old paint unless it belongs to _GradientArr.
        /// </summary>
        private SKPaint _CurrentFill { get; set; } = new() { IsAntialias = true, Color = SKColors.Black };
        private SKPaint _CurrentStroke { get; set; } = new() { IsAntialias = true, Color = SKColors.Black, IsStroke = true };

        /// <summary>
        /// Null until a subclass's BeginDraw assigns it.
        /// </summary>
        internal SKCanvas Canvas;
        /// <summary>
        /// Colour that ClearRect fills with; the subclass constructor sets it.
        /// </summary>
        internal SKColor _BackColor;

        /// <summary>
        /// Keyed by brush and size, so one brush drawn at two sizes gets two separate gradients;
        /// the value's UID indexes _GradientArr.
        /// </summary>
        public Dictionary<(Brush, double, double), GradientRef> ConstructedGradients { get; } = new();
        /// <summary>
        /// Advances together with each add to _GradientArr, so it always equals that list's count.
        /// </summary>
        private int _GradientIdx = 0;
        /// <summary>
        /// Owns every gradient paint; these stay alive so a cached GradientRef can be reused across
        /// draws.
        /// </summary>
        private List<SKPaint> _GradientArr = new();

        /// <summary>
        /// Collects transforms until CommitTransform copies them to the canvas.
        /// </summary>
        public Transform _CachedTransform { get; } = new();

        /// <summary>
        /// When true, FillContext clips to the path instead of painting it and StrokeContext does
        /// nothing.
        /// </summary>
        public bool ClipInsteadOfFill { get; set; }
        private string _FillStyle;
        private string _StrokeStyle;
        private Font _Font;
        private TextAlign _TextAlign;

        /// <summary>
        /// The pen fields mirror settings on _CurrentStroke; their setters skip the paint when the
        /// value is unchanged.
        /// </summary>
        private double _LineWidth = 1;
        private LineCap _LineCap;
        private LineJoin _LineJoin;
        private double _MiterLimit = 10;
        /// <summary>
        /// Applied only when a fill or stroke style is set or an image is drawn, so changing it
        /// later does not fade a paint already in use.
        /// </summary>
        public double GlobalAlpha { get; set; } = 1;
        /// <summary>
        /// When false, DrawImage and DrawSvg sample the nearest pixel instead of filtering smoothly.
        /// </summary>
        public bool ImageSmoothingEnabled { get; set; } = true;

        /// <summary>
        /// Shadow settings are only stored here; MaybeShadow reads them at each Fill or Stroke.
        /// </summary>
        private float _ShadowBlur;
        private string _ShadowColor;
        private float _ShadowOffsetX;
        private float _ShadowOffsetY;
        /// <summary>
        /// Divides the shadow offsets; ShadowsOn(double) sets it.
        /// </summary>
        float _DocumentScale = 1;
        /// <summary>
        /// Shared sRGB colour space used when ApplyGlobalAlpha rewrites a paint colour.
        /// </summary>
        private static SKColorSpace _ColorSpace = SKColorSpace.CreateSrgb();

        protected ContextSkiaSharpBase()
        {
        }

        /// <summary>
        /// Must assign Canvas; EndDraw finishes whatever BeginDraw started.
        /// </summary>
        public abstract void BeginDraw();
        public abstract void EndDraw();

        /// <inheritdoc />
        public string FillStyle
        {
            get => _FillStyle;
            set
            {
                // Trim runs before any state changes, so a null value throws and leaves the old
                // fill in place.
                var colorString = value.Trim();
                _FillStyle = colorString;
                // Gradient paints are shared with the cache, so only a paint outside _GradientArr
                // is disposed.
                if (_CurrentFill != null && !_GradientArr.Contains(_CurrentFill))
                    _CurrentFill.Dispose();
                // The new paint starts without shader or image filter, so a previous gradient or
                // shadow does not carry over.
                _CurrentFill = new SKPaint() { IsAntialias = true, Color = PlatformConverters.StringToColor(colorString) };
                ApplyGlobalAlpha(_CurrentFill);
            }
        }

        /// <summary>
        /// Scales the paint's existing alpha rather than replacing it, so a half-transparent colour
        /// under GlobalAlpha 0.5 ends at a quarter.
        /// </summary>
        private void ApplyGlobalAlpha(SKPaint orig)
        {
            if (GlobalAlpha == 1) return;
            // The byte cast truncates: alpha 255 with GlobalAlpha 0.3 gives 76.5, stored as 76.
            var withAlpha = orig.Color.WithAlpha((byte)(orig.Color.Alpha * GlobalAlpha));
            orig.SetColor(withAlpha, _ColorSpace);
        }

        /// <inheritdoc />
        public string StrokeStyle
        {
            get => _StrokeStyle;
            set
            {
                var colorString = value.Trim();
                _StrokeStyle = colorString;
                // Same disposal rule as FillStyle: cached gradient paints survive.
                if (_CurrentStroke != null && !_GradientArr.Contains(_CurrentStroke))
                    _CurrentStroke.Dispose();
                _CurrentStroke = new() { IsAntialias = true, Color = PlatformConverters.StringToColor(colorString) };
                _CurrentStroke.IsStroke = true;
                ApplyGlobalAlpha(_CurrentStroke);
                // Brings the cached pen fields back to their starting values; it does not write
                // them onto the new paint.
                ResetCurrentPen();
            }
        }

        /// <inheritdoc />
        public Font Font
        {
            get => _Font!;
            set
            {
                // The check is by reference, so assigning a different Font object with equal
                // settings still swaps the SKFont.
                if (!ReferenceEquals(_Font, value))
                {
                    _Font = value;
                    // The Font's own SKFont is used directly and is not disposed here.
                    _CurrentFont = value.SkFont;
                }
            }
        }

        /// <inheritdoc />
        public TextAlign TextAlign
        {
            get => _TextAlign;
            set
            {
                // Read only by FillText when it picks Skia alignment.
                if (_TextAlign == value) return;
                _TextAlign = value;
            }
        }

        /// <inheritdoc />
        public double LineWidth
        {
            get => _LineWidth;
            set
            {
                if (_LineWidth == value) return;
                _LineWidth = value;
                _CurrentStroke.StrokeWidth = (float)value;
            }
        }

        /// <inheritdoc />
        public LineCap LineCap
        {
            get => _LineCap;
            set
            {
                if (_LineCap == value) return;
                _LineCap = value;
                // Any enum value not listed stays Butt.
                var skStroke = SKStrokeCap.Butt;
                switch (_LineCap)
                {
                    case LineCap.Butt:
                        skStroke = SKStrokeCap.Butt;
                        break;

                    case LineCap.Round:
                        skStroke = SKStrokeCap.Round;
                        break;

                    case LineCap.Square:
                        skStroke = SKStrokeCap.Square;
                        break;
                }
                _CurrentStroke.StrokeCap = skStroke;
            }
        }

        /// <inheritdoc />
        public LineJoin LineJoin
        {
            get => _LineJoin;
            set
            {
                if (_LineJoin == value) return;
                _LineJoin = value;
                // Any enum value not listed stays Miter.
                var skStroke = SKStrokeJoin.Miter;
                switch (_LineJoin)
                {
                    case LineJoin.Miter: skStroke = SKStrokeJoin.Miter; break;
                    case LineJoin.Bevel: skStroke = SKStrokeJoin.Bevel; break;
                    case LineJoin.Round: skStroke = SKStrokeJoin.Round; break;
                }
                _CurrentStroke.StrokeJoin = skStroke;
            }
        }

        /// <inheritdoc />
        public double MiterLimit
        {
            get => _MiterLimit;
            set
            {
                if (_MiterLimit == value) return;
                _MiterLimit = value;
                _CurrentStroke.StrokeMiter = (float)value;
            }
        }

        /// <summary>
        /// Shadow properties just store values; they take effect at the next Fill or Stroke.
        /// </summary>
        public float ShadowBlur
        {
            get => _ShadowBlur;
            set
            {
                if (_ShadowBlur == value) return;
                _ShadowBlur = value;
            }
        }

        public string ShadowColor
        {
            get => _ShadowColor;
            set
            {
                if (_ShadowColor == value) return;
                _ShadowColor = value;
            }
        }

        public float ShadowOffsetX
        {
            get => _ShadowOffsetX;
            set
            {
                if (_ShadowOffsetX == value) return;
                _ShadowOffsetX = value;
            }
        }

        public float ShadowOffsetY
        {
            get => _ShadowOffsetY;
            set
            {
                if (_ShadowOffsetY == value) return;
                _ShadowOffsetY = value;
            }
        }

        /// <inheritdoc />
        public void Clip()
        {
            // Intersects the canvas clip with the current path; only a Restore to an earlier Save
            // undoes it.
            Canvas.ClipPath(_CurrentPath);
        }

        /// <inheritdoc />
        public void Fill()
        {
            // The shadow is set or cleared on the fill paint before drawing, so each Fill reflects
            // the current shadow state.
            MaybeShadow(true);
            Canvas.DrawPath(_CurrentPath, _CurrentFill);
        }

        /// <inheritdoc />
        public void FillContext(Brush areaBackground) => FillOrClip();


        /// <summary>
        /// The brush passed to FillContext is not used; the current fill paint is.
        /// </summary>
        private void FillOrClip()
        {
            if (ClipInsteadOfFill)
                Clip();
            else
                Fill();
        }

        /// <inheritdoc />
        public void FillRect(double x, double y, double width, double height)
        {
            // Narrows to float for Skia.
            FillRect((float)x, (float)y, (float)width, (float)height);
        }

        public void FillRect(float x, float y, float width, float height)
        {
            // Draws straight to the canvas without touching the current path, and without calling
            // MaybeShadow, so the fill paint keeps whatever image filter the last Fill left.
            Canvas.DrawRect(x, y, width, height, _CurrentFill);
        }

        /// <inheritdoc />
        public void FillText(string text, double x, double y, double baselineY, double? maxWidth = null)
        {
            // A non-null maxWidth is narrowed to float; null stays null.
            FillText(text, (float)x, (float)y, (float)baselineY, maxWidth is { } w ? (float)w : null);
        }

        public void FillText(string text, float x, float y, float baselineY, float? maxWidth = null)
        {
            // A fresh paint per call copies only the fill colour, so a gradient shader or shadow
            // on the fill does not reach text.
            using var p = new SKPaint(_CurrentFont) { IsAntialias = true, Color = _CurrentFill.Color };
            // Start and any value not listed draw left-aligned; End and Right align right.
            p.TextAlign = TextAlign switch
            {
                TextAlign.Start => SKTextAlign.Left,
                TextAlign.End or TextAlign.Right => SKTextAlign.Right,
                TextAlign.Center => SKTextAlign.Center,
                _ => SKTextAlign.Left
            };
            // Without maxWidth the text is drawn with its baseline at y + baselineY.
            if (maxWidth is not { } width)
                Canvas.DrawText(text, x, y + baselineY, p);
            else
            {
                // With maxWidth the text follows a rectangle path that starts at the baseline
                // point and runs toward x + maxWidth.
                var path = new SKPath();
                path.AddRect(new SKRect(x, y + baselineY, (float)(x + width), float.NaN));
                Canvas.DrawTextOnPath(text, path, 0, 0, p);
            }
        }

        /// <inheritdoc />
        public void Stroke()
        {
            MaybeShadow(false);
            Canvas.DrawPath(_CurrentPath, _CurrentStroke);
        }

        /// <inheritdoc />
        public void StrokeContext()
        {
            // Clip mode only builds clip regions, so outlines are skipped.
            if (ClipInsteadOfFill)
                return;
            Stroke();
        }

        /// <inheritdoc />
        public void BeginPath()
        {
            _CurrentPath.Reset();
        }

        /// <inheritdoc />
        public void ClosePath()
        {
            _CurrentPath.Close();
        }

        /// <inheritdoc />
        public void Arc(double x, double y, double radius, double startAngle, double endAngle, bool anticlockwise = false, double lastx = 0, double lasty = 0)
        {
            // A zero radius or zero sweep adds nothing to the path, not even a line to the arc's
            // start.
            if (radius == 0 || endAngle - startAngle == 0) return;
            // Skia takes degrees; with y pointing down, positive sweeps run clockwise on screen.
            var startAngleInDeg = (float)(startAngle * 180.0 / Math.PI);
            var sweepAngle = (float)((endAngle - startAngle) * 180.0 / Math.PI);
            // Only an exact 360-degree sweep is shortened, keeping it just under a full turn; for
            // example 0 to 2π becomes 359.9999.
            if (sweepAngle == 360) sweepAngle = 359.9999f;
            // forceMoveTo is false, so a line joins the current point to the arc's start when a
            // contour is open.
            _CurrentPath.ArcTo(new SKRect((float)(x - radius), (float)(y - radius), (float)(x + radius), (float)(y + radius)), startAngleInDeg, sweepAngle, false);
        }

        /// <inheritdoc />
        public void BezierCurveTo(double cp1X, double cp1Y, double cp2X, double cp2Y, double x, double y)
        {
            _CurrentPath.CubicTo((float)cp1X, (float)cp1Y, (float)cp2X, (float)cp2Y, (float)x, (float)y);
        }

        /// <inheritdoc />
        public void LineTo(double x, double y)
        {
            _CurrentPath.LineTo((float)x, (float)y);
        }

        /// <inheritdoc />
        public void MoveTo(double x, double y)
        {
            _CurrentPath.MoveTo((float)x, (float)y);
        }

        /// <inheritdoc />
        public void QuadraticCurveTo(double cpx, double cpy, double x, double y)
        {
            _CurrentPath.QuadTo((float)cpx, (float)cpy, (float)x, (float)y);
        }

        /// <inheritdoc />
        public void Rect(double x, double y, double width, double height)
        {
            // Adds a separate closed rectangle contour to the current path.
            _CurrentPath.AddRect(new SKRect((float)x, (float)y, (float)(x + width), (float)(y + height)));
        }

        /// <inheritdoc />
        public void DrawImage(ImageElement pictureElement, double sx, double sy, double? sw, double? sh, double? dx, double? dy, double? dw, double? dh)
        {
            // Images carrying an SVG picture go through DrawSvg instead.
            if (pictureElement.Svg != null)
            {
                DrawSvg(pictureElement, sx, sy, sw, sh, dx, dy, dw, dh);
                return;
            }

            var image = pictureElement.Image;
            // Casting a null double? to float throws, so the width, height and destination values
            // must all be supplied.
            SKRect source = new SKRect((float)sx, (float)sy, (float)(sx + sw), (float)(sy + sh));
            SKRect dest = new((float)dx, (float)dy, (float)(dx + dw), (float)(dy + dh));

            // Filter quality follows ImageSmoothingEnabled.
            using var p = new SKPaint() { FilterQuality = ImageSmoothingEnabled ? SKFilterQuality.High : SKFilterQuality.None };
            if (GlobalAlpha == 1)
                Canvas.DrawImage(image, source, dest, p);
            else
            {
                // The paint's alpha, scaled by GlobalAlpha, fades the whole image.
                ApplyGlobalAlpha(p);
                Canvas.DrawImage(image, source, dest, p);
            }
        }

        /// <summary>
        /// Maps the source rectangle of the picture onto the destination rectangle. With sx 10, sw
        /// 20, dx 100 and dw 40, the scale is 2 and x is -80; after translating by 80, picture x 10
        /// lands at 100 and x 30 at 140.
        /// </summary>
        public void DrawSvg(ImageElement pictureElement, double sx, double sy, double? sw, double? sh, double? dx, double? dy, double? dw, double? dh)
        {
            var picture = pictureElement.Svg;
            // dx and dy are unwrapped with Value and throw when null.
            SKRect dest = new((float)dx!.Value, (float)dy!.Value, (float)(dx + dw), (float)(dy + dh));
            var x = (float)(-dx + sx / sw * dw);
            var y = (float)(-dy + sy / sh * dh);

            // Save and Restore bracket the clip, translate and scale so none of them affect later
            // drawing.
            Canvas.Save();
            Canvas.ClipRect(dest);
            Canvas.Translate(-x, -y);
            Canvas.Scale((float)(dw / sw), (float)(dh / sh));

            using var p = new SKPaint() { FilterQuality = ImageSmoothingEnabled ? SKFilterQuality.High : SKFilterQuality.None };
            if (GlobalAlpha == 1) Canvas.DrawPicture(picture.Picture, p);
            else
            {
                ApplyGlobalAlpha(p);
                Canvas.DrawPicture(picture.Picture, p);
            }
            Canvas.Restore();
        }

        /// <inheritdoc />
        public void ClearContextCache(bool clearFont)
        {
            // The font is reset only on request; stroke and fill styles are always reset.
            if (clearFont)
            {
                _Font = null;
                // reset current font to default
                _CurrentFont = new SKFont() { Typeface = SKTypeface.CreateDefault(), Size = 13, Subpixel = true };
            }

            _StrokeStyle = null;
            if (_CurrentStroke != null && !_GradientArr.Contains(_CurrentStroke))
                _CurrentStroke.Dispose();
            // Returns the stroke to opaque black and the cached pen fields to their starting
            // values.
            _CurrentStroke = new() { IsAntialias = true, Color = SKColors.Black, IsStroke = true };
            ResetCurrentPen();

            _FillStyle = null;
            if (_CurrentFill != null && !_GradientArr.Contains(_CurrentFill))
                _CurrentFill.Dispose();
            // Fill returns to opaque black; a disposed non-gradient paint is not reused.
            _CurrentFill = new() { IsAntialias = true, Color = SKColors.Black };
        }

        /// <inheritdoc />
        public void ClearRect(double x, double y, double width, double height)
        {
            // Commits any pending transform, then fills the canvas with the background colour
            // chosen at construction.
            CommitTransform();
            Canvas.Clear(_BackColor);
        }

        /// <summary>
        /// Touches only the cached fields, not any paint.
        /// </summary>
        private void ResetCurrentPen()
        {
            _LineWidth = 1;
            _LineCap = LineCap.Butt;
            _LineJoin = LineJoin.Miter;
            _MiterLimit = 10;
        }

        /// <inheritdoc />
        public void Restore()
        {
            // Pops the canvas state but leaves _CachedTransform as it is, so the next
            // CommitTransform sets the matrix from the cache again.
            Canvas.Restore();
        }

        /// <inheritdoc />
        public void Save()
        {
            // Committing first makes the saved canvas state include the pending transform.
            CommitTransform();
            Canvas.Save();
        }

        /// <inheritdoc />
        public bool Resize(double pixelWidth, double pixelHeight, double width, double height)
        {
            // Truncates to whole pixels and returns true only when either dimension changed.
            var newWidth = (int)pixelWidth;
            var newHeight = (int)pixelHeight;
            if (Width != newWidth || Height != newHeight)
            {
                Width = newWidth;
                Height = newHeight;
                return true;
            }
            return false;
        }

        /// <inheritdoc />
        public void Rotate(double angle)
        {
            // Rotate, Scale and Translate change only the cache; nothing shows until
            // CommitTransform.
            _CachedTransform.Rotate(angle);
        }

        public void Scale(double x, double y)
        {
            _CachedTransform.Scale(x, y);
        }

        public void Translate(double x, double y)
        {
            _CachedTransform.Translate(x, y);
        }

        /// <inheritdoc />
        public void SetTransform(double m11, double m12, double m21, double m22, double dx, double dy)
        {
            // Replaces the cached matrix outright instead of combining with it.
            _CachedTransform.Set(m11, m12, m21, m22, dx, dy);
        }

        /// <inheritdoc />
        public void Transform(double m11, double m12, double m21, double m22, double dx, double dy)
        {
            // reference: https://html.spec.whatwg.org/multipage/canvas.html#dom-context-2d-transform
            if (m11 == 1 && m12 == 0 && m21 == 0 && m22 == 1 && dx == 0 && dy == 0) return;
            // Multiplies the current matrix by the given one on the right, so the new transform
            // applies to points first. For example, with current translate (10, 0) and given scale
            // 2, M11 becomes 2 and Dx stays 10: points are scaled, then shifted.
            var _1 = _CachedTransform;
            var a11 = (_1.M11 * m11) + (_1.M21 * m12);
            var a12 = (_1.M12 * m11) + (_1.M22 * m12);
            var a21 = (_1.M11 * m21) + (_1.M21 * m22);
            var a22 = (_1.M12 * m21) + (_1.M22 * m22);
            _1.Dx = (_1.M11 * dx) + (_1.M21 * dy) + _1.Dx;
            _1.Dy = (_1.M12 * dx) + (_1.M22 * dy) + _1.Dy;
            _1.M11 = a11;
            _1.M12 = a12;
            _1.M21 = a21;
            _1.M22 = a22;
        }

        /// <inheritdoc />
        public void CommitTransform()
        {
            // Replaces the whole canvas matrix with the cache rather than concatenating onto it.
            var m11 = _CachedTransform.M11;
            var m12 = _CachedTransform.M12;
            var m21 = _CachedTransform.M21;
            var m22 = _CachedTransform.M22;
            var dx = _CachedTransform.Dx;
            var dy = _CachedTransform.Dy;
            if (m11 == 1 && m12 == 0 && m21 == 0 && m22 == 1 && dx == 0 && dy == 0)
            {
                // An identity cache resets the canvas matrix instead of building one.
                Canvas.ResetMatrix();
                return;
            }

            // Matlab row->column order:
            var matrix = new SKMatrix((float)m11, (float)m21, (float)dx,
                                      (float)m12, (float)m22, (float)dy,
                                      0, 0, 1);
            // SKMatrix takes rows (scaleX, skewX, transX, skewY, scaleY, transY), so x' = M11·x +
            // M21·y + Dx, the same layout Transform uses.
            Canvas.SetMatrix(matrix);
        }

        /// <inheritdoc />
        public GradientRef CreateLinearGradient(Brush b, double w, double h, double x0, double y0, double x1, double y1)
        {
            // Reuses the gradient built earlier for this brush and size; the start and end points
            // are not part of the key.
            if (ConstructedGradients.TryGetValue((b, w, h), out GradientRef grad) && grad.Width == w && grad.Height == h)
                return grad;

            // Brushes whose paint is not linear get a default reference and nothing is cached.
            if (b.Paint is not LinearGradientPaint pt)
                return default; // invalid gradient brush

            var offsets = pt.ColorStops;
            // Colours and stops come from the same dictionary's Values and Keys, whose enumeration
            // orders match, so each colour pairs with its offset.
            var colors = offsets.Values.Select(s => PlatformConverters.StringToColor(s)).ToArray();
            var stops = offsets.Keys.ToArray();

            // Clamp extends the end colours beyond the first and last stops.
            var shader = SKShader.CreateLinearGradient(new((float)x0, (float)y0), new((float)x1, (float)y1), colors, stops, SKShaderTileMode.Clamp);
            _GradientArr.Add(new() { Shader = shader });
            // The UID is the index just added to _GradientArr, which SetGradientFill and
            // SetGradientStroke use for lookup.
            grad = new GradientRef(_GradientIdx++, w, h);
            ConstructedGradients[(b, w, h)] = grad;
            return grad;
        }

        /// <inheritdoc />
        public GradientRef CreateRadialGradient(Brush b, double w, double h, double x0, double y0, double r0, double x1, double y1, double r1)
        {
            // Same cache rule as the linear case.
            if (ConstructedGradients.TryGetValue((b, w, h), out var grad) && grad.Width == w && grad.Height == h)
                return grad;

            if (b.Paint is not RadialGradientPaint pt)
                return default; // invalid gradient

            var offsets = pt.ColorStops;
            var colors = offsets.Values.Select(s => PlatformConverters.StringToColor(s)).ToArray();
            var stops = offsets.Keys.ToArray();

            // A two-point conical gradient runs between the circles (x0, y0, r0) and (x1, y1, r1).
            var shader = SKShader.CreateTwoPointConicalGradient(new((float)x0, (float)y0), (float)r0, new((float)x1, (float)y1), (float)r1, colors, stops, SKShaderTileMode.Clamp);
            _GradientArr.Add(new() { Shader = shader });
            grad = new GradientRef(_GradientIdx++, w, h);
            ConstructedGradients[(b, w, h)] = grad;
            return grad;
        }

        /// <inheritdoc />
        public void AddColorStops(GradientRef grad, IDictionary<float, string> stops)
        {
            // method is intentionally empty
        }

        /// <inheritdoc />
        public void SetGradientFill(GradientRef grad)
        {
            // _FillStyle holds the reference's string form instead of a colour.
            _FillStyle = grad.ToString();
            if (_CurrentFill != null && !_GradientArr.Contains(_CurrentFill))
                _CurrentFill.Dispose();
            // The cached paint itself becomes the fill, so later changes to the fill paint act on
            // the cached gradient.
            _CurrentFill = _GradientArr[grad.UID];
        }

        /// <inheritdoc />
        public void SetGradientStroke(GradientRef grad)
        {
            _StrokeStyle = grad.ToString();
            if (_CurrentStroke != null && !_GradientArr.Contains(_CurrentStroke))
                _CurrentStroke.Dispose();
            // The cached paint itself is switched to stroke style and receives later pen and dash
            // settings.
            _CurrentStroke = _GradientArr[grad.UID];
            _CurrentStroke.IsStroke = true;
            ResetCurrentPen();
        }

        /// <summary>
        /// Sets or clears a drop shadow on the paint about to draw; shadows off or no shadow colour
        /// clear any filter left by an earlier call.
        /// </summary>
        private void MaybeShadow(bool fill)
        {
            if (!HasShadowsOn || _ShadowColor == null)
            {
                if (fill) _CurrentFill.ImageFilter = null;
                else _CurrentStroke.ImageFilter = null;
                return;
            }
            if (fill)
            {
                // The drop shadow is set on the paint and is cleared from it when shadows are off.
                // The offsets are divided by the document scale, while the blur is not.
                _CurrentFill.ImageFilter = SKImageFilter.CreateDropShadow(_ShadowOffsetX / _DocumentScale, _ShadowOffsetY / _DocumentScale, _ShadowBlur, _ShadowBlur, PlatformConverters.StringToColor(_ShadowColor));
            }
            else
            {
                // Same filter for strokes; with offset 4 and document scale 2 the shadow shifts 2
                // units.
                _CurrentStroke.ImageFilter = SKImageFilter.CreateDropShadow(_ShadowOffsetX / _DocumentScale, _ShadowOffsetY / _DocumentScale, _ShadowBlur, _ShadowBlur, PlatformConverters.StringToColor(_ShadowColor));
            }
        }

        /// <summary>
        /// False until ShadowsOn, so shadows start disabled.
        /// </summary>
        private bool HasShadowsOn;

        /// <inheritdoc />
        public void ShadowsOff()
        {
            HasShadowsOn = false;
        }

        /// <inheritdoc />
        public void ShadowsOn(double documentScale)
        {
            HasShadowsOn = true;
            // The parameterless ShadowsOn keeps whatever scale was set last.
            _DocumentScale = (float)documentScale;
        }

        /// <inheritdoc />
        public void ShadowsOn()
        {
            HasShadowsOn = true;
        }

        /// <inheritdoc />
        public void ShadowsSet(float offsetX, float offsetY, float shadowBlur)
        {
            // Goes through the property setters, which skip unchanged values.
            ShadowOffsetX = offsetX;
            ShadowOffsetY = offsetY;
            ShadowBlur = shadowBlur;
        }

        /// <summary>
        /// Remembers the active dash so EnableDash can skip rebuilding an identical one.
        /// </summary>
        float[] _DashIntervals;
        float _DashPhase;
        /// <inheritdoc />
        public void DisableDash()
        {
            // Removes the dash only when one is active.
            if (_DashIntervals != null) SetStrokeDash(null, 0, 1);
        }

        public void EnableDash(float[] segments, float strokeDashOffset, float strokeWidth)
        {
            strokeWidth = strokeWidth == 0 ? 1 : strokeWidth;
            // Null segments leave the current dash as it is; an equal pattern with the same phase
            // changes nothing.
            if (segments != null && (_DashIntervals == null || !segments.SequenceEqual(_DashIntervals) || strokeDashOffset != _DashPhase))
            {
                SetStrokeDash(segments, strokeDashOffset, strokeWidth);
            }
        }

        private void SetStrokeDash(float[] segments, float strokeDashOffset, float strokeWidth)
        {
            if (segments == null)
            {
                // Remove dash pattern
                _CurrentStroke.PathEffect = null;
            }
            else
            {
                // The dash effect is built from the segment lengths and the offset.
                var effect = SKPathEffect.CreateDash(segments, strokeDashOffset);
                _CurrentStroke.PathEffect = effect;
            }

            // Stores the array reference; later checks compare its contents with SequenceEqual.
            _DashIntervals = segments;
            _DashPhase = strokeDashOffset;
        }

        /// <inheritdoc />
        public void DrawSnapshot(SKPicture pic)
        {
            // The picture is drawn under the current canvas matrix and clip, with medium
            // filtering.
            using var p = new SKPaint() { FilterQuality = SKFilterQuality.Medium };
            Canvas.DrawPicture(pic, p);
        }

        /// <inheritdoc />
        public static Size MeasureText(string str, Font font)
        {
            // Width is the advance from a paint built on the font's SKFont.
            using var p = new SKPaint(font.SkFont) { IsAntialias = true };
            var m = font.SkFont.Metrics;
            var w = p.MeasureText(str);
            // Ascent is negative, so the height spans the full line; Ascent -12 and Descent 3 give
            // 15.
            var h = m.Descent - m.Ascent;
            return new Size(w, h);
        }
    }
}
