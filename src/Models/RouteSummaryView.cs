/*
 * Holds a route summary as exchanged with the server and shown on screen, and adds read-only text
 * for the start and end times, the drive time and the distances. Formatting is passed to
 * DateHelper and ConverterHelper. Both distance strings follow DisplayDistancesAsImperial, which
 * the second constructor takes as an argument because RouteSummary does not store it.
 * RemainingTimeFormatted reads the current UTC clock each time it is read, so its value changes
 * over time.
 */
using System;
using DalvaNex.Client.Helpers;

namespace DalvaNex.Client.Models
{
    public class RouteSummaryView
    {
        public int CrewId { get; set; }

        public DateTime CreatedTime { get; set; }

        // Times reported in UTC
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        /// <summary>
        /// Distance in meters and time in seconds, the same units RouteSummary uses.
        /// </summary>
        public double TotalDriveDistance { get; set; }
        public int TotalDriveTime { get; set; }

        public string RouteGeometryWkt { get; set; }

        // Optional property to display in Imperial/Metric
        public bool DisplayDistancesAsImperial { get; set; }

        public string StartTimeFormatted => DateHelper.UtcDateTimeToFormattedTime(StartTime, false);
        public string EndTimeFormatted => DateHelper.UtcDateTimeToFormattedTime(EndTime, false);

        public string TotalDriveTimeFormatted => DateHelper.SecondsToFormattedTime(TotalDriveTime);
        public string TotalDriveDistanceFormatted => ConverterHelper.MetersToDisplayDistance(TotalDriveDistance, DisplayDistancesAsImperial);

        /// <summary>
        /// Time left until EndTime as text, or an empty string when EndTime is DateTime.MinValue,
        /// that is, not set. For example, if EndTime was 90 seconds ago, the difference is -90,
        /// which is flipped to 90, formatted, and then followed by " Over".
        /// </summary>
        public string RemainingTimeFormatted
        {
            get
            {
                string formattedTime = string.Empty;

                if (EndTime > DateTime.MinValue)
                {
                    TimeSpan timeDiff = EndTime - DateTime.UtcNow;

                    // The cast drops fractions toward zero, so -0.7 seconds becomes 0 and shows no
                    // " Over".
                    int totalSeconds = (int)timeDiff.TotalSeconds;
                    bool isOver = false;

                    // Client clock might not be on time, so show an 'over' indicator
                    if (totalSeconds < 0)
                    {
                        totalSeconds *= -1;
                        isOver = true;
                    }

                    formattedTime = DateHelper.SecondsToFormattedTime(totalSeconds);

                    if (isOver)
                    {
                        formattedTime += " Over";
                    }
                }

                return formattedTime;
            }
        }

        /// <summary>
        /// Neither constructor sets this, so it stays 0 unless a caller assigns it.
        /// </summary>
        public double RemainingDriveDistance { get; set; }
        public string RemainingDriveDistanceFormatted => ConverterHelper.MetersToDisplayDistance(RemainingDriveDistance, DisplayDistancesAsImperial);

        public RouteSummaryView() { }

        /// <summary>
        /// Builds the display form from a stored row; RemainingDriveDistance is left at 0.
        /// </summary>
        public RouteSummaryView(RouteSummary route, bool displayDistancesAsImperial)
        {
            CrewId = route.CrewId;
            CreatedTime = route.CreatedTime;
            StartTime = route.StartTime;
            EndTime = route.EndTime;
            TotalDriveDistance = route.TotalDriveDistance;
            TotalDriveTime = route.TotalDriveTime;
            RouteGeometryWkt = route.RouteGeometryWkt;
            DisplayDistancesAsImperial = displayDistancesAsImperial;
        }
    }
}
