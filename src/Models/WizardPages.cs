/*
 * Groups wizard page controls into flow, popup and grid lists, plus a status picker, the current
 * page and per-key PageFlags overrides. The lists and the dictionary start empty rather than null,
 * while StatusPickerControl and CurrentPage start null.
 */
using System.Collections.Generic;

using DalvaNex.Client.CustomControls;

namespace DalvaNex.Client.Models
{
    public class WizardPages
    {
        public List<WizardPageControl> FlowPageList { get; set; } = new List<WizardPageControl>();
        public List<WizardPageControl> PopupPageList { get; set; } = new List<WizardPageControl>();
        public List<WizardPageControl> GridPageList { get; set; } = new List<WizardPageControl>();
        public StatusPickerControl StatusPickerControl { get; set; }
        public WizardPageControl CurrentPage { get; set; }
        public Dictionary<string, PageFlags> FlagOverrides { get; set; } = new Dictionary<string, PageFlags>();
    }
}
