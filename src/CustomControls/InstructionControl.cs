/*
 * A static text item on a page. At Initialize its text and font are taken from the page field's
 * label and parameters, and it opts out of the padlock, the disabled label and validation.
 */
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Models;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// Shows its field label as text, styled by the IsBold, IsItalic, IsUnderlined and FontSize
    /// parameters. It holds no value and is never validated or saved.
    /// </summary>
    public class InstructionControl : BaseControl
    {
        private readonly Label _label = new Label();

        public InstructionControl()
        {
            ShowPadlockForReadOnlyState = false;
            UseDisabledLabelForReadOnlyState = false;
            IsValidatable = false;
            AddBodyControl(_label);
        }

        public override async Task Initialize()
        {
            _label.Text = FieldLabel;
            // Bold and italic are flags, so setting both parameters gives Bold | Italic.
            _label.FontAttributes = (Parameter(PageFieldParameterType.IsBold).ToBool() ? FontAttributes.Bold : FontAttributes.None)
                | (Parameter(PageFieldParameterType.IsItalic).ToBool() ? FontAttributes.Italic : FontAttributes.None);
            if (Parameter(PageFieldParameterType.IsUnderlined).ToBool())
            {
                _label.TextDecorations = TextDecorations.Underline;
            }
            var fontSize = Parameter(PageFieldParameterType.FontSize).ToDouble();
            // A FontSize that converts to zero or less keeps the label's default size.
            if (fontSize > 0)
            {
                _label.FontSize = fontSize;
            }
            await base.Initialize();
        }

        public override JobFieldDetailView GetFieldData()
        {
            // There is no value to report, so no field data is produced.
            return null;
        }

        private string Parameter(PageFieldParameterType type) => FieldHelper.GetPageFieldParameter(PageFieldInfo, type);
    }
}
