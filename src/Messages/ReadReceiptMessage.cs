using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Messages
{
	/// <summary>
	/// IMessage wrapping one MessageView; null unless the sender sets it.
	/// </summary>
	public class ReadReceiptMessage : IMessage
	{
		public MessageView Message { get; set; }

	}
}
