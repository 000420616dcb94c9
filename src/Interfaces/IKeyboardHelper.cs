/*
 * Declares a single call that hides the on-screen keyboard.
 */
namespace DalvaNex.Client.Interfaces
{
    public interface IKeyboardHelper
    {
        void HideKeyboard();
    }
}
