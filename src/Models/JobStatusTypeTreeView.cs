/*
 * In-memory status tree: a list of status types plus directed transitions between their ids, with
 * lookups that turn the edges leaving a given status into sorted picker items. Built from a
 * JobStatusTypeTree record, it gets its transitions back from the stored JSON but not its status
 * types, so JobStatusTypes must be assigned before any lookup runs.
 */
using System;
using System.Collections.Generic;
using DalvaNex.Client.Helpers;
using Newtonsoft.Json;

namespace DalvaNex.Client.Models
{
    public class JobStatusTypeTreeView
    {
        public int JobStatusTypeTreeId { get; set; }
        public bool IsDefault { get; set; }
        public string Description { get; set; }
        public List<JobStatusTypeView> JobStatusTypes { get; set; }
        public List<JobStatusTypeTreeTransitionView> Transitions { get; set; }

        public JobStatusTypeTreeView() { }

        public JobStatusTypeTreeView(JobStatusTypeTree tree)
        {
            JobStatusTypeTreeId = tree.JobStatusTypeTreeId;
            Description = tree.Description;
            IsDefault = tree.IsDefault;
            // A stored text null gives a null Transitions list here; GetJobStatusTypeIds treats
            // that as empty, whereas GetTransitions needs a list.
            Transitions = JsonConvert.DeserializeObject<List<JobStatusTypeTreeTransitionView>>(tree.Transitions);
        }

        /// <summary>
        /// Collects every transition leaving the given status, resolves each target through
        /// GetJobStatusType for its code, description and color, then sorts by description.
        /// Example: with edges 3→5, 3→7 and 4→5, asking for 3 yields items for 5 and 7. A repeated
        /// edge yields a repeated item, and each target id must exist in JobStatusTypes.
        /// </summary>
        public List<ListPickerItem> GetTransitions(int jobStatusTypeId)
        {
            List<ListPickerItem> l = new List<ListPickerItem>();

            foreach (var transition in Transitions)
            {
                if (transition.FromJobStatusTypeId == jobStatusTypeId)
                {
                    JobStatusTypeView jobStatusType = GetJobStatusType(transition.ToJobStatusTypeId);
                    l.Add(new ListPickerItem
                    {
                        Id = transition.ToJobStatusTypeId,
                        Key = jobStatusType.JobStatusCode,
                        Description1 = jobStatusType.Description,
                        IconCode = "CheckboxBlankCircle",
                        IconColor = StringHelper.ValueOrDefaultColor(jobStatusType.ColorHex)
                    });
                }
            }

            // Ordinal comparison goes by character code, so an uppercase description sorts before
            // any lowercase one.
            l.Sort((x, y) => string.Compare(x.Description1, y.Description1, System.StringComparison.Ordinal));

            return l;
        }

        /// <summary>
        /// Linear scan that returns the first status type with this id, or null when none matches.
        /// </summary>
        public JobStatusTypeView GetJobStatusType(int jobStatusTypeId)
        {
            JobStatusTypeView jobStatusType = null;

            foreach (var type in JobStatusTypes)
            {
                if (type.JobStatusTypeId == jobStatusTypeId)
                {
                    jobStatusType = type;
                    break;
                }
            }

            return jobStatusType;
        }

        public JobStatusTypeView GetJobStatusType(string jobStatusCode)
        {
            JobStatusTypeView jobStatusType = null;

            foreach (var type in JobStatusTypes)
            {
                if (type.JobStatusCode.SameAs(jobStatusCode))
                {
                    jobStatusType = type;
                    break;
                }
            }

            return jobStatusType;
        }

        public string GetJobStatusTypeDescription(int jobStatusTypeId)
        {
            return GetJobStatusType(jobStatusTypeId)?.Description;
        }

        /// <summary>
        /// Returns the first status flagged IsAllocatedDefault in list order, or null if none is
        /// flagged.
        /// </summary>
        public JobStatusTypeView GetAllocatedDefault()
        {
            JobStatusTypeView jobStatusType = null;

            foreach (var type in JobStatusTypes)
            {
                if (type.IsAllocatedDefault)
                {
                    jobStatusType = type;
                    break;
                }
            }

            return jobStatusType;
        }

        /// <summary>
        /// Gathers the distinct ids at either end of the transitions in first-seen order; for edges
        /// 1→2 and 2→3 it returns 1, 2, 3. Returns an empty list when Transitions is null.
        /// </summary>
        public List<int> GetJobStatusTypeIds()
        {
            List<int> l = new List<int>();

            if (Transitions != null)
            {
                foreach (var transition in Transitions)
                {
                    if (!l.Contains(transition.FromJobStatusTypeId))
                        l.Add(transition.FromJobStatusTypeId);
                    if (!l.Contains(transition.ToJobStatusTypeId))
                        l.Add(transition.ToJobStatusTypeId);
                }
            }

            return l;
        }
    }
}
