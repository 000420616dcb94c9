/*
 * Holds one message's status (message id, status type, time and a pending flag) as a bindable
 * object. Each setter raises PropertyChanged only when the value changes. It can start empty or be
 * filled from a MessageStatus, whose four values it copies through those setters.
 */
using DalvaNex.Client.Enums;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DalvaNex.Client.Models
{
    public class MessageStatusView : INotifyPropertyChanged
    {
        #region Variables
        int _MessageId;
        MessageStatusType _StatusId;
        DateTime _Time;
        bool _IsPending;
        #endregion

        public int MessageId { get => _MessageId; set { if (_MessageId == value) { return; } _MessageId = value; OnPropertyChanged(); } }
        public MessageStatusType StatusId { get => _StatusId; set { if (_StatusId == value) { return; } _StatusId = value; OnPropertyChanged(); } }
        /// <summary>
        /// DateTime.Equals compares ticks only, so two times that differ only in Kind count as
        /// equal and raise nothing.
        /// </summary>
        public DateTime Time { get => _Time; set { if (_Time.Equals(value)) { return; } _Time = value; OnPropertyChanged(); } }
        public bool IsPending { get => _IsPending; set { if (_IsPending == value) { return; } _IsPending = value; OnPropertyChanged(); } }

        /// <summary>
        /// Leaves every field at its default: id 0, the enum's zero value, DateTime.MinValue and
        /// false.
        /// </summary>
        public MessageStatusView() { }

        /// <summary>
        /// Throws NullReferenceException when status is null; the setters' events have no
        /// subscribers yet.
        /// </summary>
        public MessageStatusView(MessageStatus status)
        {
            MessageId = status.MessageId;
            StatusId = status.StatusId;
            Time = status.Time;
            IsPending = status.IsPending;
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
