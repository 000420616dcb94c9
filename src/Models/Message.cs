/*
 * Stores a message as a SQLite row with its own auto-incremented Id. When built from a
 * MessageView, it keeps content, priority, status and creation time as they are, and flattens the
 * crew id list into a JSON string for the CrewIds column.
 */
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using Newtonsoft.Json;
using SQLite;
using System;

namespace DalvaNex.Client.Models
{
    public class Message : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int MessageId { get; set; }

        public string Title { get; set; }

        public string MessageBody { get; set; }

        public string Url { get; set; }

        public MessageContentType MessageContentTypeId { get; set; }

        public MessagePriorityType MessagePriorityId { get; set; }

        public MessageStatusType MessageStatusId { get; set; }

        public DateTime CreatedTime { get; set; }

        public string CrewIds { get; set; }

        public Message()
        {
        }

        public Message(MessageView view)
        {
            MessageId = view.MessageId;
            Title = view.Title;
            MessageBody = view.MessageBody;
            Url = view.Url;
            MessageContentTypeId = view.MessageContentTypeId;
            MessagePriorityId = view.MessagePriorityId;
            // The view's receipt status is stored under the name MessageStatusId.
            MessageStatusId = view.MessageReceiptStatusId;
            CreatedTime = view.CreatedTime;

            // Serialized to JSON text because the column is a string. MessageView's constructor
            // parses it back into a list of ints.
            CrewIds = JsonConvert.SerializeObject(view.CrewIds, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }

    }
}
