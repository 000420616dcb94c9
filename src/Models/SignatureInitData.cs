/*
 * Carries what a signature page opens with: a title, existing stroke data, the stroke width and
 * color, and a callback that receives a string and a byte array.
 */
using System;

namespace DalvaNex.Client.Models
{
    public class SignatureInitData
    {
        public string PageTitle { get; set; }
        public string StrokeData { get; set; }
        public double StrokeWidth { get; set; }
        public Xamarin.Forms.Color StrokeColor { get; set; }
        public Action<string, byte[]> OnResult { get; set; }
    }
}
