/*
 * Pairs a route plan id with the state that plan is in.
 */
namespace DalvaNex.Client.Models
{
    public class RoutePlanStateResponse
    {
        public int RoutePlanId { get; set; }
        public RoutePlanStateView RoutePlanState { get; set; }
    }
}
