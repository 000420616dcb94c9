/*
 * Message carrying a single page title string as its only field.
 */
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
    public class ChangePageTitleMessage : IMessage
    {
        public string PageTitle { get; set; }
    }
}
