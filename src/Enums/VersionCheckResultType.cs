/*
 * Outcomes of a version range check; zero means no versions exist.
 */
namespace DalvaNex.Client.Enums
{
    public enum VersionCheckResultType
    {
        NoVersions = 0,
        VersionLessThanMinimum = 1,
        VersionAvailable = 2,
        VersionGreaterThanMaximum = 3
    }
}
