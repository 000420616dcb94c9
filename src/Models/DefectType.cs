/*
 * Defect type lookup entries have two shapes: the SQLite row DefectType and the transfer shape
 * DefectTypeView. Their constructors copy the same five fields in each direction and leave the Id
 * key behind.
 */
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class DefectType : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// DefectTypeId, AssetClassId and ComponentId form one unique composite index. A second row
        /// with the same three values, such as 5, 2, 0, is rejected by SQLite with a constraint
        /// error, while 5, 2, 1 is allowed.
        /// </summary>
        [Indexed(Name = "UniqueEntry", Order = 1, Unique = true)]
        public int DefectTypeId { get; set; }

        [Indexed(Name = "UniqueEntry", Order = 2, Unique = true)]
        public int AssetClassId { get; set; }

        [Indexed(Name = "UniqueEntry", Order = 3, Unique = true)]
        public int ComponentId { get; set; }

        public int ServiceTypePriorityId { get; set; }
        public string DefectTypeDescription { get; set; }

        public DefectType()
        {

        }

        /// <summary>
        /// Id stays 0, so inserting this row assigns a new key.
        /// </summary>
        public DefectType(DefectTypeView view)
        {
            DefectTypeId = view.DefectTypeId;
            AssetClassId = view.AssetClassId;
            ComponentId = view.ComponentId;
            ServiceTypePriorityId = view.ServiceTypePriorityId;
            DefectTypeDescription = view.DefectTypeDescription;
        }
    }

    public class DefectTypeView
    {
        public int DefectTypeId { get; set; }
        public int AssetClassId { get; set; }
        public int ComponentId { get; set; }
        public int ServiceTypePriorityId { get; set; }
        public string DefectTypeDescription { get; set; }

        public DefectTypeView() { }

        public DefectTypeView(DefectType dt)
        {
            DefectTypeId = dt.DefectTypeId;
            AssetClassId = dt.AssetClassId;
            ComponentId = dt.ComponentId;
            ServiceTypePriorityId = dt.ServiceTypePriorityId;
            DefectTypeDescription = dt.DefectTypeDescription;
        }
    }
}
