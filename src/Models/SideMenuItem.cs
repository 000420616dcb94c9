/*
 * Holds one side menu entry and derives its background colour from its selection flag.
 */
using System.ComponentModel;
using DalvaNex.Client.Enums;
using PropertyChanged;
using Xamarin.Forms;

namespace DalvaNex.Client.Models
{
  public class SideMenuItem : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    public string IconType { get; set; }
    public string TranslationKey { get; set; }
    public string Title { get; set; }
    public DetailPageType PageType { get; set; }
    public bool IsSelected { get; set; }

    /// <summary>
    /// Selected items use the app's AccentColor resource and others are transparent; the value is
    /// recomputed on every read.
    /// </summary>
    public Color ItemBackgroundColor
    {
      get
      {
        if (IsSelected)
        {
          return (Color)Application.Current.Resources["AccentColor"];
        }
        return Color.Transparent;
      }
    }
  }
}
