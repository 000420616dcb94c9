/*
 * Numbers twelve versioned data categories contiguously from one to twelve; zero names no
 * category.
 */
namespace DalvaNex.Client.Enums
{
    public enum VersionNumberType
    {
        StaticData = 1,
        Documents = 2,
        GisData = 3,
        TreeNodeData = 4,
        CrewData = 5,
        ConfigData = 6,
        LookupData = 7,
        JobTypeData = 8,
        SettingData = 9,
        JobStatusTypeTreeData = 10,
        JobPriorityTypeData = 11,
        MapStyleData = 12,
    }
}
