/*
 * Lets wizard page controls and rule code reach the running wizard. Through it they get the open
 * job's data and address, close or swap popup pages, open a grid row page, find a grid column's
 * field id by name or its date/time type by id, and save status history for a job status type id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// The wizard as its controls and the rule helper see it.
    /// </summary>
    public interface IWizardControl
    {
        JobMasterView JobData { get; }
        Task ClosePage(bool forceClose = false);
        DateTimeType GetGridDateTimeTypeByPageFieldId(int gridPageId, int pageFieldId);
        int GetGridPageFieldIdByFieldName(int gridPageId, string fieldName);
        Task SaveJobStatusHistory(int jobStatusTypeId);
        /// <summary>
        /// With only the required arguments, no row list is passed, the row number is -1, no cancel
        /// button is shown and the row is not treated as new.
        /// </summary>
        Task ShowGridPage(int gridPageId, int gridPageFieldId, GridRowInfo row, List<GridColumnView> gridColumns, string pageTitle, IList<GridRowInfo> gridRows = null, int newRowNumber = -1, bool showCancelButton = false, bool isNewRow = false);
        Task SwapPopupPage(WizardPageControl originalPageControl, WizardPageControl replacementPageControl);
        string GetJobAddress();
    }
}
