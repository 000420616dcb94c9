using System.Threading.Tasks;

namespace DalvaNex.Client.Models
{
    /// <summary>
    /// Hands the date/time picker's value, "yyyy-MM-dd HH:mm:ss", back to the opener
    /// (DateTimeInitData.OnChange).
    /// </summary>
    public delegate Task OnChange(string text);
}
