/*
 * Lets the user draw freehand strokes over a decoded picture, pan and zoom it, and return the
 * result as JPEG bytes. Init stores the image data. The page model then wires itself to a bar
 * handler for mode, undo, color, fit and zoom commands, and to a canvas handler for paint, touch,
 * pinch and size events. The nested Drawing holds the bitmap, the stroke list and a
 * scale-and-offset transform; strokes are stored in bitmap coordinates and mapped to canvas pixels
 * only when rendering. The bitmap is decoded lazily on the first paint, so touch and pinch input
 * is ignored until then, and SaveAction renders the strokes onto the full-size bitmap.
 */
namespace DalvaNex.Client.PageModels
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using DalvaNex.Client.Effects;
    using DalvaNex.Client.Helpers;
    using DalvaNex.Client.Interfaces;
    using DalvaNex.Client.Models;
    using SkiaSharp;
    using SkiaSharp.Views.Forms;
    using Xamarin.Forms;
    using GestureState = DalvaNex.Client.Effects.GestureState;

    public partial class DrawOverPicturePageModel : BasePopupPageModel
    {
        /// <summary>
        /// Equal margin on all four sides of the canvas; Horizontal and Vertical give the total
        /// width and height the margin takes away from the drawable area.
        /// </summary>
        private class Paddings
        {
            public double Left { get; set; }
            public double Right { get; set; }
            public double Top { get; set; }
            public double Bottom { get; set; }

            public double Horizontal
            {
                get { return Left + Right; }
            }

            public double Vertical
            {
                get { return Top + Bottom; }
            }

            public Paddings(double value)
            {
                Left = value;
                Right = value;
                Top = value;
                Bottom = value;
            }
        }

        /// <summary>
        /// One freehand line. Its paint is built from the color and width passed at construction,
        /// so changing the drawing's StrokeColor later does not recolor strokes already begun.
        /// </summary>
        private class Stroke
        {
            private SKPath _path;
            private SKPaint _paint;

            public SKPath Path
            {
                get { return _path; }
            }

            public SKPaint Paint
            {
                get { return _paint; }
            }

            public Stroke(Color color, double width)
            {
                _path = new SKPath();
                _paint = SKHelper.CreateStrokePaint(color, width);
            }

            public void Draw(SKCanvas canvas)
            {
                canvas.DrawPath(_path, _paint);
            }
        }

        private partial class Drawing
        {
            private SKBitmap _bitmap;
            /// <summary>
            /// Cached transform. Every method that changes scale or offset sets it to null, and
            /// Draw rebuilds it from the current values only when it is missing.
            /// </summary>
            private SKMatrix? _matrix;
            private List<Stroke> _strokes;
            /// <summary>
            /// Stroke currently being drawn; it is also already in _strokes so it renders while the
            /// finger moves. It is null between strokes.
            /// </summary>
            private Stroke _stroke;
            /// <summary>
            /// The offsets are the canvas pixel position of the bitmap's top-left corner, and the
            /// scale is canvas pixels per bitmap pixel, as ClientToCanvas shows.
            /// </summary>
            private double _offsetX;
            private double _offsetY;
            private double _scale;
            private bool _strokeStarted;

            public double Width { get; }
            public double Height { get; }
            public double StrokeWidth { get; set; }
            public Color StrokeColor { get; set; }

            public double OffsetX
            {
                get { return _offsetX; }
            }

            public double OffsetY
            {
                get { return _offsetY; }
            }

            public double Scale
            {
                get { return _scale; }
            }

            /// <summary>
            /// Values recorded by FitInCanvas; the page model compares the live transform against
            /// them to decide whether the Fit command is useful. Both scale limits stay 1 until the
            /// first fit.
            /// </summary>
            public double FitOffsetX { get; set; }
            public double FitOffsetY { get; set; }
            public double MinScale { get; set; }
            public double MaxScale { get; set; }

            public Drawing(SKBitmap bitmap)
            {
                _bitmap = bitmap;
                Width = _bitmap.Width;
                Height = _bitmap.Height;
                StrokeColor = Color.Red;
                StrokeWidth = 4;
                MinScale = 1;
                MaxScale = 1;
                _offsetX = 0;
                _offsetY = 0;
                _scale = 1;
                _strokes = new List<Stroke>();
            }

            public bool HasStrokes
            {
                get { return _strokes.Count > 0; }
            }

            public bool StrokeStarted
            {
                get { return _strokeStarted; }
            }

            public void Update(double scale, double offsetX, double offsetY)
            {
                _scale = scale;
                _offsetX = offsetX;
                _offsetY = offsetY;
                _matrix = null;
            }

            /// <summary>
            /// The point x,y is in bitmap coordinates and keeps its canvas position. Its canvas x
            /// is offset + x * scale, so the new offset is offset + x * (old - new). Example:
            /// offset 0, scale 1, x 100, new scale 2 gives offset -100, and -100 + 100 * 2 is still
            /// 100.
            /// </summary>
            public void ScaleAt(double scale, double x, double y)
            {
                _offsetX += x * (_scale - scale);
                _offsetY += y * (_scale - scale);
                _scale = scale;
                _matrix = null;
            }

            /// <summary>
            /// Zooms so that the bitmap's center stays where it currently sits on the canvas.
            /// </summary>
            public void ScaleAtCenter(double scale)
            {
                ScaleAt(scale, Width / 2, Height / 2);
            }

            public void UpdateScale(double scale)
            {
                _scale = scale;
                _matrix = null;
            }

            public void UpdateOffset(double offsetX, double offsetY)
            {
                _offsetX = offsetX;
                _offsetY = offsetY;
                _matrix = null;
            }

            public void ShiftOffset(double dx, double dy)
            {
                _offsetX += dx;
                _offsetY += dy;
                _matrix = null;
            }

            /// <summary>
            /// Converts canvas pixels to bitmap coordinates by undoing the offset and then the
            /// scale, the inverse of ClientToCanvas. Example: offset (10,160), scale 0.5, canvas
            /// point (110,210) gives bitmap point (200,100).
            /// </summary>
            public Point CanvasToClient(double x, double y)
            {
                x -= _offsetX;
                y -= _offsetY;
                if (Scale != 1)
                {
                    x /= _scale;
                    y /= _scale;
                }
                return new Point(x, y);
            }

            public Point ClientToCanvas(double x, double y)
            {
                if (Scale != 1)
                {
                    x *= _scale;
                    y *= _scale;
                }
                x += _offsetX;
                y += _offsetY;
                return new Point(x, y);
            }

            public Point CanvasToClient(Point pt)
            {
                return CanvasToClient(pt.X, pt.Y);
            }

            /// <summary>
            /// Takes the smaller ratio so the whole image fits in both directions. Example: area
            /// 1000x800 and image 2000x1000 give 0.5 and 0.8, so 0.5.
            /// </summary>
            public double GetFitScale(double w, double h)
            {
                double sx = w / Width;
                double sy = h / Height;
                return Math.Min(sx, sy);
            }

            /// <summary>
            /// The stroke is added to the list at once so Draw shows it during the gesture; the
            /// current color and width are captured now.
            /// </summary>
            public void StrokeStart(double x, double y)
            {
                _strokeStarted = true;
                _stroke = new Stroke(StrokeColor, StrokeWidth);
                _strokes.Add(_stroke);
                _stroke.Path.MoveTo(SKHelper.CreatePoint(x, y));
            }

            public void StrokeLineTo(double x, double y)
            {
                if (_stroke != null)
                {
                    _stroke.Path.LineTo(SKHelper.CreatePoint(x, y));
                }
            }

            /// <summary>
            /// Adds only a move to the end point, not a line segment, and clears the current stroke
            /// so further StrokeLineTo calls are ignored. StrokeStarted becomes false even when no
            /// stroke was open.
            /// </summary>
            public void StrokeEnd(double x, double y)
            {
                if (_stroke != null)
                {
                    _stroke.Path.MoveTo(SKHelper.CreatePoint(x, y));
                    _stroke = null;
                }
                _strokeStarted = false;
            }

            /// <summary>
            /// Does nothing on an empty list. OnUndo checks StrokeStarted first, so the stroke
            /// still being drawn is not removed here.
            /// </summary>
            public void DeleteLastStroke()
            {
                if (_strokes.Count > 0)
                {
                    _strokes.RemoveAt(_strokes.Count - 1);
                }
            }

            /// <summary>
            /// Clears the canvas, then applies the transform and clips to the bitmap rectangle in
            /// bitmap space, so stroke parts outside the image are not shown. Save and Restore keep
            /// the matrix and clip from affecting later drawing on the same canvas.
            /// </summary>
            public void Draw(SKCanvas canvas)
            {
                if (!_matrix.HasValue)
                {
                    _matrix = SKHelper.CreateMatrix(_scale, _offsetX, _offsetY);
                }
                canvas.Clear();
                canvas.Save();
                canvas.SetMatrix(_matrix.Value);
                canvas.ClipRect(new SKRect(0, 0, (float)Width, (float)Height), SKClipOperation.Intersect);
                canvas.DrawBitmap(_bitmap, new SKPoint());
                _strokes.ForEach(stroke =>
                    {
                        stroke.Draw(canvas);
                    });
                canvas.Restore();
            }

            /// <summary>
            /// Each path is copied on the calling thread before Task.Run, so the background render
            /// works on snapshots; the paints are shared. Rendering uses the bitmap's own size and
            /// an identity transform, so the output matches the original image whatever the zoom,
            /// and stroke parts beyond the bitmap fall outside the surface. It is encoded as JPEG
            /// at quality 100.
            /// </summary>
            public async Task<byte[]> GetImageData()
            {
                var strokes = _strokes.ConvertAll(stroke => (Path: new SKPath(stroke.Path), stroke.Paint));
                return await Task.Run(() =>
                    {
                        int w = _bitmap.Width;
                        int h = _bitmap.Height;
                        SKSurface surface = SKSurface.Create(new SKImageInfo(w, h));
                        SKCanvas canvas = surface.Canvas;
                        canvas.Clear();
                        canvas.SetMatrix(SKMatrix.CreateIdentity());
                        canvas.DrawBitmap(_bitmap, new SKPoint());
                        strokes.ForEach(stroke =>
                            {
                                canvas.DrawPath(stroke.Path, stroke.Paint);
                            });
                        SKImage image = surface.Snapshot();
                        SKData data = image.Encode(SKEncodedImageFormat.Jpeg, 100);
                        return data.ToArray();
                    });
            }
        }

        /// <summary>
        /// Decides whether a single-finger touch draws or pans; pinch zoom acts only in MoveResize.
        /// </summary>
        private enum Mode
        {
            Draw,
            MoveResize
        }

        private readonly IDialogService _dialogService;
        private DrawOverPictureInitData _initData;
        /// <summary>
        /// -1 means no finger is tracked; only the first finger pressed is followed until it is
        /// released or a pinch ends.
        /// </summary>
        private long _touchId = -1;

        /// <summary>
        /// Finger position in pixels and drawing offset captured on press; the pan is computed from
        /// the total displacement since then, not from summed per-event deltas.
        /// </summary>
        private double _x;
        private double _y;
        private double _offsetX;
        private double _offsetY;
        /// <summary>
        /// While true, touch events are ignored. _scale is the drawing scale when the pinch began,
        /// and _tx/_ty hold the last pinch translation in points.
        /// </summary>
        private bool _pinching;
        private double _scale;
        private double _tx;
        private double _ty;
        /// <summary>
        /// Set on first load and on size changes, and consumed by the next paint, where the canvas
        /// pixel size is current.
        /// </summary>
        private bool _refit;
        private Mode _mode;
        private Paddings _paddings;
        private Drawing _drawing;
        /// <summary>
        /// Keeps the load-failure alert to a single showing when several paints fail.
        /// </summary>
        private bool _shownError;

        private IDrawOverPictureBarHandler _barHandler;
        private ICanvasHandler _canvasHandler;

        public DrawOverPicturePageModel
        (
            ILogService logService,
            IMessagingService messagingService,
            ITranslator translator,
            IDialogService dialogService
        )
            : base("DrawOverPicturePageModel", logService, messagingService, translator)
        {
            _dialogService = dialogService;
        }

        /// <summary>
        /// The title is translated, and the init data is kept for the image bytes, stroke width and
        /// result callback used later.
        /// </summary>
        public override void Init(object initData)
        {
            base.Init(initData);

            if (initData is DrawOverPictureInitData init)
            {
                PageTitle = Translator.Translate(init.PageTitle);
                _initData = init;
            }
        }

        public IDrawOverPictureBarHandler BarHandler
        {
            get
            {
                return _barHandler;
            }
            // Callbacks are wired only when a different, non-null handler is assigned; assigning
            // the same instance again does nothing.
            set
            {
                if (_barHandler != value)
                {
                    _barHandler = value;
                    RaisePropertyChanged(nameof(BarHandler));
                    if (_barHandler != null)
                    {
                        _barHandler.OnDrawMode = OnDrawMode;
                        _barHandler.OnMoveResizeMode = OnMoveResizeMode;
                        _barHandler.OnUndo = OnUndo;
                        _barHandler.OnPickColor = OnPickColor;
                        _barHandler.OnFit = OnFit;
                        _barHandler.OnZoomIn = OnZoomIn;
                        _barHandler.OnZoomOut = OnZoomOut;
                    }
                }
            }
        }

        public ICanvasHandler CanvasHandler
        {
            get
            {
                return _canvasHandler;
            }
            // Same pattern as BarHandler: a new non-null canvas handler gets the paint, touch,
            // pinch and size callbacks.
            set
            {
                if (_canvasHandler != value)
                {
                    _canvasHandler = value;
                    RaisePropertyChanged(nameof(CanvasHandler));
                    if (_canvasHandler != null)
                    {
                        _canvasHandler.OnPaint = OnPaint;
                        _canvasHandler.OnTouch = OnTouch;
                        _canvasHandler.OnPinch = OnPinch;
                        _canvasHandler.OnSizeChanged = OnSizeChanged;
                    }
                }
            }
        }

        private void OnDrawMode()
        {
            _mode = Mode.Draw;
        }

        private void OnMoveResizeMode()
        {
            _mode = Mode.MoveResize;
        }

        /// <summary>
        /// Refused while a stroke is in progress, because that stroke is last in the list and would
        /// be removed while the finger is still extending it.
        /// </summary>
        private void OnUndo()
        {
            if (!_drawing.StrokeStarted)
            {
                _drawing.DeleteLastStroke();
                _barHandler.UpdateUndoState(_drawing.HasStrokes);
                _canvasHandler.InvalidateSurface();
            }
        }

        private void OnPickColor(Color color)
        {
            _drawing.StrokeColor = color;
        }

        /// <summary>
        /// The Fit command is enabled when the scale or either offset has moved away from the
        /// fitted values, as judged by NotNear.
        /// </summary>
        private void UpdateFitState()
        {
            _barHandler.UpdateFitState
            (
                _drawing.Scale.NotNear(_drawing.MinScale) ||
                _drawing.OffsetX.NotNear(_drawing.FitOffsetX) ||
                _drawing.OffsetY.NotNear(_drawing.FitOffsetY)
            );
        }

        /// <summary>
        /// Zoom out is enabled only above MinScale, zoom in only below MaxScale.
        /// </summary>
        private void UpdateZoomStates()
        {
            _barHandler.UpdateZoomOutState(_drawing.Scale.Greater(_drawing.MinScale));
            _barHandler.UpdateZoomInState(_drawing.Scale.Less(_drawing.MaxScale));
        }

        private void OnFit()
        {
            FitInCanvas();
            UpdateFitState();
            UpdateZoomStates();
            _canvasHandler.InvalidateSurface();
        }

        /// <summary>
        /// Multiplies by 1.5 about the image center, capped at MaxScale. Example with limits 0.5
        /// and 2.25: 0.5, 0.75, 1.125, 1.6875, then 2.53 is capped to 2.25.
        /// </summary>
        private void OnZoomIn()
        {
            double nscale = 1.5 * _drawing.Scale;
            if (nscale > _drawing.MaxScale)
            {
                nscale = _drawing.MaxScale;
            }
            _drawing.ScaleAtCenter(nscale);
            UpdateFitState();
            UpdateZoomStates();
            _canvasHandler.InvalidateSurface();
        }

        private void OnZoomOut()
        {
            // Divides by 1.5, floored at MinScale, so the image never gets smaller than the fitted
            // size.
            double nscale = _drawing.Scale / 1.5;
            if (nscale < _drawing.MinScale)
            {
                nscale = _drawing.MinScale;
            }
            _drawing.ScaleAtCenter(nscale);
            UpdateFitState();
            UpdateZoomStates();
            _canvasHandler.InvalidateSurface();
        }

        /// <summary>
        /// Centers the image in the padded canvas at the fit scale and makes that scale the zoom
        /// floor, with a ceiling 4.5 times higher. Example: canvas 1020x820, padding 10, image
        /// 2000x1000 gives area 1000x800, scale 0.5, drawn size 1000x500, left 10, top 160 and
        /// MaxScale 2.25. Any zoom or pan is lost on each fit.
        /// </summary>
        private void FitInCanvas()
        {
            if (_drawing != null)
            {
                double w = _canvasHandler.PixelWidth - _paddings.Horizontal;
                double h = _canvasHandler.PixelHeight - _paddings.Vertical;
                double scale = _drawing.GetFitScale(w, h);
                double dw = _drawing.Width * scale;
                double dh = _drawing.Height * scale;
                double left = _paddings.Left + (w - dw) / 2;
                double top = _paddings.Top + (h - dh) / 2;
                _drawing.Update(scale, left, top);
                _drawing.FitOffsetX = left;
                _drawing.FitOffsetY = top;
                _drawing.MinScale = scale;
                _drawing.MaxScale = scale * 4.5;
            }
        }

        /// <summary>
        /// Decodes the image on the first paint. Any exception while decoding or building the
        /// Drawing lands in the catch; this includes the constructor reading the size of a null
        /// bitmap.
        /// </summary>
        private async void OnPaint(SKPaintSurfaceEventArgs e)
        {
            if (_drawing == null)
            {
                try
                {
                    SKBitmap bitmap = SKBitmap.Decode(_initData.ImageData);
                    _drawing = new Drawing(bitmap);
                }
                catch
                {
                    if (!_shownError)
                    {
                        _shownError = true;
                        // After the alert the page is cancelled, and _drawing stays null, so later
                        // events and paints do nothing further.
                        await _dialogService.DisplayAlert("CannotDrawOverTitle", "CannotDrawOverMessage", "Close");
                        await CancelAction();
                    }
                    return;
                }
                // A width of zero or less keeps the Drawing default of 4.
                if (_initData.StrokeWidth > 0)
                {
                    _drawing.StrokeWidth = _initData.StrokeWidth;
                }
                // The 10-point margin is converted to pixels because all transform math works in
                // canvas pixels.
                _paddings = new Paddings(_canvasHandler.PointsToPixels(10));
                _barHandler.UpdateUndoState(_drawing.HasStrokes);
                // Makes the fit run in this same paint.
                _refit = true;
            }
            if (_refit)
            {
                _refit = false;
                FitInCanvas();
                UpdateFitState();
                UpdateZoomStates();
            }
            SKCanvas canvas = e.Surface.Canvas;
            _drawing.Draw(canvas);
        }

        private void OnTouch(TouchActionEventArgs e)
        {
            if (_pinching || _drawing == null)
            {
                return;
            }
            // Touch locations arrive in points and are converted to canvas pixels; pt is the
            // matching bitmap point used for drawing, while panning uses the raw pixels.
            double tx = _canvasHandler.PointsToPixels(e.Location.X);
            double ty = _canvasHandler.PointsToPixels(e.Location.Y);
            Point pt = _drawing.CanvasToClient(tx, ty);
            switch (e.Type)
            {
                case TouchActionType.Pressed:
                    if (_touchId == -1)
                    {
                        _touchId = e.Id;
                        switch (_mode)
                        {
                            case DrawOverPicturePageModel.Mode.Draw:
                                // Closes a stroke left open, for instance when a pinch ending
                                // reset the tracked touch before its release was handled.
                                if (_drawing.StrokeStarted)
                                {
                                    _drawing.StrokeEnd(pt.X, pt.Y);
                                }
                                _drawing.StrokeStart(pt.X, pt.Y);
                                _canvasHandler.InvalidateSurface();
                                break;
                            case DrawOverPicturePageModel.Mode.MoveResize:
                                _x = tx;
                                _y = ty;
                                _offsetX = _drawing.OffsetX;
                                _offsetY = _drawing.OffsetY;
                                UpdateFitState();
                                _canvasHandler.InvalidateSurface();
                                break;
                        }
                    }
                    break;
                case TouchActionType.Moved:
                    if (_touchId == e.Id)
                    {
                        switch (_mode)
                        {
                            case DrawOverPicturePageModel.Mode.Draw:
                                _drawing.StrokeLineTo(pt.X, pt.Y);
                                _canvasHandler.InvalidateSurface();
                                break;
                            case DrawOverPicturePageModel.Mode.MoveResize:
                                // Offset is the press-time offset plus the finger's displacement.
                                // Example: press at (300,400) with offset (10,160), move to
                                // (350,380), giving offset (60,140).
                                _drawing.UpdateOffset
                                (
                                    _offsetX + tx - _x,
                                    _offsetY + ty - _y
                                );
                                UpdateFitState();
                                _canvasHandler.InvalidateSurface();
                                break;
                        }
                    }
                    break;
                case TouchActionType.Released:
                // A cancelled touch is treated like a release, so the stroke is ended and kept,
                // and the undo state is refreshed.
                case TouchActionType.Cancelled:
                    if (_touchId == e.Id)
                    {
                        _touchId = -1;
                        switch (_mode)
                        {
                            case DrawOverPicturePageModel.Mode.Draw:
                                _drawing.StrokeEnd(pt.X, pt.Y);
                                _canvasHandler.InvalidateSurface();
                                _barHandler.UpdateUndoState(_drawing.HasStrokes);
                                break;
                            case DrawOverPicturePageModel.Mode.MoveResize:
                                _drawing.UpdateOffset
                                (
                                    _offsetX + tx - _x,
                                    _offsetY + ty - _y
                                );
                                UpdateFitState();
                                _canvasHandler.InvalidateSurface();
                                break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Only acts in MoveResize mode. Each active event pans by the change in translation and
        /// scales about the gesture point, clamped to the fit limits.
        /// </summary>
        private void OnPinch(PinchGestureEventArgs e)
        {
            if (_drawing == null)
            {
                return;
            }
            if (_mode == Mode.MoveResize)
            {
                switch (e.State)
                {
                    case GestureState.Started:
                        _pinching = true;
                        _scale = _drawing.Scale;
                        _tx = e.Translation.X;
                        _ty = e.Translation.Y;
                        break;
                    case GestureState.Active:
                        // Translation change since the previous event, in pixels; the stored
                        // translation is then advanced for the next event.
                        double dtx = _canvasHandler.PointsToPixels(e.Translation.X - _tx);
                        double dty = _canvasHandler.PointsToPixels(e.Translation.Y - _ty);
                        _tx = e.Translation.X;
                        _ty = e.Translation.Y;
                        // The gesture point is converted to bitmap coordinates before the pan is
                        // applied. ScaleAt then keeps that image point at its shifted position, so
                        // the content under the fingers follows them.
                        double x = _canvasHandler.PointsToPixels(e.Origin.X + _tx);
                        double y = _canvasHandler.PointsToPixels(e.Origin.Y + _ty);
                        Point pt = _drawing.CanvasToClient(x, y);
                        _drawing.ShiftOffset(dtx, dty);
                        // e.Scale is taken relative to the scale at pinch start. Example: start
                        // 0.5 and e.Scale 3 give 1.5; e.Scale 6 gives 3, capped to a MaxScale of
                        // 2.25.
                        double nscale = e.Scale * _scale;
                        if (nscale > _drawing.MaxScale)
                        {
                            nscale = _drawing.MaxScale;
                        }
                        if (nscale < _drawing.MinScale)
                        {
                            nscale = _drawing.MinScale;
                        }
                        _drawing.ScaleAt(nscale, pt.X, pt.Y);
                        UpdateFitState();
                        UpdateZoomStates();
                        _canvasHandler.InvalidateSurface();
                        break;
                    case GestureState.Finished:
                    // Finished and any other state end the pinch and drop the tracked touch, so
                    // the next press starts fresh.
                    default:
                        _touchId = -1;
                        _pinching = false;
                        break;
                }
            }
        }

        private void OnSizeChanged()
        {
            // Only flags the refit; the next OnPaint performs it with the new pixel size.
            _refit = true;
        }

        protected override async Task SaveAction(object returnObject = null)
        {
            // The buffer is null when the image never loaded. The result goes to the caller's
            // callback before the base save runs.
            byte[] buffer = _drawing != null ? await _drawing.GetImageData() : null;
            _initData.OnResult(buffer);
            await base.SaveAction(returnObject);
        }
    }
}
