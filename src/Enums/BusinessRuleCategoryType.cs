/*
 * Numbers four business rule categories from one; zero names no category.
 */
namespace DalvaNex.Client.Enums
{
    public enum BusinessRuleCategoryType
    {
        Event = 1,
        Validate = 2,
        Asset = 3,
        Defect = 4,
    }
}
