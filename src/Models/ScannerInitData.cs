/*
 * Carries what a scanner page opens with: its title, the scan type, an existing code, info text,
 * and a callback that receives the result as a string.
 */
using System;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;

namespace DalvaNex.Client.Models
{
    public class ScannerInitData
    {
        public string PageTitle { get; set; }
        public ScannerType ScanType { get; set; }
        public string ScanCode { get; set; }
        public string ScanInfo { get; set; }
        public Action<string> OnResult { get; set; }
    }
}
