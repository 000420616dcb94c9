/*
 * Empty static helper class; its static constructor does nothing.
 */
namespace DalvaNex.Client.Helpers
{
    public static class JobHelper
    {
        static JobHelper()
        {
        }
    }
}
