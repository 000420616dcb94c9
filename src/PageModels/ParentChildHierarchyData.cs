/*
 * Holds one node of a parent/child tree as a bindable item: a node links to its parent by the
 * ParentId string rather than by reference, and carries display state (depth, margin, selection,
 * expansion, leaf flag). Every setter follows the same pattern: it skips when the new value equals
 * the current one, and otherwise stores the value and raises PropertyChanged with the property's
 * name, so bound views refresh only on real changes. No setter validates its input or keeps Depth,
 * Margin and IsLeaf consistent with one another; callers set each one.
 */
using System.Collections.Generic;
using System;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
    public class ParentChildHierarchyData : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The field: target puts NonSerialized on the event's delegate field, so subscribers are
        /// left out when the object is serialized.
        /// </summary>
        [field: NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        string id;
        public string Id
        {
            get => id;
            set
            {
                // Ordinal comparison is case-sensitive, so changing "a" to "A" counts as a change
                // and raises the event, while null to null does not.
                if (string.Equals(id, value, StringComparison.Ordinal))
                    return;
                id = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Id)));
            }
        }
        string parentId;
        public string ParentId
        {
            get => parentId;
            set
            {
                if (string.Equals(parentId , value , StringComparison.Ordinal))
                    return;                
                parentId = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ParentId)));
            }
        }
        int depth;
        public int Depth
        {
            get => depth;
            set
            {
                // There is no range check, so negative depths are stored as given.
                if (depth == value)
                    return;
                depth = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Depth)));
            }
        }
        string description;
        public string Description
        {
            get => description;
            set
            {
                if (string.Equals(description , value, StringComparison.Ordinal))
                    return;                
                description = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Description)));
            }
        }
        bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (isSelected == value)
                    return;
                isSelected = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
        bool isLeaf;
        public bool IsLeaf
        {
            get => isLeaf;
            set
            {
                if (isLeaf == value)
                    return;
                isLeaf = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsLeaf)));
            }
        }
        Thickness margin;
        public Thickness Margin
        {
            get => margin;
            set
            {
                // Thickness == compares all four sides by value, so assigning a new Thickness with
                // the same sides raises nothing.
                if (margin == value)
                    return;
                margin = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Margin)));
            }
        }
        /// <summary>
        /// Nodes start expanded, so only a change to false raises the event at first.
        /// </summary>
        bool isExpanded = true;
        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                if (isExpanded == value)
                    return;
                isExpanded = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }
        List<ParentChildHierarchyData> removedChildren;
        public List<ParentChildHierarchyData> RemovedChildren
        {
            get => removedChildren;
            set
            {
                // List<T> does not override Equals, so this is a reference check: mutating the
                // same list or assigning it again raises nothing, while a different list with the
                // same items does raise the event.
                if (Object.Equals(RemovedChildren, value))
                    return;
                removedChildren = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(RemovedChildren)));
            }
        }
    }
}
