/*
 * Formats a distance in meters as a two-decimal string in miles or kilometres.
 */
namespace DalvaNex.Client.Helpers
{
    public static class ConverterHelper
    {
        /// <summary>
        /// Converts meters into the correct displayed distance
        /// </summary>
        public static string MetersToDisplayDistance(double meters, bool displayDistancesAsImperial)
        {
            // The factors are miles per meter and kilometres per meter, so 1500 m gives 0.93 miles
            // or 1.50 km after F2 rounding in the current culture's format.
            var displayDistance = meters * (displayDistancesAsImperial ? 0.00062137 : 0.001);
            var displayDistanceUnit = displayDistancesAsImperial ? "miles" : "km";

            return $"{displayDistance:F2} {displayDistanceUnit}";
        }

        /// <summary>
        /// Converts meters into the correct displayed distance
        /// </summary>
        public static string MetersToDisplayDistance(double? meters, bool displayDistancesAsImperial)
        {
            // A null distance yields an empty string rather than a zero distance.
            var result = string.Empty;
            if (meters.HasValue)
            {
                result = MetersToDisplayDistance(meters.Value, displayDistancesAsImperial);
            }

            return result;
        }
    }
}
