/*
 * Lets the user choose job filters in a popup and keeps them in the settings service: job types,
 * statuses, priorities, crews, a category and a start-on range. Init loads each lookup list from
 * the static data service together with the saved selection from settings, then raises a change
 * for the matching summary text. Each select command opens a modal ListPickerPageModel with the
 * list, the current keys and a callback. The callback stores the new keys in both the field and
 * settings on the main thread and refreshes the summary. Clear resets settings and reloads
 * everything, and save only closes the popup.
 */
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
    public class FilterJobsPageModel : BasePopupPageModel
    {

        private readonly IStaticDataService _staticDataService;
        private readonly ISettingsService _settingsService;

        #region Command Definitions
        public string ApplyText => Translator.Translate("Apply");

        /// <summary>
        /// Backing fields for the command properties below; each is created on first access and
        /// then reused.
        /// </summary>
        private Command _selectJobTypesCommand;
        private Command _selectJobStatusesCommand;
        private Command _selectPrioritiesCommand;
        private Command _selectCategoryCommand;
        private Command _selectStartOnCommand;
        private Command _selectCrewsCommand;
        private Command _clearCommand;

        /// <summary>
        /// Each multi-select filter keeps two lists: the full lookup list shown in the picker and
        /// the keys the user chose. Statuses and priorities hold Ids as text, while job types and
        /// crews hold item Keys.
        /// </summary>
        private List<ListPickerItem> _jobTypes = new List<ListPickerItem>();
        private List<string> _filteredJobTypes = new List<string>();
        private List<ListPickerItem> _priorities = new List<ListPickerItem>();
        private List<string> _filteredPriorities = new List<string>();
        private List<ListPickerItem> _jobStatuses = new List<ListPickerItem>();
        private List<string> _filteredJobStatuses = new List<string>();
        /// <summary>
        /// Start-on and category are single-select, so each keeps one chosen key next to its lookup
        /// list.
        /// </summary>
        private List<ListPickerItem> _startOnRange = new List<ListPickerItem>();

        private string _selectedStartOn = string.Empty;

        private List<ListPickerItem> _categories = new List<ListPickerItem>();
        private string _selectedCategory = string.Empty;

        private List<ListPickerItem> _crews = new List<ListPickerItem>();
        private List<string> _filteredCrews = new List<string>();

        /// <summary>
        /// Crews assigned to the user, read from settings; the crew lookup and crew filter are used
        /// only when there is more than one.
        /// </summary>
        private List<int> _userCrews = new List<int>();

        private bool canFilterCrews;

        #endregion

        public FilterJobsPageModel(
        ILogService logService,
        IMessagingService messagingService,
        ITranslator translator,
        IStaticDataService staticDataService,
        ISettingsService settingsService) : base("FilterJobsPageModel", logService, messagingService, translator)
        {
            _staticDataService = staticDataService;
            _settingsService = settingsService;
            PageTitle = Translator.Translate("FilterJobs");
        }

        /// <summary>
        /// Init is async void, so it can return to its caller before the lists finish loading; the
        /// summaries fill in as each property change is raised.
        /// </summary>
        public override async void Init(object initData)
        {
            base.Init(initData);
            await GetAllFilters();
        }

        /// <summary>
        /// Loads the filters one after another, each awaited before the next starts; ClearFilters
        /// calls this again to reload the summaries after resetting settings.
        /// </summary>
        private async Task GetAllFilters()
        {
            await GetSelectedJobTypes();
            await GetSelectedJobStatuses();
            await GetSelectedPriorities();
            GetSelectedStartOn();
            GetSelectedCategories();
            await GetSelectedCrews();
        }

        private async Task GetSelectedCrews()
        {
            _userCrews = _settingsService.Crews;
            // With one crew or none there is nothing to choose between, so the crew filter is
            // turned off, e.g. a count of 1 gives false.
            CanFilterCrews = _userCrews.Count > 1;

            if (CanFilterCrews)
            {
                // Only the user's own crews are fetched as picker items.
                _crews = await _staticDataService.GetCrewList(_userCrews);
                _filteredCrews = _settingsService.FilteredCrews;
                RaisePropertyChanged(nameof(SelectedCrews));
            }
            else
            {
                // The saved crew filter is replaced by an empty list, while _crews and
                // _filteredCrews keep what they held; SelectedCrews returns an empty string as
                // long as CanFilterCrews is false.
                _settingsService.FilteredCrews = new List<string>();

            }
        }

        private void GetSelectedCategories()
        {
            // In each loader the list is assigned before the property change is raised, because
            // the summary getter looks the saved key up in that list.
            _categories = _staticDataService.GetCategories();
            _selectedCategory = _settingsService.SelectedCategory;
            RaisePropertyChanged(nameof(SelectedCategory));
        }

        private async Task GetSelectedJobStatuses()
        {
            _jobStatuses = await _staticDataService.GetJobStatuses();
            _filteredJobStatuses = _settingsService.FilteredJobStatuses;
            RaisePropertyChanged(nameof(SelectedJobStatuses));
        }

        private async Task GetSelectedPriorities()
        {
            _priorities = await _staticDataService.GetPriorities();
            _filteredPriorities = _settingsService.FilteredPriorities;
            RaisePropertyChanged(nameof(SelectedPriorities));

        }

        private async Task GetSelectedJobTypes()
        {
            // Job types are fetched for the current user with read access, so the picker lists
            // only those types.
            _jobTypes = await _staticDataService.GetJobTypes(_settingsService.UserId, AccessType.Read);
            _filteredJobTypes = _settingsService.FilteredJobTypes;
            RaisePropertyChanged(nameof(SelectedJobTypes));
        }

        private void GetSelectedStartOn()
        {
            _startOnRange = _staticDataService.GetStartOnRange();
            _selectedStartOn = _settingsService.SelectedStartOn;
            RaisePropertyChanged(nameof(SelectedStartOn));
        }
        #region OutputTexts

        /// <summary>
        /// The setter also raises SelectedCrews because that summary is empty whenever this is
        /// false.
        /// </summary>
        public bool CanFilterCrews
        {
            get => canFilterCrews;
            set
            {
                if (canFilterCrews == value)
                    return;

                canFilterCrews = value;

                RaisePropertyChanged(nameof(SelectedCrews));
                RaisePropertyChanged(nameof(CanFilterCrews));
            }
        }

        /// <summary>
        /// Summary for the crew filter, which is empty when crews can't be filtered. Otherwise no
        /// selection or every crew selected reads as all crews, one selection shows that crew's
        /// full description, and more show a count: 3 of 5 crews gives "3" followed by the
        /// translated Crews text.
        /// </summary>
        public string SelectedCrews
        {
            get
            {
                var output = string.Empty;
                if (CanFilterCrews)
                {
                    var allCount = _crews.Count();
                    var selectedCount = _filteredCrews.Count();
                    if (selectedCount == 0 || selectedCount == allCount)
                    {
                        output = Translator.Translate("AllCrews");
                    }
                    else if (selectedCount == 1)
                    {
                        // A single saved key missing from the crew list falls back to the "all"
                        // text instead of throwing, like the fallback used for job types.
                        var itemToFind = _crews.FirstOrDefault(x => x.Key == _filteredCrews[0]);
                        output = itemToFind != null ? itemToFind.FullDescription : Translator.Translate("AllCrews");
                    }
                    else
                    {
                        output = string.Format("{0} {1}", selectedCount, Translator.Translate("Crews"));
                    }
                }
                return output;
            }
        }

        /// <summary>
        /// Only an empty selection counts as all job types here, because there is no comparison
        /// with the list size. Choosing every one of 4 types therefore shows the count text, "4"
        /// plus the translated JobTypes text. A single key missing from _jobTypes leaves the all
        /// text in place.
        /// </summary>
        public string SelectedJobTypes
        {
            get
            {
                var output = Translator.Translate("AllJobTypes");
                var selectedCount = _filteredJobTypes.Count();

                if (selectedCount == 1)
                {
                    var itemToFind = _jobTypes.FirstOrDefault(x => x.Key == _filteredJobTypes[0]);
                    if (itemToFind != null)
                    {
                        output = itemToFind.FullDescription;
                    }
                }
                else if (selectedCount > 0)
                {
                    output = string.Format("{0} {1}", selectedCount, Translator.Translate("JobTypes"));
                }
                return output;
            }
        }

        /// <summary>
        /// Same rules as crews without the enable check. With 6 statuses, 0 or 6 selected show the
        /// all text, 1 shows its Description1, and 2 gives "2" plus the translated JobStatuses
        /// text.
        /// </summary>
        public string SelectedJobStatuses
        {
            get
            {
                string output;
                var allCount = _jobStatuses.Count();
                var selectedCount = _filteredJobStatuses.Count();
                if (selectedCount == 0 || selectedCount == allCount)
                {
                    output = Translator.Translate("AllJobStatuses");
                }
                else if (selectedCount == 1)
                {
                    // Saved keys are Ids turned into text by OnJobStatusSelect, so each Id is
                    // converted the same way before comparing; an Id that is no longer listed
                    // falls back to the all text.
                    output = _jobStatuses.FirstOrDefault(x => x.Id.ToString() == _filteredJobStatuses[0])?.Description1 ?? Translator.Translate("AllJobStatuses");
                }
                else
                {
                    output = string.Format("{0} {1}", selectedCount, Translator.Translate("JobStatuses"));
                }
                return output;
            }
        }

        public string SelectedPriorities
        {
            get
            {
                string output;
                var allCount = _priorities.Count();
                var selectedCount = _filteredPriorities.Count();
                if (selectedCount == 0 || selectedCount == allCount)
                {
                    output = Translator.Translate("AllPriorities");
                }
                else if (selectedCount == 1)
                {
                    // Matched by Id as text for the same reason as statuses; a saved Id that is
                    // no longer listed falls back to the "all" text.
                    output = _priorities.FirstOrDefault(x => x.Id.ToString() == _filteredPriorities[0])?.Description1 ?? Translator.Translate("AllPriorities");
                }
                else
                {
                    output = string.Format("{0} {1}", selectedCount, Translator.Translate("Priorities"));
                }
                return output;
            }
        }
        /// <summary>
        /// Description of the item whose Key equals the saved category key, or an empty string when
        /// no item matches.
        /// </summary>
        public string SelectedCategory
        {
            get
            {
                string output = string.Empty;
                foreach (var item in _categories)
                {
                    if (item.Key == _selectedCategory)
                    {
                        output = item.Description1;
                        break;
                    }
                }
                return output;
            }
        }
        /// <summary>
        /// Same lookup as SelectedCategory, run over the start-on range: the first matching key
        /// wins, and no match yields an empty string.
        /// </summary>
        public string SelectedStartOn
        {
            get
            {
                string output = string.Empty;
                foreach (var item in _startOnRange)
                {
                    if (item.Key == _selectedStartOn)
                    {
                        output = item.Description1;
                        break;
                    }
                }
                return output;
            }
        }
        #endregion

        public string ClearText => Translator.Translate("Clear");


        /// <summary>
        /// Commands are built on first read and cached, so bindings always get the same instance;
        /// each one starts its async method without the caller awaiting it.
        /// </summary>
        public Command SelectCrewsCommand => _selectCrewsCommand ?? (_selectCrewsCommand = new Command(
                        async () => await ShowCrewsPickerPage()));
        public Command SelectJobTypesCommand => _selectJobTypesCommand ?? (_selectJobTypesCommand = new Command(
                                async () => await ShowJobTypePickerPage()));

        public Command SelectJobStatusesCommand => _selectJobStatusesCommand ?? (_selectJobStatusesCommand = new Command(
                                        async () => await ShowJobStatusPickerPage()));

        public Command SelectPrioritiesCommand => _selectPrioritiesCommand ?? (_selectPrioritiesCommand = new Command(
                                                        async () => await ShowPriorityPickerPage()));

        public Command SelectStartOnCommand => _selectStartOnCommand ?? (_selectStartOnCommand = new Command(
                                                        async () => await ShowStartOnPickerPage()));

        public Command SelectCategoryCommand => _selectCategoryCommand ?? (_selectCategoryCommand = new Command(
                                                        async () => await ShowCategoryPickerPage()));

        public Command ClearCommand => _clearCommand ?? (_clearCommand = new Command(
                                                        async () => await ClearFilters()));

        /// <summary>
        /// The multi-select filters are reset to empty lists, which their summaries read as all.
        /// The two single-select keys are set to "0", so their summaries show whichever listed item
        /// has that key, or nothing. Reloading afterwards copies the reset values back into the
        /// fields and raises every summary.
        /// </summary>
        private async Task ClearFilters()
        {
            _settingsService.FilteredJobTypes = new List<string>();
            _settingsService.FilteredJobStatuses = new List<string>();
            _settingsService.FilteredPriorities = new List<string>();
            _settingsService.FilteredCrews = new List<string>();
            _settingsService.SelectedStartOn = "0";
            _settingsService.SelectedCategory = "0";
            await GetAllFilters();
        }

        private async Task ShowCrewsPickerPage()
        {
            // Crews use item Keys and, unlike job types, statuses and priorities, don't set
            // ClearSelectedIfAll; SelectedCrews itself treats a full selection as all crews.
            var initData = new PickerInitData
            {
                PageTitle = Translator.Translate("Crews"),
                IsMultiSelect = true,
                CanSelectAllNone = true,
                CanSaveWhenNoItemsSelected = true,
                ListData = _crews,
                Keys = _filteredCrews,
                OnSelect = OnCrewsSelect
            };

            await CoreMethods.PushPageModel<ListPickerPageModel>(initData, modal: true);
        }

        private async Task ShowJobTypePickerPage()
        {
            // The current keys are handed over as the preselection, and the picker's result
            // arrives through OnJobTypeSelect rather than as a return value.
            var initData = new PickerInitData
            {
                PageTitle = Translator.Translate("JobType"),
                IsMultiSelect = true,
                CanSelectAllNone = true,
                ClearSelectedIfAll = true,
                CanSaveWhenNoItemsSelected = true,
                ListData = _jobTypes,
                Keys = _filteredJobTypes,
                OnSelect = OnJobTypeSelect
            };

            await CoreMethods.PushPageModel<ListPickerPageModel>(initData, modal: true);
        }

        private async Task ShowJobStatusPickerPage()
        {
            // UseIds is set here and for priorities, matching the Id-as-text keys those two
            // callbacks store.
            var initData = new PickerInitData
            {
                PageTitle = Translator.Translate("JobStatus"),
                IsMultiSelect = true,
                CanSelectAllNone = true,
                ClearSelectedIfAll = true,
                CanSaveWhenNoItemsSelected = true,
                ListData = _jobStatuses,
                Keys = _filteredJobStatuses,
                UseIds = true,
                OnSelect = OnJobStatusSelect
            };

            await CoreMethods.PushPageModel<ListPickerPageModel>(initData, modal: true);
        }

        private async Task ShowPriorityPickerPage()
        {
            var initData = new PickerInitData
            {
                PageTitle = Translator.Translate("Priority"),
                IsMultiSelect = true,
                CanSelectAllNone = true,
                ClearSelectedIfAll = true,
                CanSaveWhenNoItemsSelected = true,
                ListData = _priorities,
                Keys = _filteredPriorities,
                UseIds = true,
                OnSelect = OnPrioritySelect
            };

            await CoreMethods.PushPageModel<ListPickerPageModel>(initData, modal: true);
        }

        private async Task ShowCategoryPickerPage()
        {
            // A single-select picker gets the one current key wrapped in a list as its
            // preselection.
            var initData = new PickerInitData
            {
                PageTitle = Translator.Translate("Category"),
                IsMultiSelect = false,
                ListData = _categories,
                Keys = new List<string> { _selectedCategory },
                OnSelect = OnCategorySelect
            };

            await CoreMethods.PushPageModel<ListPickerPageModel>(initData, modal: true);
        }

        private async Task ShowStartOnPickerPage()
        {
            var initData = new PickerInitData
            {
                PageTitle = Translator.Translate("StartOn"),
                IsMultiSelect = false,
                ListData = _startOnRange,
                Keys = new List<string> { _selectedStartOn },
                OnSelect = OnStartOnSelect
            };

            await CoreMethods.PushPageModel<ListPickerPageModel>(initData, modal: true);
        }

        /// <summary>
        /// Picker callbacks run on the main thread, so the field, the saved setting and the
        /// PropertyChanged event all change on the UI thread. The new list goes into both the field
        /// and settings, so the selection is kept as soon as it is picked.
        /// </summary>
        public async Task OnJobStatusSelect(IEnumerable<ListPickerItem> items)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Ids are stored as text so they match the string keys kept in settings.
                _filteredJobStatuses = items.Select(x => x.Id.ToString()).ToList();
                _settingsService.FilteredJobStatuses = _filteredJobStatuses;
                RaisePropertyChanged(nameof(SelectedJobStatuses));
            });

        }

        public async Task OnPrioritySelect(IEnumerable<ListPickerItem> items)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                _filteredPriorities = items.Select(x => x.Id.ToString()).ToList();
                _settingsService.FilteredPriorities = _filteredPriorities;
                RaisePropertyChanged(nameof(SelectedPriorities));
            });

        }

        public async Task OnCrewsSelect(IEnumerable<ListPickerItem> items)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Crews and job types store Keys rather than Ids.
                _filteredCrews = items.Select(x => x.Key).ToList();
                _settingsService.FilteredCrews = _filteredCrews;
                RaisePropertyChanged(nameof(SelectedCrews));
            });
        }

        public async Task OnJobTypeSelect(IEnumerable<ListPickerItem> items)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                _filteredJobTypes = items.Select(x => x.Key).ToList();
                _settingsService.FilteredJobTypes = _filteredJobTypes;
                RaisePropertyChanged(nameof(SelectedJobTypes));
            });
        }

        private async Task OnCategorySelect(IEnumerable<ListPickerItem> items)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // An empty result leaves the previous category and its setting unchanged.
                var selectedCategory = items.FirstOrDefault();
                if (selectedCategory != null)
                {
                    _selectedCategory = selectedCategory.Key;
                    _settingsService.SelectedCategory = _selectedCategory;
                    RaisePropertyChanged(nameof(SelectedCategory));
                }

            });
        }

        private async Task OnStartOnSelect(IEnumerable<ListPickerItem> items)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // An empty result leaves the previous start-on key untouched.
                var selected = items.FirstOrDefault();
                if (selected != null)
                {
                    _selectedStartOn = selected.Key;
                    _settingsService.SelectedStartOn = _selectedStartOn;
                    RaisePropertyChanged(nameof(SelectedStartOn));
                }

            });
        }


        /// <summary>
        /// Every pick has already been written to settings by its callback, so saving only closes
        /// the modal and returns a SyncFlag with CanSync false as the pop data.
        /// </summary>
        protected override async Task SaveAction(object returnObject = null)
        {
            await CoreMethods.PopPageModel(new SyncFlag { CanSync = false }, modal: true);
        }
    }
}
