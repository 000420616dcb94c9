/*
 * Turns any event of a view, chosen by name at run time, into an ICommand call. Attaching records
 * the view, follows its BindingContext and calls Hook. Hook finds the event by reflection and
 * subscribes a delegate to OnEvent, built for that event's own handler type. Changing EventName
 * unhooks and rehooks, and detaching unhooks before the view reference is dropped. Hook acts only
 * once both the view and a non-empty EventName are present, so the two may arrive in either order.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

namespace DalvaNex.Client.Behaviors
{
    /// <summary>
    /// Runs a command when the named event of the view fires. The parameter is CommandParameter,
    /// else the event args through Converter, else the event args.
    /// </summary>
    public class EventToCommandBehavior : Behavior<View>
    {
        /// <summary>
        /// Setting EventName, even from XAML before attach, runs RehookEvent. Before attach _view
        /// is null, so Hook returns and OnAttachedTo does the subscribing later.
        /// </summary>
        public static readonly BindableProperty EventNameProperty = BindableProperty.Create(nameof(EventName), typeof(string), typeof(EventToCommandBehavior), null, propertyChanged: RehookEvent);
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(EventToCommandBehavior));
        public static readonly BindableProperty ConverterProperty = BindableProperty.Create(nameof(Converter), typeof(IValueConverter), typeof(EventToCommandBehavior));

        private View _view;
        /// <summary>
        /// The event and the exact delegate added are kept so Unhook can remove that same delegate.
        /// </summary>
        private EventInfo _eventInfo;
        private Delegate _handler;

        /// <summary>
        /// Name of the view's event to listen to.
        /// </summary>
        public string EventName
        {
            get => (string)GetValue(EventNameProperty);
            set => SetValue(EventNameProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        /// <summary>
        /// Turns the event args into the command parameter.
        /// </summary>
        public IValueConverter Converter
        {
            get => (IValueConverter)GetValue(ConverterProperty);
            set => SetValue(ConverterProperty, value);
        }

        protected override void OnAttachedTo(View bindable)
        {
            base.OnAttachedTo(bindable);
            _view = bindable;
            // Behaviors do not inherit the view's context, so it is copied here and then kept in
            // step by FollowViewBindingContext.
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += FollowViewBindingContext;
            Hook();
        }

        protected override void OnDetachingFrom(View bindable)
        {
            // Unhook runs while _view is still set, because removing the handler needs the view.
            Unhook();
            bindable.BindingContextChanged -= FollowViewBindingContext;
            _view = null;
            base.OnDetachingFrom(bindable);
        }

        private void FollowViewBindingContext(object sender, EventArgs e) => BindingContext = _view?.BindingContext;

        private static void RehookEvent(BindableObject bindable, object oldValue, object newValue)
        {
            var behavior = (EventToCommandBehavior)bindable;
            behavior.Unhook();
            behavior.Hook();
        }

        private void Hook()
        {
            if (_view == null || string.IsNullOrEmpty(EventName))
            {
                return;
            }

            // An unknown event name throws, whether it comes through attach or through the
            // EventName setter, rather than doing nothing.
            _eventInfo = _view.GetType().GetRuntimeEvent(EventName)
                ?? throw new ArgumentException($"EventToCommandBehavior: no event '{EventName}' on {_view.GetType().Name}");
            var method = typeof(EventToCommandBehavior).GetTypeInfo().GetDeclaredMethod(nameof(OnEvent));
            // OnEvent takes (object, object), so the same method can be bound to handler types
            // whose sender and args are reference types, such as
            // EventHandler<TextChangedEventArgs>.
            _handler = method.CreateDelegate(_eventInfo.EventHandlerType, this);
            _eventInfo.AddEventHandler(_view, _handler);
        }

        private void Unhook()
        {
            if (_view != null && _eventInfo != null && _handler != null)
            {
                _eventInfo.RemoveEventHandler(_view, _handler);
            }

            // Cleared even when nothing was removed, so the next Hook starts from a clean state.
            _eventInfo = null;
            _handler = null;
        }

        private void OnEvent(object sender, object eventArgs)
        {
            var command = Command;
            if (command == null)
            {
                return;
            }

            // A non-null CommandParameter wins and the event args are ignored. A Converter
            // receives the args with target type object, a null parameter and the current UI
            // culture. For example, with neither set, a TextChanged event passes its
            // TextChangedEventArgs.
            var parameter = CommandParameter
                ?? (Converter != null ? Converter.Convert(eventArgs, typeof(object), null, CultureInfo.CurrentUICulture) : eventArgs);
            if (command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }
    }
}
