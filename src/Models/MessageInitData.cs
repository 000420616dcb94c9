/*
 * Gathers what a message page needs in order to open: title, message id, body, URL, content type,
 * priority, creation time and receipt status.
 */
using DalvaNex.Client.Enums;
using System;

namespace DalvaNex.Client.Models
{
    public class MessageInitData
    {
        public string PageTitle { get; set; }

        public int MessageId { get; set; }

        public string MessageBody { get; set; }

        public string Url { get; set; }

        public MessageContentType MessageContentTypeId { get; set; }

        public MessagePriorityType MessagePriorityId { get; set; }

        public DateTime CreatedTime { get; set; }

        public MessageStatusType MessageReceiptStatusId { get; set; }
    }
}
