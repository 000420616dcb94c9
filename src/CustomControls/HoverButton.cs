/*
 * Declares a Button subclass that adds no behavior of its own.
 */
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    public class HoverButton : Xamarin.Forms.Button
    {
        public HoverButton() : base()
        {

        }
    }
}
