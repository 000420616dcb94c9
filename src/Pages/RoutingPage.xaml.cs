/*
 * Code-behind for a Xamarin.Forms content page whose layout comes from compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using DalvaNex.Client.Resources;


namespace DalvaNex.Client.Pages
{
	[XamlCompilation( XamlCompilationOptions.Compile )]
	public partial class RoutingPage : ContentPage
	{
		#region Constructors

		public RoutingPage()
		{
			// Builds the XAML-declared controls, which are unset until this runs.
			InitializeComponent();
		}

		#endregion
	}
}
