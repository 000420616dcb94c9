/*
 * A job's SQLite row holds scheduling, location, status, user-defined text and local flags. It is
 * built from a JobMasterView by copying each field the view supplies. Id is the local
 * AutoIncrement key, while JobMasterId and ParentJobMasterId are separate indexed columns that are
 * not unique, so the schema allows two rows with the same JobMasterId. Unlike the DefectType,
 * DefectInspectionInfo, InspectionNoDefectInfo and JobListConfig constructors, the one here keeps
 * the view's Id.
 */
using DalvaNex.Client.Interfaces;
using SQLite;
using System;

namespace DalvaNex.Client.Models
{
    public class JobMaster : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        [Indexed] public int JobMasterId { get; set; }
        /// <summary>
        /// Null for a job with no parent. Because the column is indexed, queries that filter on it
        /// can use the index.
        /// </summary>
        [Indexed] public int? ParentJobMasterId { get; set; }
        public string ExternalTaskId { get; set; }
        public string ExternalParentTaskId { get; set; }
        public int JobTypeId { get; set; }
        public int? CrewId { get; set; }
        public string JobNumber { get; set; }
        public string JobDescription { get; set; }
        public string JobAddress { get; set; }
        public int? JobPriorityTypeId { get; set; }
        public int JobStatusTypeId { get; set; }
        /// <summary>
        /// Latitude and Longitude are nullable, so a job may have no position. DefectLatitude and
        /// DefectLongitude are a second pair, independent of the first.
        /// </summary>
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? DriveDistance { get; set; }
        public int? DriveTime { get; set; }
        public double? DefectLatitude { get; set; }
        public double? DefectLongitude { get; set; }
        public DateTime? StartOn { get; set; }
        /// <summary>
        /// InitialStartOn and InitialFinishBy sit beside StartOn and FinishBy and are copied
        /// separately, so setting one pair does not alter the other.
        /// </summary>
        public DateTime? InitialStartOn { get; set; }
        public DateTime? FinishBy { get; set; }
        public DateTime? InitialFinishBy { get; set; }
        public DateTime? ActualStart { get; set; }
        public DateTime? ActualFinish { get; set; }
        public string ReferenceNumber { get; set; }
        public string UserDefined1 { get; set; }
        public string UserDefined2 { get; set; }
        public string UserDefined3 { get; set; }
        public string UserDefined4 { get; set; }
        public string UserDefined5 { get; set; }
        public string UserDefined6 { get; set; }
        public string UserDefined7 { get; set; }
        public string UserDefined8 { get; set; }
        public string UserDefined9 { get; set; }
        /// <summary>
        /// CreatedOn and LastUpdated are not nullable, so a view that never set them yields
        /// DateTime.MinValue.
        /// </summary>
        public DateTime CreatedOn { get; set; }
        public DateTime LastUpdated { get; set; }
        public bool IsClosed { get; set; }
        /// <summary>
        /// JobDetails and AssetDetails are plain strings; nothing here parses or checks them.
        /// </summary>
        public string JobDetails { get; set; }
        public string AssetDetails { get; set; }
        /// <summary>
        /// IsParent is taken from the view as it is, not worked out from ParentJobMasterId or from
        /// other rows.
        /// </summary>
        public bool IsParent { get; set; }
        /// <summary>
        /// IsNew is copied from the view, unlike IsDirty.
        /// </summary>
        public bool IsNew { get; set; }
        /// <summary>
        /// IsDirty is not copied from the view; the savers set it.
        /// </summary>
        public bool IsDirty { get; set; }
        public bool IsFavourite { get; set; }

        public JobMaster()
        {

        }

        /// <summary>
        /// Copies Id from the view, so a non-zero Id maps onto an existing row instead of a new
        /// insert. IsDirty is not set and stays false on a new instance.
        /// </summary>
        public JobMaster(JobMasterView view)
        {
            Id = view.Id;
            JobMasterId = view.JobMasterId;
            ParentJobMasterId = view.ParentJobMasterId;
            ExternalTaskId = view.ExternalTaskId;
            ExternalParentTaskId = view.ExternalParentTaskId;
            IsParent = view.IsParent;
            JobTypeId = view.JobTypeId;
            CrewId = view.CrewId;
            JobNumber = view.JobNumber;
            JobDescription = view.JobDescription;
            JobAddress = view.JobAddress;
            JobPriorityTypeId = view.JobPriorityTypeId;
            JobStatusTypeId = view.JobStatusTypeId;
            Latitude = view.Latitude;
            Longitude = view.Longitude;
            DriveDistance = view.DriveDistance;
            DriveTime = view.DriveTime;
            DefectLatitude = view.DefectLatitude;
            DefectLongitude = view.DefectLongitude;
            StartOn = view.StartOn;
            InitialStartOn = view.InitialStartOn;
            FinishBy = view.FinishBy;
            InitialFinishBy = view.InitialFinishBy;
            ActualStart = view.ActualStart;
            ActualFinish = view.ActualFinish;
            ReferenceNumber = view.ReferenceNumber;
            UserDefined1 = view.UserDefined1;
            UserDefined2 = view.UserDefined2;
            UserDefined3 = view.UserDefined3;
            UserDefined4 = view.UserDefined4;
            UserDefined5 = view.UserDefined5;
            UserDefined6 = view.UserDefined6;
            UserDefined7 = view.UserDefined7;
            UserDefined8 = view.UserDefined8;
            UserDefined9 = view.UserDefined9;
            CreatedOn = view.CreatedOn;
            LastUpdated = view.LastUpdated;
            IsClosed = view.IsClosed;
            JobDetails = view.JobDetails;
            AssetDetails = view.AssetDetails;
            IsNew = view.IsNew;
            IsFavourite = view.IsFavourite;
        }
    }

}
