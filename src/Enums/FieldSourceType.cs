/*
 * Job is zero, so an unset field source defaults to the job.
 */
namespace DalvaNex.Client.Enums
{
    public enum FieldSourceType
    {
        Job = 0,
        AssetAttribute = 1,
        AssetExtraField = 2
    }
}
