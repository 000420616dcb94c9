/*
 * Holds image bytes, a stroke width and a title for a drawing page, plus an OnResult callback that
 * takes the result bytes.
 */
using System;
namespace DalvaNex.Client.Models
{
    public class DrawOverPictureInitData
    {
        public string PageTitle { get; set; }
        public byte[] ImageData { get; set; }
        public double StrokeWidth { get; set; }
        public Action<byte[]> OnResult { get; set; }
    }
}
