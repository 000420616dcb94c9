/*
 * Declares a settable selection flag; the interface is internal, not public.
 */
namespace DalvaNex.Client.Interfaces
{
    interface ISelectable
    {
        bool IsSelected { get; set; }
    }

}
