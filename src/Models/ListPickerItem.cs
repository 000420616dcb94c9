/*
 * Holds one entry of a pickable list: a key, two description lines, icon data, selection and
 * visibility flags, a sort order and an arbitrary tag. The attribute has the PropertyChanged
 * library add change notification to its properties. Entries compare by their combined
 * description.
 */
using System;
using PropertyChanged;
using DalvaNex.Client.Helpers;

namespace DalvaNex.Client.Models
{
    [AddINotifyPropertyChangedInterface]
    public class ListPickerItem : IComparable<ListPickerItem>
    {
        public ListPickerItem() {}

        /// <summary>
        /// Copies all eleven properties; Tag ends up referencing the same object as the source, and
        /// a null item throws.
        /// </summary>
        public ListPickerItem(ListPickerItem item)
        {
            Id = item.Id;
            Key = item.Key;
            Description1 = item.Description1;
            Description2 = item.Description2;
            IconCode = item.IconCode;
            IconColor = item.IconColor;
            IsSelected = item.IsSelected;
            IsVisible = item.IsVisible;
            IsHidden = item.IsHidden;
            SortOrder = item.SortOrder;
            Tag = item.Tag;
        }

        /// <summary>
        /// IsVisible keeps its true default and Description2 stays null.
        /// </summary>
        public ListPickerItem(string key, string description, string iconCode = "")
        {
            Key = key;
            Description1 = description;
            IconCode = iconCode;
        }

        public int Id { get; set; }
        public string Key { get; set; }
        public string Description1 { get; set; }
        public string Description2 { get; set; }

        public string FullDescription
        {
            get
            {
                if (StringHelper.IsEmpty(Description2))
                {
                    return Description1;
                }

                // For example, "Oak" and "Large" give "Oak | Large".
                return Description1 + " | " + Description2;
            }
        }

        public string IconCode { get; set; }
        public string IconColor { get; set; }

        public bool IsSelected { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsHidden { get; set; }
        public object Tag { get; set; }

        public int SortOrder { get; set; }

        public int CompareTo(ListPickerItem other)
        {
            if (other == null)
            {
                // A positive result places a null other before this item.
                return 1;
            }

            // Ordinal comparison is case-sensitive, so "B" sorts before "a"; SortOrder plays no
            // part.
            return string.Compare(FullDescription, other.FullDescription, StringComparison.Ordinal);
        }
    }
}
