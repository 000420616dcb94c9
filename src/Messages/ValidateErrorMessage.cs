using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
	/// <summary>
	/// IMessage carrying one text string, which defaults to null.
	/// </summary>
	public class ValidateErrorMessage : IMessage
	{
		public string Message { get; set; }
	}
}
