/*
 * Shared base for list item views: helpers that look up label styles from application resources by
 * heading level, and factories for grid row definitions that subclasses use while building their
 * grids.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using FreshTinyIoC;

using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;

using DalvaNex.Client.CustomControls;

namespace DalvaNex.Client.ItemViews
{
    public class BaseView : LiteListItem
    {
        public BaseView()
        {
        }
       
        /// <summary>
        /// The heading level is ignored; every level gets the "ListLabel" style.
        /// </summary>
        protected Style GetHeaderStyle(int headingLevel)
        {
            return (Style)Application.Current.Resources["ListLabel"];
        }

        /// <summary>
        /// Levels 1, 2 and 3 map to three resource styles; any other level returns null, so the
        /// label keeps its default style.
        /// </summary>
        protected Style GetBodyStyle(int headingLevel)
        {
            Style style = null;
            switch (headingLevel)
            {
                case 1:
                    {
                        style = (Style)Application.Current.Resources["ListLabel"];
                    }
                    break;
                case 2:
                    {
                        style = (Style)Application.Current.Resources["ControlLabel"];
                    }
                    break;
                case 3:
                    {
                        style = (Style)Application.Current.Resources["ListContent"];
                    }
                    break;
            }
            return style;
        }

        protected RowDefinition AutoRow()
		{
			return new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) };
		}

		protected RowDefinition StarRow()
		{
			return new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) };
		}

		protected RowDefinition FixedRow(int height)
		{
			// A plain GridLength(height) is absolute, so FixedRow(5) gives a row 5 units tall.
			return new RowDefinition() { Height = new GridLength(height) };
		}
    }
}
