/*
 * Wraps an Editor as a text field within the base control framework and passes each text edit back
 * through ControlValueChanged. The constructor creates the Editor and adds it to the body.
 * Initialize applies the style, length limit and placeholder and subscribes to TextChanged, and
 * Teardown removes that subscription. UpdateFieldValue sets the text programmatically with
 * IsLoading raised, so the change handler can tell loaded values from user input.
 */
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.CustomControls
{
    public class TextboxControl : BaseControl, ITeardown
    {
        private Editor _baseControl;
        private int? _fieldSize;
        private bool _isLoading;

        public Editor BaseControl
        {
            get
            {
                return _baseControl;
            }
            set
            {
                if (Equals(_baseControl, value))
                {
                    return;
                }

                _baseControl = value;

                OnPropertyChanged(nameof(BaseControl));
            }
        }


        public TextboxControl()
        {
            AddBaseControl();
        }

        private void AddBaseControl()
        {
            BaseControl = new Editor();

            // Enables sentence capitalisation, spell checking and suggestions on the soft
            // keyboard.
            BaseControl.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeSentence | KeyboardFlags.Spellcheck | KeyboardFlags.Suggestions);
            AddBodyControl(BaseControl);
        }

        public async override Task Initialize()
        {
            BaseControl.Style = (Style)Xamarin.Forms.Application.Current.Resources["ControlEditorStyle"];

            // A field size of zero or less leaves MaxLength unset.
            if (FieldSize > 0)
            {
                BaseControl.MaxLength = FieldSize;
            }

            // Falls back to a translated default placeholder when none is set.
            Placeholder = StringHelper.IsEmpty(Placeholder) ? FieldHelper.GetTranslation("NoTextEntered") : Placeholder;
            BaseControl.Placeholder = Placeholder;
            BaseControl.TextChanged += OnTextChanged;

            await base.Initialize();
        }

        public override void UpdateReadOnlyIndicator()
        {
            base.UpdateReadOnlyIndicator();

            BaseControl.IsEnabled = !IsReadOnly;
        }

        private async void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Passes IsLoading so the base class can tell a value set by UpdateFieldValue from one
            // the user typed.
            Text = e.NewTextValue;
            await ControlValueChanged(IsLoading);
        }

        public void Teardown()
        {
            BaseControl.TextChanged -= OnTextChanged;
        }

        public int FieldSize
        {
            get
            {
                // Read from the page field parameter on first access and cached, so later changes
                // to PageFieldInfo are not seen.
                if (!_fieldSize.HasValue)
                {
                    string fieldSizeString = FieldHelper.GetPageFieldParameter(PageFieldInfo, PageFieldParameterType.TextFieldWidth);
                    _fieldSize = fieldSizeString.ToInt();
                }

                return _fieldSize.Value;
            }
        }

        public async override Task UpdateFieldValue(string text, byte[] bytes, bool isLoading)
        {
            try
            {
                // IsLoading is raised before the text is set so the resulting TextChanged handler
                // sees it, and the finally block lowers it even if the update throws.
                IsLoading = isLoading;
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    BaseControl.Text = text;
                });
            }
            finally
            {
                IsLoading = false;
            }
        }

        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                if (_isLoading == value)
                {
                    return;
                }

                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        public override void SetFocus()
        {
            BaseControl.Focus();
        }
    }
}
