/*
 * Shows a job attachment as a tappable framed label. Initialize marks the field as binary and
 * shows the field label. UpdateFieldValue stores the file name and bytes on the main thread and
 * shows the name. A tap pushes a document preview page with those bytes.
 */
using System.Threading.Tasks;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Models;
using DalvaNex.Client.PageModels;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// A document that came with the job: Text is its file name and Bytes its content. Tapping it
    /// opens the document preview.
    /// </summary>
    public class AttachmentControl : BaseControl
    {
        private readonly FramedLabel _button = new FramedLabel { HeightRequest = 40 };

        public AttachmentControl()
        {
            UseDisabledLabelForReadOnlyState = false;
            _button.TapCommand = new Command(async () => await Preview());
            AddBodyControl(_button);
        }

        public override async Task Initialize()
        {
            IsBinaryData = true;
            _button.LabelText = FieldLabel;
            await base.Initialize();
        }

        public override async Task UpdateFieldValue(string text, byte[] bytes = null, bool isLoading = false)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                Text = text;
                Bytes = bytes;
                // With an empty file name the label falls back to the field label.
                _button.LabelText = text.NotEmpty() ? text : FieldLabel;
                await ControlValueChanged(isLoading);
            });
        }

        private async Task Preview()
        {
            // Nothing happens without content or without page navigation, for example before any
            // value has been loaded.
            if (Bytes?.Length > 0 && PageModelCoreMethods != null)
            {
                var initData = new DocumentPreviewInitData { PageTitle = FieldLabel, DocumentName = Text, DocumentData = Bytes };
                await PageModelCoreMethods.PushPageModel<DocumentPreviewPageModel>(initData, true);
            }
        }
    }
}
