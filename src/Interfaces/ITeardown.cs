namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// A control that drops its subscriptions when the job closes.
    /// </summary>
    public interface ITeardown
    {
        void Teardown();
    }
}
