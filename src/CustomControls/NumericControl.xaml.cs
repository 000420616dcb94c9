/*
 * Numeric entry field for a page form. It wraps a Xamarin.Forms Entry that shows a numeric
 * keyboard and checks the whole text on every keystroke. When the text stops looking like a signed
 * decimal with the configured number of decimal places, it drops the last character. Width,
 * decimal places and bounds are read lazily from page field parameters and cached in nullable
 * backing fields. Initialize must run after construction to apply the width and placeholder and
 * attach the TextChanged handler, which Teardown detaches. Range checks happen only at validation
 * time and publish a translated message on failure.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.CustomControls
{
    public class NumericControl : BaseControl, ITeardown
    {
        private Xamarin.Forms.Entry _baseControl;
        public Xamarin.Forms.Entry BaseControl
        {
            get => _baseControl;
            set
            {
                if (Equals(_baseControl, value)) return;

                _baseControl = value;
                OnPropertyChanged();
            }
        }

        public NumericControl()
        {
            // Builds the Entry up front; Initialize and every override below use BaseControl
            // without a null check.
            AddBaseControl();
        }

        public override async System.Threading.Tasks.Task Initialize()
        {
            // Only a positive width limits input length; zero or a negative value leaves MaxLength
            // untouched.
            if (FieldSize > 0)
            {
                BaseControl.MaxLength = FieldSize;
            }

            // A configured placeholder wins; an empty one is replaced by the translated
            // NoNumberEntered text and written back, so Placeholder and the Entry show the same
            // value.
            Placeholder = Placeholder.IsEmpty() ? FieldHelper.GetTranslation("NoNumberEntered") : Placeholder;
            BaseControl.Placeholder = Placeholder;
            // Paired with the unsubscribe in Teardown.
            BaseControl.TextChanged += OnTextChanged;

            await base.Initialize();
        }

        public override async System.Threading.Tasks.Task SetDefaultValue()
        {
            // The default may contain a macro, which is expanded before the value is pushed
            // through UpdateFieldValue with isLoading set, the same path used for any value set
            // from code.
            var numericDefaultValue = FieldHelper.GetPageFieldParameter(PageFieldInfo,
                PageFieldParameterType.NumericDefaultValue, "");

            var defaultValue = await BusinessRuleHelper.ExpandMacro(numericDefaultValue);

            await UpdateFieldValue(defaultValue, null, true);
        }

        public override void UpdateReadOnlyIndicator()
        {
            base.UpdateReadOnlyIndicator();

            // Read-only disables the Entry itself so nothing can be typed.
            BaseControl.IsEnabled = !IsReadOnly;
        }

        private void AddBaseControl()
        {
            BaseControl = new Xamarin.Forms.Entry
            {
                Style = (Xamarin.Forms.Style) Xamarin.Forms.Application.Current.Resources["ControlEntryStyle"],
                Keyboard = Xamarin.Forms.Keyboard.Numeric
            };

            AddBodyControl(BaseControl, false);
        }

        /// <summary>
        /// Validates the whole current text on every change. When any rule fails, the last
        /// character is cut off and written back. That write raises TextChanged again, so the
        /// shortened text is checked in turn. Example with DecimalPlaces 2: typing '3.141' fails
        /// the decimal check and becomes '3.14'. The accepted text is copied to Text, and
        /// ControlValueChanged is told whether a load is in progress.
        /// </summary>
        private async void OnTextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            var valid = true;
            var textEntry = ((Xamarin.Forms.Entry) sender).Text;

            // Empty text counts as valid, so the field can be cleared.
            if (textEntry.NotEmpty())
            {
                try
                {
                    var numberEntry = textEntry;

                    // Ensure only valid characters (0 to 9, . and -)
                    if (!IsNumeric(numberEntry))
                    {
                        valid = false;
                    }
                    // Ensure no more than one period
                    else if (Count(numberEntry, '.') > 1)
                    {
                        valid = false;
                    }
                    // Ensure decimal places not exceeded
                    else if (!DecimalsPlacesWithinLimit(numberEntry))
                    {
                        valid = false;
                    }
                    // Ensure no more than one minus sign
                    else if (Count(numberEntry, '-') > 1)
                    {
                        valid = false;
                    }
                    // Ensure only valid placement of minus sign (at start)
                    else if (Position(numberEntry, "-") > 0)
                    {
                        valid = false;
                    }
                }
                catch (Exception ex)
                {
                    // The exception is only logged; valid is still true at that point, so the text
                    // is kept.
                    System.Console.WriteLine(ex);
                }
            }

            // Remove(length - 1) drops only the final character, e.g. '12a' becomes '12'.
            var text = valid ? textEntry : textEntry.Remove(e.NewTextValue.Length - 1);
            ((Xamarin.Forms.Entry)sender).Text = text;
            Text = text;

            await ControlValueChanged(IsLoading);
        }

        protected override bool CheckIfValid()
        {
            // Hidden fields skip the range check; the base rules run only when the range check
            // passes.
            if (IsVisible && !IsValueWithinBounds(Text)) return false;

            return base.CheckIfValid();
        }

        public override async System.Threading.Tasks.Task<bool> Validate(bool validateHiddenFields)
        {
            // Same range gate as CheckIfValid, applied before base validation;
            // validateHiddenFields does not affect it.
            if (IsVisible && !IsValueWithinBounds(Text)) return false;

            return await base.Validate(validateHiddenFields);
        }

        private bool IsValueWithinBounds(string text)
        {
            // Reading the bound properties first matters: their getters set _useMinValueBound and
            // _useMaxValueBound on first access, so checking the flags before this would see
            // false.
            var minimumValue = MinimumValue;
            var maximumValue = MaximumValue;

            // With no bound configured, any text passes, even empty or non-numeric text.
            if (_useMinValueBound || _useMaxValueBound)
            {
                // Invariant culture means '.' is the decimal separator and ',' is accepted as a
                // thousands separator. When a bound exists, empty text fails here.
                if (!double.TryParse(text, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var numberEntry))
                {
                    var messageNumberFieldNotNumber = string.Format(FieldHelper.GetTranslation("NumericFieldNotNumber"), FieldLabel);
                    FieldHelper.PublishValidationMessage(messageNumberFieldNotNumber);
                    return false;
                }

                if (_useMinValueBound)
                {
                    if (_useMaxValueBound && minimumValue > maximumValue)
                    {
                        // Minimum value is greater than maximum value so ignore 
                        return true;
                    }

                    // Example: with minimum 10, the entry '7' publishes the below-minimum message
                    // and fails without the maximum being checked.
                    if (numberEntry < minimumValue)
                    {
                        var messageNumericFieldLessThanMinimumValue = string.Format(FieldHelper.GetTranslation("NumericFieldLessThanMinValue"), FieldLabel, minimumValue);
                        FieldHelper.PublishValidationMessage(messageNumericFieldLessThanMinimumValue);
                        return false;
                    }
                }

                // Also reached when only a maximum is set; e.g. maximum 100 and '150' fails.
                if (_useMaxValueBound && numberEntry > maximumValue)
                {
                    var messageNumericFieldGreaterThanMaximumValue = string.Format(FieldHelper.GetTranslation("NumericFieldGreaterThanMaxValue"), FieldLabel, maximumValue);
                    FieldHelper.PublishValidationMessage(messageNumericFieldGreaterThanMaximumValue);
                    return false;
                }
            }

            return true;
        }

        private bool IsNumeric(string text)
        {
            // Rejects any character outside digits, '.' and '-', so exponents like '1e5' and
            // commas are refused while typing.
            var regex = new Regex("[^0-9.-]+"); //regex that matches disallowed text
            return !regex.IsMatch(text);
        }

        private bool DecimalsPlacesWithinLimit(string text)
        {
            var result = true;

            // With no decimals allowed, a '.' after the first character fails at once. A leading
            // '.' falls through and fails the length check below.
            if (DecimalPlaces == 0 && text.IndexOf('.') > 0)
            {
                result = false;
            }
            else
            {
                var numberParts = text.Split('.');

                if (numberParts.Length > 1 )
                {
                    if (numberParts[1].Length > DecimalPlaces)
                    {
                        result = false;
                    }
                    else if (numberParts[0].Replace("-", string.Empty).Length == 0)
                    {
                        result = false;
                    }
                }
            }

            return result;
        }

        private int Count(string text, char charToCount)
        {
            return text.Count(t => t == charToCount);
        }

        private int Position(string text, string stringToFind)
        {
            return text.IndexOf(stringToFind, StringComparison.Ordinal);
        }

        public void Teardown()
        {
            BaseControl.TextChanged -= OnTextChanged;
        }

        /// <summary>
        /// Set only inside the MinimumValue getter, when the parameter text is non-empty.
        /// </summary>
        private bool _useMinValueBound;
        private double? _minimumValue;
        /// <summary>
        /// Read once from the page field parameter and cached; a null backing field means not yet
        /// read.
        /// </summary>
        public double MinimumValue
        {
            get
            {
                if (_minimumValue == null)
                {
                    var minimumValue = FieldHelper.GetPageFieldParameter(PageFieldInfo,
                        PageFieldParameterType.MinimumValue, "");

                    if (minimumValue.NotEmpty())
                    {
                        _useMinValueBound = true;
                    }

                    _minimumValue = minimumValue.ToDouble();
                }

                return _minimumValue.Value;
            }
        }

        /// <summary>
        /// Set only by the MaximumValue getter, when a maximum parameter is present.
        /// </summary>
        private bool _useMaxValueBound;
        private double? _maximumValue;
        public double MaximumValue
        {
            get
            {
                if (_maximumValue == null)
                {
                    var maximumValue = FieldHelper.GetPageFieldParameter(PageFieldInfo,
                        PageFieldParameterType.MaximumValue, "");

                    if (maximumValue.NotEmpty())
                    {
                        _useMaxValueBound = true;
                    }

                    _maximumValue = maximumValue.ToDouble();
                }

                return _maximumValue.Value;
            }
        }

        private int? _fieldSize;
        /// <summary>
        /// Cached like the bounds; Initialize uses it as the Entry MaxLength when positive.
        /// </summary>
        public int FieldSize
        {
            get
            {
                if (_fieldSize == null)
                {
                    var fieldSize = FieldHelper.GetPageFieldParameter(PageFieldInfo,
                        PageFieldParameterType.NumericFieldWidth, "");

                    _fieldSize = fieldSize.ToInt();
                }

                return _fieldSize.Value;
            }
        }

        private int? _decimalPlaces;
        /// <summary>
        /// Cached digit limit after the point; zero forbids a point after the first character.
        /// </summary>
        public int DecimalPlaces
        {
            get
            {
                if (_decimalPlaces == null)
                {
                    var decimalPlaces = FieldHelper.GetPageFieldParameter(PageFieldInfo,
                        PageFieldParameterType.DecimalPlaces, "");
                    _decimalPlaces = decimalPlaces.ToInt();
                }

                return _decimalPlaces.Value;
            }
        }

        /// <summary>
        /// The Entry text is set through the main-thread dispatcher, so the resulting TextChanged
        /// runs the same filtering as typed input. IsLoading is reset in finally even if queuing
        /// throws.
        /// </summary>
        public override async System.Threading.Tasks.Task UpdateFieldValue(string text, byte[] bytes, bool isLoading)
        {
            try
            {
                IsLoading = isLoading;
                Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(delegate
                {
                    BaseControl.Text = text;
                });
            }
            finally
            {
                IsLoading = false;
            }
        }

        public override void SetFocus()
        {
            BaseControl.Focus();
        }

        /// <summary>
        /// Passed to ControlValueChanged from OnTextChanged to mark changes made while loading a
        /// value.
        /// </summary>
        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if(_isLoading == value) return;

                _isLoading = value;
                OnPropertyChanged();
            }
        }
    }
}
