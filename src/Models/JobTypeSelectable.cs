/*
 * Extends JobType with a selection flag that raises PropertyChanged only when its value actually
 * changes, so bound views can follow which job types are picked.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DalvaNex.Client.Annotations;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Models
{
    public class JobTypeSelectable : JobType, ISelectable, INotifyPropertyChanged
    {
        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Skipping equal assignments keeps subscribers from getting redundant change
                // notifications.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call does nothing when no handler is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
