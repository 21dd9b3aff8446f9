using Avalonia.Controls;
using Avalonia.Media;
using SkiaSharp;

namespace Northwoods.Go
{
  // Input Parameter for GetRenderBounds/GetImageData functions
  /// <summary>
  /// This class describes the arguments to the <see cref="Diagram.GetImageData"/> and
  /// <see cref="Diagram.GetRenderBounds"/> methods.
  /// </summary>
  ///
  /// <example>
  /// JavaScript:
  /// Render a diagram to a new HTMLCanvasElement at a scale of 1/10 with a new size of 400x400.
  /// <code>
  /// var renderCanvas = myDiagram.makeImage({ scale: 0.1, size: new go.Size(400, 400) } as any);
  /// </code>
  /// Get the smallest bounds that contain all of the parts of the diagram.
  /// <code>
  /// var rect = myDiagram.computePartsBounds(myDiagram.parts);
  /// </code>
  /// Now add 10 pixels to each side of the smallest rectangle containing all parts, and align it to the grid.
  /// <code>
  /// rect.grow(10).alignToGrid(CornerFlags.All, myDiagram.grid);
  /// </code>
  /// Create a <see cref="ImageDataProperties"/> with the <see cref="Diagram"/>'s background,
  /// the new bounds, and the grid snapping visibility.
  /// <code>
  /// var imageData: ImageDataProperties = { position: rect.position, size: rect.size, background: myDiagram.background, showGrid: myDiagram.grid?.visible, padding: 0.5 };
  /// image.src = myDiagram.makeImage(imageData as any).toDataURL();
  /// </code>
  /// </example>
  public class ImageDataProperties
  {
    /// <summary>
    /// Gets or sets the optional explicit size for the bitmap, in device independent pixels.
    /// </summary>
    public Size? Size { get; set; }

    /// <summary>
    /// Gets or sets the optional scale factor to use.
    /// </summary>
    /// <remarks>
    /// The value of a specified <see cref="Size"/> property takes precedence over this value.
    /// If no size and no scale are given, the scale defaults to 1.
    /// </remarks>
    public double? Scale { get; set; }

    /// <summary>
    /// Gets or sets the optional maximum bitmap size, in device independent pixels,
    /// that constrains <see cref="Size"/> and <see cref="Scale"/>.
    /// </summary>
    /// <remarks>
    /// By default, this is undefined, allowing totally unconstrained render bitmaps.
    /// Whether or not you specify a size, the bitmap will preserve the render's aspect ratio.
    /// </remarks>
    public Size? MaxSize { get; set; }

    /// <summary>
    /// Gets or sets the optional upper-left corner of the rectangle to be drawn.
    /// </summary>
    /// <remarks>
    /// By default, Diagram.ComputePartsBounds is called to determine the rectangle of all known parts.
    /// </remarks>
    public Point? Position { get; set; }

    /// <summary>
    /// Gets or sets an optional collection of nodes to render,
    /// defaulting to all of the <see cref="Diagram"/>'s nodes.
    /// </summary>
    public IEnumerable<Part>? Parts { get; set; }

    /// <summary>
    /// Gets or sets a string color value to use as the transparent background,
    /// defaulting to being fully transparent.
    /// </summary>
    public string? Background { get; set; }

    /// <summary>
    /// Gets or sets an optional value that determines whether temporary objects
    /// should be rendered as part of the diagram - false by default.
    /// </summary>
    /// <remarks>
    /// Temporary layers include the Diagram's <see cref="Diagram.ToolManager"/>'s
    /// <see cref="ToolManager.TemporaryObjects"/> and, if present,
    /// SVGDIAGRAMELEMENT.Diagram.Grid's GraphObject.Layer.TemporaryParts layer.
    /// Those temporary layers' should almost certainly never be drawn on the background.
    /// </remarks>
    public bool ShowTemporary { get; set; } = false;

    /// <summary>
    /// Gets or sets an optional button to temporarily show the grid visibility.
    /// </summary>
    public bool? ShowGrid { get; set; } = null;

    // Marker margins to add to the Parts bounds
    /// <summary>
    /// Gets or sets the optional numbers to indicate extra padding around the content,
    /// defaulting to 1.
    /// </summary>
    public Margin Padding { get; set; } = new Margin(1);
  } // end ImageDataProperties
}
