/*
 * Popup page model for an in-app browser whose title and address come from the BrowserInitData
 * passed to Init.
 */
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.PageModels
{
	public class BrowserPageModel : BasePopupPageModel
	{
		private BrowserInitData _initData;

		public BrowserPageModel(ILogService logService, IMessagingService messagingService, ITranslator translator) 
				: base("BrowserPageModel", logService, messagingService, translator)
		{
		}

		public override void Init(object initData)
		{
			base.Init(initData);

			var data = initData as BrowserInitData;
			if (data != null) {
				PageTitle = data.PageTitle;
				_initData = data;
			}
		}

		/// <summary>
		/// Reads the Source of the init data stored by Init.
		/// </summary>
		public string WebPageUrl => _initData.Source;
	}

}
