/*
 * Names inspection kinds; Empty at zero is the default when unset.
 */
namespace DalvaNex.Client.Enums
{
    public enum InspectionType
    {
        Empty = 0,
        Defect = 1,
        Condition = 2,
    }
}
