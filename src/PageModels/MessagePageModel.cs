/*
 * Backs a popup that shows one message from its init data, exposing its body, creation time,
 * urgency and url. It also provides flags that choose between text, Markdown or HTML display. Init
 * stores the data and builds an HTML web view source only for HTML messages, and the open-url
 * command passes the message url to the field helper service's browser popup. All the properties
 * from CreatedTime to HasUrl read _initData, so they depend on Init having received a
 * MessageInitData first.
 */
using System;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
    public class MessagePageModel : BasePopupPageModel
    {

        private MessageInitData _initData;

        private readonly IFieldHelperService _fieldHelperService;

        private HtmlWebViewSource _htmlSource;
        private Command _openUrlCommand;

        public MessagePageModel(ILogService logService,
            IMessagingService messagingService,
            ITranslator translator,
            IFieldHelperService fieldHelperService
        ) : base("MessagePageModel", logService, messagingService, translator)
        {
            _fieldHelperService = fieldHelperService;
        }

        public override void Init(object initData)
        {
            base.Init(initData);

            // Allows page to close another layer of pages
            _fieldHelperService.PageModelCoreMethods = CoreMethods;

            // Other init types are ignored, leaving _initData null.
            if (initData is MessageInitData data)
            {
                PageTitle = data.PageTitle;
                _initData = data;

                if (_initData.MessageContentTypeId == MessageContentType.HTML)
                    _htmlSource = new HtmlWebViewSource { Html = _initData.MessageBody };
            }
        }

        public DateTime CreatedTime
        {
            get
            {
                return _initData.CreatedTime;
            }
        }

        public Boolean IsUrgent
        {
            get
            {
                return _initData.MessagePriorityId == MessagePriorityType.Urgent;
            }
        }

        public String MessageBody
        {
            get
            {
                return _initData.MessageBody;
            }
        }
        public Boolean IsText
        {
            get
            {
                // Undefined is treated as plain text, so a message without a content type still
                // shows as text; for Text, Undefined, Markdown and HTML exactly one of the three
                // flags is true.
                return _initData.MessageContentTypeId == MessageContentType.Text || _initData.MessageContentTypeId == MessageContentType.Undefined;
            }
        }

        public Boolean IsMarkdown
        {
            get
            {
                return _initData.MessageContentTypeId == MessageContentType.Markdown;
            }
        }

        public Boolean IsHTML
        {
            get
            {
                return _initData.MessageContentTypeId == MessageContentType.HTML;
            }
        }

        public HtmlWebViewSource HTMLSource
        {
            get
            {
                return _htmlSource;
            }
        }

        public String Url
        {
            get
            {
                return _initData.Url;
            }
        }

        public Boolean HasUrl
        {
            get
            {
                // A null or empty url reports false.
                return !String.IsNullOrEmpty(_initData.Url);
            }
        }

        public Command OpenUrlCommand
        {
            get
            {
                // Created once on first read and cached; each run awaits the browser popup.
                return _openUrlCommand ?? (_openUrlCommand = new Command(async () => await ShowWebPage()));
            }
        }

        private async Task ShowWebPage()
        {
            // The title comes from the message data, so it is passed with translation turned off.
            await _fieldHelperService.ShowBrowserPopup(_initData.Url, _initData.PageTitle, translateTitle: false);
        }

    }
}
