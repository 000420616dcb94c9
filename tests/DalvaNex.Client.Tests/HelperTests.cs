/*
 * Checks the distance text helper. The assembly attribute runs every test here one at a time,
 * since each AppSession resets process-wide statics.
 */
using DalvaNex.Client.Helpers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalvaNex.Client.Tests
{
    /// <summary>
    /// Rules of the small helpers that the jobs rest on.
    /// </summary>
    public class HelperTests
    {
        [Fact]
        public void RouteDistancesShowInKilometresOrMilesAndNothingWhenUnknown()
        {
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.CurrentCulture = culture;
            // A mile is 1609.344 m, so 1609 m gives 1.609 km, shown as 1.61, and 0.9998 miles,
            // shown as 1.00.
            Assert.Equal("1.61 km", ConverterHelper.MetersToDisplayDistance(1609, false));
            Assert.Equal("1.00 miles", ConverterHelper.MetersToDisplayDistance(1609, true));
            Assert.Equal(string.Empty, ConverterHelper.MetersToDisplayDistance((double?)null, false));
        }
    }
}
