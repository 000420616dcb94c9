using System.Collections.Generic;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Messages
{
	/// <summary>
	/// IMessage giving a button type, the page names it applies to and a disabled flag.
	/// </summary>
	public class UpdatePageButtonMessage : IMessage
	{
		public PageButtonType PageButtonType { get; set; }

		/// <summary>
		/// Null unless set; a list lets one message cover several pages.
		/// </summary>
		public List<string> PageNames { get; set; }

		public bool IsDisabled { get; set; }
	}
}
