using System;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
    /// <summary>
    /// IMessage carrying one System.Uri, which is null unless set.
    /// </summary>
    public class UriSchemeMessage : IMessage
    {
        public Uri Uri { get; set; }
    }
}
