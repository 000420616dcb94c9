namespace DalvaNex.Client.Enums
{
    /// <summary>
    /// Status of a message
    /// </summary>
    public enum MessageStatusType
    {
        /// <summary>
        /// Undefined
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Received
        /// </summary>
        Received = 1,

        /// <summary>
        /// Read
        /// </summary>
        Read = 2,
    }
}
