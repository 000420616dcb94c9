/*
 * Represents one side panel entry tied to a wizard page, with an icon that has a fallback and a
 * command that navigates to that page. ShowPage publishes two messages through the messaging
 * service: first one hiding the side panel, then one showing the page by its title.
 */
using System;
using System.ComponentModel;
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using PropertyChanged;
using Xamarin.Forms;

namespace DalvaNex.Client.Models
{
  public class SidePanelItem : INotifyPropertyChanged
  {
    WizardPageControl page;
    string iconCode;
    string tooltip;
    bool isVisible = false;
    Command showPageCommand;

    public event PropertyChangedEventHandler PropertyChanged;

    public WizardPageControl Page
    {
      get => page;
      set
      {
        if (Equals(page, value))
        {
          return;
        }
        page = value;
        OnPropertyChanged(nameof(Page));
      }
    }

    public string IconCode
    {
      get => iconCode;
      set
      {
        if (string.Equals(iconCode, value, StringComparison.Ordinal))
        {
          return;
        }
        iconCode = value;
        // DisplayIconCode depends on IconCode, so its change is raised as well.
        OnPropertyChanged(nameof(DisplayIconCode));
        OnPropertyChanged(nameof(IconCode));
      }
    }

    public string DisplayIconCode
    {
      get
      {
        // A null or empty IconCode falls back to the static SidePanel.DefaultIconCode, which stays
        // null until some SidePanel has been constructed.
        if (string.IsNullOrEmpty(IconCode))
        {
          return SidePanel.DefaultIconCode;
        }
        return iconCode;
      }
    }

    public string Tooltip
    {
      get => tooltip;
      set
      {
        if (string.Equals(tooltip, value, StringComparison.Ordinal))
        {
          return;
        }
        tooltip = value;
        OnPropertyChanged(nameof(Tooltip));
      }
    }

    public bool IsVisible
    {
      get => isVisible;
      set
      {
        if (isVisible == value)
        {
          return;
        }
        isVisible = value;
        OnPropertyChanged(nameof(IsVisible));
      }
    }

    /// <summary>
    /// Leaves ShowPageCommand null; only the other constructor creates it.
    /// </summary>
    public SidePanelItem()
    {
    }

    /// <summary>
    /// page must be non-null, because its Page.Title is read for the tooltip.
    /// </summary>
    public SidePanelItem(WizardPageControl page, string iconCode, bool isVisible)
    {
      Page = page;
      IconCode = iconCode;
      IsVisible = isVisible;
      Tooltip = page.Page.Title;

      ShowPageCommand = new Command(ShowPage);
    }

    public Command ShowPageCommand
    {
      get => showPageCommand;
      set
      {
        if (Equals(showPageCommand, value))
        {
          return;
        }

        showPageCommand = value;
        OnPropertyChanged(nameof(ShowPageCommand));
      }
    }

    public void ShowPage()
    {
      // Resolves the messaging service on each call, and nothing is published when Page is null.
      // The page message carries MustValidate true and names the page by its Page.Title.
      IMessagingService messagingService = FreshTinyIoC.FreshTinyIoCContainer.Current.Resolve<IMessagingService>();
      if (Page != null)
      {
        messagingService.Publish<ShowHideSidePanelMessage>(new ShowHideSidePanelMessage() { IsVisible = false }, null);
        messagingService.Publish<ShowPageMessage>(new ShowPageMessage { PageName = Page.Page.Title, MustValidate = true }, null);
      }
    }

    protected void OnPropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
  }
}
