/*
 * Provides the attached Text and Position properties and keeps a TooltipEffect on a view in step
 * with its Text. Setting non-empty text adds an effect if none is present, and clearing the text
 * removes the existing one. Position is only stored; the effect, named from GroupName and the type
 * name, reads both values.
 */
using System.Linq;
using Xamarin.Forms;

namespace DalvaNex.Client.Effects
{
    /// <summary>
    /// Side of the view a tooltip shows on.
    /// </summary>
    public enum TooltipPosition
    {
        Top,
        Bottom,
        Left,
        Right
    }

    /// <summary>
    /// Tooltip text and side attached to a view; a view with text gets this effect, which the
    /// platform reads.
    /// </summary>
    public class TooltipEffect : EffectBase
    {
        public static readonly BindableProperty TextProperty = BindableProperty.CreateAttached("Text", typeof(string), typeof(TooltipEffect), null, propertyChanged: OnTextChanged);
        /// <summary>
        /// Views that never set a side get Bottom.
        /// </summary>
        public static readonly BindableProperty PositionProperty = BindableProperty.CreateAttached("Position", typeof(TooltipPosition), typeof(TooltipEffect), TooltipPosition.Bottom);

        public TooltipEffect() : base(GroupName + "." + nameof(TooltipEffect))
        {
        }

        public static string GetText(BindableObject view) => (string)view.GetValue(TextProperty);

        public static void SetText(BindableObject view, string value) => view.SetValue(TextProperty, value);

        public static TooltipPosition GetPosition(BindableObject view) => (TooltipPosition)view.GetValue(PositionProperty);

        public static void SetPosition(BindableObject view, TooltipPosition value) => view.SetValue(PositionProperty, value);

        private static void OnTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Only views carry effects, so any other bindable just stores the text.
            if (!(bindable is View view))
            {
                return;
            }

            var effect = view.Effects.OfType<TooltipEffect>().FirstOrDefault();
            // Null and empty text are treated alike and both remove the effect.
            if (string.IsNullOrEmpty(newValue as string))
            {
                view.Effects.Remove(effect);
            }
            else if (effect == null)
            {
                // An effect is added only when none is present, so repeated text changes never
                // stack effects.
                view.Effects.Add(new TooltipEffect());
            }
        }
    }
}
