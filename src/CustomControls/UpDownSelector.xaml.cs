/*
 * A grid that steps cyclically through a list of strings with up/down handlers and shows the
 * current entry in SelectedItemLabel. SelectionList and ListPosition are bindable. Their change
 * callbacks refresh the label and run SelectionChangedCommand with the selected string, so a
 * change from code or from a binding reports the new item. The constructor seeds a one-entry
 * placeholder list, so the label shows text before any list is bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    public partial class UpDownSelector : Grid
    {
        public static readonly BindableProperty SelectionListProperty = BindableProperty.Create("SelectionList", typeof(List<String>), typeof(UpDownSelector), null,
                                                                   BindingMode.OneWay, null, OnSelectionListPropertyChanged);

        /// <summary>
        /// A null list is ignored, so the label keeps its old text. Assigning the property inside
        /// the callback is a no-op because the value already matches.
        /// </summary>
        private static void OnSelectionListPropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            if (bindable is UpDownSelector b && newvalue != null)
            {
                b.SelectionList = (List<String>)newvalue;
                b.SelectionChanged();
            }
        }

        public List<String> SelectionList
        {
            get => (List<String>) GetValue(SelectionListProperty);
            set
            {
                if (Object.Equals(SelectionList, value))
                {
                    return;
                }
                SetValue(SelectionListProperty, value);
                // SelectedItem depends on both list and position, so it is announced along with
                // the list.
                OnPropertyChanged("SelectedItem");
                OnPropertyChanged("SelectionList");
            }
        }

        /// <summary>
        /// TwoWay, so steps made with the buttons are written back to the bound source.
        /// </summary>
        public static readonly BindableProperty ListPositionProperty = BindableProperty.Create("ListPosition", typeof(Int32), typeof(UpDownSelector), 0,
                                                           BindingMode.TwoWay, null, OnListPositionPropertyChanged);

        private static void OnListPositionPropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            if (bindable is UpDownSelector b && newvalue != null)
            {
                b.ListPosition = (Int32)newvalue;
                b.SelectionChanged();
            }
        }
        public int ListPosition
        {
            get => (Int32)GetValue(ListPositionProperty);
            set
            {
                if (this.ListPosition == value)
                {
                    return;
                }
                SetValue(ListPositionProperty, value);
                OnPropertyChanged("SelectedItem");
                OnPropertyChanged("ListPosition");
            }
        }

        public static readonly BindableProperty SelectionChangedCommandProperty =
                BindableProperty.Create("SelectionChangedCommand", typeof(Command), typeof(UpDownSelector), null, BindingMode.OneWay);

        public Command SelectionChangedCommand
        {
            get => (Command)GetValue(SelectionChangedCommandProperty);
            set
            {
                if (Object.Equals(SelectionChangedCommand, value))
                {
                    return;
                }
                SetValue(SelectionChangedCommandProperty, value);
                OnPropertyChanged();
            }
        }

        public UpDownSelector()
        {
            InitializeComponent();
            SelectionList = new List<string>() { "No Items" };
        }

        public string SelectedItem
        {
            get
            {
                // Returns an empty string when there is no list or the position is out of range,
                // e.g. position 3 with three entries.
                if (SelectionList != null && ListPosition >= 0 && ListPosition < SelectionList.Count)
                {
                    return SelectionList[ListPosition];
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// Increments with wrap-around: with three entries, position 2 goes to 0.
        /// </summary>
        void MoveUp(object sender, EventArgs e)
        {
            if (ListPosition < SelectionList.Count - 1)
            {
                ListPosition++;
            }
            else
            {
                ListPosition = 0;
            }
        }
        /// <summary>
        /// Decrements with wrap-around: position 0 goes to Count - 1. An empty list gives -1, for
        /// which SelectedItem returns an empty string.
        /// </summary>
        void MoveDown(object sender, EventArgs e)
        {
            if (ListPosition == 0)
            {
                ListPosition = SelectionList.Count - 1;
            }
            else
            {
                ListPosition--;
            }
        }

        /// <summary>
        /// The label and the command both receive SelectedItem, so the command parameter is the
        /// selected string, not the position.
        /// </summary>
        void SelectionChanged()
        {
            this.SelectedItemLabel.Text = this.SelectedItem;
            SelectionChangedCommand?.Execute(SelectedItem);
        }

    }
}
