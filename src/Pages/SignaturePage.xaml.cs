/*
 * Hosts the SignaturePad control on a Xamarin.Forms page and exposes it to the binding context.
 * The constructor pushes an IStrokePadHandler wrapper out to the view model, which can then load
 * or save strokes as JSON and fetch image bytes through it. Stroke width and color flow in from
 * the binding context, and property-changed callbacks copy them onto the pad. Dispose releases the
 * pad.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Interfaces;
using Newtonsoft.Json;

namespace DalvaNex.Client.Pages
{
    public partial class SignaturePage : ContentPage, IDisposable
    {

        public static readonly BindableProperty StrokePadHandlerProperty =
           BindableProperty.Create(nameof(StrokePadHandler), typeof(IStrokePadHandler), typeof(SignaturePage), default(IStrokePadHandler), BindingMode.OneWay);

        public static readonly BindableProperty StrokeWidthProperty =
            BindableProperty.Create(nameof(StrokeWidth), typeof(double), typeof(SignaturePage), null, BindingMode.OneWay, propertyChanged: OnStrokeWidthChanged);

        public static readonly BindableProperty StrokeColorProperty =
            BindableProperty.Create(nameof(StrokeColor), typeof(Color), typeof(SignaturePage), null, BindingMode.OneWay, propertyChanged: OnStrokeColorChanged);

        public SignaturePage()
        {
            InitializeComponent();

            // OneWayToSource sends this page's handler value into the binding context's
            // StrokePadHandler property. The binding is set up before the handler is assigned
            // below, so that assignment reaches the source.
            this.SetBinding(StrokePadHandlerProperty,
            nameof(StrokePadHandler), BindingMode.OneWayToSource);

            // OneTime reads width and color once, when a binding context is applied, so later
            // view-model changes are not copied to the pad.
            this.SetBinding(StrokeWidthProperty,
            "StrokeWidth", BindingMode.OneTime);

            this.SetBinding(StrokeColorProperty,
                "StrokeColor", BindingMode.OneTime);


            this.StrokePadHandler = new StrokePadHandlerImpl(SignaturePad);
        }


        public void Dispose()
        {
            SignaturePad.Dispose();
        }

        public IStrokePadHandler StrokePadHandler
        {
            get => (IStrokePadHandler)GetValue(StrokePadHandlerProperty);
            set
            {

                // Reassigning the same handler returns early, with no SetValue call and no extra
                // change notification.
                if (Equals(StrokePadHandler, value))
                {
                    return;
                }

                SetValue(StrokePadHandlerProperty, value);
                OnPropertyChanged(nameof(StrokePadHandler));
            }
        }


        /// <summary>
        /// Thin adapter that lets the view model reach the pad through the interface without
        /// referencing the StrokePad control.
        /// </summary>
        class StrokePadHandlerImpl : IStrokePadHandler
        {
            public StrokePadHandlerImpl(StrokePad pad) => Pad = pad;
            public StrokePad Pad { get; }

            public void SetJsonData(string json)
            {
                // A null string leaves the pad as it is. Otherwise the deserialized data is handed
                // to the pad through SetData.
                if (json != null)
                {
                    var data = JsonConvert.DeserializeObject<StrokePad.Data>(json);
                    Pad.SetData(data);
                }
            }
            /// <summary>
            /// The output is indented JSON of whatever Pad.GetData returns, in the shape
            /// SetJsonData reads back.
            /// </summary>
            public string GetJsonData() => JsonConvert.SerializeObject(Pad.GetData(), Formatting.Indented);

            public async Task<byte[]> GetImageData() =>
                await Pad.GetImageData();
        }

        static void OnStrokeWidthChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            // Static callback for every SignaturePage instance, so the bindable is cast to find
            // which page's pad to update.
            if (bindable is SignaturePage pad)
            {
                pad.SignaturePad.StrokeWidth = (double)newvalue;
            }
        }

        public double StrokeWidth
        {
            get => (double)GetValue(StrokeWidthProperty);
            set
            {
                // Equal widths return early, skipping SetValue and the notification.
                if (StrokeWidth == value)
                {
                    return;
                }

                SetValue(StrokeWidthProperty, value);
                OnPropertyChanged(nameof(StrokeWidth));
            }
        }

        static void OnStrokeColorChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            if (bindable is SignaturePage pad)
            {
                pad.SignaturePad.StrokeColor = (Color)newvalue;
            }
        }

        public Color StrokeColor
        {
            get => (Color)GetValue(StrokeColorProperty);
            set
            {
                // As with width, an unchanged color returns before SetValue.
                if (StrokeColor == value)
                {
                    return;
                }

                SetValue(StrokeColorProperty, value);
                OnPropertyChanged(nameof(StrokeColor));
            }
        }
    }
}
