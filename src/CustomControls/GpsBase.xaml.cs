using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GpsBase : Grid
    {
        public GpsBase()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The position field; a tap captures the current location.
        /// </summary>
        public FramedLabel LocationButton => InternalLocationButton;

        /// <summary>
        /// The "here" icon, which captures the current location too.
        /// </summary>
        public Label HereButton => InternalHereButton;
    }
}
