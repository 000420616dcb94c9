/*
 * Common base for the app's page models, built on FreshMvvm. It holds the page name, title, busy
 * state and the shared log, messaging and translation services, and raises property change
 * notifications only when a value actually changes. It also logs a page visit each time the view
 * appears. ProcessCommonExceptions maps known exceptions to a user alert, and for session or
 * certificate failures it publishes a logged-out message before showing that alert.
 */
using System;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Exceptions;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using FreshMvvm;
using System.Net;
using System.Net.Http;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
	public class BasePageModel : FreshBasePageModel
	{
		private string _defaultBusyMessage;
		private string _pageName;
		private string _pageTitle;
		private ILogService _logService;
		private IMessagingService _messagingService;
		private ITranslator _translator;
		private bool _isBusy;
		private string _busyMessage;

		public BasePageModel(string pageName, ILogService logService, IMessagingService messagingService, ITranslator translator)
		{
			PageName = pageName;
			LogService = logService;
			MessagingService = messagingService;
			Translator = translator;
			// Translator must already be assigned above, because the default busy text is
			// translated once, here.
			_defaultBusyMessage = Translator.Translate("PleaseWait");
		}

		protected override void ViewIsAppearing(object sender, EventArgs e)
		{
			base.ViewIsAppearing(sender, e);
			// Uses the PageName set by the constructor, so every appearance logs one visit event
			// under that name.
			TrackPage();
		}

		public string PageName
		{
			get { return _pageName; }
			set
			{
				if (string.Equals(_pageName, value, StringComparison.Ordinal)) {
					return;
				}
				_pageName = value;
				RaisePropertyChanged(nameof(PageName));
			}
		}

		public virtual string PageTitle
		{
			get { return _pageTitle; }
			set
			{
				if (string.Equals(_pageTitle, value, StringComparison.Ordinal)) {
					return;
				}
				_pageTitle = value;
				RaisePropertyChanged(nameof(PageTitle));
			}
		}

		public ILogService LogService
		{
			get { return _logService; }
			set
			{
				if (Equals(_logService, value)) {
					return;
				}
				_logService = value;
				RaisePropertyChanged(nameof(LogService));
			}
		}

		public IMessagingService MessagingService
		{
			get { return _messagingService; }
			set
			{
				if (Equals(_messagingService, value)) {
					return;
				}
				_messagingService = value;
				RaisePropertyChanged(nameof(MessagingService));
			}
		}

		public ITranslator Translator
		{
			get { return _translator; }
			set
			{
				if (Equals(_translator, value)) {
					return;
				}
				_translator = value;
				RaisePropertyChanged(nameof(Translator));
			}
		}

		public bool IsBusy
		{
			get { return _isBusy; }
			set
			{
				if (_isBusy == value) {
					return;
				}
				_isBusy = value;
				RaisePropertyChanged(nameof(IsBusy));
			}
		}

		public string BusyMessage
		{
			get
			{
				if (!StringHelper.IsEmpty(_busyMessage)) {
					return _busyMessage;
				}
				// Falls back to the translated "PleaseWait" text when no custom message is set.
				return _defaultBusyMessage;
			}
			set
			{
				if (string.Equals(_busyMessage, value, StringComparison.Ordinal)) {
					return;
				}
				_busyMessage = value;
				RaisePropertyChanged(nameof(BusyMessage));
			}
		}

		/// <summary>
		/// Desktop devices are treated as tablets too.
		/// </summary>
		public bool IsTablet => Device.Idiom == TargetIdiom.Tablet || Device.Idiom == TargetIdiom.Desktop;

		public void ProcessCommonExceptions(Exception exception)
		{
			var title = "Unexpected Error";
			var message = "An unexpected error has occurred.";
			var logout = false;
			// Only one of these first two cases can apply; any other exception keeps the generic
			// title and message.
			if (exception is NoNetworkConnectionException) {
				LogService.TrackEvent("NoNetworkConnectionException");
				title = "No Network Connection";
				message = "Please move to an area with a good cell phone signal and try again.";
			}
			else if (exception is TokenInvalidException) {
				LogService.TrackEvent("TokenInvalidException");
				title = "Token Invalid";
				message = "Your login session has expired. Please login again.";
				logout = true;
			}
			
			// Checked separately so it can override the text chosen above; an HttpRequestException
			// without a TrustFailure WebException inside is tracked but still shows the generic
			// alert.
			if (exception is HttpRequestException httpException) {
				LogService.TrackEvent("HttpRequestException");
				if (httpException.InnerException is WebException webException) {
					// Compares the enum member name of the status, so only
					// WebExceptionStatus.TrustFailure switches to the certificate message and
					// forces logout.
					if (webException.Status.ToString() == "TrustFailure") {
						title = "Invalid Server";
						message = "The certificate presented by the server has expired or is invalid. Please speak to your support person.";
						logout = true;
					}
				}
			}
			
			if (logout) {
				LogService.TrackEvent("Forced logout");
				// Published synchronously before the alert is queued, so the logged-out change
				// does not wait for the user to dismiss the alert.
				MessagingService.Publish(new ChangeLoginStatusMessage { LoginStatusType = LoginStatusType.LoggedOut }, null);
			}

			DisplayAlertOnMainThread(title, message);
		}

		protected virtual void DisplayAlertOnMainThread(string title, string message)
		{
			// Marshals to the UI thread so this can be called from background tasks; the caller
			// does not wait for the alert to close.
			Device.BeginInvokeOnMainThread(async () =>
			{
				await CoreMethods.DisplayAlert(title, message, "OK");
			});
		}

		void TrackPage()
		{
			LogService.TrackEventProperty("Page Visit", "Page Name", PageName);
		}

		public void ChangePage(DetailPageType detailPageType)
		{
			var message = new ChangePageMessage
			{
				DetailPageType = detailPageType
			};
			// Only publishes the request; this page model does not navigate itself.
			MessagingService.Publish(message);
		}
	}

}
