/*
 * Message that carries only the identifier of a job type to add.
 */
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
    public class AddJobMessage : IMessage
    {
        public int JobTypeId { get; set; }
    }
}
