/*
 * Two sync timer commands; Start is zero and therefore the default.
 */
namespace DalvaNex.Client.Enums
{
    public enum SyncTimerStatusType
    {
        Start = 0,
        Stop = 1,
    }
}
