/*
 * Runs a popup where the user picks one or several items from a list, then hands the chosen items
 * to a callback. Init takes every option and the item list from a PickerInitData. It then resets
 * the filter, marks as selected the items whose Id text or Key appears in the init keys, and
 * builds the visible list. Tapping an item goes through the SelectedItem setter, which toggles the
 * item. In single-select mode that tap also deselects all other items and saves at once. Typing in
 * FilterText hides items by Description1. SaveAction passes the selected items to OnSelect.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
    public class ListPickerPageModel : BasePopupPageModel
    {
        public ListPickerPageModel(ILogService logService, IMessagingService messagingService, ITranslator translator) : base(nameof(ListPickerPageModel), logService, messagingService, translator)
        {
            PageTitle = Translator.Translate("ListPicker");
        }

        public override void Init(object initData)
        {
            base.Init(initData);

            // Any other kind of initData leaves ListData null, and most members here enumerate
            // ListData without a null check.
            if (initData is PickerInitData pickerInitData)
            {
                try
                {
                    PageTitle = pickerInitData.PageTitle;
                    ListData = pickerInitData.ListData;
                    IsMultiSelect = pickerInitData.IsMultiSelect;
                    CanFilter = pickerInitData.CanFilter;
                    CanSelectAllNone = pickerInitData.CanSelectAllNone;
                    CanSaveWhenNoItemsSelected = pickerInitData.CanSaveWhenNoItemsSelected;
                    HaveIcons = pickerInitData.HasIcon;
                    UseIds = pickerInitData.UseIds;
                    // _initData must be set before SetupSelectedItems, which reads its Keys.
                    // ClearFilter runs first, so every item starts visible before the visible list
                    // is built.
                    _initData = pickerInitData;

                    ClearFilter();
                    SetupSelectedItems();
                    RefreshVisibleItems();
                    UpdateAllNone();
                }
                catch (System.Exception e)
                {
                    // The exception is written out and rethrown, so the caller of Init still sees
                    // the failure.
                    System.Console.WriteLine(e);
                    throw;
                }
            }
        }

        public bool UseIds
        {
            get => _useIds;
            set
            {
                if (_useIds == value)
                {
                    return;
                }

                _useIds = value;
                RaisePropertyChanged(nameof(UseIds));
            }
        }
        /// <summary>
        /// An item is shown only when it is both not hidden and not filtered out. IsHidden comes
        /// with the data, while IsVisible is driven by the filter. A new list is assigned each
        /// time, so the Equals check in the setter always passes and the binding is notified.
        /// </summary>
        private void RefreshVisibleItems()
        {
            var visibleItems = new List<ListPickerItem>();
            foreach (var item in ListData)
            {
                if (!item.IsHidden && item.IsVisible)
                {
                    visibleItems.Add(item);
                }
            }
            VisibleListData = visibleItems;
        }

        /// <summary>
        /// Clears each item before matching, so only keys in the init data count. With null or
        /// empty Keys nothing is selected. With UseIds true, an item whose Id is 7 matches the key
        /// "7". Otherwise Key is compared with ordinary string equality.
        /// </summary>
        private void SetupSelectedItems()
        {
            foreach (var item in ListData)
            {
                item.IsSelected = false;
                if (_initData.Keys?.Count > 0)
                {
                    foreach (var key in _initData.Keys)
                    {
                        if (UseIds)
                        {
                            if (item.Id.ToString() == key)
                            {
                                item.IsSelected = true;
                                break;
                            }
                        }
                        else
                        {
                            if (item.Key == key)
                            {
                                item.IsSelected = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        public bool IsMultiSelect
        {
            get => _isMultiSelect;
            set
            {
                if (_isMultiSelect == value)
                {
                    return;
                }

                _isMultiSelect = value;
                RaisePropertyChanged(nameof(SelectPrompt));
                RaisePropertyChanged(nameof(IsMultiSelect));
            }
        }

        public bool CanFilter
        {
            get => _canFilter;
            set
            {
                if (_canFilter == value)
                {
                    return;
                }

                _canFilter = value;
                RaisePropertyChanged(nameof(CanFilter));
            }
        }

        public bool CanSelectAllNone
        {
            get => _canSelectAllNone;
            set
            {
                if (_canSelectAllNone == value)
                {
                    return;
                }

                _canSelectAllNone = value;
                RaisePropertyChanged(nameof(CanSelectAllNone));
            }
        }

        public bool HaveIcons
        {
            get => _haveIcons;
            set
            {
                if (_haveIcons == value)
                {
                    return;
                }

                _haveIcons = value;
                RaisePropertyChanged(nameof(HaveIcons));
            }
        }

        public bool HaveSecondDescription
        {
            get => _haveSecondDescription;
            set
            {
                if (_haveSecondDescription == value)
                {
                    return;
                }

                _haveSecondDescription = value;
                RaisePropertyChanged(nameof(HaveSecondDescription));
            }
        }

        public bool CanSaveWhenNoItemsSelected
        {
            get => _canSaveWhenNoItemsSelected;
            set
            {
                if (_canSaveWhenNoItemsSelected == value)
                {
                    return;
                }

                _canSaveWhenNoItemsSelected = value;
                RaisePropertyChanged(nameof(NoItemsSelected));
                RaisePropertyChanged(nameof(CanSaveWhenNoItemsSelected));
            }
        }

        public List<ListPickerItem> ListData
        {
            get => _listData;
            set
            {
                if (Equals(ListData, value))
                {
                    return;
                }

                _listData = value;
                RaisePropertyChanged(nameof(ToggleAllNoneCommand));
                RaisePropertyChanged(nameof(ClearFilterCommand));
                RaisePropertyChanged(nameof(NoItemsSelected));
                RaisePropertyChanged(nameof(AllItemsSelected));
                RaisePropertyChanged(nameof(ListData));
            }
        }

        public List<ListPickerItem> VisibleListData
        {
            get => _visibleListData;
            set
            {
                if (Equals(VisibleListData, value))
                {
                    return;
                }

                _visibleListData = value;
                RaisePropertyChanged(nameof(VisibleListData));
            }
        }

        /// <summary>
        /// Used as the tap handler. Each tap flips IsSelected, so tapping a selected item deselects
        /// it. Setting it back to null at the end lets the same item be tapped again. That nested
        /// call stops at the null check after raising the change.
        /// </summary>
        public ListPickerItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (Equals(_selectedItem, value))
                {
                    return;
                }

                _selectedItem = value;
                RaisePropertyChanged(nameof(SelectedItem));

                if (_selectedItem != null)
                {
                    _selectedItem.IsSelected = !_selectedItem.IsSelected;
                 
                    if (IsMultiSelect)
                    {
                        UpdateAllNone();
                    }
                    else
                    {
                        // In single-select mode, tapping the item that was already selected leaves
                        // nothing selected. SaveAction then returns without saving unless
                        // CanSaveWhenNoItemsSelected is set.
                        UpdateSelectedItems(_selectedItem);
                        SaveAction();
                    }

                    SelectedItem = null;
                }
            }
        }

        private void UpdateSelectedItems(ListPickerItem selectedItem)
        {
            // Compares by reference, so the tapped instance must be one of the ListData items.
            foreach (var item in ListData)
            {
                if (item != selectedItem)
                {
                    item.IsSelected = false;
                }
            }
        }

        public Command ToggleAllNoneCommand => _toggleAllNoneCommand ?? (_toggleAllNoneCommand = new Command(ToggleAllNone));

        public Command ClearFilterCommand => _clearFilterCommand ?? (_clearFilterCommand = new Command(ClearFilter));

        public string FilterText
        {
            get => _filterText;
            set
            {
                if (string.Equals(_filterText, value, System.StringComparison.Ordinal))
                {
                    return;
                }

                _filterText = value;
                RaisePropertyChanged(nameof(FilterText));

                FilterList();
            }
        }

        /// <summary>
        /// Uses a case-insensitive ordinal match. An empty FilterText matches every item, because
        /// IndexOf with an empty string returns 0. A null Description1 would throw here.
        /// </summary>
        private void FilterList()
        {
            foreach (var item in ListData)
            {
                item.IsVisible = item.Description1.IndexOf(FilterText, System.StringComparison.OrdinalIgnoreCase) >= 0;
            }

            RefreshVisibleItems();
        }

        private void ClearFilter()
        {
            foreach (var item in ListData)
            {
                item.IsVisible = true;
            }
            FilterText = string.Empty;
        }

        /// <summary>
        /// True when the all/none button should offer "select none". UpdateAllNone derives it from
        /// the items, and ToggleAllNone flips it.
        /// </summary>
        private bool _isAll;
        private void UpdateAllNone()
        {
            // Always false in single-select mode, so the button there offers "select all".
            _isAll = IsMultiSelect && AllItemsSelected;
            RefreshAllNone();
        }

        /// <summary>
        /// Applies to every item in ListData, including items hidden or filtered out, not only the
        /// visible ones.
        /// </summary>
        private void ToggleAllNone()
        {
            _isAll = !_isAll;

            foreach (var item in ListData)
            {
                item.IsSelected = _isAll;
            }

            RefreshVisibleItems();
            RefreshAllNone();
        }

        private void RefreshAllNone()
        {
            RaisePropertyChanged(nameof(AllNoneText));
            RaisePropertyChanged(nameof(AllNoneIcon));
            RaisePropertyChanged(nameof(NoItemsSelected));
        }

        public string SelectPrompt => Translator.Translate(IsMultiSelect ? "SelectManyItems" : "SelectOneItem");

        public string AllNoneText => Translator.Translate(_isAll ? "SelectNone" : "SelectAll");

        public string AllNoneIcon => _isAll ? "\U000F0157" : "\U000F0132" ;

        public bool NoItemsSelected
        {
            // When saving with nothing selected is allowed, this reports false so the save goes
            // ahead. Otherwise it is true when no item is selected, which includes an empty
            // ListData.
            get { return CanSaveWhenNoItemsSelected ? false : ListData.All((item) => { return !item.IsSelected; }); }
        }

        public bool AllItemsSelected
        {
            // All returns true for an empty list, so an empty ListData counts as all selected.
            get { return ListData.All((item) => { return item.IsSelected; }); }
        }

        protected override async Task SaveAction(object returnObject = null)
        {
            if (NoItemsSelected)
            {
                return;
            }

            // CancelAction is awaited with the return object before the result list is built and
            // before OnSelect is invoked.
            await CancelAction(returnObject);

            var selectedList = ListData.Where((x) => x.IsSelected).ToList();

            // For example, if 3 of 3 items are selected and ClearSelectedIfAll is set, OnSelect
            // receives an empty list instead of all three.
            if (_initData.ClearSelectedIfAll && selectedList.Count == ListData.Count)
            {
                selectedList.Clear();
            }

            if (_initData.OnSelect != null)
            {
                await _initData.OnSelect.Invoke(selectedList);
            }
        }

        /// <summary>
        /// Starts as an empty list, so bindings see a non-null list before Init runs.
        /// </summary>
        List<ListPickerItem> _visibleListData = new List<ListPickerItem>();
        private Command _toggleAllNoneCommand;
        private Command _clearFilterCommand;
        PickerInitData _initData;
        private bool _useIds;
        private bool _isMultiSelect;
        private bool _canFilter;
        private bool _canSelectAllNone;
        private bool _haveIcons;
        private bool _haveSecondDescription;
        private bool _canSaveWhenNoItemsSelected;
        private List<ListPickerItem> _listData;
        private ListPickerItem _selectedItem;
        private string _filterText;
    }
}
