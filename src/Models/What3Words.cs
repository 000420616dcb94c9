/*
 * Holds a single string property named words, in lowercase.
 */
namespace DalvaNex.Client.Models
{
    public class What3Words
    {
        public string words { get; set; }
    }
}
