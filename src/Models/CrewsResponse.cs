/*
 * Response pairing a timestamp with a list of crews.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
	public class CrewsResponse
	{
		public DateTime Timestamp { get; set; }
		public List<CrewView> Crews { get; set; }
	}
}
