using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Northwoods.Go
{
    /// <summary>
    /// The shared cache and loader of the images that <see cref="Picture"/>s show, reached through
    /// the static Diagram._ImageManager.
    /// </summary>
    /// <remarks>
    /// Each source string is loaded once into an <see cref="ImageElement"/> that all pictures with
    /// that source share. A source may be a file path, absolute or relative to the current
    /// directory or to the application's folder, or an "avares://" asset URI.
    /// SVG sources become an SVG picture, other sources are decoded as bitmaps.
    /// </remarks>
    internal class ImageManager
    {
        /// <summary>
        /// The loaded or loading images, keyed by their source string.
        /// Picture.ClearCache locks this map while it removes entries.
        /// </summary>
        public Dictionary<string, ImageElement> PictureMap { get; } = new Dictionary<string, ImageElement>();

        /// <summary>
        /// Loads the image for the given source into the given element.
        /// </summary>
        /// <remarks>
        /// Loading happens at once. Afterwards the element is complete: on success it is also
        /// loaded and can be drawn, and on failure it keeps the error, which Picture passes to its
        /// ErrorFunction.
        /// </remarks>
        /// <param name="uri">the source string of a Picture</param>
        /// <param name="img">the element, made for this source, to fill in</param>
        public void GetImageForURI(string uri, ImageElement img)
        {
            try
            {
                byte[] data = ReadSource(uri);
                if (IsSvg(uri, data))
                {
                    var svg = new SkiaSharp.Extended.Svg.SKSvg();
                    using (var ms = new MemoryStream(data))
                    {
                        svg.Load(ms);
                    }
                    var pic = svg.Picture;
                    if (pic == null) throw new InvalidDataException("Unable to read the SVG image: " + uri);
                    // The picture's cull rectangle is the SVG's own size, which DrawSvg scales
                    // from.
                    img.Svg = svg;
                    img.Width = pic.CullRect.Width;
                    img.Height = pic.CullRect.Height;
                }
                else
                {
                    var image = SkiaSharp.SKImage.FromEncodedData(data);
                    if (image == null) throw new InvalidDataException("Unable to decode the image: " + uri);
                    img.Image = image;
                    img.Width = image.Width;
                    img.Height = image.Height;
                }
            }
            catch (Exception ex)
            {
                if (Diagram.Debug) Trace.Warn("Unable to load the image " + uri + ": " + ex.Message);
                // An error still completes the element, so pictures attached later get the saved
                // error through the Picture.Element setter; it is never drawn.
                img.IsComplete = true;
                Picture.ImageError(img, ex);
                return;
            }
            // Saved first, because ImageLoaded only saves the event while notifying diagrams,
            // and a new element has none waiting yet; pictures replay this saved event.
            const string loaded = "loaded";
            img._SavedSuccessEvent ??= loaded;
            Picture.ImageLoaded(img, loaded);
        }

        /// <summary>
        /// Reads all the bytes of a source.
        /// </summary>
        private static byte[] ReadSource(string uri)
        {
            if (uri.StartsWith("avares://", StringComparison.OrdinalIgnoreCase))
                return ReadAsset(new Uri(uri));

            var path = uri;
            if (uri.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                path = new Uri(uri).LocalPath;
            if (File.Exists(path))
                return File.ReadAllBytes(path);
            if (!Path.IsPathRooted(path))
            {
                // A relative name is also looked for beside the application, and then among the
                // Avalonia assets of the entry assembly, as Font does for font files.
                var local = Path.Combine(AppContext.BaseDirectory, path);
                if (File.Exists(local))
                    return File.ReadAllBytes(local);
                var asmName = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name;
                if (asmName != null)
                {
                    try
                    {
                        return ReadAsset(new Uri($"avares://{asmName}/{path.TrimStart('/')}"));
                    }
                    catch (Exception)
                    {
                        // fall through to report the missing file
                    }
                }
            }
            throw new FileNotFoundException("Image source not found: " + uri, uri);
        }

        private static byte[] ReadAsset(Uri uri)
        {
            using var stream = global::Avalonia.Platform.AssetLoader.Open(uri);
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// A source is SVG if its name ends in ".svg", or if its content is XML text rather than
        /// an encoded bitmap.
        /// </summary>
        private static bool IsSvg(string uri, byte[] data)
        {
            var name = uri;
            var q = name.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) name = name.Substring(0, q);
            if (name.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) return true;
            // look at the start of the content, after any byte order mark and white space
            var head = Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 1024)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            return head.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) ||
                   (head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) && head.IndexOf("<svg", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
