using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
	/// <summary>
	/// IMessage carrying one visibility flag, which defaults to false.
	/// </summary>
	public class ShowHideSidePanelMessage : IMessage
	{
		public bool IsVisible { get; set; }
	}
}
