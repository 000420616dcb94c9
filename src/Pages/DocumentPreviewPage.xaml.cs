/*
 * Spins the loading label while IsLoading is true, with IsLoading bound one-way from the binding
 * context's property of the same name. Each change goes through the bindable property's callback,
 * which stops any running rotation and restarts it from 0 when the value becomes true.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace DalvaNex.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DocumentPreviewPage : ContentPage
    {
        public static readonly BindableProperty IsLoadingProperty =
    BindableProperty.Create(nameof(IsLoading), typeof(bool), typeof(DocumentPreviewPage), null, BindingMode.OneWay, null, OnIsLoadingChanged);

        static void OnIsLoadingChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var control = bindable as DocumentPreviewPage;

            if (control != null)
            {
                // Stopping first keeps repeated true values from stacking animations; on false the
                // label stays at its current angle.
                control.LoadingLabel.CancelAnimations();
                control.LoadingLabel.AbortAnimation("LoadingAnimation");

                if ((bool)newvalue)
                {
                    Animation loadingAnimation = new Animation(v => control.LoadingLabel.Rotation = v, 0, 360, Easing.Linear);

                    // The rotation advances every 16 ms, makes one full turn per 1000 ms, and
                    // repeats until it is aborted by this name.
                    control.LoadingLabel.Animate("LoadingAnimation", loadingAnimation, 16, 1000, repeat: () => true);
                }
            }
        }

        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            set
            {
                // Equal values return early, so no change notification is raised.
                if (IsLoading == value)
                    return;

                SetValue(IsLoadingProperty, value);
                OnPropertyChanged();
            }
        }

        public DocumentPreviewPage()
        {
            InitializeComponent();
            // Values flow only from the BindingContext into the page.
            this.SetBinding(IsLoadingProperty, "IsLoading", BindingMode.OneWay);
        }
    }
}
