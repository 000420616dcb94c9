/*
 * Backs a popup that lists picker items and lets the user choose one. Init takes a PickerInitData
 * and keeps it for its title, its items and its selection callback. When the view sets
 * SelectedItem, the popup is cancelled and the chosen item is passed to the callback as a
 * one-element list.
 */
using System.Collections.Generic;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
    public class AddJobPageModel : BasePopupPageModel
    {
        private PickerInitData _initData;
        public AddJobPageModel(ILogService logService, IMessagingService messagingService, ITranslator translator) : base(nameof(AddJobPageModel),
            logService, messagingService, translator)
        {
        }

        public override void Init(object initData)
        {
            base.Init(initData);
            // Init data of any other type leaves the title, the list and the stored init data
            // unset.
            if (initData is PickerInitData p)
            {
                PageTitle = p.PageTitle;
                ListData = p.ListData;
                _initData = p;
            }
        }

        private List<ListPickerItem> _listData;
        public List<ListPickerItem> ListData
        {
            get => _listData;
            set
            {
                if (Equals(ListData, value)) return;
                _listData = value;
                RaisePropertyChanged(nameof(ListData));
            }
        }

        private ListPickerItem _selectedItem;
        public ListPickerItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (Equals(_selectedItem, value)) return;
                _selectedItem = value;
                RaisePropertyChanged(nameof(SelectedItem));
                // Setting SelectedItem back to null runs this setter again, which raises a change
                // to null and clears the highlighted row, so the same item can be chosen again;
                // the null check stops that second pass from selecting anything.
                if (_selectedItem != null)
                {
                    SelectSingleItem(_selectedItem);
                    SelectedItem = null;
                }
            }
        }

        public string SelectPrompt => Translator.Translate("SelectOneItem");
        private async void SelectSingleItem(ListPickerItem item)
        {
            // The popup is cancelled first, and the OnSelect callback runs only after that
            // finishes.
            await CancelAction(new SyncFlag());
            var itemList = new List<ListPickerItem> { item };
            _initData.OnSelect(itemList);
        }
    }
}
