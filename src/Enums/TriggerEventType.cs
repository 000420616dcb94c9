/*
 * Lists trigger events, from source changes to grid refresh; None is zero.
 */
namespace DalvaNex.Client.Enums
{
    public enum TriggerEventType
    {
        None = 0,
        SourceChanged = 1,
        JobOpened = 2,
        JobClosed = 3,
        PageOpened = 4,
        PageClosed = 5,
        GridRefresh = 6
    }
}
