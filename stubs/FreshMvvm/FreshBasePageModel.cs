// Stand-in for FreshMvvm (not served here): the page model base class that the resolver binds to
// its page and that CoreMethods navigates with.
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace FreshMvvm
{
    /// <summary>Base of every page model.</summary>
    public class FreshBasePageModel : INotifyPropertyChanged
    {
        /// <inheritdoc/>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The page this model is bound to.</summary>
        public Page CurrentPage { get; set; }

        /// <summary>Navigation and alerts for this model.</summary>
        public IPageModelCoreMethods CoreMethods { get; set; }

        /// <summary>The model that pushed this one; it gets ReverseInit when this one is popped.</summary>
        internal FreshBasePageModel PreviousPageModel { get; set; }

        /// <summary>Called with the push data before the page is bound.</summary>
        public virtual void Init(object initData)
        {
        }

        /// <summary>Called with the data a pushed model returned when it was popped.</summary>
        public virtual void ReverseInit(object returnedData)
        {
        }

        /// <summary>The page appeared.</summary>
        protected virtual void ViewIsAppearing(object sender, EventArgs e)
        {
        }

        /// <summary>The page disappeared.</summary>
        protected virtual void ViewIsDisappearing(object sender, EventArgs e)
        {
        }

        /// <summary>Raises PropertyChanged.</summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        internal void WireEvents(Page page)
        {
            page.Appearing += (sender, e) => ViewIsAppearing(sender, e);
            page.Disappearing += (sender, e) => ViewIsDisappearing(sender, e);
        }
    }
}
