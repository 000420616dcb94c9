/*
 * SQLite row for a crew with start, end and unload locations and a working time window. The nested
 * job type permissions cannot be a column, so the view constructor stores them as a JSON string
 * that CrewView deserializes back.
 */
using System;

using DalvaNex.Client.Interfaces;

using Newtonsoft.Json;

using SQLite;

namespace DalvaNex.Client.Models
{
	public class Crew : IRecord
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }
		public int CrewId { get; set; }
		public string CrewName { get; set; }
		public string Description { get; set; }
		public string StartAddress { get; set; }
		/// <summary>
		/// Coordinates and times are nullable, so a crew can lack any of these points or bounds.
		/// </summary>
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
		public string JobTypePermissions { get; set; }

		public Crew()
		{
		}

		public Crew(CrewView view)
		{
			CrewId = view.CrewId;
			CrewName = view.CrewName;
			Description = view.Description;
			StartAddress = view.StartAddress;
			StartLatitude = view.StartLatitude;
			StartLongitude = view.StartLongitude;
			EndAddress = view.EndAddress;
			EndLatitude = view.EndLatitude;
			EndLongitude = view.EndLongitude;
			UnloadAddress = view.UnloadAddress;
			UnloadLatitude = view.UnloadLatitude;
			UnloadLongitude = view.UnloadLongitude;
			StartTime = view.StartTime;
			EndTime = view.EndTime;

			// Null members are left out of the JSON. A null list serializes to the text null,
			// which CrewView reads back as a null list.
			var jsonSerializerSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
			JobTypePermissions = JsonConvert.SerializeObject(view.JobTypePermissions, jsonSerializerSettings);
		}
	}
}
