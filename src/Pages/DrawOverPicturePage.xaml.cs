/*
 * Code-behind for a page that draws over a picture on a SkiaSharp canvas, with a toolbox that
 * switches between a Draw group and a Move/Resize group of buttons. The page creates two handler
 * objects and pushes them out through OneWayToSource bindings, so the bound context can attach its
 * own actions. Toolbox taps go to OnBarAction, which toggles the button groups and invokes the bar
 * handler's actions. Canvas paint, touch, pinch and size events are passed to the canvas handler's
 * actions. Button enable states flow back through the bar handler's Update*State methods into the
 * OnXxxState methods here.
 */
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Effects;
using DalvaNex.Client.Interfaces;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DrawOverPicturePage : ContentPage, IDisposable
    {
        /// <summary>
        /// Numeric ids for the toolbox buttons; OnBarAction switches on them.
        /// </summary>
        private sealed class ItemId
        {
            public const int Default = 0;
            /// <summary>
            /// Both mode-switch buttons share this id, so OnBarAction checks the item's group to
            /// tell which direction to switch.
            /// </summary>
            public const int Mode = 1;
            public const int Fit = 2;
            public const int ZoomIn = 3;
            public const int ZoomOut = 4;
            public const int Undo = 5;
            public const int Red = 6;
            public const int Green = 7;
            public const int Blue = 8;
        } 

        /// <summary>
        /// Group ids, used to show or hide a whole set of buttons at once.
        /// </summary>
        private sealed class ItemGroupId
        {
            public const int Default = 0;
            public const int Draw = 1;
            public const int MoveResize = 2;
        } 

        /// <summary>
        /// Choice ids; buttons marked Color form the set that UpdateColorItems restyles together.
        /// </summary>
        private sealed class ItemChoiceId
        {
            public const int Default = 0;
            public const int Color = 1;
        } 

        /// <summary>
        /// Declared OneWay, but the constructor binds it OneWayToSource, so values flow from the
        /// page to the BindingContext.
        /// </summary>
        public static readonly BindableProperty BarHandlerProperty =
            BindableProperty.Create(nameof(BarHandler), typeof(IDrawOverPictureBarHandler), typeof(DrawOverPicturePage), default(IDrawOverPictureBarHandler), BindingMode.OneWay);

        public static readonly BindableProperty CanvasHandlerProperty =
            BindableProperty.Create(nameof(CanvasHandler), typeof(ICanvasHandler), typeof(DrawOverPicturePage), default(ICanvasHandler), BindingMode.OneWay);

        public DrawOverPicturePage()
        {
            InitializeComponent();

            // OneWayToSource copies each handler assigned below into the BindingContext property
            // with the same name, so that context can set the handler's actions.
            this.SetBinding(BarHandlerProperty, nameof(BarHandler), BindingMode.OneWayToSource);
            this.SetBinding(CanvasHandlerProperty, nameof(CanvasHandler), BindingMode.OneWayToSource);

            // Set before any canvas event can fire, because every canvas event handler
            // dereferences CanvasHandler.
            CanvasHandler = new CanvasHandlerImpl(CanvasView);

            ToolBox.AddButton("\uDB80\uDD2F", ItemId.Blue, ItemGroupId.Draw, ItemChoiceId.Color).TextColor = Color.Blue;
            ToolBox.AddButton("\uDB80\uDD2F", ItemId.Green, ItemGroupId.Draw, ItemChoiceId.Color).TextColor = Color.YellowGreen;
            // Red is added with the same glyph that UpdateColorItems gives the selected color, so
            // red looks selected before any pick.
            ToolBox.AddButton("\uDB81\uDDE0", ItemId.Red, ItemGroupId.Draw, ItemChoiceId.Color).TextColor = Color.Red;
            ToolBox.AddButton("\uDB81\uDD4C", ItemId.Undo, ItemGroupId.Draw, ItemChoiceId.Default);
            ToolBox.AddButton("\uDB80\uDC41", ItemId.Mode, ItemGroupId.Draw, ItemChoiceId.Default);
            ToolBox.AddButton("\uDB80\uDF4A", ItemId.ZoomOut, ItemGroupId.MoveResize, ItemChoiceId.Default);
            ToolBox.AddButton("\uDB80\uDF4B", ItemId.ZoomIn, ItemGroupId.MoveResize, ItemChoiceId.Default);
            ToolBox.AddButton("\uDB82\uDE24", ItemId.Fit, ItemGroupId.MoveResize, ItemChoiceId.Default);
            ToolBox.AddButton("\uDB80\uDFEA", ItemId.Mode, ItemGroupId.MoveResize, ItemChoiceId.Default);
            // Buttons are added first and the bar is rebuilt only once, after the whole set is
            // added.
            ToolBox.Rebuild();

            // Start in draw mode: only the Draw group is visible.
            HideShowGroup(ItemGroupId.MoveResize, false);

            ToolBox.ActionCommand = new Command(obj =>
            {
                OnBarAction(obj);
            });

            // Only the four *State callbacks are filled here, so the handler can enable or disable
            // buttons; the other actions are left for the bound context to assign.
            BarHandler = new BarHandlerImpl()
            {
                OnUndoState = OnUndoState,
                OnFitState = OnFitState,
                OnZoomInState = OnZoomInState,
                OnZoomOutState = OnZoomOutState
            };

            CanvasWrapper.SizeChanged += OnCanvasWrapperSizeChanged;
        }

        /// <summary>
        /// Detaches the size handler so the wrapper no longer calls into this page, then disposes
        /// the canvas handler.
        /// </summary>
        public void Dispose()
        {
            CanvasWrapper.SizeChanged -= OnCanvasWrapperSizeChanged;
            CanvasHandler.Dispose();
        }

        public IDrawOverPictureBarHandler BarHandler
        {
            get => (IDrawOverPictureBarHandler)GetValue(BarHandlerProperty);
            set
            {
                // Skips SetValue and the change notification when the same handler is assigned
                // again.
                if (Equals(BarHandler, value))
                    return;

                SetValue(BarHandlerProperty, value);
                OnPropertyChanged(nameof(BarHandler));
            }
        }

        public ICanvasHandler CanvasHandler
        {
            get => (ICanvasHandler)GetValue(CanvasHandlerProperty);
            set
            {
                if (Equals(CanvasHandler, value))
                    return;

                SetValue(CanvasHandlerProperty, value);
                OnPropertyChanged(nameof(CanvasHandler));
            }
        }

        /// <summary>
        /// Reached through BarHandlerImpl.UpdateUndoState; it enables or disables the Undo button.
        /// </summary>
        private void OnUndoState(bool available)
        {
            ToolBox.FindButtonById(ItemId.Undo).IsEnabled = available;
        }

        private void OnFitState(bool available)
        {
            ToolBox.FindButtonById(ItemId.Fit).IsEnabled = available;
        }

        private void OnZoomInState(bool available)
        {
            ToolBox.FindButtonById(ItemId.ZoomIn).IsEnabled = available;
        }

        private void OnZoomOutState(bool available)
        {
            ToolBox.FindButtonById(ItemId.ZoomOut).IsEnabled = available;
        }

        /// <summary>
        /// Sets visibility on every toolbox item in the given group and leaves other groups
        /// unchanged.
        /// </summary>
        private void HideShowGroup(int groupId, bool visible)
        {
            ToolBox.ForEachItem(item => item.GroupId == groupId, item => item.IsVisible = visible);
        }

        /// <summary>
        /// Gives the picked color button the selected glyph and every other Color button the
        /// unselected glyph, so at most one color looks selected.
        /// </summary>
        private void UpdateColorItems(int selectedId)
        {
            ToolBox.ForEachItem(item => item.ChoiceId == ItemChoiceId.Color, item =>
            {
                if (item.Body is Label label)
                    label.Text = item.Id == selectedId ? "\uDB81\uDDE0" : "\uDB80\uDD2F";
            });
        }

        /// <summary>
        /// Ignores command parameters that are not toolbox items.
        /// </summary>
        private void OnBarAction(object obj)
        {
            if (!(obj is LiteBar.Item item))
                return;

            switch (item.Id)
            {
                case ItemId.Mode:
                    // The Draw group's Mode button switches to move/resize; the Move/Resize
                    // group's Mode button switches back to draw.
                    if (item.GroupId == ItemGroupId.Draw)
                    {
                        HideShowGroup(ItemGroupId.Draw, false);
                        HideShowGroup(ItemGroupId.MoveResize, true);
                        // A bar action the context has not assigned is skipped, because every
                        // action is invoked with ?.Invoke.
                        BarHandler.OnMoveResizeMode?.Invoke();
                    }
                    else
                    {
                        HideShowGroup(ItemGroupId.MoveResize, false);
                        HideShowGroup(ItemGroupId.Draw, true);
                        BarHandler.OnDrawMode?.Invoke();
                    }
                    break;

                case ItemId.Undo:
                    BarHandler.OnUndo?.Invoke();
                    break;

                case ItemId.Red:
                    // The glyphs are updated before the color is reported, so the bar shows the
                    // pick even when OnPickColor is unset.
                    UpdateColorItems(item.Id);
                    BarHandler.OnPickColor?.Invoke(Color.Red);
                    break;

                case ItemId.Green:
                    UpdateColorItems(item.Id);
                    BarHandler.OnPickColor?.Invoke(Color.YellowGreen);
                    break;

                case ItemId.Blue:
                    UpdateColorItems(item.Id);
                    BarHandler.OnPickColor?.Invoke(Color.Blue);
                    break;

                case ItemId.Fit:
                    BarHandler.OnFit?.Invoke();
                    break;

                case ItemId.ZoomIn:
                    BarHandler.OnZoomIn?.Invoke();
                    break;

                case ItemId.ZoomOut:
                    BarHandler.OnZoomOut?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// The canvas wrapper's size change is passed on so the context can recompute its layout.
        /// </summary>
        private void OnCanvasWrapperSizeChanged(object sender, EventArgs e)
        {
            CanvasHandler.OnSizeChanged?.Invoke();
        }

        private void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            CanvasHandler.OnPaint?.Invoke(e);
        }

        private void OnCanvasWrapperTouch(object sender, TouchActionEventArgs e)
        {
            CanvasHandler.OnTouch?.Invoke(e);
        }

        private void OnCanvasWrapperPinch(object sender, PinchGestureEventArgs e)
        {
            CanvasHandler.OnPinch?.Invoke(e);
        }

        /// <summary>
        /// Holds the actions for both directions: the page calls the mode, undo, fit, zoom and
        /// color actions, and a caller of Update*State reaches the page's button enable callbacks.
        /// </summary>
        private class BarHandlerImpl : IDrawOverPictureBarHandler
        {
            public BarHandlerImpl()
            {
            }

            public Action OnDrawMode { get; set; }

            public Action OnMoveResizeMode { get; set; }

            public Action OnUndo { get; set; }

            public Action<bool> OnUndoState { get; set; }

            public Action OnFit { get; set; }

            public Action<bool> OnFitState { get; set; }

            public Action OnZoomIn { get; set; }

            public Action<bool> OnZoomInState { get; set; }

            public Action OnZoomOut { get; set; }

            public Action<bool> OnZoomOutState { get; set; }

            public Action<Color> OnPickColor { get; set; }

            /// <summary>
            /// Has no effect unless OnUndoState is set; the page sets it in its constructor.
            /// </summary>
            public void UpdateUndoState(bool available)
            {
                OnUndoState?.Invoke(available);
            }

            public void UpdateFitState(bool available)
            {
                OnFitState?.Invoke(available);
            }

            public void UpdateZoomInState(bool available)
            {
                OnZoomInState?.Invoke(available);
            }

            public void UpdateZoomOutState(bool available)
            {
                OnZoomOutState?.Invoke(available);
            }
        }

        /// <summary>
        /// Exposes the canvas view's size in two units. Width and Height are in layout points, and
        /// PixelWidth and PixelHeight are the drawing surface size in pixels.
        /// </summary>
        private class CanvasHandlerImpl : ICanvasHandler
        {
            public CanvasHandlerImpl(SKCanvasView view)
            {
                View = view;
            }

            /// <summary>
            /// Nothing is released here; the view belongs to the page.
            /// </summary>
            public void Dispose()
            {
            }

            public SKCanvasView View { get; }

            public double Width => View.Width;

            public double Height => View.Height;

            public double PixelWidth => View.CanvasSize.Width;

            public double PixelHeight => View.CanvasSize.Height;

            public Action<SKPaintSurfaceEventArgs> OnPaint { get; set; }

            public Action<TouchActionEventArgs> OnTouch { get; set; }

            public Action<PinchGestureEventArgs> OnPinch { get; set; }

            public Action OnSizeChanged { get; set; }

            /// <summary>
            /// Asks the view to repaint, which raises PaintSurface and so the OnPaint action.
            /// </summary>
            public void InvalidateSurface()
            {
                View.InvalidateSurface();
            }

            /// <summary>
            /// Scales by the ratio of surface pixels to layout points; with Width 400 and
            /// CanvasSize.Width 1200, a value of 10 points gives 30 pixels.
            /// </summary>
            public double PointsToPixels(double value)
            {
                return (value * View.CanvasSize.Width) / View.Width;
            }

            /// <summary>
            /// This is the inverse of PointsToPixels; with the same sizes, 30 pixels gives 10
            /// points.
            /// </summary>
            public double PixelsToPoints(double value)
            {
                return (value * View.Width) / View.CanvasSize.Width;
            }
        }
    }
}
