/*
 * Number of child jobs under one parent job master id.
 */
namespace DalvaNex.Client.Models
{
	public class ChildJobsCount
	{
		public int ChildCount { get; set; }
		public int ParentJobMasterId { get; set; }
	}
}
