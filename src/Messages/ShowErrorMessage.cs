using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
	/// <summary>
	/// IMessage pairing a title with message text; both strings default to null.
	/// </summary>
	public class ShowErrorMessage : IMessage
	{
		public string Title { get; set; }

		public string Message { get; set; }
	}
}
