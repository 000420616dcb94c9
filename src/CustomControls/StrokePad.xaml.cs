/*
 * Lets the user draw freehand strokes on a SkiaSharp canvas and turns them into point lists or a
 * JPEG. StrokePad receives touch events and converts them to canvas pixels relative to the centre
 * of a drawing area. It feeds them to the private Drawing class, which keeps a list of Stroke
 * objects and repaints them whenever the canvas surface is invalidated. The drawing area is sized
 * and activated on the first paint, and it is recentred on a later paint after the control's size
 * changes or SetData runs. GetData and SetData exchange the drawing size and copied point lists,
 * and GetImageData renders the strokes off the calling thread.
 */
using DalvaNex.Client.Effects;
using DalvaNex.Client.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    public partial class StrokePad : Grid, IDisposable
    {
        /// <summary>
        /// Carries the touch point, already in pixels relative to the drawing's centre, for
        /// StrokeStarted and StrokeEnded.
        /// </summary>
        public class StrokeEventArgs : EventArgs
        {
            public StrokeEventArgs(Point location)
            {
                Location = location;
            }

            public Point Location { get; private set; }
        }

        public delegate void StrokeStartedEventHandler(object sender, StrokeEventArgs e);
        public delegate void StrokeEndedEventHandler(object sender, StrokeEventArgs e);

        public event StrokeStartedEventHandler StrokeStarted;
        public event StrokeEndedEventHandler StrokeEnded;

        /// <summary>
        /// Holds one stroke's points and an SKPath built from them; AddPoint and Clear drop the
        /// cached path so the next Draw rebuilds it.
        /// </summary>
        private class Stroke
        {
            private List<Point> _points;
            private SkiaSharp.SKPath _path;

            public List<Point> Points
            {
                get
                {
                    return _points;
                }
            }

            public Stroke()
            {
                _points = new List<Point>();
            }

            public void AddPoint(double x, double y)
            {
                _points.Add(new Point(x, y));
                _path = null;
            }

            public void Clear()
            {
                _points.Clear();
                _path = null;
            }

            public void Draw(SkiaSharp.SKCanvas canvas, SkiaSharp.SKPaint paint)
            {
                if (_path == null)
                {
                    _path = new SkiaSharp.SKPath();

                    int count = _points.Count;

                    if (count > 0)
                    {
                        Point pt = _points[0];
                        _path.MoveTo(new SkiaSharp.SKPoint((float)pt.X, (float)pt.Y));
                        // count now holds the last index, so p3 (i + 2) never runs past the end;
                        // with 5 points count becomes 4, i runs 1 and 2, and the last pass uses
                        // points 1 to 4.
                        count--;

                        // Each pass adds the curve point halfway between p1 and p2 and then p2
                        // itself; with fewer than four points the loop does not run and the path
                        // is a straight line from the first point to the last.
                        for (int i = 1; i < count - 1; i++)
                        {
                            Point p0 = _points[i - 1];
                            Point p1 = _points[i];
                            Point p2 = _points[i + 1];
                            Point p3 = _points[i + 2];

                            for (int j = 1; j < 2; j++)
                            {
                                // Only j = 1 runs, so t is always 0.5 (t2 = 0.25, t3 = 0.125); for
                                // X values 0, 1, 2, 3 the formula gives 0.5 * (2 + 1 + 0 + 0) =
                                // 1.5, the midpoint of p1 and p2.
                                double t = (double)j * 0.5f;
                                double t2 = t * t;
                                double t3 = t2 * t;

                                Point p = new Point(0.5 * ((2.0 * p1.X) + (p2.X - p0.X) * t + (2.0 * p0.X - 5.0 * p1.X + 4 * p2.X - p3.X) * t2 + (3.0 * p1.X - p0.X - 3.0 * p2.X + p3.X) * t3),
                                                    0.5 * ((2.0 * p1.Y) + (p2.Y - p0.Y) * t + (2.0 * p0.Y - 5.0 * p1.Y + 4 * p2.Y - p3.Y) * t2 + (3.0 * p1.Y - p0.Y - 3.0 * p2.Y + p3.Y) * t3));

                                _path.LineTo(new SkiaSharp.SKPoint((float)p.X, (float)p.Y));
                            }

                            _path.LineTo(new SkiaSharp.SKPoint((float)p2.X, (float)p2.Y));
                        }

                        // Ends the path at the last point; for a single point this is a
                        // zero-length line back to the start.
                        pt = _points[count];
                        _path.LineTo(new SkiaSharp.SKPoint((float)pt.X, (float)pt.Y));
                    }
                }

                canvas.DrawPath(_path, paint);
            }
        }

        private partial class Drawing
        {
            public double StrokeWidth { get; set; }
            public Color StrokeColor { get; set; }

            public bool Active
            {
                get
                {
                    return _active;
                }
            }

            public double Width
            {
                get
                {
                    return _width;
                }
            }

            public double Height
            {
                get
                {
                    return _height;
                }
            }

            public double OffsetX
            {
                get
                {
                    return _offsetX;
                }
            }

            public double OffsetY
            {
                get
                {
                    return _offsetY;
                }
            }

            public Drawing()
            {
                _active = false;
                _width = 0;
                _height = 0;
                _offsetX = 0;
                _offsetY = 0;
                StrokeColor = Color.Red;
                StrokeWidth = 2;
                _strokes = new List<Stroke>();
            }

            /// <summary>
            /// Until this runs, touches are ignored and the first paint still has to size the
            /// drawing.
            /// </summary>
            public void Activate()
            {
                _active = true;
            }

            public bool HasStrokes
            {
                get
                {
                    return _strokes.Count > 0;
                }
            }

            public bool StrokeStarted
            {
                get
                {
                    return _strokeStarted;
                }
            }

            public void Resize(double width, double height)
            {
                _width = width;
                _height = height;
            }

            /// <summary>
            /// Changing the offset discards the cached matrix so the next Draw rebuilds it for the
            /// new position.
            /// </summary>
            public void Update(double offsetX, double offsetY)
            {
                _offsetX = offsetX;
                _offsetY = offsetY;
                _matrix = null;
            }

            /// <summary>
            /// Subtracts the drawing's offset from a canvas pixel position; ClientToCanvas adds it
            /// back.
            /// </summary>
            public Point CanvasToClient(double x, double y)
            {
                x -= _offsetX;
                y -= _offsetY;

                return new Point(x, y);
            }

            public Point ClientToCanvas(double x, double y)
            {
                x += _offsetX;
                y += _offsetY;

                return new Point(x, y);
            }

            public Point CanvasToClient(Point pt)
            {
                return CanvasToClient(pt.X, pt.Y);
            }

            /// <summary>
            /// Adds the new stroke to the list at once so it is drawn while still in progress, and
            /// keeps it as the current stroke for StrokeLineTo and StrokeEnd.
            /// </summary>
            public void StrokeStart(double x, double y)
            {
                _strokeStarted = true;

                _stroke = new Stroke();
                _strokes.Add(_stroke);

                _stroke.AddPoint(x, y);
            }

            public void StrokeLineTo(double x, double y)
            {
                // Points arriving while no stroke is in progress are dropped.
                if (_stroke != null)
                {
                    _stroke.AddPoint(x, y);
                }
            }

            public void StrokeEnd(double x, double y)
            {
                if (_stroke != null)
                {
                    _stroke.AddPoint(x, y);

                    _stroke = null;
                }

                // The flag is cleared even when no stroke was in progress.
                _strokeStarted = false;
            }

            public void Clear()
            {
                _strokes.Clear();
            }

            /// <summary>
            /// Copies each stroke's points into new lists so callers can change the result without
            /// touching the stored strokes.
            /// </summary>
            public List<List<Point>> GetPoints()
            {
                List<List<Point>> points = new List<List<Point>>();

                foreach (Stroke stroke in _strokes)
                {
                    List<Point> list = new List<Point>();
                    list.AddRange(stroke.Points);
                    points.Add(list);
                }

                return points;
            }

            /// <summary>
            /// Replaces all strokes by replaying each list through StrokeStart, StrokeLineTo and
            /// StrokeEnd; the outer list and every inner list must not be null.
            /// </summary>
            public void SetPoints(List<List<Point>> points)
            {
                _strokes.Clear();

                foreach (List<Point> stroke in points)
                {
                    int count = stroke.Count;

                    // Lists with two or fewer points are skipped, so they do not survive a round
                    // trip through GetPoints; with 4 points, point 0 starts the stroke, points 1
                    // and 2 are added as lines and point 3 ends it.
                    if (count > 2) 
                    {
                        var pt = stroke[0];
                        StrokeStart(pt.X, pt.Y);
                        count--;

                        for (int i = 1; i < count; i++)
                        {
                            var pt2 = stroke[i];
                            StrokeLineTo(pt2.X, pt2.Y);
                        }

                        var pt3 = stroke[count];
                        StrokeEnd(pt3.X, pt3.Y);
                    }
                }
            }

            /// <summary>
            /// Returns an all-zero rectangle when there are no strokes; otherwise the box around
            /// every stored point, which has zero width or height when all points share an X or a
            /// Y.
            /// </summary>
            public Rectangle GetBounds()
            {
                if (_strokes.Count == 0)
                {
                    return new Rectangle();
                }

                double minX = double.MaxValue;
                double minY = double.MaxValue;
                double maxX = double.MinValue;
                double maxY = double.MinValue;

                foreach (var stroke in _strokes)
                {
                    foreach (var point in stroke.Points)
                    {
                        double x = point.X;
                        double y = point.Y;

                        if (minX > x) minX = x;
                        if (minY > y) minY = y;
                        if (maxX < x) maxX = x;
                        if (maxY < y) maxY = y;
                    }
                }

                return new Rectangle(minX, minY, maxX - minX, maxY - minY);
            }

            /// <summary>
            /// The matrix is built from the offset plus half the drawing size, the same amounts the
            /// touch handler subtracts, and it stays cached until Update runs.
            /// </summary>
            public void Draw(SkiaSharp.SKCanvas canvas)
            {
                if (_matrix == null)
                {
                    _matrix = SKHelper.CreateMatrix(1, _offsetX + (_width / 2), _offsetY + (_height / 2));
                }

                // Clears the whole surface, then draws under the matrix; Save and Restore keep
                // that matrix from carrying over to later use of the canvas.
                canvas.Clear();
                canvas.Save();
                canvas.SetMatrix(_matrix.Value);

                var paint = SKHelper.CreateStrokePaint(StrokeColor, StrokeWidth);

                _strokes.ForEach(stroke => { stroke.Draw(canvas, paint); });

                canvas.Restore();
            }

            /// <summary>
            /// Copies the strokes and bounds on the calling thread, so the background task works on
            /// its own data rather than on the live stroke list.
            /// </summary>
            public async Task<byte[]> GetImageData()
            {
                var strokes = GetPoints().Select(points => { var copy = new Stroke(); points.ForEach(p => copy.AddPoint(p.X, p.Y)); return copy; }).ToList();
                Rectangle bounds = GetBounds();

                return await Task.Run<byte[]>(() => {
                    // Returns null instead of an image when nothing has been drawn.
                    if (strokes.Count == 0)
                    {
                        return null;
                    }

                    Rectangle rect = bounds;

                    // Add a small boundary so that if the width or height is 0, we won't get an error later
                    double distance = 15.0f;
                    // Example: bounds at X -40, Y -10 with size 80 by 20 become X -55, Y -25 with
                    // size 110 by 50, and the translation of 55, 25 puts the leftmost and topmost
                    // points 15 pixels in from the image edges.
                    rect.X -= distance;
                    rect.Y -= distance;
                    rect.Width += (distance * 2);
                    rect.Height += (distance * 2);

                    // Sizes are truncated to whole pixels.
                    int nWidth = (int)rect.Width;
                    int nHeight = (int)rect.Height;

                    double offsetX = -rect.X;
                    double offsetY = -rect.Y;

                    var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(nWidth, nHeight));
                    var canvas = surface.Canvas;

                    canvas.Clear(SKHelper.CreateColor(1, 1, 1, 1));
                    canvas.SetMatrix(SKHelper.CreateMatrix(1, offsetX, offsetY));

                    var paint = SKHelper.CreateStrokePaint(StrokeColor, StrokeWidth);

                    strokes.ForEach(stroke => { stroke.Draw(canvas, paint); });

                    var snapshot = surface.Snapshot();
                    // Encodes the snapshot as a JPEG at quality 100.
                    var data = snapshot.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 100);

                    return data.ToArray();
                });

            }

            private SkiaSharp.SKMatrix? _matrix;
            private List<Stroke> _strokes;
            private Stroke _stroke;
            private bool _active;
            private double _width;
            private double _height;
            private double _offsetX;
            private double _offsetY;
            private bool _strokeStarted;
        }

        /// <summary>
        /// Plain container for a drawing's size and its per-stroke point lists, as exchanged by
        /// GetData and SetData.
        /// </summary>
        public class Data
        {
            public double Width { get; set; }
            public double Height { get; set; }
            public List<List<Point>> Points { get; set; }
        }

        /// <summary>
        /// InitializeComponent builds the XAML-declared children such as CanvasView, so it must run
        /// before anything touches them; Dispose removes the SizeChanged subscription again.
        /// </summary>
        public StrokePad()
        {
            InitializeComponent();
            _drawing = new Drawing();
            SizeChanged += OnCanvasWrapperSizeChanged;
        }

        public void Dispose()
        {
            SizeChanged -= OnCanvasWrapperSizeChanged;
        }

        /// <summary>
        /// Centres the drawing area in the canvas: with a 1080-pixel-wide canvas and an 800-pixel
        /// drawing, the X offset is 140. Does nothing before the first paint.
        /// </summary>
        private void PositionInCanvas()
        {
            if (_drawing.Active)
            {
                double x = (CanvasView.CanvasSize.Width - _drawing.Width) / 2;
                double y = (CanvasView.CanvasSize.Height - _drawing.Height) / 2;

                _drawing.Update(x, y);
            }
        }

        /// <summary>
        /// The first paint sizes the drawing to the canvas pixel size and activates it; later
        /// paints recentre only when a size change or SetData has set _reposition.
        /// </summary>
        private void OnCanvasViewPaintSurface(object sender, SkiaSharp.Views.Forms.SKPaintSurfaceEventArgs e)
        {
            if (!_drawing.Active)
            {
                _drawing.Resize(CanvasView.CanvasSize.Width, CanvasView.CanvasSize.Height);
                _drawing.Activate();
                _reposition = true;
            }

            if (_reposition)
            {
                _reposition = false;
                PositionInCanvas();
            }

            var canvas = e.Surface.Canvas;
            _drawing.Draw(canvas);
        }

        /// <summary>
        /// -1 means no finger is being tracked; _touchX and _touchY hold the last point added to
        /// the stroke, which the movement threshold measures from.
        /// </summary>
        private long _touchId = -1;
        private double _touchX;
        private double _touchY;
        private bool _reposition;
        private Drawing _drawing;

        /// <summary>
        /// Converts view units to canvas pixels, using the horizontal ratio for both axes; a
        /// 1080-pixel canvas in a 360-unit-wide view scales 100 to 300.
        /// </summary>
        private double PointsToPixels(double value)
        {
            return (value * CanvasView.CanvasSize.Width) / CanvasView.Width;
        }

        /// <summary>
        /// Touches are ignored until the first paint has activated the drawing.
        /// </summary>
        private void OnCanvasWrapperTouch(object sender, TouchActionEventArgs e)
        {
            if (!_drawing.Active)
            {
                return;
            }

            double x = PointsToPixels(e.Location.X);
            double y = PointsToPixels(e.Location.Y);

            // Removes the drawing's offset and half its size so stored points are relative to the
            // drawing's centre, matching the matrix used in Drawing.Draw.
            Point pt = _drawing.CanvasToClient(x, y);
            pt.X -= _drawing.Width / 2;
            pt.Y -= _drawing.Height / 2;

            switch (e.Type)
            {
                case TouchActionType.Pressed:
                    // Only one finger draws at a time; a second press while one is tracked is
                    // ignored.
                    if (_touchId != -1)
                    {
                        break;
                    }

                    _touchId = e.Id;
                    _touchX = pt.X;
                    _touchY = pt.Y;

                    // An integration test sometimes surfaces the situation where we DOWN without ever received an UP
                    // Resulting in the canvas not being drawn and an error
                    // Hence, we check if a stroke has started, then end it first before starting a new one
                    if (_drawing.StrokeStarted)
                    {
                        _drawing.StrokeEnd(pt.X, pt.Y);
                    }

                    _drawing.StrokeStart(pt.X, pt.Y);
                    CanvasView.InvalidateSurface();
                    StrokeStarted?.Invoke(this, new StrokeEventArgs(pt));
                    break;

                case TouchActionType.Moved:
                    {
                        if (_touchId != e.Id)
                        {
                            break;
                        }

                        double dx = _touchX - pt.X;
                        double dy = _touchY - pt.Y;
                        double distance = Math.Sqrt(Math.Pow(dx, 2) + Math.Pow(dy, 2));

                        // A point is added only after the finger has moved more than 5 pixels from
                        // the last added point; from 0,0 a move to 3,4 is exactly 5 and is
                        // skipped.
                        if (distance > 5)
                        {
                            _touchX = pt.X;
                            _touchY = pt.Y;

                            _drawing.StrokeLineTo(pt.X, pt.Y);
                            CanvasView.InvalidateSurface();
                        }
                    }
                    break;

                case TouchActionType.Released:   // End a stroke
                case TouchActionType.Cancelled:
                    // Released and Cancelled both end the stroke, and the final position is added
                    // even when it lies within the 5-pixel threshold.
                    if (_touchId == e.Id)
                    {
                        _touchId = -1;
                        _drawing.StrokeEnd(pt.X, pt.Y);
                        CanvasView.InvalidateSurface();
                        StrokeEnded?.Invoke(this, new StrokeEventArgs(pt));
                    }
                    break;
            }
        }

        private void OnCanvasWrapperSizeChanged(object sender, EventArgs e)
        {
            _reposition = true;
        }

        /// <summary>
        /// Width and Height are the drawing area size in pixels, and Points are copies of the
        /// stored strokes.
        /// </summary>
        public Data GetData()
        {
            return new Data()
            {
                Width = _drawing.Width,
                Height = _drawing.Height,
                Points = _drawing.GetPoints()
            };
        }

        public void SetData(Data data)
        {
            // A null argument resets the size and removes all strokes but does not repaint; call
            // Invalidate to refresh the view.
            if (data == null)
            {
                _drawing.Resize(0, 0);
                _drawing.Clear();
                return;
            }

            _drawing.Resize(data.Width, data.Height);
            // Flags a recentre so the next paint places the restored drawing area in the middle of
            // the canvas.
            _reposition = true;
            _drawing.SetPoints(data.Points);
            CanvasView.InvalidateSurface();
        }

        public void Clear()
        {
            _drawing.Clear();
            CanvasView.InvalidateSurface();
        }

        /// <summary>
        /// A new colour or width is only picked up by the next paint; these setters do not
        /// invalidate the canvas.
        /// </summary>
        public void SetStrokeColor(Color color)
        {
            _drawing.StrokeColor = color;
        }

        public void SetStrokeWidth(double width)
        {
            _drawing.StrokeWidth = width;
        }

        public void Invalidate()
        {
            CanvasView.InvalidateSurface();
        }

        public bool HasStrokes
        {
            get
            {
                return _drawing.HasStrokes;
            }
        }

        public async Task<byte[]> GetImageData()
        {
            return await _drawing.GetImageData();
        }

        public static readonly BindableProperty StrokeColorProperty = BindableProperty.Create(
            propertyName: "StrokeColor",
            returnType: typeof(Color),
            declaringType: typeof(StrokePad),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnStrokeColorChanged);

        /// <summary>
        /// Pushes the bound value into the drawing whenever the bindable property changes.
        /// </summary>
        private static void OnStrokeColorChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            if (bindable is StrokePad sp)
            {
                sp.SetStrokeColor((Color)newvalue);
            }
        }

        public Color StrokeColor
        {
            get
            {
                return (Color)GetValue(StrokeColorProperty);
            }
            set
            {
                // Equal values return early so no change notification is raised; OnPropertyChanged
                // without an argument reports the name StrokeColor.
                if (StrokeColor == value)
                {
                    return;
                }

                SetValue(StrokeColorProperty, value);
                OnPropertyChanged();
            }
        }

        public static readonly BindableProperty StrokeWidthProperty = BindableProperty.Create(
            propertyName: "StrokeWidth",
            returnType: typeof(Double),
            declaringType: typeof(StrokePad),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnStrokeWidthChanged);

        private static void OnStrokeWidthChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            if (bindable is StrokePad sp)
            {
                sp.SetStrokeWidth((Double)newvalue);
            }
        }

        public Double StrokeWidth
        {
            get
            {
                return (Double)GetValue(StrokeWidthProperty);
            }
            set
            {
                if (StrokeWidth == value)
                {
                    return;
                }

                SetValue(StrokeWidthProperty, value);
                OnPropertyChanged();
            }
        }
    }
}
