/*
 * Settings for a grid converter. ShowEmptyIndicatorInGrid defaults to true and the two integers
 * default to 0.
 */
namespace DalvaNex.Client.Models
{
    public class GridConverterParameter
    {
        public int PageFieldId { get; set; }
        public int MaxColumnSize { get; set; }
        public bool ShowEmptyIndicatorInGrid { get; set; } = true;
    }
}
