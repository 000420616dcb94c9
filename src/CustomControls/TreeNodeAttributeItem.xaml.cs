/*
 * Code-behind for a Grid control whose layout comes from XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.CustomControls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TreeNodeAttributeItem : Grid
    {
        public TreeNodeAttributeItem()
        {
            // Builds the XAML-declared children; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
