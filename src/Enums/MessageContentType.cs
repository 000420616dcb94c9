namespace DalvaNex.Client.Enums
{
    /// <summary>
    /// Defines the content type of a message entity.
    /// </summary>
    public enum MessageContentType
    {
        /// <summary>
        /// Undefined
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Plain text
        /// </summary>
        Text = 1,

        /// <summary>
        /// Markdown content
        /// </summary>
        Markdown = 2,

        /// <summary>
        /// HTML content
        /// </summary>
        HTML = 3
    }
}
