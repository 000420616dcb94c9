/*
 * Message naming a detail page type, with an untyped object carried alongside as Data.
 */
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
    public class ChangePageMessage : IMessage
    {
        public DetailPageType DetailPageType { get; set; }
        public object Data { get; set; }
    }
}
