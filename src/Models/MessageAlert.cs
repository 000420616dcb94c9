/*
 * Wraps a MessageView as an IAlert of type Message that can be bound. Title, Body, Time and Url
 * are read live from the wrapped message. IsRead is the only state kept apart from the message.
 */
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DalvaNex.Client.Models
{
    public class MessageAlert : IAlert, INotifyPropertyChanged
    {
        #region Variables
        MessageView _Message;
        bool _IsRead;
        /// <summary>
        /// Replacing the message raises PropertyChanged for Message, Title, Body, Time and Url,
        /// because all of them read from it; an Equals match raises nothing.
        /// </summary>
        private MessageView _message { get => _Message; set { if (Equals(_Message, value)) { return; } _Message = value; OnPropertyChanged(nameof(this.Message)); OnPropertyChanged(nameof(this.Title)); OnPropertyChanged(nameof(this.Body)); OnPropertyChanged(nameof(this.Time)); OnPropertyChanged(nameof(this.Url)); OnPropertyChanged(); } }
        #endregion

        public MessageAlert(MessageView message)
        {
            // Any events raised here reach nothing, since no handler can be attached yet.
            _message = message;
        }

        /// <summary>
        /// Fixed for every instance, whatever the message contains.
        /// </summary>
        public AlertType Type => AlertType.Message;
        public MessageView Message => _message;
        /// <summary>
        /// If the constructor received null, this getter and the ones below throw
        /// NullReferenceException.
        /// </summary>
        public string Title => _message.Title;
        public string Body => _message.MessageBody;
        public DateTime Time => _message.CreatedTime;
        public bool IsRead { get => _IsRead; set { if (_IsRead == value) { return; } _IsRead = value; OnPropertyChanged(); } }
        public string Url => _message.Url;

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
