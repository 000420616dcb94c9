/*
 * Defect inspection records move between the SQLite row DefectInspectionInfo and
 * DefectInspectionInfoView. Each has a constructor that copies every field except Id from the
 * other, and DefectInspectionHistoryView groups a list of views with a To date. Because Id is
 * never carried across, a row built from a view has Id 0 until the database assigns one on insert.
 * The row is indexed on AssetId only, with no uniqueness rule.
 */
using System;
using System.Collections.Generic;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class DefectInspectionInfo : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string DefectType { get; set; }
        public DateTime InspectionDate { get; set; }
        [Indexed]
        public string AssetId { get; set; }
        public string WorksRequestNumber { get; set; }
        public int AssetClassId { get; set; }
        public bool IsNoDefect { get; set; }
        public string RepairMethod { get; set; }
        public string Severity { get; set; }
        public string Priority { get; set; }
        public string AssignedOrLoggedByUser { get; set; }
        public string ClientUniqueId { get; set; }
        /// <summary>
        /// MediaHasBeenStored and HasMedia are separate flags copied as they are in both
        /// directions; neither is derived from the other here.
        /// </summary>
        public bool MediaHasBeenStored { get; set; }
        public bool HasMedia { get; set; }

        public DefectInspectionInfo()
        {

        }

        /// <summary>
        /// Unlike the view's constructor, this one has no null check, so a null view throws
        /// NullReferenceException. Id is left at 0, so inserting the result lets the AutoIncrement
        /// key pick a new value instead of replacing a row.
        /// </summary>
        public DefectInspectionInfo(DefectInspectionInfoView view)
        {
            DefectType = view.DefectType;
            InspectionDate = view.InspectionDate;
            AssetId = view.AssetId;
            WorksRequestNumber = view.WorksRequestNumber;
            AssetClassId = view.AssetClassId;
            IsNoDefect = view.IsNoDefect;
            RepairMethod = view.RepairMethod;
            Severity = view.Severity;
            Priority = view.Priority;
            AssignedOrLoggedByUser = view.AssignedOrLoggedByUser;
            ClientUniqueId = view.ClientUniqueId;
            MediaHasBeenStored = view.MediaHasBeenStored;
            HasMedia = view.HasMedia;
        }
    }

    public class DefectInspectionInfoView
    {
        public string DefectType { get; set; }
        public DateTime InspectionDate { get; set; }
        public string AssetId { get; set; }
        public string WorksRequestNumber { get; set; }
        public int AssetClassId { get; set; }
        public bool IsNoDefect { get; set; }
        public string RepairMethod { get; set; }
        public string Severity { get; set; }
        public string Priority { get; set; }
        public string AssignedOrLoggedByUser { get; set; }
        public string ClientUniqueId { get; set; }
        public bool MediaHasBeenStored { get; set; }
        public bool HasMedia { get; set; }

        public DefectInspectionInfoView() { }

        public DefectInspectionInfoView(DefectInspectionInfo record)
        {
            // A null record gives a view with default values: null strings, false flags,
            // AssetClassId 0 and InspectionDate DateTime.MinValue.
            if (record != null)
            {
                DefectType = record.DefectType;
                InspectionDate = record.InspectionDate;
                AssetId = record.AssetId;
                WorksRequestNumber = record.WorksRequestNumber;
                AssetClassId = record.AssetClassId;
                IsNoDefect = record.IsNoDefect;
                RepairMethod = record.RepairMethod;
                Severity = record.Severity;
                Priority = record.Priority;
                AssignedOrLoggedByUser = record.AssignedOrLoggedByUser;
                ClientUniqueId = record.ClientUniqueId;
                MediaHasBeenStored = record.MediaHasBeenStored;
                HasMedia = record.HasMedia;
            }
        }
    }

    public class DefectInspectionHistoryView
    {
        /// <summary>
        /// Null unless set, because the parameterless constructor does not create the list.
        /// </summary>
        public List<DefectInspectionInfoView> DefectInspectionHistory { get; set; }
        public DateTime To { get; set; }

        public DefectInspectionHistoryView()
        {

        }
    }
}
