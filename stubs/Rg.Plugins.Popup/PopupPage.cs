// Stand-in for Rg.Plugins.Popup (not served here): the popup page and its XAML-set animation
// settings (kept as data; the host shows popups without animating them).
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Interfaces.Animations;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Interfaces.Animations
{
    /// <summary>An animation a popup page shows and hides with.</summary>
    public interface IPopupAnimation
    {
    }
}

namespace Rg.Plugins.Popup.Enums
{
    /// <summary>Where a popup moves in from or out to.</summary>
    public enum MoveAnimationOptions
    {
        Center,
        Left,
        Right,
        Top,
        Bottom
    }
}

namespace Rg.Plugins.Popup.Animations
{
    /// <summary>Scales the popup in and out.</summary>
    public class ScaleAnimation : IPopupAnimation
    {
        /// <summary>Where the popup comes in from.</summary>
        public MoveAnimationOptions PositionIn { get; set; }

        /// <summary>Where the popup goes out to.</summary>
        public MoveAnimationOptions PositionOut { get; set; }

        /// <summary>Start scale when showing.</summary>
        public double ScaleIn { get; set; } = 0.8;

        /// <summary>End scale when hiding.</summary>
        public double ScaleOut { get; set; } = 0.8;

        /// <summary>Show time in ms.</summary>
        public uint DurationIn { get; set; } = 200;

        /// <summary>Hide time in ms.</summary>
        public uint DurationOut { get; set; } = 200;

        /// <summary>Easing when showing.</summary>
        public Easing EasingIn { get; set; } = Easing.Linear;

        /// <summary>Easing when hiding.</summary>
        public Easing EasingOut { get; set; } = Easing.Linear;

        /// <summary>Whether the background fades too.</summary>
        public bool HasBackgroundAnimation { get; set; } = true;
    }
}

namespace Rg.Plugins.Popup.Pages
{
    /// <summary>A page shown on top of the app's pages by PopupNavigation.</summary>
    public class PopupPage : ContentPage
    {
        /// <summary>Bindable property of Animation.</summary>
        public static readonly BindableProperty AnimationProperty =
            BindableProperty.Create(nameof(Animation), typeof(IPopupAnimation), typeof(PopupPage));

        /// <summary>How the popup is shown and hidden.</summary>
        public IPopupAnimation Animation
        {
            get => (IPopupAnimation)GetValue(AnimationProperty);
            set => SetValue(AnimationProperty, value);
        }

        /// <summary>The host's tap outside the popup: pops it unless OnBackgroundClicked returns false.</summary>
        public bool SendBackgroundClicked()
        {
            var close = OnBackgroundClicked();
            if (close)
            {
                PopupNavigation.Instance.PopAsync();
            }
            return close;
        }

        /// <summary>A tap outside the popup; true closes it.</summary>
        protected virtual bool OnBackgroundClicked()
        {
            return true;
        }
    }
}
