using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using DalvaNex.Client.Layout;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.CustomControls
{
	public class ListSelectorControl : BaseControl, IListControl
	{
		#region private members
		private WrapLayout _parentLayout;
		private List<ListPickerItem> _listItems;
		private Command _buttonSelectedCommand;
		#endregion

		#region constructor
		public ListSelectorControl()
		{
		}
		#endregion

		#region overrides
		public override async Task Initialize()
		{
			// list selector is typically used as options setting, so allow the label to be shown when it is not enabled
			UseDisabledLabelForReadOnlyState = false;

			// get list items
			var useOptions = FieldHelper.GetPageFieldParameter(PageFieldInfo, PageFieldParameterType.ListSelectorUseOptions);
			if (useOptions == "Y")
			{
				var options = FieldHelper.GetPageFieldParameter(PageFieldInfo, PageFieldParameterType.ListSelectorOptions);
				// Each option text is used as both key and description. Empty segments, for
				// example from "A||B", become tiles with an empty key.
				var tmpOptions = options.Split('|');
				ListItems = tmpOptions.Select(valueOption => new ListPickerItem(valueOption, valueOption)).ToList();
			}
			else
			{
				var lookupType = FieldHelper.GetPageFieldParameter(PageFieldInfo, PageFieldParameterType.ListSelectorLookupType);

				// get the pre filter criteria
				var preFilterLookupValue = FieldHelper.GetPageFieldParameter(PageFieldInfo, PageFieldParameterType.ListSelectorPreFilterLookupValue);
				// The macro is expanded even when the filter is empty, but the expanded value is
				// only used when a raw filter is set.
				var preFilterLookupValueExpanded = await FieldHelper.ExpandMacro(preFilterLookupValue);

				if (StringHelper.IsEmpty(preFilterLookupValue))
				{
					ListItems = await FieldHelper.GetLookupItems(lookupType);
				}
				else
				{
					ListItems = await FieldHelper.GetFilteredLookupItems(lookupType, preFilterLookupValueExpanded);
				}
			}

			// initialise line breaking buttons based on the ListItems
			await InitializeButtons();

			await base.Initialize();
		}

		private async Task InitializeButtons()
		{
			// there are UI operations here, so call within the Main Thread
			await MainThread.InvokeOnMainThreadAsync(async () => {
				
				// This builds a new WrapLayout each time, so repeated calls replace the old tiles
				// instead of appending to them.
				GenerateSelectorButtons();
				AddBodyControl(_parentLayout);
			});
		}

		public override void RefreshDisabledLabel()
		{
			if (_parentLayout != null)
			{
				// refresh the label for each item
				foreach (View child in _parentLayout.Children)
				{
					if (child is FramedLabel)
					{
						var control = (FramedLabel)child;
						control.IsReadOnly = IsReadOnly;
					}
				}

				// the current values needs to be reset
				if (IsReadOnly == false)
				{
					// When the field becomes editable again, tile states are rebuilt from Text so
					// the highlight matches the stored value.
					ClearAllSelections();
					SelectButton();
				}
			}
		}

		public override void Refresh()
		{
			if (_parentLayout != null)
			{
				// refresh the label for each item
				foreach (View child in _parentLayout.Children)
				{
					if (child is FramedLabel)
					{
						var control = (FramedLabel)child;
						// first reset as the value may not have changed, but we want the popups to trigger
						control.IsSelected = false;
                        // Clearing first forces a real false-to-true transition even when the key
                        // is unchanged, so selection handlers fire again on every refresh.
                        control.IsSelected = control.Key.SameAs(Text);
					}
				}
			}
		}
		#endregion

		#region IListControl implementation
		public async Task UpdateListItems(List<ListPickerItem> items, bool selectIfJustOne = false)
		{
			ListItems = items;

			// initialise line breaking buttons based on the ListItems
			await InitializeButtons();

			// Keep the current value if it is still in the list, or pick the only item when
			// selectIfJustOne is set. A value no longer in the list is cleared.
			var key = selectIfJustOne && items != null && items.Count == 1 ? items[0].Key : (Text ?? string.Empty);
			await ButtonSelected(key);
		}

		public async Task HideListItems(List<string> items)
		{
			await Task.CompletedTask;
		}

		public void ShowListItems(List<string> items)
		{
		}

		/// <summary>
		/// Returns keys of items not flagged hidden, in list order. A null ListItems throws here.
		/// </summary>
		public List<string> GetVisibleListItemKeys()
		{
			var items = new List<string>();

			foreach (var item in ListItems)
			{
				if (item.IsHidden == false)
				{
					items.Add(item.Key);
				}
			}

			return items;
		}
		#endregion

		private async Task ButtonSelected(string key, bool isLoading = false, bool isUserSelected = false)
		{
			if (isUserSelected)
			{
				// user selection, so implement a toggle behaviour
				Text = key.SameAs(Text) ? string.Empty : key;
			}
			else
			{
				// not user driven, so simply set to the key value
				Text = key;
			}

			ClearAllSelections();

			// if there is no existing value in the list, reset Text to String.Empty
			if (!SelectButton())
			{
				Text = string.Empty;
			}

			// This runs after Text has its final value, so listeners never see a key that has just
			// been rejected.
			await this.ControlValueChanged(isLoading);
		}

		#region ListItems
		public List<ListPickerItem> ListItems
		{
			get { return _listItems; }
			set
			{
				// Equals compares references, so assigning a new list with the same items still
				// raises change notifications.
				if (Equals(ListItems, value))
				{
					return;
				}

				_listItems = value;

				// DisplayText depends on ListItems, so it must be re-announced when the list
				// changes.
				OnPropertyChanged(nameof(DisplayText));
				OnPropertyChanged(nameof(ListItems));
			}
		}
		#endregion

		#region generate selector buttons
		private void GenerateSelectorButtons()
		{
			// start with a new parent
			_parentLayout = new WrapLayout
			{
				Margin = new Thickness(0.0, 0.0, 0.0, 5.0)
			};

			// init control for each item
			if (ListItems != null)
			{
				foreach (var item in ListItems)
				{
					var control = new FramedLabel
					{
						HeightRequest = 35,
						WidthRequest = 150,
						Margin = new Thickness(0, 0, 5, 5),
						Padding = new Thickness(9, 5, 9, 5),
						Key = item.Key,
						LabelText = item.Description1
					};

					// attach tap recogniser
					control.GestureRecognizers.Add(new TapGestureRecognizer
					{
						Command = ButtonSelectedCommand,
						CommandParameter = item.Key
					});

					_parentLayout.Children.Add(control);
				}
			}
		}
		#endregion

		#region button selected
		/// <summary>
		/// The command is created once and shared by every tile. Each tile passes its own key as
		/// the parameter.
		/// </summary>
		public Command ButtonSelectedCommand => _buttonSelectedCommand ?? (_buttonSelectedCommand = new Command<string>(async x =>
		{
			// Taps are ignored while read-only. Programmatic updates bypass this check.
			if (IsReadOnly == false)
			{
				await ButtonSelected(x, isUserSelected: true);
			}
		}));
		#endregion

		#region clear existing selection
		private void ClearAllSelections()
		{
			if (_parentLayout != null)
			{
				// remove current selection
				foreach (View child in _parentLayout.Children)
				{
					if (child is FramedLabel)
					{
						var control = (FramedLabel)child;
						control.IsSelected = false;
					}
				}
			}
		}
		#endregion

		#region select apprpriate button
		private bool SelectButton()
		{
			var result = false;

			// select new button
			if (_parentLayout != null)
			{
				foreach (View child in _parentLayout.Children)
				{
					if (child is FramedLabel)
					{
						var control = (FramedLabel)child;
						control.IsSelected = control.Key.SameAs(Text);
						if (control.IsSelected)
						{
							result = true;
						}
					}
				}
			}

			return result;
		}
		#endregion

		#region default value
		/// <summary>
		/// The default can be a macro, a value or a key. It is expanded before use.
		/// </summary>
		public override async Task<string> GetDefaultValue()
		{
			var rawDefaultValue = FieldHelper.GetPageFieldParameter(PageFieldInfo, PageFieldParameterType.ListSelectorDefaultValue);

			// it is possible to specify a macro/value/key as the list items may have been preloaded
			return await BusinessRuleHelper.ExpandMacro(rawDefaultValue);
		}
		#endregion

		#region update field value
		public override async Task UpdateFieldValue(string text, byte[] bytes, bool isLoading)
		{
			// there are UI operations here, so call within the Main Thread
			await MainThread.InvokeOnMainThreadAsync(async () => {
				// ButtonSelected changes tile selection, so it runs on the main thread.
				await ButtonSelected(text, isLoading);
			});
		}
		#endregion

		#region display label text
		public override string DisplayText => GetItemValue(Text);
		#endregion

		#region helpers - list item translation
		/// <summary>
		/// Returns the FullDescription of the first item whose key matches, or empty if there is no
		/// key, no list or no match.
		/// </summary>
		private string GetItemValue(string key)
		{
			// default to not found
			var displayItem = string.Empty;

			// check existance
			if (key.NotEmpty() && ListItems != null)
			{
				foreach (var item in ListItems)
				{
					if (item.Key.SameAs(key))
					{
						displayItem = item.FullDescription;

						// values are immutable, so in this instance we can safely break the loop
						break;
					}
				}
			}

			return displayItem;
		}
		#endregion
	}
}
