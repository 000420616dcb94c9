/*
 * Transfer shape of a message, with crew ids held as a real list. The constructor converts a
 * stored Message back, mapping MessageStatusId to MessageReceiptStatusId and parsing the CrewIds
 * JSON string.
 */
using DalvaNex.Client.Enums;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Models
{
    public class MessageView
    {
        public int MessageId { get; set; }

        public string Title { get; set; }

        public string MessageBody { get; set; }

        public string Url { get; set; }

        public MessageContentType MessageContentTypeId { get; set; }

        public MessagePriorityType MessagePriorityId { get; set; }

        public MessageStatusType MessageReceiptStatusId { get; set; }

        public DateTime CreatedTime { get; set; }

        public List<int> CrewIds { get; set; }

        public MessageView()
        {
        }

        /// <summary>
        /// Message's own Id is dropped, so only MessageId identifies the message in the view.
        /// </summary>
        public MessageView(Message message)
        {
            MessageId = message.MessageId;
            Title = message.Title;
            MessageBody = message.MessageBody;
            Url = message.Url;
            MessageContentTypeId = message.MessageContentTypeId;
            MessagePriorityId = message.MessagePriorityId;
            MessageReceiptStatusId = message.MessageStatusId;
            CreatedTime = message.CreatedTime;

            // A null column gives an empty list, so callers can iterate CrewIds without a null
            // check. For example, the JSON string [3,7] yields a list holding 3 and 7.
            if (message.CrewIds == null)
                CrewIds = new List<int>(); // Need to initialize in case of some data weirdness
            else
                CrewIds = JsonConvert.DeserializeObject<List<int>>(message.CrewIds);
        }
    }
}
