using System.Collections.Generic;
using SkiaSharp;

namespace Northwoods.Go
{
	/// <summary>
	/// A canvas-style drawing context that diagrams and their elements draw into.
	/// </summary>
	/// <remarks>
	/// Colors are given as color strings, and the current transform, fill, stroke, font and shadow
	/// settings are kept as state, as with an HTML canvas 2D context.
	/// </remarks>
	internal interface IDrawingContext
	{
		#region State

		/// <summary>Gets the width of the drawing surface in pixels.</summary>
		int Width { get; }
		/// <summary>Gets the height of the drawing surface in pixels.</summary>
		int Height { get; }
		/// <summary>Gets the gradients already built, keyed by brush and size.</summary>
		Dictionary<(Brush, double, double), GradientRef> ConstructedGradients { get; }
		/// <summary>Gets or sets whether fill calls clip to the current path instead of filling it.</summary>
		bool ClipInsteadOfFill { get; set; }
		/// <summary>Gets or sets the opacity applied to everything drawn, from 0 to 1.</summary>
		double GlobalAlpha { get; set; }
		/// <summary>Sets whether scaled images are drawn smoothly.</summary>
		bool ImageSmoothingEnabled { set; }
		/// <summary>Gets or sets the fill color string.</summary>
		string FillStyle { get; set; }
		/// <summary>Gets or sets the stroke color string.</summary>
		string StrokeStyle { get; set; }
		/// <summary>Gets or sets the font for text.</summary>
		Font Font { get; set; }
		/// <summary>Gets or sets the alignment of text.</summary>
		TextAlign TextAlign { get; set; }
		/// <summary>Gets or sets the stroke width.</summary>
		double LineWidth { get; set; }
		/// <summary>Gets or sets how the ends of lines are drawn.</summary>
		LineCap LineCap { get; set; }
		/// <summary>Gets or sets how the corners of lines are drawn.</summary>
		LineJoin LineJoin { get; set; }
		/// <summary>Gets or sets the limit of mitered corners.</summary>
		double MiterLimit { get; set; }
		/// <summary>Gets or sets the blur of shadows.</summary>
		float ShadowBlur { get; set; }
		/// <summary>Gets or sets the color string of shadows.</summary>
		string ShadowColor { get; set; }
		/// <summary>Gets or sets the horizontal offset of shadows.</summary>
		float ShadowOffsetX { get; set; }
		/// <summary>Gets or sets the vertical offset of shadows.</summary>
		float ShadowOffsetY { get; set; }

		#endregion State

		#region Frame and path

		/// <summary>Starts drawing a frame.</summary>
		void BeginDraw();
		/// <summary>Ends drawing a frame.</summary>
		void EndDraw();
		/// <summary>Clips to the current path.</summary>
		void Clip();
		/// <summary>Fills the current path.</summary>
		void Fill();
		/// <summary>Fills the current path for an area background.</summary>
		void FillContext(Brush areaBackground);
		/// <summary>Fills a rectangle.</summary>
		void FillRect(double x, double y, double width, double height);
		/// <summary>Fills a rectangle.</summary>
		void FillRect(float x, float y, float width, float height);
		/// <summary>Draws a line of text.</summary>
		void FillText(string text, double x, double y, double baselineY, double? maxWidth = null);
		/// <summary>Draws a line of text.</summary>
		void FillText(string text, float x, float y, float baselineY, float? maxWidth = null);
		/// <summary>Strokes the current path.</summary>
		void Stroke();
		/// <summary>Strokes the current path for an element.</summary>
		void StrokeContext();
		/// <summary>Starts a new path.</summary>
		void BeginPath();
		/// <summary>Closes the current sub-path.</summary>
		void ClosePath();
		/// <summary>Adds a circular arc to the path.</summary>
		void Arc(double x, double y, double radius, double startAngle, double endAngle, bool anticlockwise = false, double lastx = 0, double lasty = 0);
		/// <summary>Adds a cubic Bezier curve to the path.</summary>
		void BezierCurveTo(double cp1X, double cp1Y, double cp2X, double cp2Y, double x, double y);
		/// <summary>Adds a straight line to the path.</summary>
		void LineTo(double x, double y);
		/// <summary>Starts a new sub-path at a point.</summary>
		void MoveTo(double x, double y);
		/// <summary>Adds a quadratic Bezier curve to the path.</summary>
		void QuadraticCurveTo(double cpx, double cpy, double x, double y);
		/// <summary>Adds a rectangle to the path.</summary>
		void Rect(double x, double y, double width, double height);

		#endregion Frame and path

		#region Images and state

		/// <summary>Draws a part of an image into a rectangle.</summary>
		void DrawImage(ImageElement pictureElement, double sx, double sy, double? sw, double? sh, double? dx, double? dy, double? dw, double? dh);
		/// <summary>Draws a part of an SVG image into a rectangle.</summary>
		void DrawSvg(ImageElement pictureElement, double sx, double sy, double? sw, double? sh, double? dx, double? dy, double? dw, double? dh);
		/// <summary>Draws a recorded picture.</summary>
		void DrawSnapshot(SKPicture pic);
		/// <summary>Resets the cached fill and stroke state, and the font too when asked.</summary>
		void ClearContextCache(bool clearFont = false);
		/// <summary>Clears the drawing surface.</summary>
		void ClearRect(double x, double y, double width, double height);
		/// <summary>Saves the drawing state.</summary>
		void Save();
		/// <summary>Restores the last saved drawing state.</summary>
		void Restore();
		/// <summary>Resizes the drawing surface; returns whether its pixel size changed.</summary>
		bool Resize(double pixelWidth, double pixelHeight, double width, double height);

		#endregion Images and state

		#region Transforms

		/// <summary>Rotates the current transform by an angle in degrees.</summary>
		void Rotate(double angle);
		/// <summary>Scales the current transform.</summary>
		void Scale(double x, double y);
		/// <summary>Translates the current transform.</summary>
		void Translate(double x, double y);
		/// <summary>Replaces the current transform.</summary>
		void SetTransform(double m11, double m12, double m21, double m22, double dx, double dy);
		/// <summary>Multiplies the current transform.</summary>
		void Transform(double m11, double m12, double m21, double m22, double dx, double dy);
		/// <summary>Applies the pending transform to the drawing surface.</summary>
		void CommitTransform();

		#endregion Transforms

		#region Gradients

		/// <summary>Creates a linear gradient for a brush at a size.</summary>
		GradientRef CreateLinearGradient(Brush b, double w, double h, double x0, double y0, double x1, double y1);
		/// <summary>Creates a radial gradient for a brush at a size.</summary>
		GradientRef CreateRadialGradient(Brush b, double w, double h, double x0, double y0, double r0, double x1, double y1, double r1);
		/// <summary>Adds color stops to a gradient.</summary>
		void AddColorStops(GradientRef grad, IDictionary<float, string> stops);
		/// <summary>Fills with a gradient.</summary>
		void SetGradientFill(GradientRef grad);
		/// <summary>Strokes with a gradient.</summary>
		void SetGradientStroke(GradientRef grad);

		#endregion Gradients

		#region Shadows and dashes

		/// <summary>Turns shadows off.</summary>
		void ShadowsOff();
		/// <summary>Turns shadows on.</summary>
		void ShadowsOn();
		/// <summary>Turns shadows on, scaled for the document scale.</summary>
		void ShadowsOn(double documentScale);
		/// <summary>Sets the shadow offset and blur.</summary>
		void ShadowsSet(float offsetX, float offsetY, float shadowBlur);
		/// <summary>Draws solid strokes.</summary>
		void DisableDash();
		/// <summary>Draws dashed strokes.</summary>
		void EnableDash(float[] segments, float strokeDashOffset, float strokeWidth);

		#endregion Shadows and dashes
	}

	/// <summary>
	/// Measures text for <see cref="TextBlock"/>s.
	/// </summary>
	internal interface ITextInfo
	{
		/// <summary>Sets the font used by <see cref="MeasureText"/>.</summary>
		void SetFont(Font font);
		/// <summary>Measures a single line of text in the current font.</summary>
		Size MeasureText(string str);
	}

	/// <summary>
	/// A drawing surface that a diagram renders to.
	/// </summary>
	internal interface IDrawingSurface
	{
	}
}
