#pragma warning disable CS0618 // Type or member is obsolete

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Input;

namespace Northwoods.Go
{
    /// <summary>
    /// This GraphObject kind is used to show Images (pictures) in the diagram.
    /// </summary>
    /// <remarks>
    /// You can control whether the desired size should be the natural size of the image
    /// by setting the <see cref="GraphObject.DesiredSize"/>
    /// or the <see cref="GraphObject.Stretch"/> to <see cref="GoDiagram.Stretch.None"/>.
    /// You can control how an image is oriented within its natural bounds by
    /// setting the <see cref="GraphObject.Angle"/> and/or the <see cref="Flip"/>.
    /// You can limit the image to be within a sub-rectangle or to be stretched within the natural bounds
    /// by setting <see cref="SourceRect"/>, <see cref="ImageStretch"/>, and/or <see cref="ImageAlignment"/>.
    /// <para>
    /// You can also take advantage of model data binding to get the image source string from the model data.
    /// If the image source is recomputed by a data binding conversion function when the model data changes,
    /// you should set the picture's <see cref="Element"/> property to null to force a recomputation of the actual image.
    /// </para>
    /// <para>
    /// The natural bounds or natural size of a <see cref="Picture"/> depends on three things:
    /// <list type="bullet">
    /// <item>
    /// whether the image's <see cref="Source"/> has been loaded (otherwise the natural size is essentially zero and
    /// will be adjusted when the image gets loaded)
    /// </item>
    /// <item>
    /// the <see cref="SourceRect"/>, which specifies a sub-rectangle of the image's natural size.
    /// By default the SourceRect is `NaN, NaN, NaN, NaN`, which is a shorthand for &lt;tt&gt;0, 0, Width, Height&lt;/tt&gt; and means the entire image (not necessarily full pixel size).
    /// </item>
    /// <item>
    /// the <see cref="Stretch"/>,
    /// which may specify an explicit size with at least one of its width and height being a real number.
    /// If both are real numbers, such as 48 by 48, the natural size of the picture is that size, regardless of the <see cref="Source"/> or <see cref="ImageStretch"/>.
    /// </item>
    /// </list>
    /// </para>
    /// <para>
    /// Here are some examples to explain the various combinations of option values (see the
    /// <a href="../../extensions/Pictures.html">Pictures</a> extension sample):
    /// </para>
    /// <para>
    /// `picture.Stretch = GoDiagram.Stretch.None;` This causes the picture to be as large as the image, given whatever <see cref="GoDiagram.SourceRect"/> may also be defined.
    /// </para>
    /// <para>
    /// `picture.Stretch = GoDiagram.Stretch.None; picture.Angle = 90;` This makes the picture rotated 90 degrees.
    /// </para>
    /// <para>
    /// `picture.DesiredSize = new Size(100, 50);` This makes the picture be 100 units wide and 50 units high,
    /// resizing whatever the image source it to fit into those bounds.  The image will be distorted if the aspect ratio is not the same.
    /// You can change how an image is stretched within its natural bounds by using the <see cref="ImageStretch"/>.
    /// </para>
    /// <para>
    /// `picture.DesiredSize = new Size(double.NaN, 50);` This makes the picture be 50 units high
    /// and whatever its natural width would be at that height given the `ImageStretch` or the <see cref="SourceRect"/> property.
    /// This combination of values makes all "reference" images have the same height based on the image's aspect ratio.
    /// </para>
    /// <para>
    /// `picture.DesiredSize = new Size(50, double.NaN);` This makes the picture be 50 units wide
    /// and whatever its natural height would be at that width given the `ImageStretch` or the <see cref="SourceRect"/> property.
    /// This combination of values makes all "reference" images have the same width based on the image's aspect ratio.
    /// </para>
    /// </remarks>
    public class Picture : GraphObject
    {
        private ImageElement _Element;

        private Action<Picture, object> _ErrorFunction = null;

        private Action<Picture, object> _SuccessFunction = null;

        private string _Source = "";
        /// <summary>
        /// This specifies the area of the image to display, in image coordinates, where the width and height default to the element's width and height.
        /// </summary>
        private Rect _SourceRect = Rect.NoRect;

        private ImageStretch _ImageStretch = ImageStretch.Fill;

        private Spot _ImageAlignment = Spot.Center;

        private Flip _Flip;

        private bool _FirstError = true;

        internal bool _Loaded;

        /// <summary>
        /// Constructs a Picture with no source and with no stub.
        /// </summary>
        public Picture()
        {
            
        }

        /// <summary>
        /// Constructs a Picture with an optional source and with no stub.
        /// </summary>
        /// <param name="src">Image source</param>
        public Picture(string src) : this()
        {
            this.Source = src;
        }

        [Undocumented]
        protected override void CloneProtected(GraphObject c)
        {
            base.CloneProtected(c);
            Picture? p = (Picture)c;
        }

        [Undocumented]
        public override string ToString()
        {
            return "Picture(" + this.Source + ")#" + this.GetHashCode();
        }

        [Undocumented]
        public static void ClearCache(string source = "")
        {
            var mgr = Diagram._ImageManager;
            if (mgr == null) 
                return;

            var map = mgr.PictureMap;
            // The shared map is locked, so clearing it cannot run at the same time as other code
            // that locks this map.
            lock (map)
            {
                // An empty source clears the whole cache, and any other string removes only that
                // entry. An unknown string does nothing.
                if (source != "")
                {
                    ImageElement? existing;
                    if (Diagram._ImageManager.PictureMap.TryGetValue(source, out existing))
                    {
                        map.Remove(source);
                        return;
                    }
                }
                else
                {
                    map.Clear();
                }
            }
        }

        internal void CheckLoadStatus()
        {
            var elt = _Element;
            if (elt == null) 
                return;

            // A picture whose image has already loaded is queued for invalidation in its diagram.
            // This does nothing when the picture has no diagram.
            if (elt.IsLoaded && this.Diagram != null)
            {
                this.Diagram._PicturesToInvalidate.Add(this);
            }
        }

        /// <summary>
        /// Gets or sets the cached image that was created from the Source.
        /// </summary>
        /// <remarks>
        /// After a diagram has first been created
        /// this property is null. Afterwards, if the <see cref="Source"/> was set to a new string,
        /// this might has a null value until after the source has been loaded,
        /// and the natural size of the Picture could be 0 x 0.
        /// </remarks>
        /// <value>
        /// The default value is null.
        /// </value>
        public ImageElement Element
        {
            get
            {
                return this._Element!;
            }

            set
            {
                var old = _Element;
                if (old != value)
                {
                    // The picture is removed from the diagram's registry for the old image before
                    // it is registered for the new one, so it is never listed under both.
                    this.Diagram?.ForgetPicture(this);
                    this._Element = value;
                    if (value != null)
                    {
                        this.Diagram?.RememberPicture(this);
                        if (value.IsComplete)
                        {
                            // A shared image that is already complete replays its saved outcome,
                            // so a picture attached after the load still gets its error or success
                            // callback.
                            if (value._SavedErrorEvent != null)
                            {
                                if (_ErrorFunction != null) 
                                    _ErrorFunction(this, value._SavedErrorEvent);
                            }
                            if (value.IsLoaded && value._SavedErrorEvent == null)
                            {
                                if (_SuccessFunction != null) 
                                    _SuccessFunction(this, value._SavedSuccessEvent);
                            }
                            // IsLoaded is set even after an error, so a complete image counts as
                            // loaded from here on.
                            value.IsLoaded = true;
                            if (!this.DesiredSize.IsReal()) 
                            {
                                InvalidMeasure = false;
                                // InvalidMeasure is set to false first so that InvalidateMeasure
                                // does not skip the request. Without this, a picture with a NaN
                                // desired size is never measured again once its image is already
                                // complete.
                                InvalidateMeasure();  // without this, NaN,NaN is never measured
                            }
                        }
                        else
                        {
                            var img = value;
                            // The load events are attached only once for each shared image,
                            // however many pictures use it.
                            if (!img._AttachedEvents) 
                            { 
                                img.AttachEvents();
                                img._AttachedEvents = true;
                            }
                        }
                    }

                    this.RaiseChanged(nameof(Element), old, value);
                    InvalidateDraw();
                }
            }
        }

        private void _TestCors()
        {
        }

        /// <summary>
        /// Sets or gets where the image for this Picture (in the `Element` property) comes from.
        /// </summary>
        /// <remarks>
        /// The natural size of the Picture is affected by <see cref="SourceRect"/>.  When setting this property,
        /// <see cref="Element"/> also gets updated.
        /// </remarks>
        /// <value>
        /// The default value is an empty string.
        /// </value>
        public string Source
        {
            get
            {
                return this._Source;
            }
            set
            {
                var old = _Source;
                if (old != value)
                {
                    this._Source = value;
                    this.SetPictureElementFromSource(this.Diagram, value);
                    this.InvalidateMeasure();
                    this.InvalidateDraw();
                    this.RaiseChanged(nameof(Source), old, value);
                }
            }
       }

        internal void SetPictureElementFromSource(Diagram? diagram, string uri)
        {
            // An empty source keeps the current Element, so clearing Source does not clear
            // Element.
            if (uri == "") 
                return;

            // see if this image has been loaded already before
            var mgr = Diagram._ImageManager!;
            ImageElement? img;
            // Images are cached by their source string and shared between pictures. Only the first
            // request for a string creates and loads an ImageElement; later requests reuse it,
            // loaded or not.
            if (!mgr.PictureMap.TryGetValue(uri, out img))
            {
                // remember picture by uri for future sharing
                img = new ImageElement(uri);
                // The element is put in the map before loading starts, so a request for the same
                // string made during the load reuses it and no second load begins.
                mgr.PictureMap[uri] = img;

                // this also sets IsComplete and IsLoaded
                mgr.GetImageForURI(uri, img);
            }

            this.Element = img;
        }

        internal static void ImageLoaded(ImageElement img, object e)
        {
            img.IsLoaded = true;
            img.IsComplete = true;
            img._CannotDraw = false;
            img._SavedErrorEvent = null;
            if (img._Diagrams == null) 
                return;

            // Each diagram that waits on this image is redrawn, and every picture in it that uses
            // this source is queued to be invalidated and re-measured.
            foreach (var diag in img._Diagrams)
            {
                diag.InvalidateDraw();
                var src = img.Src;
                if (diag._PicturesMap.TryGetValue(src, out List<Picture>? list))
                {
                    if (list != null)
                    {
                        foreach (var pic in new List<Picture>(list))
                        {
                            diag._PicturesToInvalidate.Add(pic);
                            diag.RequestUpdate(); 
                            // Only the first success event is saved. Pictures attached later get
                            // that event replayed in the Element setter.
                            if (img._SavedSuccessEvent == null) 
                                img._SavedSuccessEvent = e;
                            if (pic._SuccessFunction != null) 
                                pic._SuccessFunction(pic, e);
                        }
                    }
                }
            }
            // Clearing the diagram list makes the notification a one-time event.
            img._Diagrams = null;
        }

        internal static void ImageError(ImageElement img, object e)
        {
            // The error is saved before the early return, so pictures attached later still get it
            // through the Element setter, and the element is never drawn.
            img._SavedErrorEvent = e;
            if (img._Diagrams == null) 
                return;

            foreach (var diag in img._Diagrams)
            {
                var src = img.Src;
                if (diag._PicturesMap.TryGetValue(src, out List<Picture>? list))
                {
                    if (list != null)
                    {
                        // The list is copied before the loop, so an error callback that changes
                        // the picture registry does not break the loop.
                        foreach (var pic in new List<Picture>(list))
                        {
                            if (pic.ErrorFunction != null) 
                                pic.ErrorFunction(pic, e);
                        }
                    }
                }
            }
            img._Diagrams = null;
        }

        /// <summary>
        /// This method reloads the image source and clears the ImageManager's picture map.
        /// </summary>
        public void ReloadSource()
        {
            if (this.Source == "") 
                return;
            // clear the cache of this image source
            ClearCache(this.Source);
            // then set the picture to be reloaded
            var src = this.Source;
            // The source is set to empty and then back, because setting the same string again does
            // nothing: the setter returns early when the value is unchanged.
            this.Source = "";
            this.Source = src;  // cause the source to be recalculated and imageSource to be reloaded (not using cache)
        }

        /// <summary>
        /// This method always invalidates the drawn image.
        /// </summary>
        public void Redraw()
        {
            this.InvalidateDraw();
        }

        /// <summary>
        /// This specifies the area of the image to display, in image coordinates, where the width and height default to the element's width and height.
        /// </summary>
        public Rect SourceRect
        {
            get
            {
                return this._SourceRect;
            }
            set
            {
                var old = this._SourceRect;
                if (!old.Equals(value))
                {
                    this._SourceRect = value;
                    this.InvalidateMeasure();
                    this.InvalidateDraw();
                    this.RaiseChanged(nameof(SourceRect), old, value);
                }
            }
        }

        /// <summary>
        /// Sets or gets how to fill unspecified space when the image is scaled with <see cref="SourceRect"/>.
        /// </summary>
        /// <remarks>
        /// The image's "natural bounds" are computed using the <see cref="SourceRect"/>, if that property has any real numbers within it's rectangle,
        /// otherwise by using the picture's stretch, desiredSize, etc.  If the image does not fill the natural bounds,
        /// these properties specify how to stretch the image within its natural bounds.
        /// </remarks>
        /// <value>
        /// The default value is <see cref="GoDiagram.ImageStretch.Fill"/>.
        /// </value>
        public ImageStretch ImageStretch
        {
            get
            {
                return this._ImageStretch;
            }
            set
            {
                var old = this._ImageStretch;
                if (old != value)
                {
                    this._ImageStretch = value;
                    this.InvalidateDraw();
                    this.RaiseChanged(nameof(ImageStretch), (object)old, (object)value);
                }
            }
        }

        /// <summary>
        /// Sets or gets how the image is flipped along either or both axes.
        /// </summary>
        /// <value>
        /// The default value is <see cref="GoDiagram.Flip.None"/>.
        /// </value>
        public Flip Flip
        {
            get
            {
                return this._Flip;
            }
            set
            {
                var old = this._Flip;
                if (old != value)
                {
                    this._Flip = value;
                    this.InvalidateDraw();
                    this.RaiseChanged(nameof(Flip), (object)old, (object)value);
                }
            }
        }

        /// <summary>
        /// Sets or gets where the image is positioned within its natural bounds when the image and natural bounds have different sizes.
        /// </summary>
        /// <remarks>
        /// The image's "natural bounds" are computed using the <see cref="SourceRect"/>, if that property has any real numbers within it's rectangle,
        /// otherwise by using the picture's stretch, desiredSize, etc.  If the image does not fill the natural bounds,
        /// these properties specify how to stretch the image within its natural bounds.
        /// </remarks>
        /// <value>
        /// The default value is <see cref="Spot.Center"/>.
        /// </value>
        public Spot ImageAlignment
        {
            get
            {
                return this._ImageAlignment;
            }
            set
            {
                var old = this._ImageAlignment;
                if (!old.Equals(value))
                {
                    this._ImageAlignment = value;
                    this.InvalidateDraw();
                    this.RaiseChanged(nameof(ImageAlignment), (object)old, (object)value);
                }
            }
        }

        /// <summary>
        /// Sets or gets the custom error handler called when image source fails to load an image from the <see cref="Source"/>.
        /// </summary>
        /// <value>
        /// The default value is null.
        /// </value>
        public Action<Picture, object> ErrorFunction
        {
            get
            {
                return this._ErrorFunction!;
            }
            set
            {
                var old = this._ErrorFunction;
                if (old != value)
                {
                    this._ErrorFunction = value;
                    this.RaiseChanged(nameof(ErrorFunction), old, value);
                }
            }
        }

        /// <summary>
        /// Sets or gets a custom function called when image source successfully loads an image from the <see cref="Picture.Source"/>.
        /// </summary>
        /// <value>
        /// The default value is null.
        /// </value>
        public Action<Picture, object> SuccessFunction
        {
            get
            {
                return this._SuccessFunction!;
            }
            set
            {
                var old = this._SuccessFunction;
                if (old != value)
                {
                    this._SuccessFunction = value;
                    this.RaiseChanged(nameof(SuccessFunction), old, value);
                }
            }
        }

        internal override void DrawProtected(IDrawingContext context, Diagram? diagram)
        {
            var imageSource = _Element;
            if (imageSource == null) 
                return;
            var src = imageSource.Src;
            if (imageSource._CannotDraw) 
                return;
            if (imageSource._SavedErrorEvent != null) 
                return;
            var bounds = this.NaturalBounds;
            double x = 0, y = 0, iw = imageSource.Width, ih = imageSource.Height;
            // A zero image width falls back to the laid-out bounds, so drawing can go ahead before
            // the natural size is known. If both are zero, the next check returns without drawing.
            if (iw == 0)
                iw = bounds.Width;
            if (ih == 0)
                ih = bounds.Height;
            if (iw == 0 || ih == 0)
                return;
            // A real SourceRect replaces both the crop origin and the crop size, in image
            // coordinates.
            if (this.SourceRect.IsReal())
            {
                x = _SourceRect.X;
                y = _SourceRect.Y;
                iw = this._SourceRect.Width;
                ih = this._SourceRect.Height;
            }

            var frameWidth = iw;
            var frameHeight = ih;
            var style = this._ImageStretch;
            var align = this._ImageAlignment;

            // apply stretch
            switch (style)
            {
                case ImageStretch.None:
                    // use all default values
                    if (!this.SourceRect.IsReal())
                    {
                        // ok to modify some values now
                        if (frameWidth >= bounds.Width)
                        {
                            // With no stretch, an image wider than the bounds is cropped, and the
                            // alignment picks which part shows. Example: frame 300, bounds 100,
                            // align.X 0.5 gives x = 300*0.5 - 100*0.5 = 100.
                            x = x + align.OffsetX + (frameWidth * align.X - (bounds.Width * align.X));
                        }
                        if (frameHeight >= bounds.Height)
                        {
                            y = y + align.OffsetY + (frameHeight * align.Y - (bounds.Height * align.Y));
                        }
                        // The source crop can never be larger than the bounds, because with no
                        // stretch one source pixel maps to one unit.
                        iw = Math.Min(bounds.Width, frameWidth);
                        ih = Math.Min(bounds.Height, frameHeight);
                    }
                    break;
                case ImageStretch.Fill:
                    frameWidth = bounds.Width;
                    frameHeight = bounds.Height;
                    break;
                case ImageStretch.Uniform:
                case ImageStretch.UniformToFill:
                    double scaleFactor = 0;
                    if (style == ImageStretch.Uniform)
                    {
                        // Uniform takes the smaller ratio so the whole image fits inside the
                        // bounds, leaving empty space on one axis. Example: image 200x100 in
                        // bounds 100x100 gives scale 0.5 and a 100x50 frame.
                        scaleFactor = Math.Min(bounds.Height / frameHeight, bounds.Width / frameWidth);
                        frameWidth *= scaleFactor;
                        frameHeight *= scaleFactor;
                    }
                    else if (style == ImageStretch.UniformToFill)
                    {
                        // UniformToFill takes the larger ratio so the image covers the bounds on
                        // both axes, and the overflow is cropped away below. Example: image
                        // 200x100 in bounds 100x100 gives scale 1 and a 200x100 frame.
                        scaleFactor = Math.Max(bounds.Height / frameHeight, bounds.Width / frameWidth);
                        frameWidth *= scaleFactor;
                        frameHeight *= scaleFactor;
                        if (frameWidth >= bounds.Width)
                        {
                            // Here x is a fraction of the frame, and multiplying by iw turns it
                            // into image pixels. Example: frame 200 wide, bounds 100, align.X 0.5,
                            // no offset: (200*0.5 - 100*0.5)/200 = 0.25, so with iw 400 the crop
                            // starts at x = 100.
                            x = (x + align.OffsetX + ((frameWidth * align.X - (bounds.Width * align.X)) / frameWidth)) * iw;
                        }
                        if (frameHeight >= bounds.Height)
                        {
                            y = (y + align.OffsetY + ((frameHeight * align.Y - (bounds.Height * align.Y)) / frameHeight)) * ih;
                        }
                        // modify the width and height of the image by the viewbox scale
                        iw = iw * (1 / (frameWidth / bounds.Width));
                        ih = ih * (1 / (frameHeight / bounds.Height));

                        // After cropping, the destination is exactly the bounds, so the view box
                        // offsets below stay zero for UniformToFill.
                        frameWidth = bounds.Width;
                        frameHeight = bounds.Height;
                    }
                    break;
            }

            var imageViewAreaWidth = iw * ih;
            // This uses the apparent on-screen scale, which includes the diagram zoom, rather than
            // the document scale alone.
            var scale = this.GetDocumentScale() * diagram!.Scale;
            // can't use DocScale here, since we want apparent size.
            var scaledFrameWidth = frameWidth * scale;
            var scaledFrameHeight = frameHeight * scale;
            var scaledFrameArea = scaledFrameWidth * scaledFrameHeight;
            var imagePercent = imageViewAreaWidth / scaledFrameArea;

            //compute view box offsets
            double viewBoxWidthOffset = 0;
            // The image is placed inside the bounds by the alignment only when the frame is
            // smaller than the bounds. Example: bounds 100, frame 50, align.X 0.5 gives an offset
            // of 25.
            if (frameWidth < bounds.Width)
            {
                viewBoxWidthOffset = (align.OffsetX + ((bounds.Width * align.X) - (frameWidth * align.X)));
            }
            double viewBoxHeightOffset = 0;
            if (frameHeight < bounds.Height)
            {
                viewBoxHeightOffset = align.OffsetY + ((bounds.Height * align.Y) - (frameHeight * align.Y));
            }
            // The flip translates by the drawn width or height before mirroring, so the mirrored
            // image lands back in the same box and not at negative coordinates.
            switch (this.Flip)
            {
                // modify elements prior to creating the viewbox
                case Flip.Horizontal:
                    context.Translate(Math.Min(bounds.Width, frameWidth), 0);
                    context.Scale(-1, 1);
                    break;
                case Flip.Vertical:
                    context.Translate(0, Math.Min(bounds.Height, frameHeight));
                    context.Scale(1, -1);
                    break;
                case Flip.Both:
                    context.Translate(Math.Min(bounds.Width, frameWidth), Math.Min(bounds.Height, frameHeight));
                    context.Scale(-1, -1);
                    break;
                case Flip.None:
                default:
                    break;
            }

            // The flip transform is committed before the image is drawn so that the draw call uses
            // it.
            context.CommitTransform();
            try // the Picture might not have a loaded image yet
            {
                context.DrawImage(imageSource, x, y, iw, ih, viewBoxWidthOffset, viewBoxHeightOffset, Math.Min(bounds.Width, frameWidth), Math.Min(bounds.Height, frameHeight));
            }
            catch (Exception ex)
            {
                // Only the first drawing failure is traced, so an image that keeps failing does
                // not flood the log on every redraw.
                if (_FirstError) 
                { 
                    Trace.Debug(ex.ToString()); _FirstError = false; 
                }
            }

            //undo the transforms, otherwise the selection adornment also flips and other images are affected
            switch (this.Flip)
            {
                case Flip.Horizontal:
                    context.Scale(-1, 1);
                    context.Translate(-Math.Min(bounds.Width, frameWidth), 0);
                    break;
                case Flip.Vertical:
                    context.Scale(1, -1);
                    context.Translate(0, -Math.Min(bounds.Height, frameHeight));
                    break;
                case Flip.Both:
                    context.Scale(-1, -1);
                    context.Translate(-Math.Min(bounds.Width, frameWidth), -Math.Min(bounds.Height, frameHeight));
                    break;
                case Flip.None:
                default:
                    break;
            }
        }

        /// <summary>
        /// This read-only property returns the bounds of the Picture before it gets transformed by <see cref="GraphObject.Angle"/>.
        /// </summary>
        public override Rect NaturalBounds
        {
            get
            {
                return this._NaturalBounds;
            }
        }

        private protected override void MeasureProtected(double width, double height, double minw = 0, double minh = 0)
        {
            Size desired = DesiredSize;
            var stretch = GetEffectiveStretch(true);
            var imageSource = this._Element;
            // _Loaded latches to true once the image completes, and it never goes back to false
            // here.
            if (!this._Loaded && imageSource != null && imageSource.IsComplete) 
                this._Loaded = true;

            // With no image yet, a missing desired size measures as zero instead of taking the
            // available space.
            if (imageSource == null)
            {
                if (!double.IsFinite(desired.Width)) 
                    width = 0;
                if (!double.IsFinite(desired.Height)) 
                    height = 0;
            }

            // determine default width if DesiredSize not set
            if (!double.IsFinite(desired.Width) && 
                stretch != Stretch.Fill && stretch != Stretch.Horizontal)
            {
                // If we don't have the native dimensions yet, check again on load event.
                if (imageSource != null && this._Loaded)
                {
                    width = this.SourceRect.IsReal() ? this._SourceRect.Width : imageSource.Width;
                }
            }
            else
            {
                // use existing width if DesiredSize not finite
                if (!double.IsFinite(width))
                {
                    width = this.SourceRect.IsReal() ? this._SourceRect.Width : (imageSource?.Width ?? 0); // report native width for now
                }
                // The min-size floor is dropped when the width is stretched or given explicitly.
                // MinSize is still applied below.
                minw = 0;  // absence of any width constraints implies MinSize=0 will always be satisfied
            }

            // determine default height if DesiredSize not set
            if (!double.IsFinite(desired.Height) && 
                stretch != Stretch.Fill && stretch != Stretch.Vertical)
            {
                // If we don't have the native dimensions yet, check again on load event.
                if (imageSource != null && this._Loaded)
                {
                    height = this.SourceRect.IsReal() ? this._SourceRect.Height : imageSource.Height;
                }
            }
            else
            {
                // use existing height if DesiredSize not finite
                if (!double.IsFinite(height))
                {
                    height = this.SourceRect.IsReal() ? this._SourceRect.Height : (imageSource?.Height ?? 0);  // report native height for now
                }
                minh = 0;  // absence of any height constraints implies MinSize=0 will always be satisfied
            }

            // always respect DesiredSize, if defined
            if (double.IsFinite(desired.Width)) 
                width = desired.Width;
            if (double.IsFinite(desired.Height)) 
                height = desired.Height;

            var max = this.MaxSize;
            var min = this.MinSize;
            minw = Math.Max(minw, min.Width);
            minh = Math.Max(minh, min.Height);
            width = Math.Min(max.Width, width);
            height = Math.Min(max.Height, height);
            width = Math.Max(minw, width);
            height = Math.Max(minh, height);

            // before the image element has loaded,
            // we can't use its Width and Height for calculations
            if (imageSource != null && !imageSource.IsComplete)
            {
                if (!double.IsFinite(width))
                {
                    width = 0;
                }
                if (!double.IsFinite(height))
                {
                    height = 0;
                }
            }

            // remember the scaled image's bounds
            this._NaturalBounds.Width = width;
            this._NaturalBounds.Height = height;

            // "stardardize" the whole measure data and update MeasureBounds and this.AngleBounds
            _MeasureRect(0, 0, width, height);
        }

        private protected override void ArrangeProtected(double fx, double fy, double fw, double fh)
        {
            CommonArrange(fx, fy, fw, fh);
        }

        #region Documented inherited methods

        [Undocumented]
        public new Picture Bind(params Models.Binding[] bindings) 
            => _Bind<Picture>(bindings);

        [Undocumented]
        public new Picture Bind(IEnumerable<Models.Binding> bindings)
            => this._Bind<Picture>(bindings);

        [Undocumented]
        public new Picture Bind(string prop, Models.TargetConversion? conv = null, Models.BackConversion? backconv = null) 
            => _Bind<Picture>(prop, prop, conv, backconv);
        [Undocumented]
        public new Picture Bind(string prop, Models.TargetConversion conv, Models.SimpleConversion backconv) 
            => _Bind<Picture>(prop, prop, conv, backconv);
        [Undocumented]
        public new Picture Bind(string prop, Models.SimpleConversion conv, Models.BackConversion? backconv = null) 
            => _Bind<Picture>(prop, prop, conv, backconv);
        [Undocumented]
        public new Picture Bind(string prop, Models.SimpleConversion conv, Models.SimpleConversion backconv) 
            => _Bind<Picture>(prop, prop, conv, backconv);

        [Undocumented]
        public new Picture BindTwoWay(string prop, Models.TargetConversion? conv = null, Models.BackConversion? backconv = null) 
            => this._BindTwoWay<Picture>(prop, prop, conv, backconv);
        [Undocumented]
        public new Picture BindTwoWay(string prop, Models.TargetConversion conv, Models.SimpleConversion backconv) 
            => this._BindTwoWay<Picture>(prop, prop, conv, backconv);
        [Undocumented]
        public new Picture BindTwoWay(string prop, Models.SimpleConversion conv, Models.BackConversion? backconv = null) 
            => this._BindTwoWay<Picture>(prop, prop, conv, backconv);
        [Undocumented]
        public new Picture BindTwoWay(string prop, Models.SimpleConversion conv, Models.SimpleConversion backconv) 
            => this._BindTwoWay<Picture>(prop, prop, conv, backconv);

        [Undocumented]
        public new Picture BindModel(string prop, Models.TargetConversion? conv = null, Models.BackConversion? backconv = null) 
            => this._BindModel<Picture>(prop, prop, conv, backconv);
        [Undocumented]
        public new Picture BindModel(string prop, Models.TargetConversion conv, Models.SimpleConversion backconv) 
            => this._BindModel<Picture>(prop, prop, conv, backconv);
        [Undocumented]
        public new Picture BindModel(string prop, Models.SimpleConversion conv, Models.BackConversion? backconv = null) 
            => this._BindModel<Picture>(prop, prop, conv, backconv);
        [Undocumented]
        public new Picture BindModel(string prop, Models.SimpleConversion conv, Models.SimpleConversion backconv) 
            => this._BindModel<Picture>(prop, prop, conv, backconv);

        [Undocumented]
        public new Picture BindElement(string prop, Models.TargetConversion? conv = null, Models.BackConversion? backconv = null, string elementSrcName = "") 
            => this._BindElement<Picture>(prop, prop, conv, backconv, elementSrcName);
        [Undocumented]
        public new Picture BindElement(string prop, Models.TargetConversion conv, Models.SimpleConversion backconv, string elementSrcName = "") 
            => this._BindElement<Picture>(prop, prop, conv, backconv, elementSrcName);
        [Undocumented]
        public new Picture BindElement(string prop, Models.SimpleConversion conv, Models.BackConversion? backconv = null, string elementSrcName = "") 
            => this._BindElement<Picture>(prop, prop, conv, backconv, elementSrcName);
        [Undocumented]
        public new Picture BindElement(string prop, Models.SimpleConversion conv, Models.SimpleConversion backconv, string elementSrcName = "")
            => this._BindElement<Picture>(prop, prop, conv, backconv, elementSrcName);


        [Undocumented]
        public new Picture Bind(string targetprop, string sourceprop, Models.TargetConversion? conv = null, Models.BackConversion? backconv = null)
            => _Bind<Picture>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public new Picture Bind(string targetprop, string sourceprop, Models.TargetConversion conv, Models.SimpleConversion backconv) 
            => _Bind<Picture>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public new Picture Bind(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.BackConversion? backconv = null) 
            => _Bind<Picture>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public new Picture Bind(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.SimpleConversion backconv) 
            => _Bind<Picture>(targetprop, sourceprop, conv, backconv);

        [Undocumented]
        public new Picture BindTwoWay(string targetprop, string sourceprop, Models.TargetConversion? conv = null, Models.BackConversion? backconv = null) 
            => this._BindTwoWay<Picture>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public new Picture BindTwoWay(string targetprop, string sourceprop, Models.TargetConversion conv, Models.SimpleConversion backconv) 
            => this._BindTwoWay<Picture>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public new Picture BindTwoWay(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.BackConversion? backconv = null) 
            => this._BindTwoWay<Picture>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public new Picture BindTwoWay(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.SimpleConversion backconv) 
            => this._BindTwoWay<Picture>(targetprop, sourceprop, conv, backconv);

        [Undocumented]
        public new Picture BindModel(string targetprop, string sourceprop, Models.TargetConversion? conv = null, Models.BackConversion? backconv = null) 
            => this._BindModel<Picture>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public new Picture BindModel(string targetprop, string sourceprop, Models.TargetConversion conv, Models.SimpleConversion backconv) 
            => this._BindModel<Picture>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public new Picture BindModel(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.BackConversion? backconv = null) 
            => this._BindModel<Picture>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public new Picture BindModel(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.SimpleConversion backconv) 
            => this._BindModel<Picture>(targetprop, sourceprop, conv, backconv);

        [Undocumented]
        public new Picture BindElement(string targetprop, string sourceprop, Models.TargetConversion? conv = null, Models.BackConversion? backconv = null, string elementSrcName = "") 
            => this._BindElement<Picture>(targetprop, sourceprop, conv, backconv, elementSrcName);
        [Undocumented]
        public new Picture BindElement(string targetprop, string sourceprop, Models.TargetConversion conv, Models.SimpleConversion backconv, string elementSrcName = "") 
            => this._BindElement<Picture>(targetprop, sourceprop, conv, backconv, elementSrcName);
        [Undocumented]
        public new Picture BindElement(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.BackConversion? backconv = null, string elementSrcName = "") 
            => this._BindElement<Picture>(targetprop, sourceprop, conv, backconv, elementSrcName);
        [Undocumented]
        public new Picture BindElement(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.SimpleConversion backconv, string elementSrcName = "") 
            => this._BindElement<Picture>(targetprop, sourceprop, conv, backconv, elementSrcName);

        [Undocumented]
        public new Picture Set(string propertyname, object value) 
            => this._Set<Picture>(propertyname, value);
        [Undocumented]
        public new Picture Set(Picture obj) 
            => this._Set<Picture>(obj);
        [Undocumented]
        public new Picture Set(object props) 
            => this._Set<Picture>(props);
        [Undocumented]
        public new Picture Apply(Action<Picture> func) 
            => _Apply<Picture>(func);
        [Undocumented]
        public new Picture Trigger(params AnimationTrigger[] triggers) 
            => this._Trigger<Picture>(triggers);
        [Undocumented]
        public new Picture Trigger(IEnumerable<AnimationTrigger> triggers) 
            => this._Trigger<Picture>(triggers);
        [Undocumented]
        public new Picture Trigger(string propertyName,
                (int? milliseconds,
                 Action<Animation>? setup,
                 EasingFunction? easing)? animationSettings = default,
             StartCondition? startCondition = default) 
            => this._Trigger<Picture>(propertyName, animationSettings, startCondition);
    #endregion
    }
}
