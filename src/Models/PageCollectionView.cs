/*
 * Holds a page collection snapshot, with its Pages and GridPages as PageView lists.
 */
using Newtonsoft.Json;
using SQLite;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class PageCollectionView
    {
        public int PageCollectionSnapshotId { get; set; }

        public List<PageView> Pages { get; set; }

        public List<PageView> GridPages { get; set; }

        public PageCollectionView()
        {

        }

        public PageCollectionView(PageCollection pageCollection)
        {
            PageCollectionSnapshotId = pageCollection.PageCollectionSnapshotId;

            // Parses the JSON text written by the PageCollection(view) constructor. The whole page
            // tree, including fields and parameters, is rebuilt from that text.
            Pages = JsonConvert.DeserializeObject < List<PageView>>(pageCollection.Pages);
            GridPages = JsonConvert.DeserializeObject<List<PageView>>(pageCollection.GridPages);
        }
    }
}
