/*
 * Response pairing a timestamp with the ids of changed tree nodes.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
	public class ChangedTreeNodesResponse
	{
		public DateTime Timestamp { get; set; }
		public List<int> TreeNodeIds { get; set; }	
	}
}
