/*
 * Defines transfer shapes for asset attribute data that mirror AssetAttributeData without its Id.
 * It also defines a hierarchy variant and a response wrapper. The two constructors copy the same
 * four fields between view and record in each direction, and neither copies IsDirty.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class AssetAttributeDataView
    {
        public int AssetClassId { get; set; }

        public string AssetId { get; set; }

        public string AttributesJson { get; set; }

        public bool IsDirty { get; set; }

        public int SystemNameId { get; set; }

        public AssetAttributeDataView()
        {
        }

        public AssetAttributeDataView(AssetAttributeData record)
        {
            AssetClassId = record.AssetClassId;
            AssetId = record.AssetId;
            AttributesJson = record.AttributesJson;
            SystemNameId = record.SystemNameId;
        }
    }

    /// <summary>
    /// The group, type and sub-type fields are marked Ignore, so SQLite mapping leaves them out of
    /// any table or query column list.
    /// </summary>
    public class AssetAttributeHierachyDataView : AssetAttributeDataView
    {
        [Ignore]
        public int AssetGroupId { get; set; }

        [Ignore]
        public int AssetTypeId { get; set; }

        [Ignore]
        public int AssetSubTypeId { get; set; }

        [Ignore]
        public string AssetGroup { get; set; }

        [Ignore]
        public string AssetType { get; set; }

        [Ignore]
        public string AssetSubType { get; set; }
    }

    /// <summary>
    /// Carries a batch of attribute data together with the To timestamp that comes with it.
    /// </summary>
    public class AssetAttributeDataResponseView
    {
        public List<AssetAttributeDataView> AssetAttributeData { get; set; }

        public DateTime To { get; set; }
    }
}
