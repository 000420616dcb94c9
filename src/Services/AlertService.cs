/*
 * Collects alerts and hands them out in batches. AddAlert only queues an alert. Notify takes the
 * whole queue at once and either passes it to every subscribed callback or, when there are no
 * subscribers, vibrates the device and shows the batch in a popup page on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Pages;
using DalvaNex.Client.PageModels;
using Xamarin.Forms;

using Rg.Plugins.Popup.Services;

namespace DalvaNex.Client.Services
{
    public class AlertService : IAlertService
    {
        /// <summary>
        /// Keyed by the subscriber object, so each subscriber holds at most one callback.
        /// </summary>
        private Dictionary<object, Action<IList<IAlert>>> _subscribers;
        private List<IAlert> _alerts;

        public AlertService()
        {
            _subscribers = new Dictionary<object, Action<IList<IAlert>>>();
            _alerts = new List<IAlert>();
        }

        public void Subscribe(object subscriber, Action<IList<IAlert>> callback)
        {
            if (subscriber != null)
            {
                if (_subscribers.ContainsKey(subscriber))
                {
                   // Subscribing again replaces the earlier callback instead of adding a second
                   // one.
                   _subscribers[subscriber] = callback;
                }
                else
                {
                    _subscribers.Add(subscriber, callback);
                }
            }
        }

        public void Unsubscribe(object subscriber)
        {
            if (subscriber != null)
            {
                if (_subscribers.ContainsKey(subscriber))
                {
                    _subscribers.Remove(subscriber);
                }
            }
        }

        public void AddAlert(IAlert alert)
        {
            // Inserting at index 0 keeps the newest alert first: adding A and then B gives [B, A].
            _alerts.Insert(0, alert);
        }

        public async Task Notify()
        {
            if (_alerts.Count > 0)
            {
                // The queue is replaced before anything is awaited, so alerts added while the
                // popup or callbacks run go into the next batch and are not delivered twice.
                var localAlerts = _alerts;
                _alerts = new List<IAlert>();

                // no active subscribers: show the alerts in a popup
                if (_subscribers.Count == 0)
                {
                    // Vibrate once for the new alerts
                    try
                    {
                        // Vibration can throw on devices without the feature, and that must not
                        // stop the popup.
                        Vibration.Vibrate();
                    }
                    catch (FeatureNotSupportedException)
                    {
                        // Feature not supported on device
                    }
                    catch (Exception)
                    {
                        // Other error has occurred.
                    }

                    await Device.InvokeOnMainThreadAsync(async () =>
                    {
                        var popup = new AlertsPage();
                        popup.BindingContext = new AlertsPageModel(localAlerts);
                        await PopupNavigation.Instance.PushAsync(popup);
                    });
                }
                else
                {
                    foreach (var subscriber in _subscribers)
                    {
                        // Every subscriber receives the same list instance, and a subscriber
                        // registered with a null callback is skipped.
                        subscriber.Value?.Invoke(localAlerts);
                    }
                }
            }
        }
    }
}
