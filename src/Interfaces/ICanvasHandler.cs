/*
 * Wraps a SkiaSharp drawing surface. The owner assigns the paint, touch, pinch and size-change
 * callbacks and calls InvalidateSurface to request a repaint. The two conversion methods move
 * values between points and pixels. The handler is IDisposable.
 */
using System;
using SkiaSharp.Views.Forms;

namespace DalvaNex.Client.Interfaces
{
    public interface ICanvasHandler : IDisposable
    {
        double Width { get; }
        double Height { get; }

        double PixelWidth { get; }
        double PixelHeight { get; }

        Action<SKPaintSurfaceEventArgs> OnPaint { get; set; }

        Action<Effects.TouchActionEventArgs> OnTouch { get; set; }
        Action<Effects.PinchGestureEventArgs> OnPinch { get; set; }

        Action OnSizeChanged { get; set; }

        double PointsToPixels(double value);
        double PixelsToPoints(double value);
        void InvalidateSurface();
    }
}
