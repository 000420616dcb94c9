/*
 * Presents a single alert in a popup: its title, time, body and an optional link. For message
 * alerts, the constructor reads the message content type once and sets the flags that choose text,
 * Markdown or HTML display. It builds an HTML web source only for HTML content. The link command
 * opens a further popup page that shows the alert's URL.
 */
using System;
using System.ComponentModel;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
    public class AlertPageModel : OverlayPageModel, INotifyPropertyChanged
    {

        private readonly IAlert _alert;
        private HtmlWebViewSource _htmlSource;

        public AlertPageModel(IAlert alert)
        {
            _alert = alert;
            PageTitle = _alert.Title;
            if (_alert.Type == Enums.AlertType.Message)
            {
                var msgAlert = _alert as Models.MessageAlert;
                var message = msgAlert.Message;
                // An Undefined content type is displayed as plain text.
                IsText = message.MessageContentTypeId == Enums.MessageContentType.Text ||
                         message.MessageContentTypeId == Enums.MessageContentType.Undefined;
                IsMarkdown = message.MessageContentTypeId == Enums.MessageContentType.Markdown;
                IsHTML = message.MessageContentTypeId == Enums.MessageContentType.HTML;
                if (IsHTML)
                {
                    _htmlSource = new HtmlWebViewSource
                    {
                        Html = message.MessageBody
                    };
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public DateTime Time => _alert.Time;
        public string Body => _alert.Body;
        /// <summary>
        /// These flags are fixed in the constructor and stay false for alerts that are not of the
        /// Message type.
        /// </summary>
        public bool IsText { get; }
        public bool IsMarkdown { get; }
        public bool IsHTML { get; }
        public HtmlWebViewSource HTMLSource => _htmlSource;

        public string Url => _alert.Url;

        /// <summary>
        /// Both null and empty URLs count as having no link.
        /// </summary>
        public bool HasUrl => !String.IsNullOrEmpty(_alert.Url);
        private Command _openUrlCommand;
        /// <summary>
        /// The command is created on first access and then reused.
        /// </summary>
        public Command OpenUrlCommand =>
            _openUrlCommand ?? (_openUrlCommand = new Command(() => { ShowWebPage(); }));

        private async void ShowWebPage()
        {
            // The page is built and pushed on the main thread because popup navigation changes the
            // UI.
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                var alertWebPage = new AlertWebPage();
                alertWebPage.BindingContext = new AlertWebPageModel(_alert);
                await PopupNavigation.Instance.PushAsync(alertWebPage);
            });

        }
    }
}
