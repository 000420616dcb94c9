using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
	/// <summary>
	/// IMessage naming a page by string, plus two flags that default to false.
	/// </summary>
	public class ShowPageMessage : IMessage
	{
		public string PageName { get; set; }

		public bool MustValidate { get; set; }

		public bool IsScaffolding { get; set; }
	}
}
