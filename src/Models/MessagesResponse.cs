/*
 * Pairs a batch of message views with the Timestamp returned alongside them.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class MessagesResponse
    {
        public DateTime Timestamp { get; set; }

        public List<MessageView> Messages { get; set; }
    }
}
