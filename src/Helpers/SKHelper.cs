/*
 * Converts Xamarin.Forms colours and plain doubles into SkiaSharp matrices, colours, points and
 * antialiased stroke or fill paints.
 */
using SkiaSharp;
using Xamarin.Forms;

namespace DalvaNex.Client.Helpers
{
    public class SKHelper
    {
        public static SKMatrix CreateMatrix(double scale, double offsetX, double offsetY)
        {
            // Uniform scale sits on the diagonal and the translation in the third column, so (x,
            // y) maps to (scale*x + offsetX, scale*y + offsetY). For example, scale 2 with offset
            // (10, 5) sends (3, 4) to (16, 13).
            return new SKMatrix((float)scale, 0, (float)offsetX, 0, (float)scale, (float)offsetY, 0, 0, 1);
        }

        public static SKColor CreateColor(double a, double r, double g, double b)
        {
            // Components are expected in 0..1 and are truncated, so 0.5 becomes 127. Alpha comes
            // first here, whereas SKColor takes it last.
            return new SKColor((byte)(r * 255), (byte)(g * 255), (byte)(b * 255), (byte)(a * 255));
        }

        public static SKColor CreateColor(Color color)
        {
            return CreateColor(color.A, color.R, color.G, color.B);
        }

        public static SKPaint CreateStrokePaint(Color color, double width)
        {
            SKPaint res = new SKPaint()
            {
                IsAntialias = true,
                Color = CreateColor(color),
                IsStroke = true,
                StrokeCap = SKStrokeCap.Round,
                StrokeWidth = (float)width
            };
            return res;
        }

        public static SKPaint CreateFillPaint(Color color)
        {
            SKPaint res = new SKPaint()
            {
                IsAntialias = true,
                Color = CreateColor(color),
                IsStroke = false
            };
            return res;
        }

        public static SKPoint CreatePoint(double x, double y)
        {
            return new SKPoint((float)x, (float)y);
        }
    }
}
