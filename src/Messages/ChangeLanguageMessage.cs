/*
 * Message with no fields; its type alone is the whole signal.
 */
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
    public class ChangeLanguageMessage : IMessage
    {
    }
}
