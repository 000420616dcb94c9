/*
 * Builds the job-list row template, where each row is a new JobListView that also receives the
 * list's own binding context.
 */
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.ItemViews;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
    public partial class JobListPage : ContentPage
    {
        private DataTemplate CreateJobItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var jobView = new JobListView();
                // The row sees the list's BindingContext as well as its own item, and the binding
                // updates the row if the list's context changes.
                jobView.SetBinding(JobListView.ParentBindingContextProperty, new Binding("BindingContext", source: MainList));
                return jobView;
            });
        }
    }
}
