/*
 * Stores a snapshot of page layouts as a SQLite row, keeping the Pages and GridPages lists as JSON
 * text columns. PageCollectionView turns them back into lists.
 */
using DalvaNex.Client.Interfaces;
using Newtonsoft.Json;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class PageCollection : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int PageCollectionSnapshotId { get; set; }

        public string Pages { get; set; }

        public string GridPages { get; set; }

        public PageCollection()
        {

        }

        public PageCollection(PageCollectionView view)
        {
            PageCollectionSnapshotId = view.PageCollectionSnapshotId;

            // Null members inside each PageView are left out of the JSON, which shortens the
            // stored text.
            Pages = JsonConvert.SerializeObject(view.Pages, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            GridPages = JsonConvert.SerializeObject(view.GridPages, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }
    }
}
