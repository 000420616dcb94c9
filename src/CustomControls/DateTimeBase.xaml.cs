/*
 * A Grid built from its XAML layout that exposes three inner elements read-only: a FramedLabel as
 * DateButton, and two Labels as NowButton and DeleteButton.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DateTimeBase : Xamarin.Forms.Grid
    {
        public DateTimeBase()
        {
            InitializeComponent();
        }

        public FramedLabel DateButton => this.InternalDateButton;
        public Label NowButton => this.InternalNowButton;
        public Label DeleteButton => this.InternalDeleteButton;

    }
}
