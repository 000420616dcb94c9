/*
 * Describes one field placed on a page: its ids, source, labels, name and type ids, row and
 * column, visibility, read-only and mandatory flags, and label placement. It also holds lists of
 * parameters, business rules and grid columns.
 */
using DalvaNex.Client.Enums;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DalvaNex.Client.Models
{
    using DalvaNex.Client.Interfaces;
    using System.Collections.Generic;
    using Xamarin.Forms;

    public class PageFieldView
    {
        #region Properties
        public int PageFieldId { get; set; }

        public int FieldId { get; set; }

        public FieldSourceType FieldSource { get; set; }

        /// <summary>
        /// Nullable, so a field need not refer to a grid page.
        /// </summary>
        public int? GridPageId { get; set; }

        public string FieldLabel { get; set; }

        public string FieldName { get; set; }

        public int FieldTypeId { get; set; }

        public int SourceFieldTypeId { get; set; }

        public string ToolTip { get; set; }

        public int PageRow { get; set; }

        public int PageColumn { get; set; }

        public bool IsReadOnly { get; set; }

        public bool IsVisible { get; set; }

        public bool IsMandatory { get; set; }

        public int LabelPositionTypeId { get; set; }

        public bool IsSystemField { get; set; }

        public bool IsSingleControlOnPage { get; set; }

        /// <summary>
        /// These lists have no initializer, so they stay null until they are assigned.
        /// </summary>
        public List<ParameterView> Parameters { get; set; }

        public List<BusinessRuleView> BusinessRules { get; set; }

        public List<GridColumnView> GridColumns { get; set; }
        #endregion
    }
}
