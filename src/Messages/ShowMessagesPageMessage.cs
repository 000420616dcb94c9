using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
	/// <summary>
	/// IMessage carrying one integer id, which defaults to 0.
	/// </summary>
	public class ShowMessagesPageMessage : IMessage
	{
		public int MessageId { get; set; }
	}
}
