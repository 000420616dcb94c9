/*
 * Models a collapsible side panel made of all its items, the visible subset and an open/closed
 * state. Showing or hiding an item flips that item's IsVisible, patches FilteredItems in place to
 * follow Items order, and recomputes IsAvailable, which caps the panel's own IsVisible. An
 * ISidePanelHandler does the actual opening and closing, and the transitional Opening or Closing
 * state is held while its task runs. Prepare resets everything from scratch and leaves the panel
 * hidden.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using Xamarin.Forms;

namespace DalvaNex.Client.Models
{
  public class SidePanel : INotifyPropertyChanged
  {
    /// <summary>
    /// Static and shared by all instances: each SidePanel constructor overwrites it, and
    /// SidePanelItem.DisplayIconCode reads it as the fallback icon.
    /// </summary>
    public static string DefaultIconCode;

    bool isVisible = false;
    bool isAvailable = false;
    bool isOpened = true;
    bool isClosed = true;
    bool isActive = false;
    SidePanelState _state = SidePanelState.Closed;
    ISidePanelHandler sidePanelHandler;
    List<SidePanelItem> items = new List<SidePanelItem>();
    ObservableCollection<SidePanelItem> filteredItems = new ObservableCollection<SidePanelItem>();
    Command hidePanelCommand;
    Command showHidePanelCommand;

    public event PropertyChangedEventHandler PropertyChanged;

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

    public bool IsAvailable
    {
      get => isAvailable;
      set
      {
        if (isAvailable == value)
        {
          return;
        }
        isAvailable = value;

        OnPropertyChanged(nameof(IsAvailable));
      }
    }

    public bool IsOpened
    {
      get => isOpened;
      set
      {
        if (isOpened == value)
        {
          return;
        }
        isOpened = value;

        OnPropertyChanged(nameof(IsOpened));
      }
    }

    public bool IsClosed
    {
      get => isClosed;
      set
      {
        if (isClosed == value)
        {
          return;
        }
        isClosed = value;

        OnPropertyChanged(nameof(IsClosed));
      }
    }

    public bool IsActive
    {
      get => isActive;
      set
      {
        if (isActive == value)
        {
          return;
        }
        isActive = value;

        OnPropertyChanged(nameof(IsActive));
      }
    }

    public SidePanelState State
    {
      get => _state;
      set
      {
        if (_state != value)
        {
          _state = value;
          OnPropertyChanged(nameof(State));
          // The derived flags follow the new state; for example, Opening gives IsOpened false,
          // IsClosed false and IsActive true.
          IsOpened = (_state == SidePanelState.Opened);
          IsClosed = (_state == SidePanelState.Closed);
          IsActive = (!IsClosed);
        }
      }
    }

    public List<SidePanelItem> Items
    {
      get => items;
      set
      {
        // List does not override Equals, so this compares references, and assigning the same
        // instance raises no notification.
        if (Equals(Items, value))
        {
          return;
        }
        items = value;
        OnPropertyChanged(nameof(Items));
      }
    }

    public ObservableCollection<SidePanelItem> FilteredItems
    {
      get => filteredItems;
      set
      {
        if (Equals(FilteredItems, value))
        {
          return;
        }
        filteredItems = value;
        OnPropertyChanged(nameof(FilteredItems));
      }
    }

    public ISidePanelHandler SidePanelHandler
    {
      get => sidePanelHandler;
      set
      {
        if (Equals(sidePanelHandler, value))
        {
          return;
        }
        sidePanelHandler = value;
        OnPropertyChanged(nameof(SidePanelHandler));
      }
    }

    public Command HidePanelCommand
    {
      get => hidePanelCommand;
      set
      {
        if (Equals(hidePanelCommand, value))
        {
          return;
        }
        hidePanelCommand = value;
        OnPropertyChanged(nameof(HidePanelCommand));
      }
    }

    public Command ShowHidePanelCommand
    {
      get => showHidePanelCommand;
      set
      {
        if (Equals(showHidePanelCommand, value))
        {
          return;
        }
        showHidePanelCommand = value;
        OnPropertyChanged(nameof(ShowHidePanelCommand));
      }
    }

    public SidePanel()
    {
      // Reads the shared default icon from application resources, so Application.Current must
      // exist and hold that key.
      DefaultIconCode = (string)Application.Current.Resources["SidePanelDefaultIconCode"];
      // The hide command passes false, so it only closes a panel that is fully Opened.
      HidePanelCommand = new Command(async () => { await HidePanel(false); });
      ShowHidePanelCommand = new Command(async () => { await ShowHidePanel(); });
    }

    public async Task ShowPanel(bool force)
    {
      // force skips the Closed check and runs the open sequence from any state; SidePanelHandler
      // must be set beforehand.
      if (force || _state == SidePanelState.Closed)
      {
        _state = SidePanelState.Opening;
        await this.SidePanelHandler.ShowPanel();
        _state = SidePanelState.Opened;
      }
    }

    public async Task HidePanel(bool force)
    {
      if (force || _state == SidePanelState.Opened)
      {
        _state = SidePanelState.Closing;
        await this.SidePanelHandler.HidePanel();
        _state = SidePanelState.Closed;
      }
    }

    public async Task ShowHidePanel()
    {
      // The panel only toggles from a settled state, so a call made while the handler task is
      // pending in Opening or Closing does nothing.
      switch (_state)
      {
        case SidePanelState.Closed:
          _state = SidePanelState.Opening;
          await SidePanelHandler.ShowPanel();
          _state = SidePanelState.Opened;
          break;
        case SidePanelState.Opened:
          _state = SidePanelState.Closing;
          await SidePanelHandler.HidePanel();
          _state = SidePanelState.Closed;
          break;
      }
    }

    /// <summary>
    /// Only items contained in Items can reach FilteredItems, because UpdateFilteredItems walks
    /// Items.
    /// </summary>
    public void ShowPanelItem(SidePanelItem item)
    {
      item.IsVisible = true;
      UpdateFilteredItems();
      UpdateAvailability();
    }

    public void HidePanelItem(SidePanelItem item)
    {
      item.IsVisible = false;
      UpdateFilteredItems();
      UpdateAvailability();
    }

    public void ShowAllPanelItems()
    {
      Items.ForEach((item) => { item.IsVisible = true; });
      UpdateFilteredItems();
      UpdateAvailability();
    }

    public void HideAllPanelItems()
    {
      Items.ForEach((item) => { item.IsVisible = false; });
      UpdateFilteredItems();
      UpdateAvailability();
    }

    /// <summary>
    /// Appending to both lists keeps FilteredItems in Items order, because the new item goes last
    /// in each.
    /// </summary>
    public void AddPanelItem(SidePanelItem item)
    {
      Items.Add(item);
      if (item.IsVisible)
      {
        FilteredItems.Add(item);
      }
      UpdateAvailability();
    }

    /// <summary>
    /// A hidden item is not in FilteredItems, so only a visible one is removed from it.
    /// </summary>
    public void RemovePanelItem(SidePanelItem item)
    {
      Items.Remove(item);
      if (item.IsVisible)
      {
        FilteredItems.Remove(item);
      }
      UpdateAvailability();
    }

    /// <summary>
    /// Walks Items while index points at the next FilteredItems slot, and assumes FilteredItems
    /// already holds the visible items in Items order. A visible item that is not at index is
    /// inserted there. A hidden item found at index is removed without advancing index. Example:
    /// with Items A,B,C, FilteredItems A,C and B newly visible, A matches slot 0, B differs from C
    /// at slot 1 and is inserted, and C matches slot 2, giving A,B,C.
    /// </summary>
    void UpdateFilteredItems()
    {
      int index = 0;
      Items.ForEach((item) =>
      {
        SidePanelItem itemInFiltered = null;
        if (index < FilteredItems.Count)
        {
          itemInFiltered = FilteredItems[index];
        }
        if (item.IsVisible)
        {
          if (item != itemInFiltered)
          {
            FilteredItems.Insert(index, item);
          }
          index++;
        }
        else
        {
          if (item == itemInFiltered)
          {
            FilteredItems.Remove(item);
          }
        }
      });
    }

    public void PrepareFilteredItems()
    {
      // Clears and refills the list, so it does not depend on the previous contents.
      FilteredItems.Clear();
      Items.ForEach((item) =>
      {
        if (item.IsVisible)
        {
          FilteredItems.Add(item);
        }
      });
    }

    /// <summary>
    /// True when at least one item is visible; an empty Items list gives false.
    /// </summary>
    public void UpdateAvailability()
    {
      bool isAvailable = false;
      foreach (SidePanelItem item in Items)
      {
        if (item.IsVisible)
        {
          isAvailable = true;
          break;
        }
      }
      IsAvailable = isAvailable;
    }

    public void UpdateVisibility(bool visible)
    {
      // The panel can only be shown while it is available, so visible is ignored when no item is
      // visible.
      if (!IsAvailable)
      {
        IsVisible = false;
        return;
      }
      IsVisible = visible;
    }

    public void Prepare()
    {
      // Order matters: availability is computed from the rebuilt lists before UpdateVisibility
      // reads it, and the panel ends hidden either way.
      PrepareFilteredItems();
      UpdateAvailability();
      UpdateVisibility(false);
    }

    protected void OnPropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public enum SidePanelState
    {
      Closed,
      Opening,
      Closing,
      Opened
    }
  }
}
