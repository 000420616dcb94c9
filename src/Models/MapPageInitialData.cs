/*
 * Holds the title for a map page, set either directly or through the constructor.
 */
namespace DalvaNex.Client.Models
{
    public class MapPageInitialData
    {
        public string PageTitle { get; set; }

        public MapPageInitialData()
        {

        }

        public MapPageInitialData(string pageTitle)
        {
            PageTitle = pageTitle;
        }
    }
}
