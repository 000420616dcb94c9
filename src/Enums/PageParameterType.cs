/*
 * Lists page parameters: the three buttons plus a popup page setting.
 */
namespace DalvaNex.Client.Enums
{
    public enum PageParameterType
    {
        PrevButton = 1,
        NextButton = 2,
        CloseButton = 3,
        PopupPage = 4
    }
}
