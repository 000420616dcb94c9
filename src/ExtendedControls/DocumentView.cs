/*
 * A WebView that carries a DocumentData value in a bindable Data property, bound two-way to the
 * Data member of its binding context.
 */
using DalvaNex.Client.Models;
using Xamarin.Forms;

namespace DalvaNex.Client.ExtendedControls
{
    public class DocumentView : WebView
    {
        public static readonly BindableProperty DataProperty = BindableProperty.Create("Data", typeof(DocumentData), typeof(DocumentView), default(System.Collections.ICollection), BindingMode.TwoWay);

        public DocumentView()
            : base()
        {
            this.SetBinding(DataProperty, "Data", BindingMode.TwoWay);
        }

        public DocumentData Data
        {
            get { return (DocumentData)GetValue(DataProperty); }
            set
            {
                // Equal values return early, so SetValue and the change notification are both
                // skipped.
                if (object.Equals(this.Data, value))
                {
                    return;
                }

                SetValue(DataProperty, value);
                this.OnPropertyChanged("Data");
            }
        }
    }
}
