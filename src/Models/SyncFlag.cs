/*
 * Wraps a single boolean, CanSync, with no other state or behaviour.
 */
namespace DalvaNex.Client.Models
{
    public class SyncFlag
    {
        public bool CanSync { get; set; }
    }
}
