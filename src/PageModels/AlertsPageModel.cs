/*
 * Presents a live list of alerts, each wrapped in an AlertItem that passes fields through from its
 * IAlert and raises change notifications for the read flag and a relative-age string. When the
 * page appears, the model refreshes the count and the ages and starts a ten-second timer that
 * recomputes the ages on the main thread. On the first appearance it also subscribes to the alert
 * service, so newly arrived alerts are added to the top of the list. Selecting an item opens a
 * popup and marks the item read; for message alerts this also stores a read status and publishes a
 * read receipt. Deleting an item and closing the page both require items to be read first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using DalvaNex.Client.Models;
using DalvaNex.Client.Pages;
using FreshMvvm;
using Rg.Plugins.Popup.Services;

namespace DalvaNex.Client.PageModels
{
    public class AlertsPageModel : OverlayPageModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Bindable row wrapper that keeps no copy of the alert's data: every property except
        /// TimeSinceCreated reads straight through to the wrapped IAlert.
        /// </summary>
        public class AlertItem : INotifyPropertyChanged
        {
            private IAlert _alert;
            private string _timeSinceCreated;
            /// <summary>
            /// Supplied by the owning page model; the item never removes itself and only hands
            /// itself to this delegate.
            /// </summary>
            private Action<AlertItem> _onDelete;
            private Command _deleteCommand;

            public AlertItem(IAlert alert, Action<AlertItem> onDelete)
            {
                _alert = alert;
                _onDelete = onDelete;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public IAlert Alert { get { return _alert; } }

            public AlertType Type { get { return _alert.Type; } }

            public string Title { get { return _alert.Title; } }

            public string Body { get { return _alert.Body; } }

            public DateTime Time { get { return _alert.Time; } }

            public string TimeSinceCreated
            {
                get { return _timeSinceCreated; }
                set
                {
                    // The ordinal check skips the notification when a timer tick produces the same
                    // text, so bound labels refresh only when the age string actually changes.
                    if (string.Equals(_timeSinceCreated, value, StringComparison.Ordinal))
                        return;

                    _timeSinceCreated = value;
                    OnPropertyChanged("TimeSinceCreated");
                }
            }

            public bool IsRead
            {
                get { return _alert.IsRead; }
                set
                {
                    if (IsRead == value)
                        return;

                    // Writes through to the underlying alert, so marking the row read also changes
                    // the IAlert object that other code may hold.
                    _alert.IsRead = value;
                    OnPropertyChanged("IsRead");
                }
            }

            public string Url { get { return _alert.Url; } }

            /// <summary>
            /// Created on first access and then reused, so bindings always get the same Command
            /// instance.
            /// </summary>
            public Command DeleteCommand { get { return _deleteCommand ?? (_deleteCommand = new Command(OnDeleteMessage)); } }

            private void OnDeleteMessage()
            {
                _onDelete?.Invoke(this);
            }

            protected void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #region Fields

        private readonly IAlertService _alertService;
        private readonly IDialogService _dialogService;
        private readonly IMessageDataService _messageDataService;
        private readonly IMessagingService _messagingService;

        private ObservableCollection<AlertItem> _alerts;
        /// <summary>
        /// Both flags start true and are only ever cleared. The subscription is therefore made on
        /// the first appearance and removed on the first disappearance, and later appear/disappear
        /// cycles do not subscribe again.
        /// </summary>
        private bool _shouldSubscribe;
        private bool _shouldUnsubscribe;
        private System.Timers.Timer _timer;

        private string _alertCount;
        private AlertItem _selectedAlert;
        /// <summary>
        /// Set while ages are being recomputed, so a call that arrives during that pass returns at
        /// once.
        /// </summary>
        private bool _updatingTimeSinceCreated;

        #endregion

        /// <summary>
        /// Items keep the order of the incoming list; the services are resolved from the FreshMvvm
        /// container rather than passed in.
        /// </summary>
        public AlertsPageModel(IList<IAlert> alerts)
        {
            _alerts = new ObservableCollection<AlertItem>();
            foreach (var alert in alerts)
                _alerts.Add(new AlertItem(alert, OnDeleteMessageItem));
            PageTitle = _translator.Translate("Alerts");
            _shouldSubscribe = true;
            _shouldUnsubscribe = true;

            var container = FreshTinyIoC.FreshTinyIoCContainer.Current;
            _alertService = container.Resolve<IAlertService>();
            _dialogService = container.Resolve<IDialogService>();
            _messageDataService = container.Resolve<IMessageDataService>();
            _messagingService = container.Resolve<IMessagingService>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<AlertItem> Alerts { get { return _alerts; } }

        public string AlertCount
        {
            get { return _alertCount; }
            set
            {
                if (string.Equals(_alertCount, value, StringComparison.Ordinal))
                    return;

                _alertCount = value;
                OnPropertyChanged("AlertCount");
            }
        }

        private async void OnDeleteMessageItem(AlertItem item)
        {
            // Unread items cannot be deleted; the user is told to read them first. Among read
            // items only message alerts have a delete path, and other types fall through the
            // switch with no effect.
            if (item.IsRead)
            {
                var alert = item.Alert;
                switch (alert.Type)
                {
                    case AlertType.Message:
                        var message = (alert as MessageAlert).Message;
                        if (await _dialogService.DisplayAlert("DeleteMessageAlertTitle", "DeleteMessageAlertMessage", "Yes", "No"))
                        {
                            // The row is removed before the server-side delete is awaited, so the
                            // list updates immediately, while the count is refreshed only after
                            // the delete call returns.
                            Alerts.Remove(item);
                            await _messageDataService.DeleteMessage(message.MessageId);
                            UpdateAlertCount();
                        }
                        break;
                }
            }
            else
            {
                await _dialogService.DisplayAlert("ReadBeforeDeleteMessageAlertTitle", "ReadBeforeDeleteMessageAlertMessage", "OK");
            }
        }

        private void UpdateAlertCount()
        {
            AlertCount = _alerts.Count.ToString();
        }

        public AlertItem SelectedAlert
        {
            get { return _selectedAlert; }
            set
            {
                if (Equals(_selectedAlert, value))
                    return;

                _selectedAlert = value;
                OnPropertyChanged("SelectedAlert");

                // After the page opens, the property is set back to null. This re-enters the
                // setter, raises a second notification and clears the list selection, so tapping
                // the same row again selects it anew.
                if (_selectedAlert != null)
                {
                    ShowAlertPage(_selectedAlert);
                    SelectedAlert = null;
                }
            }
        }

        #region Handlers

        protected override void ViewIsAppearing(object sender)
        {
            base.ViewIsAppearing(sender);

            // Ages are refreshed immediately so they are current before the first tick, which
            // comes ten seconds later.
            UpdateAlertCount();
            UpdateTimeSinceCreated();
            // A new timer is built on every appearance because ViewIsDisappearing disposes the
            // previous one.
            CreateTimer();
            StartTimer();

            if (_shouldSubscribe)
            {
                _shouldSubscribe = false;
                _alertService.Subscribe(this, ProcessAlerts);
            }
        }

        protected override void ViewIsDisappearing(object sender)
        {
            if (_shouldUnsubscribe)
            {
                _shouldUnsubscribe = false;
                _alertService.Unsubscribe(this);
            }
            StopTimer();
            ReleaseTimer();

            base.ViewIsDisappearing(sender);
        }

        #endregion

        #region Timer

        private void CreateTimer()
        {
            _timer = new System.Timers.Timer();
            // The interval is in milliseconds, so ages are recomputed every ten seconds while the
            // page is visible.
            _timer.Interval = 10000.0;
            _timer.Elapsed += OnTimerElapsed;
        }

        private void StartTimer()
        {
            if (_timer != null)
                 _timer.Enabled = true;
        }

        private void StopTimer()
        {
            if (_timer != null)
                _timer.Enabled = false;
        }

        private void ReleaseTimer()
        {
            // Returns early when no timer exists. Otherwise it detaches the handler before
            // disposing and clears the field, so StartTimer and StopTimer do nothing until
            // CreateTimer runs again.
            if (_timer == null)
                return;

            _timer.Enabled = false;
            _timer.Elapsed -= OnTimerElapsed;
            _timer.Dispose();
            _timer = null;
        }

        private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the update is
            // marshalled to the main thread before it touches bound items.
            Device.BeginInvokeOnMainThread(UpdateTimeSinceCreated);
        }

        private void UpdateTimeSinceCreated()
        {
            if (_updatingTimeSinceCreated)
                return;

            _updatingTimeSinceCreated = true;

            // One UTC timestamp is taken for the whole pass, so every row is measured against the
            // same moment; a period is appended to the helper's text.
            var now = DateTime.UtcNow;
            foreach (var item in _alerts)
                item.TimeSinceCreated = $"{DateHelper.TimeSinceToString(now, item.Time, _translator)}.";

            _updatingTimeSinceCreated = false;
        }

        #endregion

        private async void ProcessAlerts(IList<IAlert> alerts)
        {
            // This is the callback given to the alert service, and it runs on the main thread
            // because it changes the bound collection.
            await Device.InvokeOnMainThreadAsync(() =>
              {
                  var count = alerts.Count;
                  // Walks the batch backwards and inserts each alert at index 0, so the batch
                  // lands at the top in its original order. For example, with [A, B, C], C is
                  // inserted first, then B, then A, giving A, B, C followed by the existing items.
                  while (count-- > 0)
                  {
                      var alert = alerts[count];
                      _alerts.Insert(0, new AlertItem(alert, OnDeleteMessageItem));
                  }

                  UpdateAlertCount();
                  UpdateTimeSinceCreated();
              });
        }

        private async void ShowAlertPage(AlertItem item)
        {
            var alert = item.Alert;
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                var alertPage = new AlertPage();
                alertPage.BindingContext = new AlertPageModel(alert);
                await PopupNavigation.Instance.PushAsync(alertPage, true);
            });
            // Read handling is done only the first time an unread item is opened; reopening a read
            // item just shows the popup again.
            if (!item.IsRead)
            {
                item.IsRead = true;

                switch (alert.Type)
                {
                    case AlertType.Message:
                        // Captured before the server call, so the stored status carries the time
                        // the user opened the message.
                        var dtNow = DateTime.UtcNow;
                        var message = (alert as MessageAlert).Message;
                        // A pending Read status is stored and a receipt is published only when the
                        // server call returns true. Either way, the item stays marked read
                        // locally.
                        if (await _messageDataService.MarkMessageAsRead(message.MessageId))
                        {
                            var mstatus = new MessageStatusView()
                            {
                                MessageId = message.MessageId,
                                StatusId = MessageStatusType.Read,
                                Time = dtNow,
                                IsPending = true
                            };
                            await _messageDataService.UpdateMessageStatus(mstatus);
                            _messagingService.Publish(new ReadReceiptMessage() { Message = message });
                        }
                        break;
                    case AlertType.Invalid:
                    case AlertType.Alert:
                        break;
                }
            }
        }

        protected override async Task CloseAction()
        {
            // The page closes only when every item is read; the first unread item ends the scan
            // and a dialog is shown instead. An empty list counts as all read.
            bool allRead = true;
            foreach (AlertItem alert in _alerts)
            {
                if (!alert.IsRead)
                {
                    allRead = false;
                    break;
                }
            }
            if (allRead)
                await base.CloseAction();
            else
            {
                await _dialogService.DisplayAlert("ReadBeforeCloseAlertsTitle", "ReadBeforeCloseAlertsMessage", "OK");
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
