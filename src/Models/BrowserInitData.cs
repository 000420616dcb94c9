/*
 * Holds a page title and a source string for browser initialization.
 */
namespace DalvaNex.Client.Models
{
	public class BrowserInitData
	{
		public string PageTitle { get; set; }

		public string Source { get; set; }
	}
}
