/*
 * Inspection dates are kept per asset and asset class in three shapes. InspectionNoDefectInfo is
 * the SQLite row and InspectionNoDefectInfoView the transfer copy, and
 * InspectionNoDefectHistoryView wraps a list of views with a To date. Converting between row and
 * view copies AssetId, AssetClassId and InspectionDate but never Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class InspectionNoDefectInfo : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// AssetClassId, then AssetId, form one unique index, so the table holds at most one row
        /// for each pair. InspectionDate is indexed on its own and is not part of that rule.
        /// </summary>
        [Indexed(Name = "UniqueEntry", Order = 2, Unique = true)]
        public string AssetId { get; set; }
        [Indexed(Name = "UniqueEntry", Order = 1, Unique = true)]
        public int AssetClassId { get; set; }
        [Indexed]
        public DateTime InspectionDate { get; set; }
        public InspectionNoDefectInfo()
        {

        }

        public InspectionNoDefectInfo(InspectionNoDefectInfoView view)
        {
            AssetId = view.AssetId;
            AssetClassId = view.AssetClassId;
            InspectionDate = view.InspectionDate;
        }
    }

    public class InspectionNoDefectInfoView
    {
        public string AssetId { get; set; }
        public int AssetClassId { get; set; }
        public DateTime InspectionDate { get; set; }

        public InspectionNoDefectInfoView()
        {

        }

        public InspectionNoDefectInfoView(InspectionNoDefectInfo record)
        {
            AssetId = record.AssetId;
            AssetClassId = record.AssetClassId;
            InspectionDate = record.InspectionDate;
        }
    }

    public class InspectionNoDefectHistoryView
    {
        public List<InspectionNoDefectInfoView> InspectionNoDefectHistory { get; set; }
        public DateTime To { get; set; }

        public InspectionNoDefectHistoryView()
        {

        }

        /// <summary>
        /// Maps each record to a view in list order, and an empty history gives an empty list. A
        /// null history makes Select throw ArgumentNullException.
        /// </summary>
        public InspectionNoDefectHistoryView(List<InspectionNoDefectInfo> history, DateTime toDate)
        {
            InspectionNoDefectHistory = history.Select(h => new InspectionNoDefectInfoView(h)).ToList();
            To = toDate;
        }
    }
}
