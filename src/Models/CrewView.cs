/*
 * Transfer form of a crew that holds its job type permissions as a typed list instead of the JSON
 * text kept by Crew.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DalvaNex.Client.Models
{
	public class CrewView
	{
		public int CrewId { get; set; }
		public string CrewName { get; set; }
		public string Description { get; set; }
		public string StartAddress { get; set; }
		public double? StartLatitude { get; set; }
		public double? StartLongitude { get; set; }
		public string EndAddress { get; set; }
		public double? EndLatitude { get; set; }
		public double? EndLongitude { get; set; }
		public string UnloadAddress { get; set; }
		public double? UnloadLatitude { get; set; }
		public double? UnloadLongitude { get; set; }

		public TimeSpan? StartTime { get; set; }
		public TimeSpan? EndTime { get; set; }
		public List<JobTypePermissionView> JobTypePermissions { get; set; }

		public CrewView()
		{
		}

		/// <summary>
		/// Scalars are copied directly, and only the permissions go through JSON conversion.
		/// </summary>
		public CrewView(Crew crew)
		{
			CrewId = crew.CrewId;
			CrewName = crew.CrewName;
			Description = crew.Description;
			StartAddress = crew.StartAddress;
			StartLatitude = crew.StartLatitude;
			StartLongitude = crew.StartLongitude;
			EndAddress = crew.EndAddress;
			EndLatitude = crew.EndLatitude;
			EndLongitude = crew.EndLongitude;
			UnloadAddress = crew.UnloadAddress;
			UnloadLatitude = crew.UnloadLatitude;
			UnloadLongitude = crew.UnloadLongitude;
			StartTime = crew.StartTime;
			EndTime = crew.EndTime;

			// Expects the JSON text written by the Crew view constructor. The text null yields a
			// null list, and a null column makes the call throw.
			JobTypePermissions = JsonConvert.DeserializeObject<List<JobTypePermissionView>>(crew.JobTypePermissions);
		}
	}
}
