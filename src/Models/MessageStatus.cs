/*
 * Stores one status entry for a message as a SQLite row with its own auto-incremented Id. The
 * message id, status, time and IsPending flag are copied field for field from a MessageStatusView.
 */
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using SQLite;
using System;

namespace DalvaNex.Client.Models
{
    public class MessageStatus : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int MessageId { get; set; }

        public MessageStatusType StatusId { get; set; }

        public DateTime Time { get; set; }

        public bool IsPending { get; set; }

        public MessageStatus()
        {

        }

        public MessageStatus(MessageStatusView view)
        {
            MessageId = view.MessageId;
            StatusId = view.StatusId;
            Time = view.Time;
            IsPending = view.IsPending;
        }
    }
}
