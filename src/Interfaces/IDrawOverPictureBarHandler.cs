/*
 * Toolbar contract for drawing over a picture. The owner assigns callbacks for mode switches,
 * undo, fit, zoom and colour picking. It pushes availability back through one Update…State method
 * each for undo, fit, zoom in and zoom out.
 */
using System;

namespace DalvaNex.Client.Interfaces
{
    public interface IDrawOverPictureBarHandler
    {
        Action OnDrawMode { get; set; } 
        Action OnMoveResizeMode { get; set; }
        Action OnUndo { get; set; }
        Action OnFit { get; set; }
        Action OnZoomIn { get; set; }
        Action OnZoomOut { get; set; }
        Action<Xamarin.Forms.Color> OnPickColor { get; set; }

        void UpdateUndoState(bool available);
        void UpdateFitState(bool available);
        void UpdateZoomInState(bool available);
        void UpdateZoomOutState(bool available);
    }
}
