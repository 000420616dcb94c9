/*
 * Hosts a drawable signature area inside the base field control and keeps the field's text and
 * binary values in step with it. Initialize wires two callbacks. Starting to draw opens a full
 * signature page seeded with the current strokes. Any data change copies text and bytes back into
 * the field. Values loaded from outside travel the other way, through UpdateFieldValue into the
 * drawing.
 */
using System;
using DalvaNex.Client.Models;
using DalvaNex.Client.PageModels;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    public class SignatureControl : BaseControl
    {
        SignatureBase baseControl;

        public SignatureBase BaseControl
        {
            get
            {
                return baseControl;
            }
            set
            {
                if (Equals(baseControl, value)) return;
                baseControl = value;
                OnPropertyChanged("BaseControl");
            }
        }

        public SignatureControl() : base()
        {
            AddBaseControl();
        }

        void AddBaseControl()
        {
            // The resource lookups cast directly, so a missing or wrongly typed style key throws
            // while the control is being constructed.
            BaseControl = new SignatureBase
            {
                NormalStyle = (Style)Application.Current.Resources["SignatureBox"],
                DisabledStyle = (Style)Application.Current.Resources["SignatureBoxDisabled"]
            };
            AddBodyControl(BaseControl, false);
        }

        public async override System.Threading.Tasks.Task Initialize()
        {
            IsBinaryData = true;

            UseDisabledLabelForReadOnlyState = false;

            // Until Initialize runs, this control has assigned no data-changed or start-drawing
            // handlers to the drawing.
            BaseControl.OnDataChanged = OnDataChanged;
            BaseControl.OnStartDrawing = ShowSignaturePage;

            await base.Initialize();
        }

        void UpdateText()
        {
            // An empty drawing sets Text to null instead of asking the drawing for its text.
            // UpdateBytes follows the same rule for Bytes.
            if (BaseControl.IsEmpty)
            {
                Text = null;
                return;
            }
            Text = BaseControl.GetText();
        }

        void UpdateBytes()
        {
            if (BaseControl.IsEmpty)
            {
                Bytes = null;
                return;
            }
            Bytes = BaseControl.GetBytes();
        }

        void UpdateData()
        {
            UpdateText();
            UpdateBytes();
        }

        async void OnDataChanged()
        {
            UpdateData();
            await ControlValueChanged(false);
        }

        public override void UpdateReadOnlyIndicator()
        {
            base.UpdateReadOnlyIndicator();
            BaseControl.IsReadOnly = IsReadOnly;
        }

        public override void Clear()
        {
            base.Clear();
            BaseControl.Clear(true);
        }

        public override async System.Threading.Tasks.Task UpdateFieldValue(string text, byte[] bytes, bool isLoading)
        {
            await base.UpdateFieldValue(text, bytes, isLoading);
            // Copies the incoming value into the drawing with the flag false, whereas OnResult
            // passes true. It then reports the change with the caller's loading flag.
            BaseControl.SetData(text, bytes, false);
            await ControlValueChanged(isLoading);
        }

        async void ShowSignaturePage()
        {
            // Without page navigation the signature page cannot be opened, so the drawing request
            // is ignored.
            if (PageModelCoreMethods == null) return;

            var initData = new SignatureInitData
            {
                PageTitle = "Signature",
                StrokeData = BaseControl.GetText(),
                StrokeWidth = (double)Application.Current.Resources["SignaturePenWidth"],
                StrokeColor = (Color)Application.Current.Resources["SignaturePenColor"],
                OnResult = OnResult
            };

            await PageModelCoreMethods.PushPageModel<SignaturePageModel>(initData, true, true);
        }

        void OnResult(string text, byte[] data)
        {
            // A null byte array from the signature page leaves the current drawing untouched, so
            // only a returned result replaces it.
            if (data != null)
            {
                BaseControl.SetData(text, data, true);
            }
        }
    }
}
