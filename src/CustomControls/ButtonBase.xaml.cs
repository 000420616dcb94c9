/*
 * A Grid built from its XAML layout that exposes its inner FramedLabel, InternalButton, through
 * the read-only MainButton property.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration.WindowsSpecific;
using Xamarin.Forms.PlatformConfiguration;

namespace DalvaNex.Client.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ButtonBase : Xamarin.Forms.Grid
    {
        public ButtonBase()
        {
            InitializeComponent();
        }

        public FramedLabel MainButton => this.InternalButton;
    }
}
