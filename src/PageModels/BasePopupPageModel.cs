/*
 * Base for page models shown as popups, adding translated button labels, icon glyphs and save and
 * cancel commands. Both commands close the popup through FreshMvvm's PopPageModel, passing a
 * SyncFlag when no return object is given. Subclasses override SaveAction to do their own work
 * first.
 */
using System;
using System.Threading.Tasks;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
	public abstract class BasePopupPageModel : BasePageModel
	{
		protected BasePopupPageModel(string pageName, ILogService logService, IMessagingService messagingService, ITranslator translator)
			: base(pageName, logService, messagingService, translator)
		{
		}

		public string SaveText => Translator.Translate("Save");
		public string CancelText => Translator.Translate("Cancel");
		public string CloseText => Translator.Translate("Close");
		public string SaveIcon => "\uDB80\uDD2C";
		public string CancelIcon => "\uDB80\uDD56";

		private Command _saveCommand;

		public virtual Command SaveCommand
		{
			// Created on first access and cached, so bindings always receive the same Command
			// instance.
			get { return _saveCommand ?? (_saveCommand = new Command(async () => await SaveAction())); }
		}

		private Command _cancelCommand;

		public virtual Command CancelCommand
		{
			get { return _cancelCommand ?? (_cancelCommand = new Command(async () => await CancelAction())); }
		}

		protected virtual async Task SaveAction(object returnObject = null)
		{
			if (returnObject == null) {
				returnObject = new SyncFlag();
			}
			// The return object is handed back to the previous page model, and the two flags pop
			// this page as a modal page with animation.
			await CoreMethods.PopPageModel(returnObject, true, true);
		}

		protected virtual async Task CancelAction(object returnObject = null)
		{
			if (returnObject == null) {
				returnObject = new SyncFlag();
			}
			await CoreMethods.PopPageModel(returnObject, true, true);
		}
	}
}
