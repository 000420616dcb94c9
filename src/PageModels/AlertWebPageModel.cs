/*
 * Backs a page that shows one alert's web content. The title is copied once when the model is
 * built, while Url is read from the alert on every access.
 */
using System.ComponentModel;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.PageModels
{
    public class AlertWebPageModel : OverlayPageModel, INotifyPropertyChanged
    {
        IAlert _alert;
        public AlertWebPageModel(IAlert alert)
        {
            _alert = alert;
            PageTitle = _alert.Title;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Url { get { return _alert.Url; } }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
