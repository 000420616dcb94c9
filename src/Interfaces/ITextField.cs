using System.Threading.Tasks;
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// A form field as rules and macros reach it by name or page field id.
    /// </summary>
    public interface ITextField
    {
        string Text { get; }
        string DisplayText { get; }
        bool IsMandatory { get; set; }
        bool IsReadOnly { get; set; }
        PageFieldView PageFieldInfo { get; }
        WizardPageControl ParentPage { get; }
        Task UpdateFieldValue(string text, byte[] bytes = null, bool isLoading = false);
    }
}
