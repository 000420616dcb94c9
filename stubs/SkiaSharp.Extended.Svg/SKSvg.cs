// Stand-in for SkiaSharp.Extended.Svg (not served here): loads an SVG into an SKPicture by handing
// on to the served Svg.Skia package.
using System.IO;

namespace SkiaSharp.Extended.Svg
{
    /// <summary>
    /// An SVG document drawn into a picture.
    /// </summary>
    public class SKSvg
    {
        private readonly global::Svg.Skia.SKSvg _svg = new global::Svg.Skia.SKSvg();

        /// <summary>
        /// The drawing, or null before Load.
        /// </summary>
        public SKPicture Picture { get; private set; }

        /// <summary>
        /// The document's own size (its width/height or view box).
        /// </summary>
        public SKSize CanvasSize { get; private set; }

        /// <summary>
        /// Reads the SVG from the stream and draws it into Picture.
        /// </summary>
        public SKPicture Load(Stream stream)
        {
            Picture = _svg.Load(stream);
            CanvasSize = Picture?.CullRect.Size ?? SKSize.Empty;
            return Picture;
        }
    }
}
