/*
 * Declares local job storage: saving jobs externally or internally, storing field and grid binary
 * data, reading and creating jobs, tracking dirty, removed and closed jobs, status history, route
 * summaries, favourites and read flags. External saves take raw byte arrays keyed by job and page
 * field ids and return an int or bool, while internal saves take model objects.
 */
using DalvaNex.Client.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IJobDataService
    {
        Task<int> SaveExternalJob(JobMasterView view);
        /// <summary>
        /// isDirty is true unless the caller passes false.
        /// </summary>
        Task<bool> SaveInternalJob(JobMasterView job, bool isDirty = true);
        Task<int> SaveExternalFieldBinaryData(int jobId, int pageFieldId, byte[] binaryData);
        Task<int> SaveInternalFieldBinaryData(JobFieldBinaryData binary);
        Task<bool> DeleteGridBinaryData(int jobId);
        /// <summary>
        /// A grid binary is keyed by job id, page field id, row number and grid column id.
        /// </summary>
        Task<bool> SaveExternalGridBinaryData(int jobId, int pageFieldId, int rowNumber, int gridColumnId, byte[] binaryData);
        /// <summary>
        /// Overloaded: this form takes a job id with grid data views, the next takes only grid
        /// binary records.
        /// </summary>
        Task<bool> SaveInternalGridBinaryData(int jobId, List<JobGridDataView> gridBinaries);
        Task<bool> SaveInternalGridBinaryData(List<JobGridBinaryData> gridBinaries);
        Task<JobMasterView> GetJob(int jobId);
        Task<JobMasterView> GetJobByJobMasterId(int jobMasterId);
        Task<List<JobFieldBinaryData>> GetFieldBinaries(int jobId);
        Task<List<JobGridBinaryData>> GetGridBinaries(int jobId);
        /// <summary>
        /// Only the job type, icon code, status type, crew id and crew name are required; jobObj
        /// defaults to null, latitude and longitude to 0 and jobAddress to an empty string.
        /// </summary>
        Task<JobMasterView> CreateJob(int jobTypeId, string iconCode, JobStatusTypeView jobStatusType, int? crewId, string crewName, JobMaster jobObj = null, double latitude = 0, double longitude = 0, string jobAddress = "");
        Task<IEnumerable<JobMasterView>> GetJobs();
        /// <summary>
        /// Takes the job ids as one string, unlike the parameterless overload that returns all
        /// jobs.
        /// </summary>
        Task<List<JobMasterView>> GetJobs(string jobIdString);
        Task<List<JobMasterView>> GetChildJobs(int parentJobMasterId);
        Task<bool> UpdateFavourite(int id, bool isFavourite);
        /// <summary>
        /// Takes the list of jobs to remove, the same shape DeleteRemovedJobs takes.
        /// </summary>
        Task<List<int>> GetDirtyJobs(List<int> removeJobs);
        Task<bool> DeleteRemovedJobs(List<int> syncListRemoveJobs);
        Task<bool> DeleteClosedJobs();
        Task<bool> MakeJobDirty(int jobId);
        Task<bool> SaveJobStatusHistory(int jobId, int jobMasterId, int jobStatusTypeId);
        Task<bool> UpdateJobStatusHistory(int jobId, int jobMasterId);
        Task<List<JobStatusHistory>> GetJobStatusHistories();
        Task<bool> DeleteJobStatusHistories(List<JobStatusHistory> statuses);
        Task<RouteSummaryView> GetRouteSummary(List<int> crews);
        Task<bool> SaveRouteSummaries(RoutesResponse response);
        Task<bool> MarkAllRead(List<int> jobIds);
        Task<bool> GetAreStatusesUsedByAnyJobs(int jobId, List<int> jobStatusTypeIds);
        Task<bool> GetAreStatusesUsedByAllChildJobs(int parentJobMasterId, List<int> jobStatusTypeIds);
        Task<bool> CanShowJob(JobMasterView messageJob);
        Task<bool> UpdateJobStatus(List<JobIds> jobIds, int jobStatusTypeId);
        /// <summary>
        /// Takes the job master id as a string, unlike the other lookups that take an int.
        /// </summary>
        Task<JobEditDetails> GetJobDetails(string jobMasterId);
        Task<bool> DeleteJob(int jobId);
    }
}
