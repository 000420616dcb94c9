/*
 * Pairs a DateTime timestamp with the list of tree node views it accompanies.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class TreeNodesResponse
    {
        public DateTime Timestamp { get; set; }
        public List<TreeNodeView> TreeNodes { get; set; }
    }
}
