/*
 * One directed edge of a status tree, from one status type id to another.
 */
namespace DalvaNex.Client.Models
{
    public class JobStatusTypeTreeTransitionView
    {
        public int FromJobStatusTypeId { get; set; }
        public int ToJobStatusTypeId { get; set; }
    }
}
