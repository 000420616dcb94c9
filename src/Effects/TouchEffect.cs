using System;
using Xamarin.Forms;

namespace DalvaNex.Client.Effects
{
    /// <summary>
    /// Stage of a touch.
    /// </summary>
    public enum TouchActionType
    {
        Entered,
        Pressed,
        Moved,
        Released,
        Exited,
        Cancelled
    }

    /// <summary>
    /// Stage of a pinch.
    /// </summary>
    public enum GestureState
    {
        Started,
        Active,
        Finished,
        Cancelled
    }

    public delegate void TouchActionEventHandler(object sender, TouchActionEventArgs args);

    /// <summary>
    /// One touch point; Location is in device-independent units relative to the element.
    /// </summary>
    public class TouchActionEventArgs : EventArgs
    {
        public TouchActionEventArgs(long id, TouchActionType type, Point location, bool isInContact)
        {
            Id = id;
            Type = type;
            Location = location;
            IsInContact = isInContact;
        }

        public long Id { get; }
        public TouchActionType Type { get; }
        public Point Location { get; }
        public bool IsInContact { get; }
    }

    /// <summary>
    /// A pinch: Scale relative to its start, Origin the focus at the start, Translation the total move.
    /// </summary>
    public class PinchGestureEventArgs : EventArgs
    {
        public PinchGestureEventArgs(GestureState state, double scale, Point origin, Point translation)
        {
            State = state;
            Scale = scale;
            Origin = origin;
            Translation = translation;
        }

        public GestureState State { get; }
        public double Scale { get; }
        public Point Origin { get; }
        public Point Translation { get; }
    }

    /// <summary>
    /// Touch and pinch events of a view. The platform (here the host) delivers them through
    /// OnTouchAction and OnPinchAction.
    /// </summary>
    public class TouchEffect : EffectBase
    {
        public TouchEffect() : base(GroupName + "." + nameof(TouchEffect))
        {
        }

        public event TouchActionEventHandler TouchAction;

        public event EventHandler<PinchGestureEventArgs> PinchAction;

        /// <summary>
        /// Keep getting the touch after it leaves the view.
        /// </summary>
        public bool Capture { get; set; }

        /// <summary>
        /// Raises TouchAction for the element.
        /// </summary>
        public void OnTouchAction(Element element, TouchActionEventArgs args) => TouchAction?.Invoke(element, args);

        /// <summary>
        /// Raises PinchAction for the element.
        /// </summary>
        public void OnPinchAction(Element element, PinchGestureEventArgs args) => PinchAction?.Invoke(element, args);
    }
}
