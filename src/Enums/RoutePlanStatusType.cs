/*
 * Route plan states in progress, finished or errored, numbered one to three.
 */
namespace DalvaNex.Client.Enums
{
    public enum RoutePlanStatusType
    {
        InProgress = 1,
        Finished = 2,
        Errored = 3
    }
}
