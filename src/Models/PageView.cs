/*
 * Describes one page: id, title, icon code, column count, visibility, page parameters and the
 * PageFieldView entries placed on it.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Models
{
    public class PageView
    {
        public int PageId { get; set; }

        public string Title { get; set; }

        public string IconCode { get; set; }

        public int NumColumns { get; set; }

        public bool IsVisible { get; set; }

        public List<ParameterView> Parameters { get; set; }

        public List<PageFieldView> PageFields { get; set; }
    }
}
