using System;
using Xamarin.Forms;

namespace DalvaNex.Client.Effects
{
    /// <summary>
    /// Tells when the view is put on or taken off the screen; the platform (here the host)
    /// calls SendLoaded and SendUnloaded.
    /// </summary>
    public class ViewLifecycleEffect : EffectBase
    {
        public ViewLifecycleEffect() : base(GroupName + "." + nameof(ViewLifecycleEffect))
        {
        }

        public event EventHandler Loaded;

        public event EventHandler Unloaded;

        /// <summary>
        /// Raises Loaded with the element as sender.
        /// </summary>
        public void SendLoaded(Element element) => Loaded?.Invoke(element, EventArgs.Empty);

        /// <summary>
        /// Raises Unloaded with the element as sender.
        /// </summary>
        public void SendUnloaded(Element element) => Unloaded?.Invoke(element, EventArgs.Empty);
    }
}
