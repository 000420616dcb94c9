/*
 * Orders log severity from Debug at zero up to Error at three.
 */
namespace DalvaNex.Client.Enums
{
    public enum Severity
    {
        Debug = 0,
        Info = 1,
        Warning = 2,
        Error = 3
    }
}
