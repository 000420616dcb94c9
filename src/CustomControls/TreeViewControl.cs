/*
 * A form field that stores an asset selection as text of the form "ParentAsset=…|ChildAsset=…" and
 * shows it through an ITreeViewBase child. The child is a full TreeViewBase when this is the only
 * control on the page, and otherwise a TreeViewButton that opens a tree page on tap.
 * UpdateFieldValue parses incoming text, looks up both nodes through the static data service and
 * pushes the result into the child without notifying. User changes flow the other way:
 * OnDataChanged rebuilds Text and reports the value change. The constructor subscribes to
 * ChangeTreeNodeDataMessage so descriptions stay current, and Teardown drops that subscription.
 */
using System;
using System.Threading.Tasks;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using DalvaNex.Client.Models;
using DalvaNex.Client.PageModels;
using FreshMvvm;
using FreshTinyIoC;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    public class TreeViewControl : BaseControl, ITeardown
    {
        private readonly IStaticDataService _staticDataService;
        private readonly IMessagingService _messagingService;

        /// <summary>
        /// The concrete type is chosen once in AddBaseControl from IsSingleControlOnPage.
        /// </summary>
        private ITreeViewBase _control;
        public ITreeViewBase BaseControl
        {
            get => _control;
            set
            {
                if (Object.Equals(_control,value))
                {
                    return;
                }
                _control = value;
                OnPropertyChanged();
            }
        }

        public TreeViewControl(bool isSingleControlOnPage)
        {
            IsSingleControlOnPage = isSingleControlOnPage;
            // IsSingleControlOnPage must be set before this call because AddBaseControl branches
            // on it.
            AddBaseControl();
            var container = FreshTinyIoCContainer.Current;
            _staticDataService = container.Resolve<IStaticDataService>();
            _messagingService = container.Resolve<IMessagingService>();
            // The subscription keeps description changes flowing into TreeNodeDataChanged until
            // Teardown unsubscribes this instance.
            _messagingService?.Subscribe<ChangeTreeNodeDataMessage>(this, (sender, message) => {
                TreeNodeDataChanged(message);
            });
        }

        public void Teardown()
        {
            _messagingService?.Unsubscribe<ChangeTreeNodeDataMessage>(this);
        }

        private void AddBaseControl()
        {
            if (IsSingleControlOnPage)
            {
                this.BaseControl = new TreeViewBase();
            }
            else
            {
                // On a page with several controls, a compact button shows descriptions only and
                // takes its styles from the application resources.
                this.BaseControl = new TreeViewButton()
                {
                    NormalStyle = (Style)Application.Current.Resources["TreeViewBox"],
                    DisabledStyle = (Style)Application.Current.Resources["TreeViewBoxDisabled"],
                    ShowIds = false
                };
            }
            // Only a View can be placed in the body. ITreeViewBase alone does not guarantee that.
            if (this.BaseControl is View control)
            {
                AddBodyControl(control, IsSingleControlOnPage);
            }
        }

        public override void UpdateFieldProperties()
        {
            // The padlock is shown only for the button form, not the full-page tree.
            ShowPadlockForReadOnlyState = !IsSingleControlOnPage;
            base.UpdateFieldProperties();
        }

        public override async Task Initialize()
        {
            IsBinaryData = false;
            UseDisabledLabelForReadOnlyState = false;

            // A watermark and a tap-to-open page apply only to the button form.
            if (!IsSingleControlOnPage)
            {
                BaseControl.Watermark = GetEmptyText();
                BaseControl.OnTap = ShowTreeViewPage;
            }
            // Until this runs, the child has no OnDataChanged callback, so its changes do not
            // reach Text.
            BaseControl.OnDataChanged = this.OnDataChanged;
            // Draws the watermark or the current data straight away.
            BaseControl.Refresh();
            await base.Initialize();
        }

        /// <summary>
        /// Example: ParentId "P1" with a null ChildId gives "ParentAsset=P1|ChildAsset=", because
        /// string.Format renders null as empty.
        /// </summary>
        private void UpdateText()
        {
            if (BaseControl.IsEmpty)
            {
                Text = null;
                return;
            }
            var data = BaseControl.GetData();
            Text = string.Format("ParentAsset={0}|ChildAsset={1}", data.ParentId, data.ChildId);
        }

        /// <summary>
        /// async void so it fits the Action callback. The child that invokes it does not wait for
        /// it.
        /// </summary>
        private async void OnDataChanged()
        {
            UpdateText();
            await ControlValueChanged(false);
        }

        public override void UpdateReadOnlyIndicator()
        {
            base.UpdateReadOnlyIndicator();
            // Pushes the field's read-only state down, so the button's tap handling and style
            // follow it.
            BaseControl.IsReadOnly = IsReadOnly;
        }

        public override void Clear()
        {
            base.Clear();
            // notify is true so the cleared selection flows back through OnDataChanged and sets
            // Text to null.
            BaseControl.Clear(true);
        }

        public override string DisplayText
        {
            get
            {
                if (!StringHelper.IsEmpty(Text))
                {
                    return base.DisplayText;
                }
                return GetEmptyText();
            }
        }

        /// <summary>
        /// Also used as the button's watermark, so the empty caption and DisplayText match.
        /// </summary>
        private string GetEmptyText()
        {
            return FieldHelper.GetTranslation("NoAssetSelected");
        }

        /// <summary>
        /// Data is built only when the ParentAsset sub-field is non-empty and the parent node
        /// lookup returns a node. Otherwise data stays null and the stored text is cleared to null,
        /// as it is when any exception is thrown.
        /// </summary>
        public override async Task UpdateFieldValue(String text, byte[] bytes, bool isLoading)
        {
            TreeViewData data = null;
            if(text != null)
            {
                try
                {
                    var parentId = FieldHelper.GetSubField("ParentAsset", text);
                    if (!string.IsNullOrEmpty(parentId))
                    {
                        var parentView = await _staticDataService.GetTreeNode(parentId);
                        if(parentView != null)
                        {
                            TreeNodeView childView = null;
                            var childId = FieldHelper.GetSubField("ChildAsset", text);
                            // Example: "ParentAsset=P1|ChildAsset=P1" counts as no child. childId
                            // becomes null, and an empty TreeNodeView supplies the child
                            // description.
                            if (StringHelper.SameAs(childId, parentId))
                            {
                                childId = null;
                            }

                            if (string.IsNullOrEmpty(childId))
                            {
                                childId = null;
                                childView = new TreeNodeView();
                            }
                            else
                            {
                                // If this lookup finds nothing, ChildId is kept and
                                // ChildDescription is null.
                                childView = await _staticDataService.GetTreeNode(childId);
                            }
                            data = new TreeViewData()
                            {
                                ParentId = parentId,
                                ParentDescription = parentView?.Description,
                                ChildId = childId,
                                ChildDescription = childView?.Description
                            };
                        }
                    }

                    if(data == null)
                    {
                        text = null;
                    }
                }
                catch
                {
                    text = null;
                }
            }

            // Base stores the text first. The child is then updated without notify, so
            // OnDataChanged does not re-run. ControlValueChanged gets the caller's isLoading flag.
            await base.UpdateFieldValue(text, bytes, isLoading);
            BaseControl.SetData(data, false);
            await ControlValueChanged(isLoading);
        }


        /// <summary>
        /// Opens only when a selection exists, so tapping an empty button does nothing. The chosen
        /// result returns through OnResult.
        /// </summary>
        private async void ShowTreeViewPage()
        {
            if (PageModelCoreMethods != null)
            {
                var data = BaseControl.GetData();
                if (data != null)
                {
                    var parameterObject = new TreeViewInitData()
                    {
                        PageTitle = FieldLabel,
                        ShowAssetId = false,
                        Data = data,
                        Root = new TreeViewRoot(),
                        OnResult = this.OnResult
                    };
                    await PageModelCoreMethods.PushPageModel<TreeViewPageModel>(parameterObject, true, true);
                }
            }
        }

        private void OnResult(TreeViewData data)
        {
            // notify is true so a page result rebuilds Text and raises the value change.
            BaseControl.SetData(data, true);
        }

        /// <summary>
        /// A parent-only selection is invalid; a child id is required.
        /// </summary>
        protected override bool CheckIfValid()
        {
            var data = BaseControl.GetData();
            if(data == null || String.IsNullOrEmpty(data.ChildId))
            {
                return false;
            }
            return true;
        }


        public override async Task<bool> Validate(bool validateHiddenFields)
        {
            // The mandatory-child check applies only to validatable, visible, editable, mandatory
            // fields. Everything else defers to base validation.
            if (IsValidatable && IsVisible && !IsReadOnly && IsMandatory && !CheckIfValid())
            {
                return false;
            }
            return await base.Validate(validateHiddenFields);
        }

        /// <summary>
        /// Updates descriptions in place on the held object. The parent match is checked first, so
        /// if both ids equal ExternalId only the parent description changes. Text is built from ids
        /// alone, so it stays the same, but SetData with notify still redraws and raises
        /// ControlValueChanged.
        /// </summary>
        private void TreeNodeDataChanged(ChangeTreeNodeDataMessage mesage)
        {
            var data = BaseControl?.GetData();
            if(data != null)
            {
                bool notify = false;
                if (data.ParentId == mesage.ExternalId)
                {
                    data.ParentDescription = mesage.Description;
                    notify = true;
                }
                else if(data.ChildId == mesage.ExternalId)
                {
                    data.ChildDescription = mesage.Description;
                    notify = true;
                }
                if (notify)
                {
                    BaseControl?.SetData(data, true);
                }
            }
        }

    }
}
