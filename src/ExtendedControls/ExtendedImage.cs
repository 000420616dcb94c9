/*
 * Pinch updates keep a running scale held between 1 and 5, and pan updates add the finger's total
 * move to the offset held at pan start. Both gestures end in Clamp, which limits the translation
 * to the extra width and height that the current scale adds, so the image cannot be dragged off
 * its own area.
 */
using System;
using Xamarin.Forms;

namespace DalvaNex.Client.ExtendedControls
{
    /// <summary>
    /// An Image that zooms with a pinch (1x to 5x) and pans with a finger while zoomed.
    /// </summary>
    public class ExtendedImage : Image
    {
        private const double MaxScale = 5;
        private double _scale = 1;
        private double _startX;
        private double _startY;

        public ExtendedImage()
        {
            var pinch = new PinchGestureRecognizer();
            pinch.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(pinch);
            var pan = new PanGestureRecognizer();
            pan.PanUpdated += OnPanUpdated;
            GestureRecognizers.Add(pan);
        }

        private void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            switch (e.Status)
            {
                case GestureStatus.Started:
                    _scale = Scale;
                    break;
                case GestureStatus.Running:
                    // e.Scale is the change since the last update.
                    _scale = Math.Max(1, Math.Min(MaxScale, _scale * e.Scale));
                    // With _scale 4 and e.Scale 1.5 the product 6 is held at 5; zooming out below
                    // 1 stays at 1.
                    Scale = _scale;
                    // After zooming out the bounds shrink, so the existing offset is clamped
                    // again.
                    Clamp(TranslationX, TranslationY);
                    break;
            }
        }

        private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    // TotalX and TotalY count from the pan's start, so the offset at that moment
                    // is kept.
                    _startX = TranslationX;
                    _startY = TranslationY;
                    break;
                case GestureStatus.Running:
                    Clamp(_startX + e.TotalX, _startY + e.TotalY);
                    break;
            }
        }

        /// <summary>
        /// Moves the image while keeping it over its own area.
        /// </summary>
        private void Clamp(double x, double y)
        {
            // For a width of 200 at scale 2, maxX is 100; at scale 1 it is 0, so an unzoomed image
            // cannot move.
            var maxX = Width * (Scale - 1) / 2;
            var maxY = Height * (Scale - 1) / 2;
            TranslationX = Math.Max(-maxX, Math.Min(maxX, x));
            TranslationY = Math.Max(-maxY, Math.Min(maxY, y));
        }
    }
}
