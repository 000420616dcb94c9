/*
 * Runs a command when an Entry's Completed event fires. On attach the behavior copies the entry's
 * BindingContext and keeps following its changes, so a Command binding set on the behavior
 * resolves against the same source as the entry. Detaching removes both handlers.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace DalvaNex.Client.Behaviors
{
    /// <summary>
    /// Runs Command when the user completes the entry (presses Enter).
    /// </summary>
    public class EntryCompletedBehavior : Behavior<Entry>
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EntryCompletedBehavior));

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        protected override void OnAttachedTo(Entry bindable)
        {
            base.OnAttachedTo(bindable);
            // Behaviors do not inherit their host's BindingContext, so without this copy a Command
            // binding would have no source.
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += FollowEntryBindingContext;
            bindable.Completed += OnCompleted;
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            bindable.Completed -= OnCompleted;
            bindable.BindingContextChanged -= FollowEntryBindingContext;
            base.OnDetachingFrom(bindable);
        }

        private void FollowEntryBindingContext(object sender, EventArgs e) => BindingContext = ((BindableObject)sender).BindingContext;

        private void OnCompleted(object sender, EventArgs e)
        {
            // CanExecute is checked with the same null parameter that Execute then receives.
            if (Command != null && Command.CanExecute(null))
            {
                Command.Execute(null);
            }
        }
    }
}
