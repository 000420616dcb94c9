// Stand-in for SkiaSharp.Views.Forms (not served here): a canvas view that paints through SkiaSharp
// on a raster surface of its own size, as the platform renderer would on screen.
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    /// <summary>
    /// A view whose content is drawn by the PaintSurface handlers on a raster surface.
    /// </summary>
    public class SKCanvasView : View
    {
        public static readonly BindableProperty IgnorePixelScalingProperty =
            BindableProperty.Create(nameof(IgnorePixelScaling), typeof(bool), typeof(SKCanvasView), false);

        public static readonly BindableProperty EnableTouchEventsProperty =
            BindableProperty.Create(nameof(EnableTouchEvents), typeof(bool), typeof(SKCanvasView), false);

        private const int MaxRepaints = 8;
        private bool _painting;
        private bool _pending;

        /// <summary>
        /// Raised on each paint with the surface to draw on.
        /// </summary>
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public bool IgnorePixelScaling
        {
            get => (bool)GetValue(IgnorePixelScalingProperty);
            set => SetValue(IgnorePixelScalingProperty, value);
        }

        public bool EnableTouchEvents
        {
            get => (bool)GetValue(EnableTouchEventsProperty);
            set => SetValue(EnableTouchEventsProperty, value);
        }

        /// <summary>
        /// The surface size in pixels: the view's size (one pixel a unit), empty before layout.
        /// </summary>
        public SKSize CanvasSize => PixelSize;

        /// <summary>
        /// What the last paint drew, for the host to show or a test to read.
        /// </summary>
        public SKImage Snapshot { get; private set; }

        private SKSizeI PixelSize => Width > 0 && Height > 0
            ? new SKSizeI((int)Math.Ceiling(Width), (int)Math.Ceiling(Height))
            : SKSizeI.Empty;

        /// <summary>
        /// Paints now once the view has a size (before layout, the size's arrival paints); a call
        /// made from inside a paint handler paints again once that paint ends.
        /// </summary>
        public void InvalidateSurface()
        {
            if (PixelSize.IsEmpty)
            {
                return;
            }
            if (_painting)
            {
                _pending = true;
                return;
            }
            _painting = true;
            try
            {
                int count = 0;
                do
                {
                    _pending = false;
                    Paint();
                }
                while (_pending && ++count < MaxRepaints);
            }
            finally
            {
                _painting = false;
            }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // The platform view repaints when its size changes.
            if (width > 0 && height > 0)
            {
                InvalidateSurface();
            }
        }

        private void Paint()
        {
            SKSizeI size = PixelSize;
            var info = new SKImageInfo(size.Width, size.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
            using (SKSurface surface = SKSurface.Create(info))
            {
                surface.Canvas.Clear(SKColors.Transparent);
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                surface.Canvas.Flush();
                SKImage old = Snapshot;
                Snapshot = surface.Snapshot();
                old?.Dispose();
            }
        }
    }

    /// <summary>
    /// The surface of one paint and its pixel layout.
    /// </summary>
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }
}
