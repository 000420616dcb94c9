/*
 * One field placed in a job list layout by row and column, with a label, a heading level and flags
 * for showing the label and for searching.
 */
namespace DalvaNex.Client.Models
{
    public class JobListConfigFieldView
    {
        public string FieldName { get; set; }
        public string Label { get; set; }
        public int JobListConfigColumn { get; set; }
        public int JobListConfigRow { get; set; }
        public int HeadingLevel { get; set; }
        public bool ShowLabel { get; set; }
        public bool IsSearchable { get; set; }
    }
}
