/*
 * Holds one job as a bindable view model. Each settable property writes its backing field and
 * raises PropertyChanged only when the incoming value differs from the stored one. Some setters
 * also announce computed display strings (DriveDistanceFormatted, DriveTimeFormatted,
 * EstimatedArrivalTime, ScheduledTime), which are rebuilt from the fields on every read. A
 * JobMaster enters through the constructor, and RefreshJob overlays a subset of fields from
 * another view. Field, grid and asset lists travel as JSON text in JobDetails and AssetDetails,
 * and the lists and text match only after the matching Serialize or Deserialize call.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DalvaNex.Client.Annotations;
using DalvaNex.Client.Helpers;

namespace DalvaNex.Client.Models
{
    /// <summary>
    /// Implements INotifyPropertyChanged so a UI binding can observe changes. Every mutable
    /// property funnels its notification through OnPropertyChanged, and computed properties have no
    /// fields of their own, so they rely on the setters of their inputs to announce them.
    /// </summary>
    public class JobMasterView : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the properties below. In the shown code each one is written only
        /// through its property setter, so every write passes the equality check and the
        /// notification.
        /// </summary>
        private int _id;
        private string _clientJobId;
        private int _jobMasterId;
        private int? _parentJobMasterId;
        private string _externalTaskId;
        private string _externalParentTaskId;
        private int _jobTypeId;
        private int? _crewId;
        private string _jobNumber;
        private string _jobDescription;
        private string _jobAddress;
        private int? _jobPriorityTypeId;
        private int _jobStatusTypeId;
        private double? _latitude;
        private double? _longitude;
        private double? _driveDistance;
        private int? _driveTime;
        private double? _defectLatitude;
        private double? _defectLongitude;
        private DateTime? _startOn;
        private DateTime? _initialStartOn;
        private DateTime? _finishBy;
        private DateTime? _initialFinishBy;
        private DateTime? _actualStart;
        private DateTime? _actualFinish;
        private string _referenceNumber;
        private string _userDefined1;
        private string _userDefined2;
        private string _userDefined3;
        private string _userDefined4;
        private string _userDefined5;
        private string _userDefined6;
        private string _userDefined7;
        private string _userDefined8;
        private string _userDefined9;
        private DateTime _createdOn;
        private DateTime _lastUpdated;
        private bool _isParent;
        private bool _isClosed;
        private bool _isNew;
        private bool _isFavourite;
        /// <summary>
        /// Neither the JobMaster constructor nor RefreshJob sets this field or _sortOrder, so they
        /// stay 0 until a caller assigns them.
        /// </summary>
        private int _childCount;
        private string _crewName;
        private string _jobTypeName;
        private string _jobTypeIconCode;
        private string _jobStatusDescription;
        private string _jobStatusColourHex;
        private string _jobPriorityDescription;
        private string _jobPriorityColourHex;
        private string _jobDetails;
        private string _assetDetails;
        private int _sortOrder;
        /// <summary>
        /// Read only by DriveDistanceFormatted, which is why its setter also raises that computed
        /// property's name.
        /// </summary>
        private bool _displayDistancesAsImperial;
        private bool _isSelected;
        private bool _canDeleteJob;
        /// <summary>
        /// These list fields start as empty lists, so FieldDetails, GridDetails, Assets and the
        /// binary-data lists are non-null on a new instance until something assigns null.
        /// </summary>
        private List<JobAssetView> _assets = new List<JobAssetView>();
        private List<JobFieldDetailView> _fieldDetails = new List<JobFieldDetailView>();
        /// <summary>
        /// Starts null, unlike the lists around it, so code that reads FieldBinaryDetails must
        /// allow null until it is assigned. _gridBinaryDetails behaves the same way.
        /// </summary>
        private List<JobFieldBinaryDetailView> _fieldBinaryDetails;
        private List<JobFieldBinaryData> _fieldBinaryData = new List<JobFieldBinaryData>();
        private List<JobGridDetailView> _gridDetails = new List<JobGridDetailView>();
        private List<JobGridBinaryDetailView> _gridBinaryDetails;
        private List<JobGridBinaryData> _gridBinaryData = new List<JobGridBinaryData>();
        /// <summary>
        /// Neither the JobMaster constructor nor RefreshJob fills this list, so it stays empty
        /// unless a caller assigns or fills it.
        /// </summary>
        private List<string> _treeExternalIds = new List<string>();

        /// <summary>
        /// Every scalar setter follows this pattern: compare, return early on equality, store, then
        /// notify. Assigning the same value again therefore raises no event. For example, setting
        /// Id to 7 twice raises PropertyChanged once.
        /// </summary>
        public int Id
        {
            get => this._id;
            set
            {
                if (this._id == value)
                    return;
                this._id = value;
                this.OnPropertyChanged(nameof (Id));
            }
        }

        /// <summary>
        /// String setters compare ordinally. "abc" replaced by "ABC" counts as a change and
        /// notifies. Null replaced by null does not, and null replaced by "" does, because
        /// string.Equals treats them as different.
        /// </summary>
        public string ClientJobId
        {
            get => this._clientJobId;
            set
            {
                if (string.Equals(this._clientJobId, value, StringComparison.Ordinal))
                    return;
                this._clientJobId = value;
                this.OnPropertyChanged(nameof (ClientJobId));
            }
        }

        public int JobMasterId
        {
            get => this._jobMasterId;
            set
            {
                if (this._jobMasterId == value)
                    return;
                this._jobMasterId = value;
                this.OnPropertyChanged(nameof (JobMasterId));
            }
        }

        public int? ParentJobMasterId
        {
            get => this._parentJobMasterId;
            set
            {
                // Copies the old and new nullable values into locals so the equality test below
                // can read both.
                int? jobMasterId = this._parentJobMasterId;
                int? nullable = value;
                // Nullable equality written out in full. If HasValue differs, the result is 0 and
                // the value is stored. If both are null, the result is 1 and the setter returns.
                // If both hold values, they are compared. For example, null to 5 stores and
                // notifies, 5 to 5 returns, and 5 to null stores and notifies.
                if ((jobMasterId.HasValue == nullable.HasValue ? (jobMasterId.HasValue ? (jobMasterId.GetValueOrDefault() == nullable.GetValueOrDefault() ? 1 : 0) : 1) : 0) != 0)
                    return;
                this._parentJobMasterId = value;
                this.OnPropertyChanged(nameof (ParentJobMasterId));
            }
        }

        public string ExternalTaskId
        {
            get => this._externalTaskId;
            set
            {
                if (string.Equals(this._externalTaskId, value, StringComparison.Ordinal))
                    return;
                this._externalTaskId = value;
                this.OnPropertyChanged(nameof (ExternalTaskId));
            }
        }

        public string ExternalParentTaskId
        {
            get => this._externalParentTaskId;
            set
            {
                if (string.Equals(this._externalParentTaskId, value, StringComparison.Ordinal))
                    return;
                this._externalParentTaskId = value;
                this.OnPropertyChanged(nameof (ExternalParentTaskId));
            }
        }

        public int JobTypeId
        {
            get => this._jobTypeId;
            set
            {
                if (this._jobTypeId == value)
                    return;
                this._jobTypeId = value;
                this.OnPropertyChanged(nameof (JobTypeId));
            }
        }

        /// <summary>
        /// RefreshJob does not copy this value, so only the constructor or a direct assignment
        /// changes the crew id.
        /// </summary>
        public int? CrewId
        {
            get => this._crewId;
            set
            {
                int? crewId = this._crewId;
                int? nullable = value;
                if ((crewId.HasValue == nullable.HasValue ? (crewId.HasValue ? (crewId.GetValueOrDefault() == nullable.GetValueOrDefault() ? 1 : 0) : 1) : 0) != 0)
                    return;
                this._crewId = value;
                this.OnPropertyChanged(nameof (CrewId));
            }
        }

        public string JobNumber
        {
            get => this._jobNumber;
            set
            {
                if (string.Equals(this._jobNumber, value, StringComparison.Ordinal))
                    return;
                this._jobNumber = value;
                this.OnPropertyChanged(nameof (JobNumber));
            }
        }

        public string JobDescription
        {
            get => this._jobDescription;
            set
            {
                if (string.Equals(this._jobDescription, value, StringComparison.Ordinal))
                    return;
                this._jobDescription = value;
                this.OnPropertyChanged(nameof (JobDescription));
            }
        }

        public string JobAddress
        {
            get => this._jobAddress;
            set
            {
                if (string.Equals(this._jobAddress, value, StringComparison.Ordinal))
                    return;
                this._jobAddress = value;
                this.OnPropertyChanged(nameof (JobAddress));
            }
        }

        public int? JobPriorityTypeId
        {
            get => this._jobPriorityTypeId;
            set
            {
                int? priorityTypeId = this._jobPriorityTypeId;
                int? nullable = value;
                if ((priorityTypeId.HasValue == nullable.HasValue ? (priorityTypeId.HasValue ? (priorityTypeId.GetValueOrDefault() == nullable.GetValueOrDefault() ? 1 : 0) : 1) : 0) != 0)
                    return;
                this._jobPriorityTypeId = value;
                this.OnPropertyChanged(nameof (JobPriorityTypeId));
            }
        }

        public int JobStatusTypeId
        {
            get => this._jobStatusTypeId;
            set
            {
                if (this._jobStatusTypeId == value)
                    return;
                this._jobStatusTypeId = value;
                this.OnPropertyChanged(nameof (JobStatusTypeId));
            }
        }

        public double? Latitude
        {
            get => this._latitude;
            set
            {
                double? latitude = this._latitude;
                double? nullable = value;
                // For double? values the test uses ==, and NaN never equals itself. Assigning NaN
                // over an existing NaN therefore stores again and raises PropertyChanged on each
                // assignment. The other double? setters behave the same way.
                if ((latitude.HasValue == nullable.HasValue ? (latitude.HasValue ? (latitude.GetValueOrDefault() == nullable.GetValueOrDefault() ? 1 : 0) : 1) : 0) != 0)
                    return;
                this._latitude = value;
                this.OnPropertyChanged(nameof (Latitude));
            }
        }

        public double? Longitude
        {
            get => this._longitude;
            set
            {
                double? longitude = this._longitude;
                double? nullable = value;
                if ((longitude.HasValue == nullable.HasValue ? (longitude.HasValue ? (longitude.GetValueOrDefault() == nullable.GetValueOrDefault() ? 1 : 0) : 1) : 0) != 0)
                    return;
                this._longitude = value;
                this.OnPropertyChanged(nameof (Longitude));
            }
        }

        public double? DriveDistance
        {
            get => this._driveDistance;
            set
            {
                double? driveDistance = this._driveDistance;
                double? nullable = value;
                if ((driveDistance.HasValue == nullable.HasValue ? (driveDistance.HasValue ? (driveDistance.GetValueOrDefault() == nullable.GetValueOrDefault() ? 1 : 0) : 1) : 0) != 0)
                    return;
                this._driveDistance = value;
                // DriveDistanceFormatted has no backing field and is recomputed from
                // _driveDistance, so without this extra notification a bound display would keep
                // showing the old distance.
                this.OnPropertyChanged("DriveDistanceFormatted");
                this.OnPropertyChanged(nameof (DriveDistance));
            }
        }

        public int? DriveTime
        {
            get => this._driveTime;
            set
            {
                int? driveTime = this._driveTime;
                int? nullable = value;
                if ((driveTime.HasValue == nullable.HasValue ? (driveTime.HasValue ? (driveTime.GetValueOrDefault() == nullable.GetValueOrDefault() ? 1 : 0) : 1) : 0) != 0)
                    return;
                this._driveTime = value;
                // DriveTimeFormatted is derived from _driveTime, so it must be announced here for
                // bindings to re-read it.
                this.OnPropertyChanged("DriveTimeFormatted");
                this.OnPropertyChanged(nameof (DriveTime));
            }
        }

        public double? DefectLatitude
        {
            get => this._defectLatitude;
            set
            {
                double? defectLatitude = this._defectLatitude;
                double? nullable = value;
                if ((defectLatitude.HasValue == nullable.HasValue ? (defectLatitude.HasValue ? (defectLatitude.GetValueOrDefault() == nullable.GetValueOrDefault() ? 1 : 0) : 1) : 0) != 0)
                    return;
                this._defectLatitude = value;
                this.OnPropertyChanged(nameof (DefectLatitude));
            }
        }

        public double? DefectLongitude
        {
            get => this._defectLongitude;
            set
            {
                double? defectLongitude = this._defectLongitude;
                double? nullable = value;
                if ((defectLongitude.HasValue == nullable.HasValue ? (defectLongitude.HasValue ? (defectLongitude.GetValueOrDefault() == nullable.GetValueOrDefault() ? 1 : 0) : 1) : 0) != 0)
                    return;
                this._defectLongitude = value;
                this.OnPropertyChanged(nameof (DefectLongitude));
            }
        }

        public DateTime? StartOn
        {
            get => this._startOn;
            set
            {
                DateTime? startOn = this._startOn;
                DateTime? nullable = value;
                // DateTime equality compares ticks only and ignores Kind. Replacing a value with
                // one that has the same ticks but a different Kind returns early and keeps the old
                // Kind. The same holds for every DateTime and DateTime? setter here.
                if ((startOn.HasValue == nullable.HasValue ? (startOn.HasValue ? (startOn.GetValueOrDefault() == nullable.GetValueOrDefault() ? 1 : 0) : 1) : 0) != 0)
                    return;
                this._startOn = value;
                // EstimatedArrivalTime is computed from StartOn, so changing the start announces
                // it as well.
                this.OnPropertyChanged("EstimatedArrivalTime");
                this.OnPropertyChanged(nameof (StartOn));
            }
        }

        public DateTime? InitialStartOn
        {
            get => this._initialStartOn;
            set
            {
                DateTime? initialStartOn = this._initialStartOn;
                DateTime? nullable = value;
                if ((initialStartOn.HasValue == nullable.HasValue ? (initialStartOn.HasValue ? (initialStartOn.GetValueOrDefault() == nullable.GetValueOrDefault() ? 1 : 0) : 1) : 0) != 0)
                    return;
                this._initialStartOn = value;
                // ScheduledTime needs both InitialStartOn and InitialFinishBy, so this setter and
                // the InitialFinishBy setter each raise it. A change to either bound refreshes the
                // displayed range.
                this.OnPropertyChanged("ScheduledTime");
                this.OnPropertyChanged(nameof (InitialStartOn));
            }
        }

        public DateTime? FinishBy
        {
            get => this._finishBy;
            set
            {
                DateTime? finishBy = this._finishBy;
                DateTime? nullable = value;
                if ((finishBy.HasValue == nullable.HasValue ? (finishBy.HasValue ? (finishBy.GetValueOrDefault() == nullable.GetValueOrDefault() ? 1 : 0) : 1) : 0) != 0)
                    return;
                this._finishBy = value;
                this.OnPropertyChanged(nameof (FinishBy));
            }
        }

        public DateTime? InitialFinishBy
        {
            get => this._initialFinishBy;
            set
            {
                DateTime? initialFinishBy = this._initialFinishBy;
                DateTime? nullable = value;
                if ((initialFinishBy.HasValue == nullable.HasValue ? (initialFinishBy.HasValue ? (initialFinishBy.GetValueOrDefault() == nullable.GetValueOrDefault() ? 1 : 0) : 1) : 0) != 0)
                    return;
                this._initialFinishBy = value;
                this.OnPropertyChanged("ScheduledTime");
                this.OnPropertyChanged(nameof (InitialFinishBy));
            }
        }

        public DateTime? ActualStart
        {
            get => this._actualStart;
            set
            {
                DateTime? actualStart = this._actualStart;
                DateTime? nullable = value;
                if ((actualStart.HasValue == nullable.HasValue ? (actualStart.HasValue ? (actualStart.GetValueOrDefault() == nullable.GetValueOrDefault() ? 1 : 0) : 1) : 0) != 0)
                    return;
                this._actualStart = value;
                this.OnPropertyChanged(nameof (ActualStart));
            }
        }

        public DateTime? ActualFinish
        {
            get => this._actualFinish;
            set
            {
                DateTime? actualFinish = this._actualFinish;
                DateTime? nullable = value;
                if ((actualFinish.HasValue == nullable.HasValue ? (actualFinish.HasValue ? (actualFinish.GetValueOrDefault() == nullable.GetValueOrDefault() ? 1 : 0) : 1) : 0) != 0)
                    return;
                this._actualFinish = value;
                this.OnPropertyChanged(nameof (ActualFinish));
            }
        }

        public string ReferenceNumber
        {
            get => this._referenceNumber;
            set
            {
                if (string.Equals(this._referenceNumber, value, StringComparison.Ordinal))
                    return;
                this._referenceNumber = value;
                this.OnPropertyChanged(nameof (ReferenceNumber));
            }
        }

        public string UserDefined1
        {
            get => this._userDefined1;
            set
            {
                if (string.Equals(this._userDefined1, value, StringComparison.Ordinal))
                    return;
                this._userDefined1 = value;
                this.OnPropertyChanged(nameof (UserDefined1));
            }
        }

        public string UserDefined2
        {
            get => this._userDefined2;
            set
            {
                if (string.Equals(this._userDefined2, value, StringComparison.Ordinal))
                    return;
                this._userDefined2 = value;
                this.OnPropertyChanged(nameof (UserDefined2));
            }
        }

        public string UserDefined3
        {
            get => this._userDefined3;
            set
            {
                if (string.Equals(this._userDefined3, value, StringComparison.Ordinal))
                    return;
                this._userDefined3 = value;
                this.OnPropertyChanged(nameof (UserDefined3));
            }
        }

        public string UserDefined4
        {
            get => this._userDefined4;
            set
            {
                if (string.Equals(this._userDefined4, value, StringComparison.Ordinal))
                    return;
                this._userDefined4 = value;
                this.OnPropertyChanged(nameof (UserDefined4));
            }
        }

        public string UserDefined5
        {
            get => this._userDefined5;
            set
            {
                if (string.Equals(this._userDefined5, value, StringComparison.Ordinal))
                    return;
                this._userDefined5 = value;
                this.OnPropertyChanged(nameof (UserDefined5));
            }
        }

        public string UserDefined6
        {
            get => this._userDefined6;
            set
            {
                if (string.Equals(this._userDefined6, value, StringComparison.Ordinal))
                    return;
                this._userDefined6 = value;
                this.OnPropertyChanged(nameof (UserDefined6));
            }
        }

        public string UserDefined7
        {
            get => this._userDefined7;
            set
            {
                if (string.Equals(this._userDefined7, value, StringComparison.Ordinal))
                    return;
                this._userDefined7 = value;
                this.OnPropertyChanged(nameof (UserDefined7));
            }
        }

        public string UserDefined8
        {
            get => this._userDefined8;
            set
            {
                if (string.Equals(this._userDefined8, value, StringComparison.Ordinal))
                    return;
                this._userDefined8 = value;
                this.OnPropertyChanged(nameof (UserDefined8));
            }
        }

        public string UserDefined9
        {
            get => this._userDefined9;
            set
            {
                if (string.Equals(this._userDefined9, value, StringComparison.Ordinal))
                    return;
                this._userDefined9 = value;
                this.OnPropertyChanged(nameof (UserDefined9));
            }
        }

        /// <summary>
        /// The constructor copies this from the JobMaster, while RefreshJob leaves it unchanged, as
        /// it does LastUpdated.
        /// </summary>
        public DateTime CreatedOn
        {
            get => this._createdOn;
            set
            {
                if (DateTime.Equals(this._createdOn, value))
                    return;
                this._createdOn = value;
                this.OnPropertyChanged(nameof (CreatedOn));
            }
        }

        public DateTime LastUpdated
        {
            get => this._lastUpdated;
            set
            {
                if (DateTime.Equals(this._lastUpdated, value))
                    return;
                this._lastUpdated = value;
                this.OnPropertyChanged(nameof (LastUpdated));
            }
        }

        /// <summary>
        /// Copied by both the constructor and RefreshJob.
        /// </summary>
        public bool IsParent
        {
            get => this._isParent;
            set
            {
                if (this._isParent == value)
                    return;
                this._isParent = value;
                this.OnPropertyChanged(nameof (IsParent));
            }
        }

        /// <summary>
        /// RefreshJob does not copy IsClosed, so a refresh never reopens or closes the job.
        /// </summary>
        public bool IsClosed
        {
            get => this._isClosed;
            set
            {
                if (this._isClosed == value)
                    return;
                this._isClosed = value;
                this.OnPropertyChanged(nameof (IsClosed));
            }
        }

        /// <summary>
        /// The constructor takes this from the JobMaster, but RefreshJob always sets it to true
        /// whatever the source view holds.
        /// </summary>
        public bool IsNew
        {
            get => this._isNew;
            set
            {
                if (this._isNew == value)
                    return;
                this._isNew = value;
                this.OnPropertyChanged(nameof (IsNew));
            }
        }

        /// <summary>
        /// RefreshJob leaves this untouched, so the favourite flag survives a refresh.
        /// </summary>
        public bool IsFavourite
        {
            get => this._isFavourite;
            set
            {
                if (this._isFavourite == value)
                    return;
                this._isFavourite = value;
                this.OnPropertyChanged(nameof (IsFavourite));
            }
        }

        public int ChildCount
        {
            get => this._childCount;
            set
            {
                if (this._childCount == value)
                    return;
                this._childCount = value;
                this.OnPropertyChanged(nameof (ChildCount));
            }
        }

        /// <summary>
        /// The constructor does not set CrewName, JobTypeName or JobTypeIconCode, and RefreshJob
        /// does not copy them. They change only by direct assignment. RefreshJob does copy the
        /// priority and status descriptions and colours.
        /// </summary>
        public string CrewName
        {
            get => this._crewName;
            set
            {
                if (string.Equals(this._crewName, value, StringComparison.Ordinal))
                    return;
                this._crewName = value;
                this.OnPropertyChanged(nameof (CrewName));
            }
        }

        public string JobTypeName
        {
            get => this._jobTypeName;
            set
            {
                if (string.Equals(this._jobTypeName, value, StringComparison.Ordinal))
                    return;
                this._jobTypeName = value;
                this.OnPropertyChanged(nameof (JobTypeName));
            }
        }

        public string JobTypeIconCode
        {
            get => this._jobTypeIconCode;
            set
            {
                if (string.Equals(this._jobTypeIconCode, value, StringComparison.Ordinal))
                    return;
                this._jobTypeIconCode = value;
                this.OnPropertyChanged(nameof (JobTypeIconCode));
            }
        }

        public string JobStatusDescription
        {
            get => this._jobStatusDescription;
            set
            {
                if (string.Equals(this._jobStatusDescription, value, StringComparison.Ordinal))
                    return;
                this._jobStatusDescription = value;
                this.OnPropertyChanged(nameof (JobStatusDescription));
            }
        }

        public string JobStatusColourHex
        {
            get => this._jobStatusColourHex;
            set
            {
                if (string.Equals(this._jobStatusColourHex, value, StringComparison.Ordinal))
                    return;
                this._jobStatusColourHex = value;
                this.OnPropertyChanged(nameof (JobStatusColourHex));
            }
        }

        public string JobPriorityDescription
        {
            get => this._jobPriorityDescription;
            set
            {
                if (string.Equals(this._jobPriorityDescription, value, StringComparison.Ordinal))
                    return;
                this._jobPriorityDescription = value;
                this.OnPropertyChanged(nameof (JobPriorityDescription));
            }
        }

        public string JobPriorityColourHex
        {
            get => this._jobPriorityColourHex;
            set
            {
                if (string.Equals(this._jobPriorityColourHex, value, StringComparison.Ordinal))
                    return;
                this._jobPriorityColourHex = value;
                this.OnPropertyChanged(nameof (JobPriorityColourHex));
            }
        }

        /// <summary>
        /// Holds JSON for a JobDataView written by SerializeJobData. Assigning this string directly
        /// leaves FieldDetails and GridDetails as they were until DeserializeJobData runs.
        /// </summary>
        public string JobDetails
        {
            get => this._jobDetails;
            set
            {
                if (string.Equals(this._jobDetails, value, StringComparison.Ordinal))
                    return;
                this._jobDetails = value;
                this.OnPropertyChanged(nameof (JobDetails));
            }
        }

        /// <summary>
        /// Holds the JSON array written by SerializeAssetData. Assigning it does not touch Assets
        /// until DeserializeAssetData is called.
        /// </summary>
        public string AssetDetails
        {
            get => this._assetDetails;
            set
            {
                if (string.Equals(this._assetDetails, value, StringComparison.Ordinal))
                    return;
                this._assetDetails = value;
                this.OnPropertyChanged(nameof (AssetDetails));
            }
        }

        public int SortOrder
        {
            get => this._sortOrder;
            set
            {
                if (this._sortOrder == value)
                    return;
                this._sortOrder = value;
                this.OnPropertyChanged(nameof (SortOrder));
            }
        }

        public bool DisplayDistancesAsImperial
        {
            get => this._displayDistancesAsImperial;
            set
            {
                if (this._displayDistancesAsImperial == value)
                    return;
                this._displayDistancesAsImperial = value;
                // The formatted distance depends on this unit flag as well as on the distance, so
                // switching units announces DriveDistanceFormatted before the flag's own name.
                this.OnPropertyChanged("DriveDistanceFormatted");
                this.OnPropertyChanged(nameof (DisplayDistancesAsImperial));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged synchronously on the calling thread. The handler is copied to a
        /// local first, so a subscriber removed between the null check and the call cannot cause a
        /// null invocation. Every call in this class passes the property name explicitly, so the
        /// CallerMemberName default is not relied on here.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if (propertyChanged == null)
                return;
            propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// List setters compare with object.Equals. List&lt;T&gt; does not override it, so this is
        /// a reference check. A new list with identical contents still notifies, while adding to or
        /// removing from the current list in place raises nothing.
        /// </summary>
        public List<JobAssetView> Assets
        {
            get => this._assets;
            set
            {
                if (object.Equals(this._assets, value))
                    return;
                this._assets = value;
                this.OnPropertyChanged(nameof (Assets));
            }
        }

        public List<JobFieldDetailView> FieldDetails
        {
            get => this._fieldDetails;
            set
            {
                if (object.Equals(this._fieldDetails, value))
                    return;
                this._fieldDetails = value;
                this.OnPropertyChanged(nameof (FieldDetails));
            }
        }

        /// <summary>
        /// Starts null and is not part of the JobDetails JSON, so SerializeJobData and
        /// DeserializeJobData never read or write it.
        /// </summary>
        public List<JobFieldBinaryDetailView> FieldBinaryDetails
        {
            get => this._fieldBinaryDetails;
            set
            {
                if (object.Equals(this._fieldBinaryDetails, value))
                    return;
                this._fieldBinaryDetails = value;
                this.OnPropertyChanged(nameof (FieldBinaryDetails));
            }
        }

        /// <summary>
        /// Like the grid binary lists, this is not included in the JobDataView that
        /// SerializeJobData writes.
        /// </summary>
        public List<JobFieldBinaryData> FieldBinaryData
        {
            get => this._fieldBinaryData;
            set
            {
                if (object.Equals(this._fieldBinaryData, value))
                    return;
                this._fieldBinaryData = value;
                this.OnPropertyChanged(nameof (FieldBinaryData));
            }
        }

        public List<JobGridDetailView> GridDetails
        {
            get => this._gridDetails;
            set
            {
                if (object.Equals(this._gridDetails, value))
                    return;
                this._gridDetails = value;
                this.OnPropertyChanged(nameof (GridDetails));
            }
        }

        public List<JobGridBinaryDetailView> GridBinaryDetails
        {
            get => this._gridBinaryDetails;
            set
            {
                if (object.Equals(this._gridBinaryDetails, value))
                    return;
                this._gridBinaryDetails = value;
                this.OnPropertyChanged(nameof (GridBinaryDetails));
            }
        }

        public List<JobGridBinaryData> GridBinaryData
        {
            get => this._gridBinaryData;
            set
            {
                if (object.Equals(this._gridBinaryData, value))
                    return;
                this._gridBinaryData = value;
                this.OnPropertyChanged(nameof (GridBinaryData));
            }
        }

        /// <summary>
        /// Same reference-equality rule as the other list setters. The shown methods never fill
        /// this list.
        /// </summary>
        public List<string> TreeExternalIds
        {
            get => this._treeExternalIds;
            set
            {
                if (object.Equals(this._treeExternalIds, value))
                    return;
                this._treeExternalIds = value;
                this.OnPropertyChanged(nameof (TreeExternalIds));
            }
        }

        /// <summary>
        /// Wraps the current FieldDetails and GridDetails lists in a JobDataView and stores its
        /// JSON in JobDetails. The JobDetails setter notifies only if the text differs from what is
        /// already stored. The binary-detail and binary-data lists are not included.
        /// </summary>
        public void SerializeJobData()
        {
            JobDataView jobDataView = new JobDataView()
            {
                FieldDetails = this.FieldDetails,
                GridDetails = this.GridDetails
            };
            this.JobDetails = JsonConvert.SerializeObject(jobDataView);
        }

        /// <summary>
        /// Rebuilds FieldDetails and GridDetails from the JobDetails text. Both lists are always
        /// replaced, so empty text resets them to new empty lists. JSON text of null makes
        /// DeserializeObject return null, and the empty lists are kept. Malformed JSON throws from
        /// Newtonsoft before the assignments below, leaving the current lists in place.
        /// </summary>
        public void DeserializeJobData()
        {
            List<JobFieldDetailView> fieldDetails = new List<JobFieldDetailView>();
            List<JobGridDetailView> gridDetails = new List<JobGridDetailView>();
            if (StringHelper.NotEmpty(this.JobDetails))
            {
                JobDataView jobDataView = JsonConvert.DeserializeObject<JobDataView>(this.JobDetails);
                if (jobDataView != null)
                {
                    // Takes whatever lists the deserialized JobDataView carries, so JSON that
                    // omits a property yields that property's default from JobDataView rather than
                    // the empty list created above.
                    fieldDetails = jobDataView.FieldDetails;
                    gridDetails = jobDataView.GridDetails;
                }
            }
            this.FieldDetails = fieldDetails;
            this.GridDetails = gridDetails;
        }

        /// <summary>
        /// A null Assets is replaced first, so AssetDetails becomes the JSON "[]" rather than
        /// "null". Replacing it also raises an Assets notification.
        /// </summary>
        public void SerializeAssetData()
        {
            if (this.Assets == null)
                this.Assets = new List<JobAssetView>();
            this.AssetDetails = JsonConvert.SerializeObject(this.Assets);
        }

        /// <summary>
        /// Rebuilds Assets from AssetDetails and always assigns, so empty text gives a fresh empty
        /// list. If the text is the JSON literal null, DeserializeObject returns null and Assets
        /// becomes null. SerializeAssetData covers that case on the next save.
        /// </summary>
        public void DeserializeAssetData()
        {
            List<JobAssetView> jobAssetViewList = new List<JobAssetView>();
            if (StringHelper.NotEmpty(this.AssetDetails))
                jobAssetViewList = JsonConvert.DeserializeObject<List<JobAssetView>>(this.AssetDetails);
            this.Assets = jobAssetViewList;
        }

        /// <summary>
        /// Leaves every field at its default, with the list fields set by their initializers and
        /// the two binary-detail lists null.
        /// </summary>
        public JobMasterView()
        {
        }

        /// <summary>
        /// Copies the JobMaster's stored columns through the property setters. No handler can be
        /// attached yet, so the base OnPropertyChanged finds none and returns. Lookup texts,
        /// ChildCount, SortOrder, IsSelected, CanDeleteJob and TreeExternalIds keep their defaults.
        /// A null job throws on the first line.
        /// </summary>
        public JobMasterView(JobMaster job, bool displayDistancesAsImperial)
        {
            this.Id = job.Id;
            // ClientJobId is the job's integer Id rendered as text, so Id 42 gives "42".
            this.ClientJobId = job.Id.ToString();
            this.JobMasterId = job.JobMasterId;
            this.ParentJobMasterId = job.ParentJobMasterId;
            this.ExternalTaskId = job.ExternalTaskId;
            this.ExternalParentTaskId = job.ExternalParentTaskId;
            this.JobTypeId = job.JobTypeId;
            this.IsParent = job.IsParent;
            this.CrewId = job.CrewId;
            this.JobNumber = job.JobNumber;
            this.JobDescription = job.JobDescription;
            this.JobAddress = job.JobAddress;
            this.JobPriorityTypeId = job.JobPriorityTypeId;
            this.JobStatusTypeId = job.JobStatusTypeId;
            this.Latitude = job.Latitude;
            this.Longitude = job.Longitude;
            this.DriveDistance = job.DriveDistance;
            this.DriveTime = job.DriveTime;
            this.DefectLatitude = job.DefectLatitude;
            this.DefectLongitude = job.DefectLongitude;
            this.StartOn = job.StartOn;
            this.InitialStartOn = job.InitialStartOn;
            this.FinishBy = job.FinishBy;
            this.InitialFinishBy = job.InitialFinishBy;
            this.ActualStart = job.ActualStart;
            this.ActualFinish = job.ActualFinish;
            this.ReferenceNumber = job.ReferenceNumber;
            this.UserDefined1 = job.UserDefined1;
            this.UserDefined2 = job.UserDefined2;
            this.UserDefined3 = job.UserDefined3;
            this.UserDefined4 = job.UserDefined4;
            this.UserDefined5 = job.UserDefined5;
            this.UserDefined6 = job.UserDefined6;
            this.UserDefined7 = job.UserDefined7;
            this.UserDefined8 = job.UserDefined8;
            this.UserDefined9 = job.UserDefined9;
            this.CreatedOn = job.CreatedOn;
            this.LastUpdated = job.LastUpdated;
            this.IsClosed = job.IsClosed;
            // Only the JSON text is copied here. FieldDetails, GridDetails and Assets stay as
            // empty lists until DeserializeJobData and DeserializeAssetData are called.
            this.JobDetails = job.JobDetails;
            this.AssetDetails = job.AssetDetails;
            this.IsNew = job.IsNew;
            this.IsFavourite = job.IsFavourite;
            // Set last, but order does not matter, because DriveDistanceFormatted is computed when
            // read rather than stored.
            this.DisplayDistancesAsImperial = displayDistancesAsImperial;
        }

        /// <summary>
        /// Overlays schedule, location, status, priority and user-defined values from another view
        /// onto this instance, so existing bindings see updates without replacing the object.
        /// Identity fields, crew, type, creation and update times, IsClosed, IsFavourite, the JSON
        /// texts and all lists are left as they were. A null job throws on the first line.
        /// </summary>
        public void RefreshJob(JobMasterView job)
        {
            this.IsParent = job.IsParent;
            this.JobDescription = job.JobDescription;
            this.JobAddress = job.JobAddress;
            this.JobPriorityTypeId = job.JobPriorityTypeId;
            this.JobPriorityDescription = job.JobPriorityDescription;
            this.JobPriorityColourHex = job.JobPriorityColourHex;
            this.JobStatusTypeId = job.JobStatusTypeId;
            this.JobStatusDescription = job.JobStatusDescription;
            this.JobStatusColourHex = job.JobStatusColourHex;
            this.Latitude = job.Latitude;
            this.Longitude = job.Longitude;
            this.DriveDistance = job.DriveDistance;
            this.DriveTime = job.DriveTime;
            this.DefectLatitude = job.DefectLatitude;
            this.DefectLongitude = job.DefectLongitude;
            this.StartOn = job.StartOn;
            this.InitialStartOn = job.InitialStartOn;
            this.FinishBy = job.FinishBy;
            this.InitialFinishBy = job.InitialFinishBy;
            this.ActualStart = job.ActualStart;
            this.ActualFinish = job.ActualFinish;
            this.ReferenceNumber = job.ReferenceNumber;
            this.UserDefined1 = job.UserDefined1;
            this.UserDefined2 = job.UserDefined2;
            this.UserDefined3 = job.UserDefined3;
            this.UserDefined4 = job.UserDefined4;
            this.UserDefined5 = job.UserDefined5;
            this.UserDefined6 = job.UserDefined6;
            this.UserDefined7 = job.UserDefined7;
            this.UserDefined8 = job.UserDefined8;
            this.UserDefined9 = job.UserDefined9;
            // Forced to true after the copy rather than taken from the source view.
            this.IsNew = true;
        }

        /// <summary>
        /// Returns an empty string unless both InitialStartOn and InitialFinishBy have values, and
        /// otherwise returns the two formatted times joined by " - ". For example, a start with a
        /// null finish gives "". The same local variable is reused to test InitialFinishBy.
        /// </summary>
        public string ScheduledTime
        {
            get
            {
                string str = string.Empty;
                DateTime? initialStartOn = this.InitialStartOn;
                if (initialStartOn.HasValue)
                {
                    initialStartOn = this.InitialFinishBy;
                    if (initialStartOn.HasValue)
                    {
                        string startTime = DateHelper.UtcDateTimeToFormattedTime(this.InitialStartOn.Value, false);
                        string finishTime = DateHelper.UtcDateTimeToFormattedTime(this.InitialFinishBy.Value, false);
                        str = startTime + " - " + finishTime;
                    }
                }
                return str;
            }
        }

        /// <summary>
        /// Returns an empty string when StartOn is null, and otherwise the start time formatted by
        /// DateHelper.
        /// </summary>
        public string EstimatedArrivalTime
        {
            get
            {
                string str = string.Empty;
                DateTime? startOn = this.StartOn;
                if (startOn.HasValue)
                    str = DateHelper.UtcDateTimeToFormattedTime(this.StartOn.Value, false);
                return str;
            }
        }

        /// <summary>
        /// Returns an empty string when DriveTime is null. Otherwise the integer value is passed to
        /// DateHelper.SecondsToFormattedTime.
        /// </summary>
        public string DriveTimeFormatted
        {
            get
            {
                string formattedTime = string.Empty;
                int? driveTime = this.DriveTime;
                if (driveTime.HasValue)
                    formattedTime = DateHelper.SecondsToFormattedTime(driveTime.Value);
                return formattedTime;
            }
        }

        /// <summary>
        /// Recomputed on every read. The nullable distance and the unit flag are passed straight to
        /// the helper, so handling of a null distance is left to ConverterHelper. It is announced
        /// by the DriveDistance and DisplayDistancesAsImperial setters.
        /// </summary>
        public string DriveDistanceFormatted => ConverterHelper.MetersToDisplayDistance(this.DriveDistance, this.DisplayDistancesAsImperial);

        /// <summary>
        /// Neither the constructor nor RefreshJob sets this, so it stays false until a caller
        /// assigns it.
        /// </summary>
        public bool IsSelected
        {
            get => this._isSelected;
            set
            {
                if (this._isSelected == value)
                    return;
                this._isSelected = value;
                this.OnPropertyChanged(nameof (IsSelected));
            }
        }

        /// <summary>
        /// Like IsSelected, this starts false and is set only by direct assignment.
        /// </summary>
        public bool CanDeleteJob
        {
            get => this._canDeleteJob;
            set
            {
                if (this._canDeleteJob == value)
                    return;
                this._canDeleteJob = value;
                this.OnPropertyChanged(nameof (CanDeleteJob));
            }
        }
    }
}
