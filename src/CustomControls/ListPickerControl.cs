/*
 * Shows the current choice as a framed label. A tap pushes ListPickerPageModel with the visible
 * items and the current keys, and the picker's OnSelect callback writes the chosen keys back
 * through UpdateFieldValue. Initialize loads _listItems once. The IListControl methods later
 * replace, hide or show items and keep Text consistent with the list. Keys and DisplayText are
 * recomputed from Text on every read, but the label changes only in RefreshText, so each change to
 * Text needs a RefreshText for the caption to match.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using DalvaNex.Client.PageModels;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// A field chosen from a list on the list picker page. Text holds the chosen keys joined by
    /// '|'. The items come from the ListPickerOptions parameter, the job type's priorities for
    /// JobPriorityTypeId, or the ListPickerLookupType lookup (filtered by
    /// ListPickerPreFilterLookupValue).
    /// </summary>
    public class ListPickerControl : BaseControl, IListControl
    {
        private readonly FramedLabel _button = new FramedLabel { HeightRequest = 40 };
        /// <summary>
        /// Starts empty, so AlternativeKey returns 0 and DisplayText falls back to the raw keys
        /// until Initialize or UpdateListItems fills it.
        /// </summary>
        private List<ListPickerItem> _listItems = new List<ListPickerItem>();

        public ListPickerControl()
        {
            _button.TapCommand = new Command(async () => await SelectItems());
            AddBodyControl(_button);
        }

        /// <summary>
        /// The Id of the first chosen item (for a priority, its JobPriorityTypeId), or 0.
        /// </summary>
        public int AlternativeKey => _listItems.FirstOrDefault(item => item.Key.SameAs(Keys.FirstOrDefault()))?.Id ?? 0;

        /// <summary>
        /// Recomputed on each read; for example, Text "A|B" gives the keys "A" and "B".
        /// </summary>
        private List<string> Keys => Text.ToStringList('|');

        public override async Task Initialize()
        {
            UseDisabledLabelForReadOnlyState = false;
            // A null result from the helpers becomes an empty list, so the lookups below never see
            // null.
            _listItems = await GetListItems() ?? new List<ListPickerItem>();
            RefreshText();
            await base.Initialize();
        }

        private async Task<List<ListPickerItem>> GetListItems()
        {
            // Sources are tried in a fixed order: explicit options, then job priorities, then a
            // lookup. For example, options "Red|Green" give two items whose key and description
            // are both the option text.
            if (Parameter(PageFieldParameterType.ListPickerUseOptions).SameAs("Y"))
            {
                return Parameter(PageFieldParameterType.ListPickerOptions).Split('|').Select(option => new ListPickerItem(option, option)).ToList();
            }
            if (FieldName.SameAs("JobPriorityTypeId"))
            {
                return await FieldHelper.GetPriorities(JobTypeId);
            }
            var lookupType = Parameter(PageFieldParameterType.ListPickerLookupType);
            var preFilter = Parameter(PageFieldParameterType.ListPickerPreFilterLookupValue);
            if (preFilter.IsEmpty())
            {
                return await FieldHelper.GetLookupItems(lookupType);
            }
            // The pre-filter may contain macros; it is expanded with pipes kept before being used
            // as the lookup filter.
            return await FieldHelper.GetFilteredLookupItems(lookupType, await FieldHelper.ExpandMacro(preFilter, retainPipes: true));
        }

        public override async Task<string> GetDefaultValue()
        {
            return await BusinessRuleHelper.ExpandMacro(Parameter(PageFieldParameterType.ListPickerDefaultValue));
        }

        public override async Task UpdateFieldValue(string text, byte[] bytes = null, bool isLoading = false)
        {
            // Runs on the main thread because RefreshText changes the label. Text is set before
            // ControlValueChanged so rules see the new value, and isLoading is passed on
            // unchanged.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                Text = text;
                RefreshText();
                await ControlValueChanged(isLoading);
            });
        }

        /// <summary>
        /// The chosen items' descriptions; a key missing from the list shows as itself.
        /// </summary>
        public override string DisplayText => string.Join(", ", Keys.Select(key => _listItems.FirstOrDefault(item => item.Key.SameAs(key))?.FullDescription ?? key));

        public override void RefreshDisabledLabel()
        {
            _button.IsReadOnly = IsReadOnly;
        }

        public override JobFieldDetailView GetFieldData()
        {
            var fieldData = base.GetFieldData();
            // Adds the Id of the first chosen item to the record built by the base class.
            fieldData.AlternativeKey = AlternativeKey;
            return fieldData;
        }

        private void RefreshText()
        {
            // When Text is empty, the caption is a translated prompt chosen by whether several
            // items may be picked.
            _button.LabelText = Text.NotEmpty() ? DisplayText : FieldHelper.GetTranslation(IsMultiSelect ? "SelectManyItems" : "SelectOneItem");
        }

        private bool IsMultiSelect => Parameter(PageFieldParameterType.IsMultiSelect).ToBool();

        private async Task SelectItems()
        {
            // Without page navigation the picker cannot be pushed, so the tap does nothing.
            if (IsReadOnly || PageModelCoreMethods == null)
            {
                return;
            }
            // Hidden items are not offered. Because saving with nothing selected is allowed, the
            // join in OnSelect then yields an empty string, which clears the value.
            var initData = new PickerInitData
            {
                PageTitle = FieldLabel,
                ListData = _listItems.Where(item => !item.IsHidden).ToList(),
                Keys = Keys,
                IsMultiSelect = IsMultiSelect,
                CanFilter = Parameter(PageFieldParameterType.CanFilter).ToBool(),
                CanSaveWhenNoItemsSelected = true,
                OnSelect = async items => await UpdateFieldValue(string.Join("|", items.Select(item => item.Key)))
            };
            await PageModelCoreMethods.PushPageModel<ListPickerPageModel>(initData, true);
        }

        /// <summary>
        /// Keeps the value when all its keys are still listed; otherwise clears it, or picks the
        /// only item when selectIfJustOne is set.
        /// </summary>
        public async Task UpdateListItems(List<ListPickerItem> items, bool selectIfJustOne = false)
        {
            _listItems = items ?? new List<ListPickerItem>();
            // For example, with selectIfJustOne and a single item keyed "X", Text becomes "X".
            // Otherwise, if any current key is not among the new items, the whole value is cleared
            // rather than trimmed.
            if (selectIfJustOne && _listItems.Count == 1)
            {
                await UpdateFieldValue(_listItems[0].Key);
            }
            else if (!Keys.All(key => _listItems.Any(item => item.Key.SameAs(key))))
            {
                await UpdateFieldValue(string.Empty);
            }
            else
            {
                RefreshText();
            }
        }

        /// <summary>
        /// Hidden items are left out of the picker and dropped from the value.
        /// </summary>
        public async Task HideListItems(List<string> items)
        {
            // Flags are set on the existing items in place, so a later UpdateListItems call with
            // new item objects discards them.
            _listItems.Where(item => items.Any(key => key.SameAs(item.Key))).ToList().ForEach(item => item.IsHidden = true);
            var keys = Keys.Where(key => !items.Any(hidden => hidden.SameAs(key))).ToList();
            // The value is rewritten only when a hidden key was selected. For example, Text "A|B"
            // with "B" hidden becomes "A", while hiding "C" changes nothing and fires no rules.
            if (keys.Count != Keys.Count)
            {
                await UpdateFieldValue(string.Join("|", keys));
            }
        }

        public void ShowListItems(List<string> items)
        {
            // Only clears the hidden flag; keys dropped by HideListItems are not restored and the
            // label is not refreshed.
            _listItems.Where(item => items.Any(key => key.SameAs(item.Key))).ToList().ForEach(item => item.IsHidden = false);
        }

        public List<string> GetVisibleListItemKeys()
        {
            return _listItems.Where(item => !item.IsHidden).Select(item => item.Key).ToList();
        }

        private string Parameter(PageFieldParameterType type) => FieldHelper.GetPageFieldParameter(PageFieldInfo, type);
    }
}
