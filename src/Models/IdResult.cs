/*
 * Wraps one integer Id in an object.
 */
namespace DalvaNex.Client.Models
{
    public class IdResult
    {
        public int Id { get; set; }
    }
}
