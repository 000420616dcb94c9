/*
 * Wraps a single integer receipt status id as a public field.
 */
namespace DalvaNex.Client.Models
{
    public class MessageReceiptStatusIdWrapper
    {
        public int MessageReceiptStatusId;
    }
}
