/*
 * Carries what a routing page opens with: a title, the jobs, the current route summary, and a
 * callback that is handed a list of integers.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class RoutingInitData
    {
        public string PageTitle { get; set; }
        public IEnumerable<JobMasterView> Jobs { get; set; }
        public RouteSummaryView RouteSummary { get; set; }
        public Action<List<int>> OnResult { get; set; }
    }
}
