/*
 * Label position is left, top, or None, which is the zero default.
 */
namespace DalvaNex.Client.Enums
{
    public enum LabelPositionType
    {
        None = 0,
        Left = 1,
        Top = 2
    }
}
