/*
 * Names one route plan state by its numeric id and its description.
 */
namespace DalvaNex.Client.Models
{
    public class RoutePlanStateView
    {
        public int RoutePlanStateId { get; set; }
        public string Description { get; set; }
    }
}
