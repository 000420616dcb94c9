/*
 * Shows a job status as a tappable button and lets the user move it to another status through a
 * list picker. A tap lists the transitions allowed from the current status id. The chosen item's
 * key becomes Text, which is looked up in the status tree to refresh the id, label and icon
 * colour. For user changes, validate rules run first and can roll Text back, then event rules
 * fire. A status history entry is saved only when Text ends up equal to the chosen key. Read-only
 * state swaps the icon and blocks taps, and Teardown detaches the tap handler.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using DalvaNex.Client.PageModels;
using FreshMvvm;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    public class StatusPickerControl : MenuButton, ITextField, ITeardown
    {
        bool isMandatory;
        IFieldHelperService fieldHelper;
        IBusinessRuleHelperService businessRuleHelper;
        WizardPageControl parentPage;
        IWizardControl wizardControl;
        IPageModelCoreMethods pageModelCoreMethods;
        ITranslator translator;
        JobStatusTypeTreeView jobStatusTree;
        bool _isReadOnly;
        PageFieldView pageFieldInfo;
        int jobStatusTypeId;
        string text;

        public StatusPickerControl() : base()
        {
            // Icon shown while the picker is editable. ToggleReadOnlyIndicator restores this same
            // glyph when leaving read-only.
            IconText = "\uDB80\uDD2F";
            var tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += StatusPickerTapped;
            this.GestureRecognizers.Add(tapGesture);
        }

        void StatusPickerTapped(object sender, EventArgs e)
        {
            // Read-only controls, including those locked by UpdateJobStatusTypeId, never open the
            // picker.
            if (IsReadOnly)
            {
                return;
            }

            string pageTitle = string.Format(Translator.Translate("TransitionFromTo"), LabelText);
            // Transitions are keyed by JobStatusTypeId, which RefreshLabelAndIcon updates whenever
            // Text resolves in the tree. With no tree, the picker receives a null list.
            var list = JobStatusTree?.GetTransitions(JobStatusTypeId);
            var pickerInitData = new PickerInitData { PageTitle = pageTitle, ListData = list, OnSelect = OnJobStatusSelect, CanSaveWhenNoItemsSelected = true, HasIcon = true };
            PageModelCoreMethods.PushPageModel<ListPickerPageModel>(pickerInitData, true, true);
        }

        async Task OnJobStatusSelect(System.Collections.Generic.IEnumerable<ListPickerItem> items)
        {
            // Only the first selected item counts. The picker may save with nothing selected, and
            // that changes nothing here.
            var selectedItem = items.FirstOrDefault(x => x.IsSelected);
            if (selectedItem != null)
            {
                var jobStatusSelected = JobStatusTree.GetJobStatusType(selectedItem.Key);
                await UpdateFieldValue(selectedItem.Key, null, false);
                // Text equals the chosen key only if validation kept the change or the key was
                // already current. So a rejected choice saves no history, but re-picking the
                // current status does.
                if (Text.SameAs(selectedItem.Key))
                {
                    WizardControl?.SaveJobStatusHistory(jobStatusSelected.JobStatusTypeId);
                }
            }
        }

        public virtual bool IsMandatory
        {
            get { return isMandatory; }
            set
            {
                if (isMandatory == value) return;
                isMandatory = value;
                OnPropertyChanged("IsMandatory");
            }
        }

        public IFieldHelperService FieldHelper
        {
            get
            {
                return fieldHelper;
            }
            set
            {
                if (Equals(fieldHelper, value)) return;
                fieldHelper = value;
                OnPropertyChanged("FieldHelper");
            }
        }

        public IBusinessRuleHelperService BusinessRuleHelper
        {
            get
            {
                return businessRuleHelper;
            }
            set
            {
                if (Equals(businessRuleHelper, value)) return;
                businessRuleHelper = value;
                OnPropertyChanged("BusinessRuleHelper");
            }
        }

        public WizardPageControl ParentPage
        {
            get
            {
                return parentPage;
            }
            set
            {
                if (Equals(parentPage, value)) return;
                parentPage = value;
                OnPropertyChanged("ParentPage");
            }
        }

        public IWizardControl WizardControl
        {
            get
            {
                return wizardControl;
            }
            set
            {
                if (Equals(wizardControl, value)) return;
                wizardControl = value;
                OnPropertyChanged("WizardControl");
            }
        }

        public Task SetPageFieldInfo(PageFieldView pageFieldView)
        {
            // Stores the field info without awaiting anything. Rule firing and required-control
            // checks read it later.
            PageFieldInfo = pageFieldView;
            return Task.CompletedTask;
        }

        public IPageModelCoreMethods PageModelCoreMethods
        {
            get
            {
                return pageModelCoreMethods;
            }
            set
            {
                if (Equals(pageModelCoreMethods, value)) return;
                pageModelCoreMethods = value;
                OnPropertyChanged("PageModelCoreMethods");
            }
        }

        public ITranslator Translator
        {
            get
            {
                return translator;
            }
            set
            {
                if (Equals(translator, value)) return;
                translator = value;
                OnPropertyChanged("Translator");
            }
        }

        public JobStatusTypeTreeView JobStatusTree
        {
            get
            {
                return jobStatusTree;
            }
            set
            {
                if (Equals(jobStatusTree, value)) return;
                jobStatusTree = value;
                OnPropertyChanged("JobStatusTree");
            }
        }

        public bool IsReadOnly
        {
            get { return _isReadOnly; }
            set
            {
                if (_isReadOnly == value) return;
                // Because of the early return above, UpdateIsReadOnly and its icon toggle run only
                // on a real change.
                UpdateIsReadOnly(value);
                OnPropertyChanged("IsReadOnly");
            }
        }

        /// <summary>
        /// Public and unconditional, so it refreshes IsDisabled and the icon even when the value is
        /// unchanged. Unlike the setter, it raises no IsReadOnly notification.
        /// </summary>
        public void UpdateIsReadOnly(bool isReadOnly)
        {
            _isReadOnly = isReadOnly;
            IsDisabled = isReadOnly;
            ToggleReadOnlyIndicator();
        }

        public PageFieldView PageFieldInfo
        {
            get
            {
                return pageFieldInfo;
            }
            set
            {
                if (Equals(pageFieldInfo, value)) return;
                pageFieldInfo = value;
                OnPropertyChanged("PageFieldInfo");
            }
        }

        public int JobStatusTypeId
        {
            get
            {
                return jobStatusTypeId;
            }
            set
            {
                if (jobStatusTypeId == value) return;
                jobStatusTypeId = value;
                OnPropertyChanged("JobStatusTypeId");
            }
        }

        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                if (string.Equals(text, value, StringComparison.Ordinal)) return;
                text = value;
                OnPropertyChanged("Text");
            }
        }

        public async Task UpdateJobStatusTypeId(int jobStatusTypeId)
        {
            var jobStatus = JobStatusTree?.GetJobStatusType(jobStatusTypeId);
            if (jobStatus != null)
            {
                // The loading flag is true, so a status found in the tree is applied without
                // firing business rules.
                await UpdateFieldValue(jobStatus.JobStatusCode, null, true);
            }
            else
            {
                // A status missing from the tree is fetched by id through the field helper. Its id
                // and label are set directly rather than through Text, and the field is then
                // locked.
                var jobStatusOut = await FieldHelper.GetJobStatusById(jobStatusTypeId);
                if (jobStatusOut != null)
                {
                    JobStatusTypeId = jobStatusOut.JobStatusTypeId;
                    LabelText = jobStatusOut.Description;
                }
                IsReadOnly = true;
                // Called explicitly because the IsReadOnly setter skips the toggle when the
                // control was already read-only.
                ToggleReadOnlyIndicator();
            }
        }

        public async Task UpdateFieldValue(string text, byte[] bytes, bool isLoading)
        {
            // Setting the same status again is a no-op, so no rules fire and nothing is reverted.
            if (!Text.SameAs(text))
            {
                // The previous code is kept so a failed validation can restore Text and the label
                // and icon derived from it.
                string oldState = Text;
                UpdateFieldValue(text);
                if (!isLoading)
                {
                    if (!await FireBusinessRules(BusinessRuleCategoryType.Validate))
                    {
                        UpdateFieldValue(oldState);
                        return;
                    }
                    await FireBusinessRules(BusinessRuleCategoryType.Event, TriggerEventType.SourceChanged);
                }
            }
        }

        void UpdateFieldValue(string text)
        {
            Text = text;
            RefreshLabelAndIcon(Text);
        }

        /// <summary>
        /// Codes the tree does not resolve leave the id, label and icon colour as they were.
        /// </summary>
        void RefreshLabelAndIcon(string text)
        {
            var jobStatus = JobStatusTree?.GetJobStatusType(text);
            if (jobStatus != null)
            {
                JobStatusTypeId = jobStatus.JobStatusTypeId;
                LabelText = jobStatus.Description;
                // Colour is skipped while read-only because ToggleReadOnlyIndicator applies the
                // complementary colour for that state.
                if (!IsReadOnly) IconTextColor = Color.FromHex(jobStatus.ColorHex.ValueOrDefaultColor());
            }
        }

        void ToggleReadOnlyIndicator()
        {
            if (IsReadOnly)
            {
                IconText = "\uDB80\uDF3E";
                IconTextColor = (Color)Application.Current.Resources["ComplementaryColor"];
            }
            else
            {
                IconText = "\uDB80\uDD2F";
                RefreshLabelAndIcon(Text);
            }
        }

        /// <summary>
        /// After a successful lookup this is the status description, since RefreshLabelAndIcon
        /// writes it into LabelText.
        /// </summary>
        public string DisplayText
        {
            get
            {
                return LabelText;
            }
        }

        public bool IsRequiredControl(string controlName)
        {
            bool isRequiredControl = false;
            // Without page field info, no control name or id is ever reported as matching.
            if (PageFieldInfo != null)
            {
                isRequiredControl = PageFieldInfo.FieldName.SameAs(controlName);
            }
            return isRequiredControl;
        }

        public bool IsRequiredControl(int controlId)
        {
            bool isRequiredControl = false;
            if (PageFieldInfo != null)
            {
                isRequiredControl = PageFieldInfo.PageFieldId == controlId;
            }
            return isRequiredControl;
        }

        public async Task<bool> FireBusinessRules(BusinessRuleCategoryType categoryType, TriggerEventType eventType = TriggerEventType.None, bool isDownStreamAllowed = false)
        {
            // With no page field info every rule check passes, so UpdateFieldValue never reverts a
            // change in that state. The current Text is what the rules evaluate.
            bool valid = true;
            if (PageFieldInfo != null)
            {
                valid = await BusinessRuleHelper.FireBusinessRules(PageFieldInfo.BusinessRules, PageFieldInfo.PageFieldId, Text, categoryType, eventType, isDownStreamAllowed);
            }
            return valid;
        }

        public void Teardown()
        {
            // Only the recognizer at index 0, the one the constructor added if nothing was
            // inserted before it, has its handler removed.
            if (GestureRecognizers.Count > 0)
            {
                var gesture = GestureRecognizers[0] as TapGestureRecognizer;
                if (gesture != null)
                {
                    gesture.Tapped -= StatusPickerTapped;
                }
            }
        }
    }
}
