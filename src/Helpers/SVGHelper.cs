/*
 * Rasterises an SVG embedded resource into PNG bytes, tinted a single colour and scaled. The
 * resource comes from the assembly containing MapBase and is loaded with SKSvg. It is then drawn
 * onto a cleared bitmap and encoded.
 */
using DalvaNex.Client.CustomControls;
using SkiaSharp;
using SkiaSharp.Extended.Svg;
using System.IO;
using System.Reflection;

namespace DalvaNex.Client.Helpers
{
    public class SVGHelper
    {
        public static byte[] GetPngBytesFromEmbeddedResource(string name, string colorHex = null, float scale = 1f)
        {
            var platformAssembly = typeof(MapBase).GetTypeInfo().Assembly;
            // A null hex string gives black; otherwise SKColor.Parse reads the hex form.
            SKColor color = colorHex == null ? SKColors.Black : SKColor.Parse(colorHex);
            using (Stream stream = platformAssembly.GetManifestResourceStream(name))
            {
                return GetPngBytesFromStream(stream, scale, color);
            }
        }

        public static byte[] GetPngBytesFromStream(Stream stream, float scale, SKColor color, int quality = 100)
        {
            SKSvg svg = new SKSvg();
            svg.Load(stream);
            // Pixel size is the SVG canvas size times scale, truncated, so 24x24 at scale 1.5
            // gives 36x36. The canvas is scaled by the same factor, so the drawing fills the
            // bitmap.
            int width = (int)(svg.CanvasSize.Width * scale);
            int height = (int)(svg.CanvasSize.Height * scale);

            using (var bitmap = new SKBitmap(width, height))
            {
                using (var canvas = new SKCanvas(bitmap))
                {
                    using (var paint = new SKPaint())
                    {
                        // SrcIn keeps each drawn pixel's alpha but replaces its colour, turning
                        // the whole icon into a silhouette in the chosen colour.
                        paint.ColorFilter = SKColorFilter.CreateBlendMode(color, SKBlendMode.SrcIn);
                        canvas.Clear();
                        canvas.Scale(scale);
                        canvas.DrawPicture(svg.Picture, paint);

                        using (var image = SKImage.FromBitmap(bitmap))
                        {
                            using (var data = image.Encode(SKEncodedImageFormat.Png, quality))
                            {
                                return data.ToArray();
                            }
                        }
                    }
                }
            }
        }
    }
}
