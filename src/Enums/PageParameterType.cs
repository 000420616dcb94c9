namespace DalvaNex.Client.Enums
{
    public enum PageParameterType
    {
        DisablePrevButton = 1,
        DisableNextButton = 2,
        DisableCloseButton = 3,
        IsPopup = 4
    }
}
