/*
 * Stores a crew's route summary as a row in the local SQLite database. The second constructor
 * copies a RouteSummaryView into a row, and RouteSummaryView has the matching constructor that
 * copies a row back, so summaries convert in both directions.
 */
using System;
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class RouteSummary : IRecord
    {
        /// <summary>
        /// SQLite assigns Id on insert; the view has no Id, so the copying constructor leaves it at
        /// 0.
        /// </summary>
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        /// <summary>
        /// Indexed so that rows can be looked up by crew.
        /// </summary>
        [Indexed] public int CrewId { get; set; }

        public DateTime CreatedTime { get; set; }

        // Times reported in UTC
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        // Distance in Meters, Time in Seconds
        public double TotalDriveDistance { get; set; }
        public int TotalDriveTime { get; set; }

        public string RouteGeometryWkt { get; set; }

        /// <summary>
        /// sqlite-net needs a parameterless constructor to create rows when it reads the table.
        /// </summary>
        public RouteSummary() { }

        /// <summary>
        /// Copies every stored field from the view; the view's display flag and remaining distance
        /// are not kept.
        /// </summary>
        public RouteSummary(RouteSummaryView view)
        {
            CrewId = view.CrewId;
            CreatedTime = view.CreatedTime;
            StartTime = view.StartTime;
            EndTime = view.EndTime;
            TotalDriveDistance = view.TotalDriveDistance;
            TotalDriveTime = view.TotalDriveTime;
            RouteGeometryWkt = view.RouteGeometryWkt;
        }
    }
}
