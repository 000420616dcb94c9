using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Messages
{
	/// <summary>
	/// IMessage carrying one JobTypeView configuration, null unless set.
	/// </summary>
	public class SetupPagesMessage : IMessage
	{
		public JobTypeView Config { get; set; }
	}
}
