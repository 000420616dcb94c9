/*
 * Server response that returns a list of settings with a timestamp.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class SettingsResponse
    {
        public DateTime Timestamp { get; set; }
        public List<SettingView> Settings { get; set; }
    }
}
