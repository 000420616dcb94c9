/*
 * A typed parameter: an integer TypeId paired with a string Value.
 */
namespace DalvaNex.Client.Models
{
    public class ParameterView
    {
        public int TypeId { get; set; }

        public string Value { get; set; }
    }
}
