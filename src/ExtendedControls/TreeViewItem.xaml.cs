/*
 * Grid row that forwards taps to an ITreeViewItemHandler: a tap on the row calls SelectUnselect,
 * and a tap on IconLabel calls ExpandCollapse. The handler comes from a two-way binding to the
 * BindingContext's ItemHandler property, so the row keeps no selection or expansion state of its
 * own.
 */
using DalvaNex.Client.Interfaces;
using System.CodeDom.Compiler;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.ExtendedControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TreeViewItem : Grid
    {
        #region Public Xamarin forms binable properties

        public static readonly BindableProperty ItemHandlerProperty = BindableProperty.Create("ItemHandler", typeof(ITreeViewItemHandler), typeof(TreeViewItem), null, BindingMode.TwoWay);

        #endregion 

        #region Public properties

        public ITreeViewItemHandler ItemHandler
        {
            get { return (ITreeViewItemHandler)GetValue(ItemHandlerProperty); }
            set
            {
                // Skips SetValue and the extra change notification when the same handler is
                // assigned again.
                if (Equals(ItemHandler, value))
                    return;

                SetValue(ItemHandlerProperty, value);
                OnPropertyChanged();
            }
        }

        #endregion

        #region Construct

        public TreeViewItem()
        {   
            // Must run before IconLabel is used below, because it builds the XAML elements.
            InitializeComponent();
            SetBinding(ItemHandlerProperty, new Binding("ItemHandler", BindingMode.TwoWay));

            GestureRecognizers.Add(new TapGestureRecognizer() {
                Command = new Command( () => 
                { 
                    // Taps do nothing until a handler is bound.
                    ItemHandler?.SelectUnselect();
                })
            });

            IconLabel.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    ItemHandler?.ExpandCollapse();
                })
            });
        }
        #endregion
    }
}
