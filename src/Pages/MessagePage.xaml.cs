using DalvaNex.Client.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
    /// <summary>
    /// One message: text, Markdown or HTML by its content type, its link and a close button.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MessagePage : ContentPage
    {
        public MessagePage()
        {
            InitializeComponent();
            MarkdownBody.Theme = MarkdownHelper.GetTheme();
        }
    }
}
