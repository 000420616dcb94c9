/*
 * Describes the result of reading an RFID tag. RfidRoot holds the tag's identifier, serial number,
 * capacity and flags for writable, empty and supported, plus a list of RfidRecord entries, each
 * with a format number, MIME type, payload and message.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class RfidRecord
    {
        public int TypeFormat { get; set; }
        public string MimeType { get; set; }
        public string Payload { get; set; }
        public string Message { get; set; }
    }

    public class RfidRoot
    {
        public string Identifier { get; set; }
        public string SerialNumber { get; set; }
        public bool IsWritable { get; set; }
        public int Capacity { get; set; }
        public List<RfidRecord> Records { get; set; }
        public bool IsEmpty { get; set; }
        public bool IsSupported { get; set; }
    }
}
