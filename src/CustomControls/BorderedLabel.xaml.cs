/*
 * Wraps a label from its XAML layout in a ContentView with two bindable properties: text that is
 * copied into the inner ContentLabel, and a command attached to the whole view as a tap gesture.
 * Both properties act through property-changed callbacks, so bindings and the CLR setters go
 * through the same code.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BorderedLabel : ContentView
    {

        /// <summary>
        /// Defaults to an empty string, and TwoWay lets a bound source receive text set on the
        /// control.
        /// </summary>
        public static readonly BindableProperty LabelTextProperty =
            BindableProperty.Create(nameof(LabelText), typeof(string), typeof(BorderedLabel), "", BindingMode.TwoWay, propertyChanged: OnLabelTextPropertyChanged);

        public static readonly BindableProperty TapCommandProperty =
            BindableProperty.Create(nameof(TapCommand), typeof(Command), typeof(BorderedLabel), null, BindingMode.OneWay, propertyChanged: OnTapCommandPropertyChanged);

        public BorderedLabel()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Bindings call SetValue directly and skip the LabelText setter, so this callback is what
        /// copies each new value into ContentLabel.
        /// </summary>
        private static void OnLabelTextPropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            BorderedLabel control = bindable as BorderedLabel;
            if (control != null)
            {
                control.ContentLabel.Text = (string)newvalue;
            }
        }

        public string LabelText
        {
            get => (string)GetValue(LabelTextProperty);
            set
            {
                // Uses an ordinal comparison, so setting identical text returns before SetValue
                // and raises no change notification.
                if (string.Equals(LabelText, value, StringComparison.Ordinal))
                    return;

                SetValue(LabelTextProperty, value);
                OnPropertyChanged(nameof(LabelText));
            }
        }

        public Command TapCommand
        {
            get => (Command)GetValue(TapCommandProperty);
            set
            {
                if (Equals(TapCommand, value))
                {
                    return;
                }

                SetValue(TapCommandProperty, value);
                OnPropertyChanged(nameof(TapCommand));
            }
        }

        /// <summary>
        /// Each change adds one more TapGestureRecognizer to this view, bound to the new command.
        /// </summary>
        private static void OnTapCommandPropertyChanged(BindableObject bindable, object oldValue, object newvalue)
        {
            if (bindable is BorderedLabel control)
                control.GestureRecognizers.Add(new TapGestureRecognizer { Command = (Command)newvalue });
        }
    }
}
