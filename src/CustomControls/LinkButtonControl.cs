/*
 * Puts one tappable button in the field body that opens a link built from the field label and two
 * page field parameters, then runs the usual value-changed handling. The constructor turns off the
 * padlock, the disabled label and validation, and Initialize sets the caption and tap command
 * before base initialization.
 */
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Models;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// A button captioned with its field label that opens the LinkButtonOnlineLinkUrl address
    /// (with the LinkButtonLookupName parameters appended) and then fires its rules. It holds no
    /// value.
    /// </summary>
    public class LinkButtonControl : BaseControl
    {
        private readonly ButtonBase _button = new ButtonBase();

        public LinkButtonControl()
        {
            ShowPadlockForReadOnlyState = false;
            UseDisabledLabelForReadOnlyState = false;
            IsValidatable = false;
            AddBodyControl(_button);
        }

        public override async Task Initialize()
        {
            _button.MainButton.LabelText = FieldLabel;
            // The async lambda awaits LinkTapped, so the link is followed before
            // ControlValueChanged runs.
            _button.MainButton.TapCommand = new Command(async () => await LinkTapped());
            await base.Initialize();
        }

        public override void RefreshDisabledLabel()
        {
            _button.MainButton.IsReadOnly = IsReadOnly;
        }

        private async Task LinkTapped()
        {
            // Read-only is checked at tap time, so a tap on a read-only field neither opens the
            // link nor fires rules.
            if (IsReadOnly)
            {
                return;
            }
            await FieldHelper.ConstructFollowLink(FieldLabel,
                FieldHelper.GetPageFieldParameter(PageFieldInfo, PageFieldParameterType.LinkButtonOnlineLinkUrl),
                FieldHelper.GetPageFieldParameter(PageFieldInfo, PageFieldParameterType.LinkButtonLookupName));
            // Runs only after the link call completes, so rules fire after the link has been
            // followed.
            await ControlValueChanged();
        }

        public override JobFieldDetailView GetFieldData()
        {
            return null;
        }
    }
}
