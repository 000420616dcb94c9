/*
 * Shows modal alerts. The one-button calls complete with no result, while the two-button overload
 * returns a bool for the choice made.
 */
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IDialogService
    {
        Task DisplayAlert(string title, string message, string button);
        Task DisplayUntranslatedAlert(string title, string message, string buttonCaption);
        Task<bool> DisplayAlert(string title, string message, string okButton, string cancelButton);
    }
}
