using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
    /// <summary>
    /// IMessage carrying one text string, which defaults to null.
    /// </summary>
    public class ShowMessagePopup : IMessage
    {
		public string Message { get; set; }
    }
}
