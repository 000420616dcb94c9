/*
 * Holds one map group's id, parent id, description and selection and layer flags as a bindable
 * object. Every property setter returns early when the value is unchanged; otherwise it stores the
 * value and raises PropertyChanged with its own name.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DalvaNex.Client.Models
{
    public class MapGroupData : INotifyPropertyChanged
    {
        int _Id;
        int _ParentId;
        string _Description;
        bool _IsSelectable;
        bool _IsSelected;
        bool _IsLayer;

        /// <summary>
        /// Re-assigning the current value raises no event, so bound views only refresh on a real
        /// change.
        /// </summary>
        public int Id { get => _Id; set { if (_Id == value) { return; } _Id = value; OnPropertyChanged(); } }
        public int ParentId { get => _ParentId; set { if (_ParentId == value) { return; } _ParentId = value; OnPropertyChanged(); } }
        /// <summary>
        /// String == compares contents, so setting an equal string, or null over null, raises
        /// nothing.
        /// </summary>
        public string Description { get => _Description; set { if (_Description == value) { return; } _Description = value; OnPropertyChanged(); } }
        public bool IsSelectable { get => _IsSelectable; set { if (_IsSelectable == value) { return; } _IsSelectable = value; OnPropertyChanged(); } }
        public bool IsSelected { get => _IsSelected; set { if (_IsSelected == value) { return; } _IsSelected = value; OnPropertyChanged(); } }
        public bool IsLayer { get => _IsLayer; set { if (_IsLayer == value) { return; } _IsLayer = value; OnPropertyChanged(); } }

        /// <summary>
        /// The field target puts the attribute on the event's backing field, keeping subscribed
        /// handlers out of serialized state.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
