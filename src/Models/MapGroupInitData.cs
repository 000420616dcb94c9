/*
 * Models the input for choosing map groups. MapGroupInitData carries the group views, the ids
 * already selected for groups and for asset classes, and an OnMapGroupSelect callback.
 * MapGroupView builds its AssetClasses list from the asset classes it is given. One constructor
 * grants every class ReadWrite; the other looks up a permission for each class and leaves out any
 * class whose permission resolves to None.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalvaNex.Client.Models
{
    public class MapGroupInitData
    {
        public List<MapGroupView> MapGroupViews { get; set; }
        public List<int> SelectedMapGroups { get; set; }
        public List<int> SelectedAssetClasses { get; set; }

        public OnMapGroupSelect OnSelect { get; set; }
    }



    public class MapGroupView
    {
        public int MapGroupId { get; set; }

        public string MapGroupName { get; set; }

        public List<AssetClassView> AssetClasses { get; set; } = new List<AssetClassView>();

        public MapGroupView()
        {
        }

        /// <summary>
        /// Every asset class supplied is added with ReadWrite permission, and no permission lookup
        /// is done.
        /// </summary>
        public MapGroupView(int mapGroupId, string mapGroup, IEnumerable<AssetClass> assetClasses)
        {
            MapGroupId = mapGroupId;
            MapGroupName = mapGroup;
            foreach (var assetClass in assetClasses)
            {
                AssetClasses.Add(new AssetClassView(assetClass, Enums.AssetClassPermissionType.ReadWrite));
            }
        }

        public MapGroupView(int mapGroupId, string mapGroup, IEnumerable<AssetClass> assetClasses, IEnumerable<AssetClassPermissionView> permissions)
        {
            MapGroupId = mapGroupId;
            MapGroupName = mapGroup;
            foreach (var assetClass in assetClasses)
            {
                var permissionView = permissions.FirstOrDefault(p => p.AssetClassId == assetClass.AssetClassId);
                // A class with no matching permission entry, or with an entry whose PermissionId
                // is zero or negative, falls back to enum value 4. If several entries share an
                // AssetClassId, the first one wins.
                var permissionType = (Enums.AssetClassPermissionType)((permissionView != null && (int)(permissionView.PermissionId) > 0) ? (int)(permissionView.PermissionId) : 4);
                if (permissionType != Enums.AssetClassPermissionType.None)
                {
                    var viewAssetClass = new AssetClassView(assetClass, permissionType);
                    AssetClasses.Add(viewAssetClass);
                }
            }
        }
    }
}
