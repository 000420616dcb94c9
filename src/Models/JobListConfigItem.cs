/*
 * A job list entry with field name, label, column number, heading level, heading and search flags
 * and a sort order. Unlike JobListConfigFieldView, it has no row number and calls its label flag
 * ShowHeading.
 */
namespace DalvaNex.Client.Models
{
    public class JobListConfigItem
    {
        public string FieldName { get; set; }
        public string Label { get; set; }
        public int ColumnNumber { get; set; }
        public int HeadingLevel { get; set; }
        public bool ShowHeading { get; set; }
        public  bool IsSearchable { get; set; }
        public int SortOrder { get; set; }

        public JobListConfigItem()
        {

        }

        /// <summary>
        /// Assigns each argument to its matching property without checking any of them.
        /// </summary>
        public JobListConfigItem(string fieldName, string label, int columnNumber, int headingLevel,
            bool showHeading, bool isSearchable, int  sortOrder)
        {
            FieldName = fieldName;
            Label = label;
            ColumnNumber = columnNumber;
            HeadingLevel = headingLevel;
            ShowHeading = showHeading;
            IsSearchable = isSearchable;
            SortOrder = sortOrder;
        }
    }
}
