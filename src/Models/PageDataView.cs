/*
 * Groups three small shapes. PageDataView holds a page's field text, grid data and asset lists.
 * PageFieldExpressionView holds a field id, operator, value and sub-field as public fields.
 * PageFieldParameterView is a name/value pair.
 */
namespace DalvaNex.Client.Models
{
    using System.Collections.Generic;

    public class PageDataView
    {
        public List<JobFieldDetailView> FieldText { get; set; }

        public List<JobGridDataView> GridData { get; set; }

        public List<JobAssetView> Assets { get; set; }
    }

    public class PageFieldExpressionView
    {
        public int PageFieldId;
        public string Operator;
        public string Value;
        public string SubField;
    }

    public class PageFieldParameterView
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
