/*
 * Holds one scan result: the type of scanner used and the code that was read.
 */
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Models
{
    public class ScannerData
    {
        public ScannerType ScanType { get; set; }
        public string ScanCode { get; set; }
    }
}
