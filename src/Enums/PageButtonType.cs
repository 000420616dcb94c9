/*
 * Numbers the previous, next and close page buttons from zero.
 */
namespace DalvaNex.Client.Enums
{
    public enum PageButtonType
    {
        Prev = 0,
        Next = 1,
        Close = 2
    }
}
