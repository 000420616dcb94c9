/*
 * Keeps the first column of several grids at one shared width: the widest label width seen so far,
 * plus 10. Each label's size-change handler records its grid's first column in a shared list. A
 * new maximum widens every recorded column; otherwise only the calling label's column is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalvaNex.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssetAttributesPage : ContentPage
    {
        double _colSize;
        List<ColumnDefinition> _columns = new List<ColumnDefinition>();
        public AssetAttributesPage()
        {
            InitializeComponent();
        }

        public void LabelSizeChanged(object sender, EventArgs e)
        {
            var label = (Label)sender;
            var col = ((Grid)label.Parent).ColumnDefinitions[0];
            if (!_columns.Contains(col))
            {
                _columns.Add(col);
            }

            var columns = new List<ColumnDefinition>();
            // The stored maximum never decreases, so a label that narrows does not shrink any
            // column.
            if (label.Width > _colSize)
            {
                _colSize = label.Width;
                columns.AddRange(_columns);
            }
            else
            {
                columns.Add(col);
            }

            foreach(var c in columns)
            {
                c.Width = new GridLength(_colSize + 10);
            }
        }
    }
}
