/*
 * Declares an alert record and a service contract: subscribers register by object with a callback
 * taking a list of alerts, alerts are added one at a time, and Notify is the awaitable step.
 */
using DalvaNex.Client.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IAlert
    {
        AlertType Type { get; }
        string Title { get; }
        string Body { get; }
        DateTime Time { get; }
        bool IsRead { get; set; }
        string Url { get; }
    }

    public interface IAlertService
    {
        void Subscribe(object subscriber, Action<IList<IAlert>> callback);
        void Unsubscribe(object subscriber);
        void AddAlert(IAlert alert);
        Task Notify();
    }
}
