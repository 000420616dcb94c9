namespace DalvaNex.Client.Enums
{
    /// <summary>
    /// Priority of a message
    /// </summary>
    public enum MessagePriorityType
    {
        /// <summary>
        /// Undefined
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Normal
        /// </summary>
        Normal = 1,

        /// <summary>
        /// Urgent
        /// </summary>
        Urgent = 2
    }
}
