/*
 * Assigns job type parameters fixed numeric codes with gaps.
 */
namespace DalvaNex.Client.Enums
{
    public enum JobTypeParameterTypes
    {
        CanAddJob = 1,
        CanAddAsset = 3,
        CanEditAsset = 4,
        IsParent = 5,
        CanChangeAsset = 6,
        IsChild = 7,
        CanAddDefect = 8,
        AutoAddDefectToNewJobs = 9,
        /// <summary>
        /// Codes 2, 10, 15 and 16 have no member here.
        /// </summary>
        CanSelectLocation = 11,
        RequiresAssetData = 12,
        DurationPerUnit = 13,
        CanInspect = 14,
        CanDeleteNewJob = 17,
    }
}
