/*
 * Maps one row of the SQLite table snail_trail_index: a bounding box, logging and transaction
 * fields, state flags, and the trail geometry as raw bytes in the geom column. The parameterless
 * constructor lets the SQLite mapper create instances. The other constructor fills the identifying
 * fields and stamps the start time.
 */
using System;

using Esri.ArcGISRuntime.Geometry;

using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;

using SQLite;

namespace DalvaNex.Client.Models
{
    [Table("snail_trail_index")]
    public class SnailTrail
    {
        [Column("xmin")]
        public double XMin { get; set; }
        [Column("xmax")]
        public double XMax { get; set; }
        [Column("ymin")]
        public double YMin { get; set; }
        [Column("ymax")]
        public double YMax { get; set; }
        /// <summary>
        /// SQLite assigns this on insert because of AutoIncrement, so it is 0 on a new object until
        /// then.
        /// </summary>
        [PrimaryKey, AutoIncrement, Column("id")]
        public int ID { get; set; }
        [Column("asset_class_id")]
        public int AssetClassId { get; set; }
        [Column("logged_by_id")]
        public int LoggedById { get; set; }
        [Column("start_time")]
        public string StartTime { get; set; }
        [Column("end_time")]
        public string EndTime { get; set; }
        [Column("transaction_id")]
        public string TransactionId { get; set; }
        [Column("is_deleted")]
        public bool IsDeleted { get; set; }
        [Column("is_expired")]
        public bool IsExpired { get; set; }
        [Column("geom")]
        public byte[] WKB { get; set; }
        [Column("is_dirty")]
        public bool IsDirty { get; set; }

        public SnailTrail()
        {
        }

        public SnailTrail(int assetClassId, int loggedById, string transactinId)
        {
            AssetClassId = assetClassId;
            // Local current time as text, in month/day/year order with a 24-hour clock; EndTime
            // stays null and the bounding box values stay 0.
            StartTime = System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
            TransactionId = transactinId;
            LoggedById = loggedById;
            IsDeleted = false;
            IsExpired = false;
            IsDirty = false;
        }

    }

}
