/*
 * Shows the message list for a popup page. On init it runs the message sync service, then loads
 * messages for the crews in settings, filtered by the search text. Each message is wrapped in a
 * MessageItem whose delete callback calls back into this page model. While the view is visible, a
 * ten-second timer refreshes each item's relative age on the UI thread, and search input is
 * debounced so that only a pause in typing reloads the list. Selecting an item opens the message
 * page; an unread message is marked read, and once the data service reports success a pending
 * status is stored and a read receipt is published.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using DalvaNex.Client.Models;
using FreshMvvm;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
    public class MessagesPageModel : BasePopupPageModel
    {
        readonly IMessagingService _messagingService;
        readonly ISettingsService _settingsService;
        readonly IDialogService _dialogService;
        readonly IMessageDataService _messageDataService;
        readonly IMessageSyncService _messageSyncService;

        public MessagesPageModel(ILogService logService,
                                 IMessagingService messagingService,
                                 ITranslator translator,
                                 ISettingsService settingsService,
                                 IDialogService dialogService,
                                 IMessageDataService messageDataService,
                                 IMessageSyncService messageSyncService)
            : base("MessagesPageModel", logService, messagingService, translator)
        {
            _messagingService = messagingService;
            _settingsService = settingsService;
            _dialogService = dialogService;
            _messageDataService = messageDataService;
            _messageSyncService = messageSyncService;
            // SearchText starts as an empty string, so the first load passes a non-null filter to
            // the data service.
            PageTitle = Translator.Translate("News");
            SearchText = string.Empty;
        }

        /// <summary>
        /// The timer is null while the view is hidden: it is created on each appearance and
        /// disposed on each disappearance.
        /// </summary>
        System.Timers.Timer _timer;
        /// <summary>
        /// Guards against overlapping runs of UpdateTimeSinceCreated.
        /// </summary>
        bool _updatingTimeSinceCreated;

        /// <summary>
        /// Ages are refreshed at once because the first timer tick only comes ten seconds after
        /// StartTimer.
        /// </summary>
        protected override void ViewIsAppearing(object sender, System.EventArgs e)
        {
            base.ViewIsAppearing(sender, e);
            UpdateTimeSinceCreated();
            CreateTimer();
            StartTimer();
        }

        /// <summary>
        /// Elapsed is unhooked before the timer is disposed, so a hidden page gets no further
        /// ticks.
        /// </summary>
        protected override void ViewIsDisappearing(object sender, System.EventArgs e)
        {
            StopTimer();
            ReleaseTimer();
            base.ViewIsDisappearing(sender, e);
        }

        /// <summary>
        /// AutoReset keeps its default, so Elapsed repeats every interval until the timer is
        /// disabled.
        /// </summary>
        void CreateTimer()
        {
            _timer = new System.Timers.Timer();
            _timer.Interval = 10000; //10 seconds
            _timer.Elapsed += OnTimerElapsed;
        }

        void StartTimer()
        {
            if (_timer != null)
                _timer.Enabled = true;
        }

        void StopTimer()
        {
            if (_timer != null)
                _timer.Enabled = false;
        }

        void ReleaseTimer()
        {
            if (_timer != null)
            {
                _timer.Enabled = false;
                _timer.Elapsed -= OnTimerElapsed;
                _timer.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// Elapsed is raised off the UI thread. The update is posted to the main thread because the
        /// item property changes drive bound views.
        /// </summary>
        void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(UpdateTimeSinceCreated);
        }

        /// <summary>
        /// Every item's age is computed against one UtcNow snapshot, so all rows share the same
        /// reference time, and a trailing period is appended to each. The finally block clears the
        /// guard even if formatting throws, so later ticks still run.
        /// </summary>
        void UpdateTimeSinceCreated()
        {
            if (_updatingTimeSinceCreated) return;
            _updatingTimeSinceCreated = true;

            try
            {
                if (Messages != null)
                {
                    var dtNow = DateTime.UtcNow;
                    foreach (var item in Messages)
                    {
                        // The timer handler passes this call to the UI thread, so this write and
                        // its change notification run there.
                        item.TimeSinceCreated = $"{DateHelper.TimeSinceToString(dtNow, item.CreatedTime, Translator)}.";
                    }
                }
            }
            finally
            {
                _updatingTimeSinceCreated = false;
            }
        }

        /// <summary>
        /// Starts as an empty collection so bindings and Count have something to read before the
        /// first load.
        /// </summary>
        ObservableCollection<MessageItem> _messages = new ObservableCollection<MessageItem>();
        public ObservableCollection<MessageItem> Messages
        {
            get { return _messages; }
            set
            {
                // ObservableCollection does not override Equals, so this compares references, and
                // assigning the same instance raises nothing.
                if (object.Equals(Messages, value)) return;

                _messages = value;
                RaisePropertyChanged();
            }
        }
        
        string _messageCount;
        public string MessageCount
        {
            get { return _messageCount; }
            set
            {
                if (string.Equals(_messageCount, value, StringComparison.Ordinal)) return;

                _messageCount = value;
                RaisePropertyChanged();
            }
        }

        bool _isRefreshing;
        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set
            {
                if (_isRefreshing == value) return;

                _isRefreshing = value;
                RaisePropertyChanged();
            }
        }

        string _searchText;
        public string SearchText
        {
            get { return _searchText; }
            set
            {
                if (string.Equals(_searchText, value, StringComparison.Ordinal)) return;

                _searchText = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Init is async void, so it returns to its caller before the sync and load finish.
        /// </summary>
        public override async void Init(object initData)
        {
            base.Init(initData);
            await FullSync();
        }

        Command _clearSearchCommand;
        public Command ClearSearchCommand => _clearSearchCommand ?? (_clearSearchCommand = new Command(ClearSearch));

        Command _searchTextChangedCommand;
        public Command SearchTextChangedCommand => _searchTextChangedCommand ?? (_searchTextChangedCommand = new Command(async () => await DebouncedSearchList()));

        Command _syncMessagesCommand;
        public Command SyncMessagesCommand => _syncMessagesCommand ?? (_syncMessagesCommand = new Command(async () => await FullSync()));

        Command _refreshMessagesCommand;
        public Command RefreshMessagesCommand => _refreshMessagesCommand ?? (_refreshMessagesCommand = new Command(async () => await RefreshMessages()));

        void ClearSearch()
        {
            SearchText = string.Empty;
        }

        CancellationTokenSource _throttleCts = new CancellationTokenSource();

        /// <summary>
        /// Each call replaces the token source and cancels the previous one, so only the latest
        /// delay can complete. The continuation runs only when the delay finishes uncancelled, and
        /// it runs on the captured UI context. Example: keystrokes at 0, 200 and 400 ms cancel the
        /// first two delays, and GetMessages runs once at about 900 ms. A cancelled continuation
        /// makes the await throw, and the empty catch swallows that. The awaited Task&lt;Task&gt;
        /// finishes once GetMessages reaches its first await, not when loading ends.
        /// </summary>
        async Task DebouncedSearchList()
        {
            try
            {
                // Exchange returns the old source, which is cancelled, while the next line reads
                // the newly stored one.
                Interlocked.Exchange(ref _throttleCts, new CancellationTokenSource()).Cancel();
                await Task.Delay(TimeSpan.FromMilliseconds(500), _throttleCts.Token)
                          .ContinueWith(async task => await GetMessages(),
                                         CancellationToken.None,
                                         TaskContinuationOptions.OnlyOnRanToCompletion,
                                         TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch { }
        }

        async Task SyncMessages()
        {
            BusyMessage = Translator.Translate("CheckingMessages");
            IsBusy = true;
            await _messageSyncService.SyncMessages();
            IsBusy = false;
        }

        /// <summary>
        /// The sync must finish before the load so that GetMessages reads the data the sync stored.
        /// </summary>
        async Task FullSync()
        {
            await SyncMessages();
            await GetMessages();
        }

        /// <summary>
        /// The refresh indicator is cleared at once so the busy overlay shows during the sync;
        /// GetMessages clears it again when it ends.
        /// </summary>
        async Task RefreshMessages()
        {
            IsRefreshing = false;
            await FullSync();
        }

        /// <summary>
        /// A new collection is built and assigned in one step, so bound views see a single
        /// replacement. New items have no TimeSinceCreated yet, so the count and ages are
        /// recomputed right after the assignment.
        /// </summary>
        async Task GetMessages()
        {
            BusyMessage = Translator.Translate("GettingMessages");
            IsBusy = true;
            List<int> crews = _settingsService.Crews;
            var items = new ObservableCollection<MessageItem>();
            var messages = await _messageDataService.GetMessages(crews, SearchText);
            messages.ForEach(message => items.Add(new MessageItem(message, OnDeleteMessageItem)));
            Messages = items;
            UpdateMessageCount();
            UpdateTimeSinceCreated();
            IsBusy = false;
            IsRefreshing = false;
        }

        /// <summary>
        /// Only read messages may be deleted; unread ones get an explanatory alert instead. The
        /// item leaves the list before the data service delete is awaited, so the view updates at
        /// once. The alert strings are passed as keys to the dialog service.
        /// </summary>
        async void OnDeleteMessageItem(MessageItem item)
        {
            if (item.IsRead)
            {
                bool delete = await _dialogService.DisplayAlert("DeleteMessageAlertTitle", "DeleteMessageAlertMessage", "Yes", "No");
                if (delete)
                {
                    Messages.Remove(item);
                    await _messageDataService.DeleteMessage(item.MessageId);
                    UpdateMessageCount();
                }
            }
            else
            {
                await _dialogService.DisplayAlert("ReadBeforeDeleteMessageAlertTitle", "ReadBeforeDeleteMessageAlertMessage", "OK");
            }
        }

        /// <summary>
        /// Gives null when Messages is null, otherwise the count as text, such as "3".
        /// </summary>
        void UpdateMessageCount()
        {
            MessageCount = Messages?.Count.ToString();
        }

        MessageItem _selectedMessage;
        public MessageItem SelectedMessage
        {
            get { return _selectedMessage; }
            // After opening a message, the setter resets itself to null so the same row can be
            // tapped again. That inner call raises PropertyChanged for null, and the null check
            // stops it from recursing further.
            set
            {
                if (object.Equals(_selectedMessage, value)) return;

                _selectedMessage = value;
                RaisePropertyChanged();

                if (_selectedMessage != null)
                {
                    ShowMessagePage(_selectedMessage);
                    SelectedMessage = null;
                }
            }
        }

        /// <summary>
        /// Copies the MessageView fields into init data for MessagePageModel; in FreshMvvm's
        /// PushPageModel the two true arguments request modal and animated navigation.
        /// </summary>
        async void ShowMessagePage(MessageItem item)
        {
            MessageView message = item.Message;
            var initData = new MessageInitData
            {
                PageTitle = message.Title,
                MessageId = message.MessageId,
                CreatedTime = message.CreatedTime,
                MessageBody = message.MessageBody,
                MessageContentTypeId = message.MessageContentTypeId,
                MessagePriorityId = message.MessagePriorityId,
                MessageReceiptStatusId = message.MessageReceiptStatusId,
                Url = message.Url
            };
            await CoreMethods.PushPageModel<MessagePageModel>(initData, true, true);

            // The item's status is set to Read before the service call, so IsRead updates in the
            // list whatever the call returns. dtNow is taken before that call and records when the
            // message was read.
            if (item.MessageReceiptStatusId != MessageStatusType.Read)
            {
                item.MessageReceiptStatusId = MessageStatusType.Read;
                var dtNow = DateTime.UtcNow;
                var success = await _messageDataService.MarkMessageAsRead(message.MessageId);
                if (success)
                {
                    var messageStatus = new MessageStatusView
                    {
                        MessageId = message.MessageId,
                        StatusId = MessageStatusType.Read,
                        Time = dtNow,
                        IsPending = true
                    };
                    // The status is stored as pending, and the read receipt is published only
                    // after MarkMessageAsRead succeeds.
                    await _messageDataService.UpdateMessageStatus(messageStatus);
                    _messagingService.Publish(new ReadReceiptMessage { Message = message });
                }
            }
        }

        /// <summary>
        /// Wraps a MessageView for binding. Most members pass straight through to it, and only the
        /// receipt status, IsRead and TimeSinceCreated raise change notifications.
        /// </summary>
        public class MessageItem : System.ComponentModel.INotifyPropertyChanged
        {
            MessageView _message;
            Action<MessageItem> _onDelete;

            public MessageItem(MessageView message, Action<MessageItem> onDelete)
            {
                _message = message;
                _onDelete = onDelete;
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }

            public MessageView Message => _message;

            public int MessageId => _message.MessageId;

            public string Title => _message.Title;

            public string MessageBody => _message.MessageBody;

            public string Url => _message.Url;

            public MessageContentType MessageFormatId => _message.MessageContentTypeId;

            public MessagePriorityType MessagePriorityId => _message.MessagePriorityId;

            /// <summary>
            /// Writes through to the wrapped MessageView, which ShowMessagePage also publishes.
            /// IsRead is notified as well because it is derived from this value.
            /// </summary>
            public MessageStatusType MessageReceiptStatusId
            {
                get { return _message.MessageReceiptStatusId; }
                set
                {
                    if (MessageReceiptStatusId == value) return;

                    _message.MessageReceiptStatusId = value;
                    this.OnPropertyChanged("IsRead");
                    this.OnPropertyChanged();
                }
            }

            public DateTime CreatedTime => _message.CreatedTime;

            string _timeSinceCreated;
            public string TimeSinceCreated
            {
                get { return _timeSinceCreated; }
                set
                {
                    if (string.Equals(_timeSinceCreated, value, StringComparison.Ordinal)) return;

                    _timeSinceCreated = value;
                    this.OnPropertyChanged();
                }
            }

            public List<int> CrewIds => _message.CrewIds;

            public bool IsUrgent => MessagePriorityId == MessagePriorityType.Urgent;

            public bool IsRead => MessageReceiptStatusId == MessageStatusType.Read;

            Command _deleteCommand;
            public Command DeleteCommand => _deleteCommand ?? (_deleteCommand = new Command(OnDeleteMessage));

            /// <summary>
            /// The page model's callback decides whether the item is removed.
            /// </summary>
            void OnDeleteMessage()
            {
                _onDelete?.Invoke(this);
            }
        }
    }
}
