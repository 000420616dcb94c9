/*
 * A tree display built on CollectionView, driven by one Root object. Setting Root, directly or
 * through the binding context's Root, shows the root's List as the items and, when the root has a
 * selected item, expands the tree to that item and then scrolls it to the top after a short delay.
 */
using DalvaNex.Client.Models;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace DalvaNex.Client.ExtendedControls
{
    public class TreeView : CollectionView
    {
        // Using a BindableProperty as the backing store for Root.  This enables animation, styling, binding, etc...
        public static readonly BindableProperty RootProperty =
            BindableProperty.Create("Root", typeof(TreeViewRoot), typeof(TreeView), null, BindingMode.TwoWay, null, OnRootChanged, null, null);

        public TreeView() : base()
        {
            // Binds Root two-way to a "Root" property on the binding context.
            this.SetBinding(RootProperty, "Root", BindingMode.TwoWay);
        }

        private async void ScrollToSelectedItem()
        {
            // Root is read again after the half-second wait, so a root cleared in the meantime
            // cancels the scroll.
            await Task.Delay(500);
            if (this.Root is not null)
                base.ScrollTo(this.Root.SelectedItem, null, ScrollToPosition.Start, true);
        }

        private static void OnRootChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var control = bindable as TreeView;

            if (control is not null)
            {
                // A null or non-TreeViewRoot value clears the items.
                if (newvalue is TreeViewRoot root)
                {
                    control.ItemsSource = root.List;

                    if (root.SelectedItem != null)
                    {
                        // The tree is expanded to the item before the scroll starts.
                        root.ForceExpandToItem(root.SelectedItem);
                        control.ScrollToSelectedItem();
                    }
                }
                else
                    control.ItemsSource = null;

            }
        }

        public TreeViewRoot Root
        {
            get { return (TreeViewRoot)GetValue(RootProperty); }
            set
            {
                // An equal value returns early, so no extra PropertyChanged is raised.
                if (object.Equals(this.Root, value))
                    return;
                SetValue(RootProperty, value);
                OnPropertyChanged("Root");
            }
        }
    }
}
