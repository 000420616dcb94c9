/*
 * Runs configurable business rules against the controls of a job wizard page. FireBusinessRules
 * filters each rule by category, trigger event and scaffolding state, and evaluates the rule's run
 * condition through the recursive Evaluate overloads. Rules that qualify go to FireBusinessRule,
 * which switches on the rule type to a Fire handler. Handlers read their settings with
 * GetRuleParameter and expand macros through FieldHelper against JobData. They then write results
 * to the rule's target page fields, grids, lists or map controls, or publish messages. Handlers
 * use FieldHelper and JobData without null checks, so callers must assign both before firing
 * rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Exceptions;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using DalvaNex.Client.Models;
using GridCellInfo = DalvaNex.Client.Models.GridCellInfo;

namespace DalvaNex.Client.Services
{
    public partial class BusinessRuleHelperService : IBusinessRuleHelperService
    {
        /// <summary>
        /// Collaborators injected through the constructor. None of them is null-checked here or
        /// where the handlers use them.
        /// </summary>
        private readonly IMessagingService _messagingService;
        private readonly IStaticDataService _staticDataService;
        private readonly IW3WService _w3wService;
        private readonly ISettingsService _settingsService;
        private readonly IGisDataService _gisDataService;
        private readonly IPrisaRaMetadataService _prisaRaMetadataService;
        private readonly ILogService _logService;
        private readonly IPrisaRaPageCollectionHelperService _prisaRaPageCollectionHelperService;

        /// <summary>
        /// Stores each injected service as given. JobData, FieldHelper, WizardControl and
        /// IsScaffolding are not set here and must be assigned separately before rules fire.
        /// </summary>
        public BusinessRuleHelperService(IMessagingService messagingService, IStaticDataService staticDataService,
            IW3WService w3wService, ISettingsService settingsService, IGisDataService gisDataService,
            IPrisaRaMetadataService prisaRaMetadataService, ILogService logService,
            IPrisaRaPageCollectionHelperService prisaRaPageCollectionHelperService)
        {
            _messagingService = messagingService;
            _staticDataService = staticDataService;
            _w3wService = w3wService;
            _settingsService = settingsService;
            _gisDataService = gisDataService;
            _prisaRaMetadataService = prisaRaMetadataService;
            _logService = logService;
            _prisaRaPageCollectionHelperService = prisaRaPageCollectionHelperService;
        }

        /// <summary>Gets or sets JobData.</summary>
        public JobMasterView JobData { get; set; }

        /// <summary>Gets or sets FieldHelper.</summary>
        public IFieldHelperService FieldHelper { get; set; }

        /// <summary>Gets or sets WizardControl.</summary>
        public IWizardControl WizardControl { get; set; }

        /// <summary>Gets or sets a value indicating whether is scaffolding.</summary>
        public bool IsScaffolding { get; set; }

        /// <summary>The publish message.</summary>
        /// <param name="message">The message.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public bool PublishMessage(IMessage message)
        {
            // A null message is skipped, but the method returns true either way, so the result
            // does not tell whether anything was published.
            if (message != null)
            {
                _messagingService.Publish(message);
            }

            return true;
        }

        /// <summary>
        /// Expands against the current JobData and passes an empty string as the control value, so
        /// the macro has no triggering control to refer to.
        /// </summary>
        public async Task<string> ExpandMacro(string macro)
        {
            return await FieldHelper.ExpandMacro(macro, JobData, "");
        }

        /// <summary>
        /// Passes on the triggering control's value and id, so macros that refer to the source
        /// control can resolve them.
        /// </summary>
        public async Task<string> ExpandMacro(string macro, string controlValue, int controlId = 0, bool stripBrackets = true)
        {
            return await FieldHelper.ExpandMacro(macro, JobData, controlValue, controlId);
        }

        /// <summary>The fire business rules.</summary>
        /// <param name="businessRules">The business rules.</param>
        /// <param name="pageFieldId">The page field id.</param>
        /// <param name="controlValue">The control value.</param>
        /// <param name="businessRuleCategory">The business rule category.</param>
        /// <param name="eventType">The event type id.</param>
        /// <param name="isScaffolding">The is scaffolding.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public async Task<bool> FireBusinessRules(List<BusinessRuleView> businessRules, int pageFieldId, string controlValue, BusinessRuleCategoryType businessRuleCategory, TriggerEventType eventType, bool isScaffolding = false)
        {
            // With no rules there is nothing that could fail, so the call reports success.
            if (businessRules == null || businessRules.Count == 0)
            {
                return true;
            }

            // Starts true and is ANDed with the result of each rule that fires. A single false
            // from any handler makes the whole call false. Rules that are skipped, or that throw,
            // leave it unchanged.
            var retval = true;
            foreach (var rule in businessRules)
            {
                // The rule must belong to the requested category. Unless eventType is None, it
                // must also list this event among its trigger event ids.
                var ruleValid = CheckRuleCategoryAndEventType(rule, businessRuleCategory, eventType);

                // Don't validate when scaffolding
                if (rule.BusinessRuleTypeId == (int)BusinessRuleType.ValidateField && (IsScaffolding || isScaffolding) && ruleValid)
                {
                    ruleValid = false;
                }

                // Don't validate when scaffolding
                if (rule.BusinessRuleTypeId == (int)BusinessRuleType.ValidateJobStatusByParent && (IsScaffolding || isScaffolding) && ruleValid)
                {
                    ruleValid = false;
                }

                // Don't validate when scaffolding
                if (rule.BusinessRuleTypeId == (int)BusinessRuleType.ValidateJobStatusByParent && isScaffolding && ruleValid)
                {
                    ruleValid = false;
                }

                // Show/hide rules are ignored on SourceChanged events, so control visibility
                // reacts only to the other trigger events.
                if (rule.BusinessRuleTypeId == (int)BusinessRuleType.ShowHideControl && eventType == TriggerEventType.SourceChanged)
                {
                    ruleValid = false;
                }

                // Asset data attribute reads run only for SourceChanged or None events. Any other
                // event skips them.
                if (rule.BusinessRuleTypeId == (int)BusinessRuleType.GetAssetDataAttribute && eventType != TriggerEventType.SourceChanged
                    && eventType != TriggerEventType.None)
                {
                    ruleValid = false;
                }

                if (ruleValid)
                {
                    // A null RunCondition evaluates to true, so a rule without a condition counts
                    // as triggered.
                    var result = await Evaluate(rule.RunCondition);
                    // Recomputed on the rule object on every pass from its type id alone, so the
                    // stored flag always matches GetRuleIsToggled.
                    rule.IsToggled = GetRuleIsToggled(rule);
                    // Toggled types must run even when the condition is false, because they apply
                    // both states. For example, ShowHideControl receives triggerResult false and
                    // hides its targets. CalculateTotal and PopulateListWithAssets also always
                    // run. Every other type runs only when the condition holds.
                    if (rule.BusinessRuleTypeId == (int)BusinessRuleType.CalculateTotal || rule.BusinessRuleTypeId == (int)BusinessRuleType.PopulateListWithAssets || rule.IsToggled || result)
                    {
                        try
                        {
                            // The condition result is passed on as triggerResult. Toggled handlers
                            // use it as the on/off value.
                            retval &= await FireBusinessRule(pageFieldId, rule, controlValue, result, isScaffolding);
                        }
                        catch (Exception ex)
                        {
                            // An exception from one rule is logged and swallowed, so the remaining
                            // rules still fire. It does not make retval false.
                            _logService.LogException(ex);
                        }
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// The listed types act on both outcomes of the run condition, so FireBusinessRules calls
        /// them whether or not the condition held. A new type that takes its state from
        /// triggerResult must be added here as well. Otherwise it would only ever run with
        /// triggerResult true and could never switch off.
        /// </summary>
        private bool GetRuleIsToggled(BusinessRuleView rule)
        {
            var toggledTypes = new List<int>
            {
                (int)BusinessRuleType.ShowHideControl,
                (int)BusinessRuleType.ShowHidePage,
                (int)BusinessRuleType.SetFieldMandatoryProperty,
                (int)BusinessRuleType.EnableDisableControl,
                (int)BusinessRuleType.ShowListItems,
                (int)BusinessRuleType.HideListItems,
                (int)BusinessRuleType.ValidateField,
                (int)BusinessRuleType.ValidateJobStatusByConditions,
                (int)BusinessRuleType.AddDeleteGridRow,
                (int)BusinessRuleType.ShowHideMapOverlays
            };
            return (toggledTypes.Contains(rule.BusinessRuleTypeId));
        }

        /// <summary>The fire business rule.</summary>
        /// <param name="sourcePageFieldId">The source page field id.</param>
        /// <param name="rule">The rule.</param>
        /// <param name="triggerResult">The trigger result.</param>
        /// <param name="isScaffolding">The is scaffolding.</param>
        /// <exception cref="InvalidFieldException">Throws the 'InvalidFieldException' if the source field specified by the rule is not valid.</exception>
        /// <exception cref="Exception">Throws the 'Exception' if the process did not succeed.</exception>
        /// <returns>The <see cref="bool"/>.</returns>
        private async Task<bool> FireBusinessRule(int sourcePageFieldId, BusinessRuleView rule, string controlValue, bool triggerResult, bool isScaffolding)
        {
            // Handlers whose result is not assigned below leave retval false, and so does a type
            // id with no case. FireBusinessRules ANDs this value into its own result, so those
            // types make the overall call return false.
            var retval = false;
            // The stored numeric type id is cast to the enum. An id with no matching case falls
            // through and does nothing.
            switch ((BusinessRuleType)rule.BusinessRuleTypeId)
            {
                case BusinessRuleType.AddGridRowsFromField:
                    retval = await FireAddGridRowsFromField(rule, controlValue);
                    break;
                case BusinessRuleType.AddGridRowFromLookup:
                    retval = await FireAddGridRowsFromLookup(rule, controlValue);
                    break;
                case BusinessRuleType.AddGridRowsFromAsset:
                    retval = await FireAddGridRowsFromAsset(rule, controlValue);
                    break;
                case BusinessRuleType.AddDeleteGridRow:
                    retval = await FireAddDeleteGridRow(rule, triggerResult, controlValue);
                    break;
                case BusinessRuleType.CalculateElapsedTime:
                    FireCalculateElapsedTime(rule);
                    break;

                case BusinessRuleType.CalculateTotal:
                    await FireCalculateTotal(rule, controlValue);
                    break;

                case BusinessRuleType.ChangePage:
                    FireChangePage(rule, isScaffolding);
                    break;
                case BusinessRuleType.CreateJob:
                    retval = await FireCreateJob(rule);
                    break;
                case BusinessRuleType.ClosePopup:
                    retval = await FireClosePopup(sourcePageFieldId);
                    break;
                case BusinessRuleType.Disable:
                    retval = FireEnableDisableControl(rule, false);
                    break;
                case BusinessRuleType.Enable:
                    retval = FireEnableDisableControl(rule, true);
                    break;
                case BusinessRuleType.EnableDisableControl:
                    retval = FireEnableDisableControl(rule, triggerResult);
                    break;
                case BusinessRuleType.FilteredLookup:
                    retval = await FireFilteredLookup(rule, controlValue);
                    break;
                case BusinessRuleType.GetFieldValue:
                    retval = await FireGetFieldValue(sourcePageFieldId, rule);
                    break;
                case BusinessRuleType.GetParentJobField:
                    retval = await FireGetParentJobField(sourcePageFieldId, rule);
                    break;
                case BusinessRuleType.Lookup:
                    retval = await FireLookup(rule, controlValue);
                    break;
                case BusinessRuleType.ReverseLookup:
                    retval = await FireReverseLookup(rule, controlValue);
                    break;
                case BusinessRuleType.SetFieldValueOnTrigger:
                    retval = await FireSetFieldValueOnTrigger(sourcePageFieldId, rule, controlValue, isScaffolding);
                    break;
                case BusinessRuleType.ShowHideControl:
                    retval = FireShowHideControl(rule, triggerResult);
                    break;
                case BusinessRuleType.ShowHidePage:
                    retval = FireShowHidePage(rule, triggerResult);
                    break;
                case BusinessRuleType.ShowMessage:
                    FireShowMessage(rule);
                    break;
                case BusinessRuleType.SetFieldMandatoryProperty:
                    retval = FireSetMandatoryProperty(rule, triggerResult);
                    break;
                case BusinessRuleType.SetParentJobStatus:
                    retval = await FireSetParentJobStatus(rule);
                    break;
                case BusinessRuleType.CountGridRows:
                    retval = FireCountGridRows(sourcePageFieldId, rule);
                    break;
                case BusinessRuleType.CalculateGridTotal:
                    retval = FireCalculateGridTotal(sourcePageFieldId, rule);
                    break;
                case BusinessRuleType.SetChildJobsStatus:
                    retval = await FireSetChildJobStatus(rule);
                    break;
                case BusinessRuleType.SubstringFieldValue:
                    await FireSubstringFieldValue(rule);
                    break;
                case BusinessRuleType.UpdatePageButton:
                    FireUpdatePageButton(rule);
                    break;
                case BusinessRuleType.ValidateField:
                    // The error message is published only when the condition failed. The condition
                    // itself is returned, so a failed validation makes FireBusinessRules return
                    // false.
                    FireValidateField(rule, controlValue, triggerResult);
                    retval = triggerResult;
                    break;
                case BusinessRuleType.ValidateCurrentPage:
                    FireValidateCurrentPage(rule, sourcePageFieldId, isScaffolding);
                    break;
                case BusinessRuleType.ValidateJobStatusByJobs:
                    retval = await FireValidateJobStatusByJobs(rule);
                    break;
                case BusinessRuleType.ValidateJobStatusByChildren:
                    retval = await FireValidateJobStatusByChildren(rule);
                    break;
                case BusinessRuleType.ValidateJobStatusByParent:
                    retval = await FireValidateJobStatusByParent(rule);
                    break;
                case BusinessRuleType.GetAssetAttribute:
                    await GetAssetAttributeFromMapControl(rule, sourcePageFieldId);
                    break;
                case BusinessRuleType.FindAssetNearestDefect:
                    await FireSelectAssetNearestDefectOnMap(rule, sourcePageFieldId);
                    break;
                case BusinessRuleType.GetAssetAttributeNearestDefect:
                    await FireGetAssetAttributeNearestDefectOnMap(rule, sourcePageFieldId);
                    break;
                case BusinessRuleType.AddMapDefect:
                    await AddDefectOnMapByCurrentLocation(rule);
                    break;
                case BusinessRuleType.ShowHideMapOverlays:
                    await ShowHideMapOverlays(rule, sourcePageFieldId, triggerResult);
                    break;
                case BusinessRuleType.GetAssetsNearAttribute:
                    retval = await FireGetAssetsNearAttribute(rule: rule, controlValue: controlValue);
                    break;
                case BusinessRuleType.GetAssetDataAttribute:
                    retval = await FireGetAssetDataAttribute(rule: rule, controlValue: controlValue);
                    break;
                case BusinessRuleType.AddAssetDataAttribute:
                    retval = await FireAddAssetDataAttribute(rule: rule, controlValue: controlValue);
                    break;
                case BusinessRuleType.ChangeAssetDataAttribute:
                    retval = await FireChangeAssetDataAttribute(rule: rule, controlValue: controlValue);
                    break;
                case BusinessRuleType.AddAssetData:
                    retval = await FireAddAssetData(rule: rule, controlValue: controlValue);
                    break;
                case BusinessRuleType.ChangeAssetData:
                    retval = await FireChangeAssetData(rule: rule, controlValue: controlValue);
                    break;
                case BusinessRuleType.MarkAssetData:
                    retval = await FireMarkAssetData(rule: rule, controlValue: controlValue);
                    break;
                case BusinessRuleType.What3Words:
                    retval = await FireWhat3WordsLocation(rule, controlValue);
                    break;
                case BusinessRuleType.GetDrivingDirections:
                    retval = await FireGetDrivingDirections(rule);
                    break;
                case BusinessRuleType.CloseJob:
                    retval = await FireCloseJob(rule);
                    break;
                case BusinessRuleType.GenerateUniqueId:
                    retval = await GenerateUniqueId(rule);
                    break;
                case BusinessRuleType.GetServiceTypePriority:
                    retval = await GetServiceTypePriority(rule);
                    break;
                case BusinessRuleType.GetDefectTypes:
                    retval = await GetDefectTypes(rule);
                    break;
                case BusinessRuleType.HideListItems:
                    retval = await FireHideListItems(rule);
                    break;
                case BusinessRuleType.ShowListItems:
                    retval = await FireShowListItems(rule);
                    break;
                case BusinessRuleType.PopulateGridFromDefectInspectionHistory:
                    await FirePopulateGridFromDefectInspectionHistory(rule);
                    break;
                case BusinessRuleType.GetConditionInspectionTypes:
                    await FireGetConditionInspectionTypes(rule);
                    break;
                case BusinessRuleType.StartSnailTrail:
                    await FireStartSnailTrail(rule);
                    break;
                case BusinessRuleType.StopSnailTrail:
                    await FireStopSnailTrail(rule);
                    break;
                case BusinessRuleType.PopulateGridFromConditionInspectionFactors:
                    await FirePopulateGridFromConditionInspectionFactors(rule);
                    break;
                case BusinessRuleType.PopulateGridFromConditionInspectionHistory:
                    await FirePopulateGridFromConditionInspectionHistory(rule);
                    break;
                case BusinessRuleType.PopulateGridFromListAndLookup:
                    await FirePopulateGridFromListAndLookup(rule);
                    break;
                case BusinessRuleType.PopulateGridFromContractActivities:
                    await FirePopulateGridFromContractActivities(rule);
                    break;
                case BusinessRuleType.RenderPrisaRaPage:
                    await FireRenderPrisaRaPage(sourcePageFieldId, rule);
                    break;
				case BusinessRuleType.SavePrisaRaPageData:
					await FireSavePrisaRaPageData(sourcePageFieldId, rule);
					break;
                case BusinessRuleType.ValidateDepthToInvert:
                    await FireDepthToInvertValidator(sourcePageFieldId, rule);
                    break;
                case BusinessRuleType.GetContractsByUserPermission:
                    await FireGetContractsByUserPermission(rule);
                    break;
                case BusinessRuleType.GetContractActivityLookups:
                    await FireGetItemsForSelectedActivity(sourcePageFieldId, rule);
                    break;
                case BusinessRuleType.GetServiceTypesByUserPermission:
                    await FireGetServiceTypesByUserPermission(rule);
                    break;
                case BusinessRuleType.UpdateNoDefect:
                    await FireUpdateNoDefect(rule);
                    break;
                case BusinessRuleType.ValidateJobStatusByConditions:
                    retval = FireValidateJobStatusByCondition(sourcePageFieldId, rule, triggerResult);
                    break;
                case BusinessRuleType.FocusField:
                    await FireFocusField(rule);
                    break;
                case BusinessRuleType.PopulateListWithAssets:
                    await FirePopulateListWithAssets(rule);
                    break;
            }

            return retval;
        }

        private async Task<bool> FirePopulateListWithAssets(BusinessRuleView rule)
        {
            // Times the whole rule. The method has no early return, so StopWatch is reached on
            // every path that does not throw.
            DebugHelper.StartWatch();
            var assetClassIdMacro = GetRuleParameter(rule, BusinessRuleParameterType.PopulateListWithAssets_AssetClassId);
            var componentIdsParam = GetRuleParameter(rule, BusinessRuleParameterType.PopulateListWithAssets_ComponentIds);
            var lookupDescription = GetRuleParameter(rule, BusinessRuleParameterType.PopulateListWithAssets_LookupDescription);
            // All three parameters are required. If any is empty, the targets are left exactly as
            // they were rather than updated.
            if (StringHelper.NotEmpty(assetClassIdMacro) && StringHelper.NotEmpty(componentIdsParam) && StringHelper.NotEmpty(lookupDescription))
            {
                var assetClassIdString =
                    await FieldHelper.ExpandMacro(assetClassIdMacro, JobData, "");
                var chosenAssetClassIdInt = StringHelper.ToInt(assetClassIdString);
                // retainPipes keeps the bar separators through expansion, so BarStringToIntList
                // can split the result into several component ids.
                var chosenComponentIdList = CommaListHelper
                    .BarStringToIntList(await FieldHelper.ExpandMacro(componentIdsParam, JobData, "", retainPipes: true));

                // The Description1 values of this lookup name the attribute fields whose values
                // make up each list entry, in lookup order.
                var attributeFieldNames =
                    await _staticDataService.GetLookupItems(lookupDescription);

                var newListItems = new List<ListPickerItem>();

                // If the class id is not positive, no component ids were given, or the attribute
                // lookup is empty, newListItems stays empty. The targets below still receive that
                // empty list.
                if (chosenAssetClassIdInt > 0 && chosenComponentIdList.Count > 0 && attributeFieldNames.Count > 0)
                {
                    var assetIds = await _gisDataService.GetAssetIdsByClassAndComponent(chosenAssetClassIdInt, chosenComponentIdList);
                    if (assetIds.Count > 0)
                    {
                        var attributeFieldLookup = await _prisaRaMetadataService.GetAssetClassAttributeFields(chosenAssetClassIdInt);
                        var assetAttributeList = await _prisaRaMetadataService.GetAssetAttributes(chosenAssetClassIdInt, assetIds);
                        // Shared by every asset in this run, so each lookup table that a
                        // lookup-typed field refers to is fetched from static data once rather
                        // than once per asset.
                        var lookupCache = new List<LookupCache>();
                        foreach (var attributes in assetAttributeList)
                        {
                            var description = await BuildAttributeDescription(attributeFieldNames, attributeFieldLookup, attributes.AttributesJson, lookupCache);
                            // Assets for which none of the named attributes has a value are left
                            // out of the list.
                            if (StringHelper.NotEmpty(description))
                            {
                                newListItems.Add(new ListPickerItem
                                {
                                    Description1 = description,
                                    Key = attributes.AssetId
                                });
                            }
                        }

                        // The order comes from ListPickerItem's own comparison.
                        newListItems.Sort();
                    }
                }

                // Runs whenever the three parameters are present, even when no assets matched, so
                // the targets then receive an empty list.
                foreach (var t in rule.TargetPageFieldIds)
                {
                    if (FieldHelper.GetControlByPageFieldId(t) is IListControl targetControlField)
                    {
                        await targetControlField.UpdateListItems(newListItems, false);
                    }
                }
            }
            DebugHelper.StopWatch("FirePopulateListWithAssets");
            return true;
        }

        /// <summary>
        /// Joins the values of the asset's attributes in the order of attributeFieldNames, using a
        /// field label to match each name, with " | " between values. For example, names Size and
        /// Material with stored values 150 and Clay give "150 | Clay". A name with no matching
        /// field, or no value, is skipped without leaving an empty separator.
        /// </summary>
        private async Task<string> BuildAttributeDescription(List<ListPickerItem> attributeFieldNames, List<AssetClassFieldView> attributeFieldLookup, string attributesJson, List<LookupCache> lookupCache)
        {
            var description = string.Empty;
            // The JSON is a list of field id and value pairs. A null result or an empty list gives
            // an empty description.
            var attributes = Newtonsoft.Json.JsonConvert.DeserializeObject<List<AssetAttributeDataJsonProperty>>(attributesJson);
            if (attributes?.Count > 0)
            {
                foreach (var fieldName in attributeFieldNames)
                {
                    AssetClassFieldView foundAttributeFieldInfo = null;
                    foreach (var f in attributeFieldLookup)
                    {
                        // The first field whose label matches by SameAs wins. Later fields with
                        // the same label are never used.
                        if (f.FieldLabel.SameAs(fieldName.Description1))
                        {
                            foundAttributeFieldInfo = f;
                            break;
                        }
                    }

                    AssetAttributeDataJsonProperty foundAttribute = null;
                    string value = string.Empty;
                    if (foundAttributeFieldInfo != null)
                    {
                        foreach (var a in attributes)
                        {
                            if (a.FieldId == foundAttributeFieldInfo.FieldId)
                            {
                                foundAttribute = a;
                                break;
                            }
                        }

                        if (foundAttribute != null)
                        {
                            // For field type id 3 the stored value is a key, so the text shown is
                            // looked up in the table named by LuTableName through the per-run
                            // cache. Other types use the stored value as it is.
                            if (foundAttributeFieldInfo.FieldTypeId == 3)
                            {
                                value = await GetLookupValueWithCache(foundAttributeFieldInfo.LuTableName, foundAttribute.FieldValue, lookupCache);
                            }
                            else
                            {
                                value = foundAttribute.FieldValue;
                            }
                        }

                        if (StringHelper.NotEmpty(value))
                        {
                            // A separator is added only between two non-empty values, so the
                            // description never starts or ends with one.
                            if (StringHelper.NotEmpty(description))
                            {
                                description += " | ";
                            }

                            description += value;
                        }
                    }
                }
            }

            return description;
        }

        /// <summary>
        /// Returns the Description1 of the first item whose key matches lookupKey by SameAs, or an
        /// empty string when none matches. A fetched list is appended to lookupCache under its
        /// description, so later calls for the same table in this run reuse it.
        /// </summary>
        private async Task<string> GetLookupValueWithCache(string lookupDescription, string lookupKey, List<LookupCache> lookupCache)
        {
            var lookupValue = string.Empty;
            List<ListPickerItem> lookups = null;
            foreach (var lc in lookupCache)
            {
                if (lc.Description.SameAs(lookupDescription))
                {
                    lookups = lc.Lookups;
                    break;
                }
            }

            if (lookups == null)
            {
                lookups = await _staticDataService.GetLookupItems(lookupDescription);
                lookupCache.Add(new LookupCache
                {
                    Description = lookupDescription,
                    Lookups = lookups
                });
            }

            if (lookups != null)
            {
                foreach (var l in lookups)
                {
                    if (l.Key.SameAs(lookupKey))
                    {
                        lookupValue = l.Description1;
                        break;
                    }
                }
            }
            return lookupValue;
        }

        private async Task<bool> FireFocusField(BusinessRuleView rule)
        {
            // Only the first target is scrolled to and focused. Further targets are ignored, and
            // with no targets nothing happens.
            if (rule.TargetPageFieldIds.Count > 0)
            {
                await FieldHelper.ScrollAndFocusControl(rule.TargetPageFieldIds[0]);
            }

            return true;
        }

        /// <summary>
        /// Validation applies only when the source control is a status picker whose current text is
        /// one of the bar-separated valid statuses. In that case the run condition decides. Any
        /// other status, or a source that is not a status picker, passes. A failure shows the
        /// configured message in a popup and returns false, which makes FireBusinessRules return
        /// false.
        /// </summary>
        private bool FireValidateJobStatusByCondition(int sourcePageFieldId, BusinessRuleView rule, bool triggerResult)
        {
            var ruleValid = true;
            var validCodes = CommaListHelper.BarStringToList(GetRuleParameter(rule,
                BusinessRuleParameterType.ValidateJobStatusByConditions_ValidJobStatuses));
            if (validCodes.Count > 0)
            {
                if (FieldHelper.GetControlByPageFieldId(sourcePageFieldId) is StatusPickerControl statusControl)
                {
                    if (validCodes.Contains(statusControl.Text))
                    {
                        ruleValid = triggerResult;
                    }

                    if (!ruleValid)
                    {
                        var message = GetRuleParameter(rule, BusinessRuleParameterType.ValidateJobStatusByConditions_Message);
                        _messagingService.Publish(new ShowMessagePopup { Message = message });
                    }
                }
            }
            return ruleValid;
        }

        private async Task<bool> FireHideListItems(BusinessRuleView rule)
        {
            var retval = false;
            var keysToRemove = GetRuleParameter(rule, BusinessRuleParameterType.HideListItems_KeysToHide);
            // Expanded with pipes kept, so the result can be split on '|' into the individual item
            // keys to hide.
            var hideItems = await FieldHelper.ExpandMacro(keysToRemove, JobData, "", retainPipes: true);
            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                var targetControlField = FieldHelper.GetControlByPageFieldId(targetPageFieldId);
                if (targetControlField != null)
                {
                    if (targetControlField is IListControl control)
                    {
                        // Returns true if at least one target is a list control, whether or not
                        // any of its items matched the keys.
                        await control.HideListItems(hideItems.ToStringList('|'));
                        retval = true;
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Same as FireHideListItems, but it reads the KeysToShow parameter and shows the listed
        /// keys on every list target.
        /// </summary>
        private async Task<bool> FireShowListItems(BusinessRuleView rule)
        {
            var retval = false;
            var keysToRemove = GetRuleParameter(rule, BusinessRuleParameterType.HideListItems_KeysToShow);
            var showItems = await FieldHelper.ExpandMacro(keysToRemove, JobData, "", retainPipes: true);
            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                var targetControlField = FieldHelper.GetControlByPageFieldId(targetPageFieldId);
                if (targetControlField != null)
                {
                    if (targetControlField is IListControl control)
                    {
                        control.ShowListItems(showItems.ToStringList('|'));
                        retval = true;
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Replaces the items of every target that is a list control. selectIfJustOne is passed to
        /// UpdateListItems unchanged. Returns true if at least one target was updated.
        /// </summary>
        private async Task<bool> SetTargetListItems(BusinessRuleView rule, List<ListPickerItem> listItems, bool selectIfJustOne = false)
        {
            var retval = false;
            // Update the items from the list.
            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                var targetControlField = FieldHelper.GetControlByPageFieldId(targetPageFieldId);
                if (targetControlField != null)
                {
                    if (targetControlField is IListControl control)
                    {
                        await control.UpdateListItems(listItems, selectIfJustOne);
                        retval = true;
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Writes the same value to every target and ANDs the results. It returns true only if
        /// every SetControlValue succeeded, and true when there are no targets.
        /// </summary>
        private async Task<bool> SetTargetPageFieldsValue(BusinessRuleView rule, string targetValue, bool preventCascadingBusinessRules = false)
        {
            var retval = true;
            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                retval &= await FieldHelper.SetControlValue(targetPageFieldId, targetValue, preventCascadingBusinessRules);
            }
            return retval;
        }

        /// <summary>
        /// Reads three integer ids from the controls named by the rule's parameters. Any id that
        /// fails to parse ends the rule with false before the metadata lookup. A named control that
        /// does not exist raises InvalidFieldException, which FireBusinessRules logs.
        /// </summary>
        private async Task<bool> GetServiceTypePriority(BusinessRuleView rule)
        {
            var assetClassIdFieldName = GetRuleParameter(rule, BusinessRuleParameterType.GetServiceTypePriority_AssetClassIdFieldName);
            var componentIdFieldName = GetRuleParameter(rule, BusinessRuleParameterType.GetServiceTypePriority_ComponentIdFieldName);
            var defectTypeFieldName = GetRuleParameter(rule, BusinessRuleParameterType.GetServiceTypePriority_DefectTypeIdFieldName);
            var assetClassId = 0;
            if (!int.TryParse(GetFieldControlValue(rule, assetClassIdFieldName), out assetClassId))
            {
                return false;
            }

            var componentId = 0;
            if (!int.TryParse(GetFieldControlValue(rule, componentIdFieldName), out componentId))
            {
                return false;
            }

            var defectType = 0;
            if (!int.TryParse(GetFieldControlValue(rule, defectTypeFieldName), out defectType))
            {
                return false;
            }

            var defect = await _prisaRaMetadataService.GetDefectType(assetClassId: assetClassId, componentId: componentId, defectTypeId: defectType);
            if (defect == null)
            {
                return false;
            }

            // The defect type's priority id is written as text to every target.
            return await SetTargetPageFieldsValue(rule, defect.ServiceTypePriorityId.ToString());
        }

        /// <summary>
        /// Fills the target lists with the defect types for the asset class and component read from
        /// the named controls. An id that does not parse returns false and leaves the lists
        /// unchanged.
        /// </summary>
        private async Task<bool> GetDefectTypes(BusinessRuleView rule)
        {
            var assetClassIdFieldName = GetRuleParameter(rule, BusinessRuleParameterType.GetDefectTypes_AssetClassIdField);
            var componentIdFieldName = GetRuleParameter(rule, BusinessRuleParameterType.GetDefectTypes_ComponentIdField);
            var assetClassId = 0;
            if (!int.TryParse(GetFieldControlValue(rule, assetClassIdFieldName), out assetClassId))
            {
                return false;
            }

            var componentId = 0;
            if (!int.TryParse(GetFieldControlValue(rule, componentIdFieldName), out componentId))
            {
                return false;
            }

            var defectTypes = await _prisaRaMetadataService.GetDefectTypes(assetClassId: assetClassId, componentId: componentId);
            var listItems = GetListPickerItems(defectTypes);
            return await SetTargetListItems(rule, listItems);
        }

        /// <summary>
        /// The key is the defect type id as text, so a selection stores the id and the description
        /// is only shown.
        /// </summary>
        private List<ListPickerItem> GetListPickerItems(List<DefectType> defectTypes)
        {
            return defectTypes.Select(dt => new ListPickerItem { Key = dt.DefectTypeId.ToString(), Description1 = dt.DefectTypeDescription }).ToList();
        }

        /// <summary>
        /// Works the same way as GetDefectTypes. In addition, the AutoPopulateListsWhenOnlyOneItem
        /// system setting, which defaults to false, is passed on as selectIfJustOne.
        /// </summary>
        private async Task<bool> FireGetConditionInspectionTypes(BusinessRuleView rule)
        {
            var assetClassIdFieldName = GetRuleParameter(rule, BusinessRuleParameterType.GetConditionInspectionTypes_AssetClassIdField);
            var componentIdFieldName = GetRuleParameter(rule, BusinessRuleParameterType.GetConditionInspectionTypes_ComponentIdField);
            var assetClassId = 0;
            if (!int.TryParse(GetFieldControlValue(rule, assetClassIdFieldName), out assetClassId))
            {
                return false;
            }

            var componentId = 0;
            if (!int.TryParse(GetFieldControlValue(rule, componentIdFieldName), out componentId))
            {
                return false;
            }

            var conditionInspectionTypes = await _prisaRaMetadataService.GetConditionInspectionTypes(assetClassId: assetClassId, componentId: componentId);
            var listItems = GetListPickerItems(conditionInspectionTypes);

            var autoPopulateWhenOneItem = await _staticDataService.GetSystemSettingBool("AutoPopulateListsWhenOnlyOneItem", false);
            return await SetTargetListItems(rule, listItems, autoPopulateWhenOneItem);
        }

        private List<ListPickerItem> GetListPickerItems(List<ConditionInspectionType> conditionInspectionTypes)
        {
            return conditionInspectionTypes.Select(cit => new ListPickerItem { Key = cit.InspectionTypeId.ToString(), Description1 = cit.InspectionType }).ToList();
        }

        /// <summary>
        /// A control name that cannot be found is treated as a configuration error and raised as
        /// InvalidFieldException rather than returning empty text.
        /// </summary>
        private string GetFieldControlValue(BusinessRuleView rule, string fieldName)
        {
            var field = FieldHelper.GetControlByFieldName(fieldName);
            if (field == null)
            {
                throw new InvalidFieldException(rule, fieldName, true);
            }

            return field.Text;
        }

        /// <summary>
        /// The targets receive the expanded prefix followed by the sequence name in literal braces.
        /// For example, prefix "JOB-" and sequence "Main" give "JOB-{Main}". No number is generated
        /// in this method.
        /// </summary>
        private async Task<bool> GenerateUniqueId(BusinessRuleView rule)
        {
            var uniqueIdPrefixOriginal = GetRuleParameter(rule, BusinessRuleParameterType.UniqueIdPrefix);
            var uniqueIdPrefix = await ExpandMacro(uniqueIdPrefixOriginal);
            var sequenceName = GetRuleParameter(rule, BusinessRuleParameterType.UniqueIdSequenceName);
            var targetValue = uniqueIdPrefix + "{" + sequenceName + "}";
            return await SetTargetPageFieldsValue(rule, targetValue);
        }

        private async Task<bool> FireValidateJobStatusByParent(BusinessRuleView rule)
        {
            // With no parent job id, or a parent id of zero, there is nothing to check, so the
            // rule passes.
            if (!_settingsService.ParentJobMasterId.HasValue || _settingsService.ParentJobMasterId.Value == 0)
            {
                return true;
            }

            // Valid parent statuses are given as one bar-separated parameter and split into a list
            // here.
            var validStatuses = GetRuleParameter(rule, BusinessRuleParameterType.ValidParentJobStatuses)
                .ToStringList('|');
            var parentStatusIsValid =
                await FieldHelper.ValidateParentJobStatus(
                    _settingsService.ParentJobMasterId.Value,
                    validStatuses);

            if (!parentStatusIsValid)
            {
                var message = GetRuleParameter(rule, BusinessRuleParameterType.ValidateJobStatusByParentMessage);
                _messagingService.Publish(new ShowMessagePopup() { Message = message });
            }

            return parentStatusIsValid;
        }

        /// <summary>
        /// An empty or unknown status code returns false without touching any jobs. Otherwise the
        /// status is handed to FieldHelper.SetChildJobStatus for the current job's JobMasterId, and
        /// its result is returned.
        /// </summary>
        private async Task<bool> FireSetChildJobStatus(BusinessRuleView rule)
        {
            var statusCode = GetRuleParameter(rule, BusinessRuleParameterType.ChildJobStatus);
            if (statusCode.IsEmpty())
            {
                return false;
            }

            var status = await _staticDataService.GetJobStatusTypeByCode(statusCode);
            if (status == null)
            {
                return false;
            }

            var result = await
                FieldHelper.SetChildJobStatus(JobData.JobMasterId, status);

            return result;
        }

        /// <summary>
        /// Unlike the parent and child checks, this list names the statuses that are not allowed.
        /// ValidateJobStatus decides using the current job's Id, and a failure shows the configured
        /// message.
        /// </summary>
        private async Task<bool> FireValidateJobStatusByJobs(BusinessRuleView rule)
        {
            var invalidStatuses = GetRuleParameter(rule, BusinessRuleParameterType.InvalidJobStatuses)
                .ToStringList('|');
            var statusIsValid = await FieldHelper.ValidateJobStatus(JobData.Id, invalidStatuses);

            if (!statusIsValid)
            {
                var message = GetRuleParameter(rule, BusinessRuleParameterType.ValidateJobStatusMessage);
                _messagingService.Publish(new ShowMessagePopup() { Message = message });
            }

            return statusIsValid;
        }

        /// <summary>
        /// Returns false when there is no parent id, the parent id is zero, or the status code is
        /// empty or unknown. Only when all of these are present is SetJobStatus's result returned.
        /// </summary>
        private async Task<bool> FireSetParentJobStatus(BusinessRuleView rule)
        {
            var retval = false;
            if (_settingsService.ParentJobMasterId.HasValue)
            {
                if (_settingsService.ParentJobMasterId.Value != 0)
                {
                    var statusCode = GetRuleParameter(rule, BusinessRuleParameterType.ParentJobStatus);
                    if (statusCode.IsEmpty())
                    {
                        return retval;
                    }

                    var status = await _staticDataService.GetJobStatusTypeByCode(statusCode);
                    if (status == null)
                    {
                        return retval;
                    }

                    retval = await
                        FieldHelper.SetJobStatus(_settingsService.ParentJobMasterId.Value, status);
                }
            }

            return retval;
        }

        /// <summary>
        /// Returns true even when WizardControl is null and nothing is closed.
        /// </summary>
        private async Task<bool> FireCloseJob(BusinessRuleView rule)
        {
            if (WizardControl != null)
            {
                var parameterValue = GetRuleParameter(rule, BusinessRuleParameterType.ValidatePage);
                // The parsed ValidatePage value is passed to ClosePage as its skipValidation
                // argument.
                var skipValidation = parameterValue.ToBool();
                await WizardControl.ClosePage(skipValidation);
            }

            return true;
        }

        /// <summary>
        /// Builds a driving-directions maps URL from the device's current location to the Latitude
        /// and Longitude sub-fields of the destination control, then opens it in a browser popup.
        /// Nothing happens when the destination control cannot be found or is empty. The rule
        /// always reports false.
        /// </summary>
        private async Task<bool> FireGetDrivingDirections(BusinessRuleView rule)
        {
            var retval = false;
            var destinationFieldName = GetRuleParameter(rule, BusinessRuleParameterType.DestinationFieldName);
            var destinationLocationControl = FieldHelper.GetControlByFieldName(destinationFieldName);
            if (destinationLocationControl != null)
            {
                var destinationLocationValue = destinationLocationControl.Text;
                if (destinationLocationValue.NotEmpty())
                {
                    var endLatitude = FieldHelper.GetSubField("Latitude", destinationLocationValue);
                    var endLongitude = FieldHelper.GetSubField("Longitude", destinationLocationValue);
                    var currentLocationValue = await FieldHelper.GetCurrentLocation();
                    var startLatitude = FieldHelper.GetSubField("Latitude", currentLocationValue);
                    var startLongitude = FieldHelper.GetSubField("Longitude", currentLocationValue);
                    var url =
                        "https://www.google.com/maps/dir/?api=1&origin=" + startLatitude + "," + startLongitude +
                        "&destination=" + endLatitude + "," + endLongitude + "&travelmode=driving&dir_action=navigate&layer=traffic";

                    await FieldHelper.ShowBrowserPopup(url, "DrivingDirections", true);
                }
            }
            return retval;
        }

        /// <summary>
        /// Validates the source control's parent page and then closes the page without further
        /// validation. The validation result is returned but does not stop the close.
        /// </summary>
        private async Task<bool> FireClosePopup(int sourcePageFieldId)
        {
            var retval = false;
            retval = await FieldHelper.GetControlByPageFieldId(sourcePageFieldId).ParentPage.Validate();
            await WizardControl.ClosePage(false);
            return retval;
        }

        private async Task<bool> FireValidateJobStatusByChildren(BusinessRuleView rule)
        {
            var statusIsValid = true;
            // Only parent jobs are checked. For any other job the rule passes.
            if (JobData.IsParent)
            {
                var validStatuses = GetRuleParameter(rule, BusinessRuleParameterType.ValidateChildStatuses)
                    .ToStringList('|');
                statusIsValid =
                    await FieldHelper.ValidateChildJobStatus(JobData.JobMasterId, validStatuses);
                if (!statusIsValid)
                {
                    var message = GetRuleParameter(rule, BusinessRuleParameterType.ValidateJobStatusByChildrenMessage);
                    _messagingService.Publish(new ShowMessagePopup() { Message = message });
                }
            }

            return statusIsValid;
        }

        /// <summary>
        /// Creates one job from the field-mapping lookup. When a repeater list field is named, it
        /// instead creates one job per visible item in that list. Any failure, including a repeater
        /// control that cannot be found, is logged, shown to the user as a popup with the exception
        /// message, and returns false.
        /// </summary>
        private async Task<bool> FireCreateJob(BusinessRuleView rule)
        {
            try
            {
                var lookupDescription = GetRuleParameter(rule, BusinessRuleParameterType.CreateJobLookupDescription);
                var jobTypeName = GetRuleParameter(rule, BusinessRuleParameterType.JobTypeName);
                var repeaterListFieldName = GetRuleParameter(rule,
                    BusinessRuleParameterType.CreateJobRepeaterListFieldName);

                if (jobTypeName.IsEmpty() || lookupDescription.IsEmpty())
                {
                    return false;
                }

                var jobType = await _staticDataService.GetJobTypeByName(jobTypeName, true);
                if (jobType == null)
                {
                    return false;
                }

                // New jobs start in the allocated default status of the job type's status tree.
                var jobStatusTypeTree = await _staticDataService.GetJobStatusTypeTree(jobType?.JobStatusTypeTreeId);
                var jobStatusType = jobStatusTypeTree.GetAllocatedDefault();

                var lookups = await _staticDataService.GetLookupItems(lookupDescription);
                if (repeaterListFieldName.NotEmpty())
                {
                    if (FieldHelper.GetControlByFieldName(repeaterListFieldName) is IListControl repeatedControl)
                    {
                        // The lookup row whose key is the repeater field name gives the
                        // destination field that receives each repeated value. If there is no such
                        // row, the name is null and no field is overridden.
                        var repeatedDestinationFieldName = lookups.Where((lookup) => lookup.Key == repeaterListFieldName)?.SingleOrDefault()?.Description1;

                        var repeatedDestinationValues = repeatedControl.GetVisibleListItemKeys();

                        // Jobs are created concurrently, one per visible item key. The rule
                        // succeeds only if every CreateJob returned true. An empty list gives
                        // true, because All over no elements is true.
                        return (await Task.WhenAll(repeatedDestinationValues.Select(repeatedDestinationValue => CreateJob(lookups, jobType, jobStatusType, repeatedDestinationFieldName, repeatedDestinationValue)))).All(task => task);
                    }
                    else
                    {
                        throw new InvalidFieldException(rule, repeaterListFieldName);
                    }
                }
                else
                {
                    return await CreateJob(lookups, jobType, jobStatusType);
                }
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
                var generalInfo = new ShowMessagePopup() { Message = ex.Message };
                _messagingService.Publish(generalInfo);
                return false;
            }
        }

        /// <summary>
        /// Each lookup row maps a source field (Key) to a destination field (Description1); either
        /// may carry a ".SubField" suffix. Values come from expanding the source field against
        /// JobData, with two exceptions. JobMasterId copies the current job's id, and the repeated
        /// destination field takes repeatedDestinationValue. The mapped fields are then matched to
        /// page fields of the new job type and stored as field, binary or grid data before the job
        /// is created.
        /// </summary>
        private async Task<bool> CreateJob(List<ListPickerItem> lookups, JobTypeView jobType, JobStatusTypeView jobStatusType, string repeatedDestinationFieldName = null, string repeatedDestinationValue = null)
        {
            var error = false;
            var message = new ShowMessagePopup { Message = "" };

            var newJobFields = new List<FieldAndBytes>();
            var newJobSubFields = new List<FieldAndBytes>();
            if (lookups.Count > 0)
            {
                foreach (var row in lookups)
                {
                    if (!row.Key.IsEmpty() && !row.Description1.IsEmpty())
                    {
                        // Only the part of the key before the first '.' is used as the source
                        // field name.
                        var fromField = row.Key.Split('.');
                        var fromFieldName = fromField[0];

                        var toField = row.Description1.Split('.');
                        var newFieldName = toField[0];
                        // A destination such as "Location.Latitude" targets the sub-field Latitude
                        // of the field Location. A plain name has no sub-field.
                        string newSubFieldName = toField.Length > 1 ? toField[1] : string.Empty;
                        var newField = new FieldAndBytes();
                        newField.Field.FieldName = newFieldName;
                        if (fromFieldName.SameAs("JobMasterId"))
                        {
                            // A child job can only point to a parent that already has an id, so a
                            // current job without one stops the whole mapping.
                            if (JobData.JobMasterId > 0)
                            {
                                newField.Field.FieldValue = JobData.JobMasterId.ToString();
                            }
                            else
                            {
                                error = true;
                                message.Message = "Cannot create child job as parent job not saved and synchronised";
                                // Leaves the mapping loop, so no further rows are processed. The
                                // error is published below and CreateJob returns false.
                                break;
                            }
                        }
                        else
                        {
                            if (newFieldName.SameAs(repeatedDestinationFieldName))
                            {
                                await FieldHelper.GetControlValueExpandMacro(fromFieldName, JobData, "");
                                // The repeated value replaces the field's value, and bytes and
                                // grid data are cleared, so every job in a repeater run differs
                                // only in this field.
                                newField.Field.FieldValue = repeatedDestinationValue;
                                newField.Bytes.FieldValueBytes = null;
                                newField.GridData = null;
                            }
                            else
                            {
                                var expandedFieldValue = await FieldHelper.GetControlValueExpandMacro(fromFieldName, JobData, "");
                                newField.Field.FieldValue = expandedFieldValue.Text;
                                newField.Bytes.FieldValueBytes = expandedFieldValue.Bytes;
                                newField.GridData = expandedFieldValue.GridData;
                            }
                        }

                        // Sub-field rows are collected per destination field and joined as
                        // name=value pairs with '|'. For example, destinations Location.Latitude
                        // and Location.Longitude, from a source holding 51.5 and -0.1, give the
                        // value "Latitude=51.5|Longitude=-0.1".
                        if (newSubFieldName.NotEmpty() && !newFieldName.SameAs(repeatedDestinationFieldName))
                        {
                            var fromSubFieldValue = FieldHelper.GetSubField(newSubFieldName, newField.Field.FieldValue);
                            var newSubValue = newSubFieldName + "=" + fromSubFieldValue;
                            var found = false;
                            foreach (var jsf in newJobSubFields)
                            {
                                if (jsf.Field.FieldName.SameAs(newFieldName))
                                {
                                    jsf.Field.FieldValue = jsf.Field.FieldValue + "|" + newSubValue;
                                    found = true;
                                    break;
                                }
                            }

                            if (!found)
                            {
                                newField.Field.FieldValue = newSubValue;
                                newJobSubFields.Add(newField);
                            }
                        }
                        else
                        {
                            newJobFields.Add(newField);
                        }
                    }
                }

                // Sub-field entries are added after the plain fields, so each one is matched to a
                // page field in the same way.
                newJobFields.AddRange(newJobSubFields);
            }

            if (error)
            {
                _messagingService.Publish(message);
                return false;
            }

            var job = new JobMasterView();
            foreach (var field in newJobFields)
            {
                // A mapping to ParentJobmasterId sets the new job's parent link rather than adding
                // a field value.
                if (field.Field.FieldName.SameAs("ParentJobmasterId"))
                {
                    job.ParentJobMasterId = field.Field.FieldValue.ToInt();
                    continue;
                }

                // The field name is searched across every page of every page collection of the job
                // type. The first match supplies the page field id, the system-field flag and the
                // grid columns. Fields with no matching page field are dropped.
                var pageField = jobType.PageCollections.SelectMany(pc => pc.Pages).SelectMany(page => page.PageFields).Where(pf => pf.FieldName.SameAs(field.Field.FieldName))
                    .Select(pf => new { pf.PageFieldId, pf.IsSystemField, pf.GridColumns }).FirstOrDefault();
                if (pageField != null)
                {
                    field.Field.PageFieldId = pageField.PageFieldId;
                    field.Bytes.PageFieldId = pageField.PageFieldId;
                    field.Field.IsSystemField = pageField.IsSystemField;
                    // Fields carrying grid data never go into FieldDetails. Their cells are copied
                    // only when the control with that name on the current page is a grid, and only
                    // for columns that exist in the new job type's grid. Each copied cell and
                    // binary is re-tagged with the new page field id.
                    if (field.GridData != null)
                    {
                        var groupedByColumnId = field.GridData.GridText.GroupBy(col => col.GridColumnId);
                        var isGridControl = (FieldHelper.GetControlByFieldName(field.Field.FieldName) is IGridField);
                        if (isGridControl)
                        {
                            foreach (var cellGroup in groupedByColumnId)
                            {
                                var gridColumn = pageField.GridColumns.Exists(col => col.GridColumnId == cellGroup.Key);
                                if (gridColumn)
                                {
                                    var cells = cellGroup.ToList();
                                    cells.ForEach(cell => { cell.PageFieldId = pageField.PageFieldId; });
                                    job.GridDetails.AddRange(cells);
                                    var bins = field.GridData.GridBinary.Where(bin => bin.GridColumnId == cellGroup.Key).ToList();
                                    bins.ForEach(binary => { binary.PageFieldId = pageField.PageFieldId; });
                                    job.GridBinaryData.AddRange(bins);
                                }
                            }
                        }
                    }
                    else
                    {
                        job.FieldDetails.Add(field.Field);
                        // Binary data is attached only when there are bytes, so empty byte arrays
                        // are not stored.
                        if (field.Bytes.FieldValueBytes != null && field.Bytes.FieldValueBytes.Length > 0)
                        {
                            job.FieldBinaryData.Add(field.Bytes);
                        }

                        if (pageField.IsSystemField)
                        {
                            // System fields are also passed to FieldHelper.SetSystemField with the
                            // job, alongside being added as field details.
                            FieldHelper.SetSystemField(ref job, field.Field);
                        }
                    }
                }
            }
            // Field and asset data are serialized into the job before it is handed to CreateJob.
            job.SerializeJobData();
            job.SerializeAssetData();
            var crewName = string.Empty;
            // CrewId may have been set through a mapped system field. The crew's name is looked up
            // so CreateJob receives both, and an unknown crew gives an empty name.
            if (job.CrewId != null)
            {
                var crew = await _staticDataService.GetCrew((int)job.CrewId);
                if (crew != null)
                {
                    crewName = crew.CrewName;
                }
            }

            return await FieldHelper.CreateJob(jobType, jobStatusType, job, job.CrewId, crewName);
        }

        /// <summary>
        /// Copies the named field of the parent job into the source control itself, not into the
        /// rule's targets. Always returns false.
        /// </summary>
        private async Task<bool> FireGetParentJobField(int sourcePageFieldId, BusinessRuleView rule)
        {
            var retval = false;

            var parentFieldName = GetRuleParameter(rule, BusinessRuleParameterType.ParentFieldName);
            var pfValue = await FieldHelper.GetParentJobField(parentFieldName);
            await FieldHelper.SetControlValue(sourcePageFieldId, pfValue);

            return retval;
        }

        /// <summary>
        /// Converts the Latitude and Longitude sub-fields of the control value into a What3Words
        /// address and writes it to a text target. Missing coordinates, or coordinates of "0", end
        /// the rule with false before the service is called. So do coordinates that do not parse
        /// with the invariant culture.
        /// </summary>
        private async Task<bool> FireWhat3WordsLocation(BusinessRuleView rule, string controlValue)
        {
            var latitude = FieldHelper.GetSubField("Latitude", controlValue);
            var longitude = FieldHelper.GetSubField("Longitude", controlValue);
            if ((latitude.IsEmpty() || latitude.SameAs("0")) || (longitude.IsEmpty() || longitude.SameAs("0")))
            {
                return false;
            }

            if (!double.TryParse(latitude, NumberStyles.Float, CultureInfo.InvariantCulture, out var locat) || !double.TryParse(longitude, NumberStyles.Float, CultureInfo.InvariantCulture, out var longit))
            {
                return false;
            }

            // The service is called with longitude first, then latitude.
            var result = await _w3wService.RefreshWhat3WordsDataAsync(longit, locat);

            // log what3words address to analytics
            var params2 = new Dictionary<string, string> { { "w3w", result.words } };
            // Each lookup is recorded as an analytics event carrying the returned words.
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("What3Words", params2);

            // Returns true as soon as the first text target receives a non-empty address, so later
            // targets are not updated. An empty address blanks each text target, and the rule
            // returns false.
            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                if (FieldHelper.GetControlByPageFieldId(targetPageFieldId) is ITextField targetControlField)
                {
                    if (result.words != null && result.words.NotEmpty())
                    {
                        targetControlField?.UpdateFieldValue(result.words);
                        return true;
                    }

                    targetControlField?.UpdateFieldValue(string.Empty);
                }
            }
            return false;
        }

        /// <summary>
        /// Adds one grid row per bar-separated value in the control value, with each value placed
        /// in the key column. For example, "A | B" adds rows "A" and "B", and "" adds none.
        /// </summary>
        private async Task<bool> FireAddGridRowsFromField(BusinessRuleView rule, string controlValue)
        {
            var retval = false;
            var gridKeyColumn = GetRuleParameter(rule, BusinessRuleParameterType.AGRF_GridKeyColumn);
            // With OnlyIfGridEmpty set, rows are added only when the grid has none.
            // DeleteBeforeLoad clears the grid first, so with both set the rows are always loaded.
            var onlyLoadIfGridEmpty = GetRuleParameter(rule, BusinessRuleParameterType.AGRF_OnlyIfGridEmpty).ToBool();
            var deleteBeforeLoad = GetRuleParameter(rule, BusinessRuleParameterType.AGRF_DeleteBeforeLoad).ToBool();
            if (gridKeyColumn.IsEmpty())
            {
                return false;
            }

            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                if (FieldHelper.GetControlByPageFieldId(targetPageFieldId) is ITextField targetControlField)
                {
                    if (targetControlField is IGridField grid)
                    {
                        if (deleteBeforeLoad)
                        {
                            await grid.ClearGrid();
                        }

                        if (!onlyLoadIfGridEmpty || grid.CountAllGridRows() <= 0)
                        {
                            var columnId = grid.GetGridPageFieldIdByFieldName(gridKeyColumn);
                            var col = grid.GetColumnByPageFieldId(columnId);
                            // Splitting and filtering mean "A||B " still yields only two rows, A
                            // and B.
                            var fieldValues = controlValue.Split('|').Select(str => str.Trim()).Where(str => str.NotEmpty()).ToList();
                            foreach (var str in fieldValues)
                            {
                                await grid.AddRowWithData(row =>
                                {
                                    foreach (var cell in row.CellData)
                                    {
                                        if (cell.GridColumnId == col.GridColumnId)
                                        {
                                            cell.FieldValue = str;
                                        }
                                    }
                                });
                            }
                        }
                    }
                }
            }

            // Returns false even when rows were added.
            return retval;
        }

        /// <summary>
        /// Fills each target grid from a lookup in which every item supplies one cell. Key names
        /// the column, and Description1 is a field or macro expanded against JobData. Consecutive
        /// items with the same SortOrder form one row. If the filter-code macro expands to
        /// non-empty text, it narrows the lookup. Returns true when any grid received lookup items.
        /// </summary>
        private async Task<bool> FireAddGridRowsFromLookup(BusinessRuleView rule, string controlValue)
        {
            var retval = false;

            var deleteBeforeLoad = GetRuleParameter(rule, BusinessRuleParameterType.AGRLDeleteBeforeLoad).ToBool();
            var onlyLoadIfGridEmpty = GetRuleParameter(rule, BusinessRuleParameterType.AGRLOnlyIfGridEmpty).ToBool();
            var filterCode = GetRuleParameter(rule, BusinessRuleParameterType.AGRLFilterCode);
            var filterCodeValue = await ExpandMacro(filterCode, controlValue);
            var lookupDescription = GetRuleParameter(rule, BusinessRuleParameterType.AGRLLookupDescription);

            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                if (FieldHelper.GetControlByPageFieldId(targetPageFieldId) is ITextField targetControlField)
                {
                    if (targetControlField is IGridField grid)
                    {
                        if (deleteBeforeLoad)
                        {
                            await grid.ClearGrid();
                        }

                        if (!onlyLoadIfGridEmpty || grid.CountAllGridRows() <= 0)
                        {
                            var lookups = filterCodeValue.IsEmpty() ?
                                await
                                    FieldHelper.GetLookupItems(lookupDescription) :
                                await FieldHelper.GetFilteredLookupItems(lookupDescription, filterCodeValue);

                            if (lookups.Count > 0)
                            {
                                retval = true;
                                // A row is flushed when SortOrder changes. For example, items with
                                // sort orders 1, 1, 2 produce one row of two cells and one row of
                                // one cell. Items with equal SortOrder must be adjacent in the
                                // lookup to land in the same row.
                                var rowSortOrder = -1;
                                var cellValues = new List<GridCellValue>();
                                foreach (var item in lookups)
                                {
                                    if (rowSortOrder != -1 && rowSortOrder != item.SortOrder)
                                    {
                                        await grid.AddRowWithDataFromList(cellValues);
                                        cellValues.Clear();
                                    }

                                    rowSortOrder = item.SortOrder;

                                    // Both the text and the bytes of the expanded value go into
                                    // the cell, so binary field values carry over as well.
                                    var newValue = await FieldHelper.GetControlValueExpandMacro(item.Description1, JobData, string.Empty);
                                    var cellValue = new GridCellValue
                                    {
                                        CellName = item.Key,
                                        // ReSharper disable once PossibleNullReferenceException
                                        CellValue = newValue.Text,
                                        CellBytes = newValue.Bytes
                                    };

                                    cellValues.Add(cellValue);
                                }

                                // Adds the last pending row, which the loop itself never flushes.
                                await grid.AddRowWithDataFromList(cellValues);
                            }
                        }
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Adds one grid row per child node of the asset tree node named by the control value. The
        /// lookup maps attribute names (Key) to grid column field names (Description1). Attributes
        /// with no mapping are skipped, but the row is still added. Returns true once the lookup
        /// had items, even if the node has no children.
        /// </summary>
        private async Task<bool> FireAddGridRowsFromAsset(BusinessRuleView rule, string controlValue)
        {
            var retval = false;
            var lookupDescription = GetRuleParameter(rule, BusinessRuleParameterType.AGRALookupDescription);
            var filterCode = GetRuleParameter(rule, BusinessRuleParameterType.AGRAFilterCode);
            // Expanded with null job data, unlike the lookup variant, which expands against
            // JobData and the control value.
            var filterCodeValue = await FieldHelper.ExpandMacro(filterCode, null, "");
            var onlyLoadIfGridEmpty = GetRuleParameter(rule, BusinessRuleParameterType.AGRAOnlyIfGridEmpty).ToBool();
            var deleteBeforeLoad = GetRuleParameter(rule, BusinessRuleParameterType.AGRADeleteBeforeLoad).ToBool();

            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                if (FieldHelper.GetControlByPageFieldId(targetPageFieldId) is ITextField targetControlField)
                {
                    if (targetControlField is IGridField grid)
                    {
                        if (deleteBeforeLoad)
                        {
                            await grid.ClearGrid();
                        }

                        if (!onlyLoadIfGridEmpty || grid.CountAllGridRows() <= 0)
                        {
                            var items = filterCodeValue.IsEmpty()
                                ? await FieldHelper.GetLookupItems(lookupDescription)
                                : await FieldHelper.GetFilteredLookupItems(lookupDescription, filterCodeValue);
                            if (items.Count > 0)
                            {
                                var assets = await _staticDataService.GetSubTreeNodes(controlValue);
                                foreach (var asset in assets)
                                {
                                    // The attributes are fetched before AddRowWithData because its
                                    // row callback is not async and cannot await.
                                    var attributes = await _staticDataService.GetTreeNodeAttributes(asset.ExternalId);
                                    await grid.AddRowWithData(row =>
                                    {
                                        foreach (var attribute in attributes)
                                        {
                                            var key = attribute.Name;
                                            var fieldName = string.Empty;
                                            foreach (var item in items)
                                            {
                                                if (item.Key.SameAs(key))
                                                {
                                                    fieldName = item.Description1;
                                                    break;
                                                }
                                            }

                                            if (fieldName.NotEmpty())
                                            {
                                                var columnId = grid.GetGridPageFieldIdByFieldName(fieldName);
                                                var col = grid.GetColumnByPageFieldId(columnId);
                                                foreach (var cell in row.CellData)
                                                {
                                                    if (cell.GridColumnId == col.GridColumnId)
                                                    {
                                                        cell.FieldValue = attribute.Value;
                                                    }
                                                }
                                            }
                                        }
                                    });
                                }

                                retval = true;
                            }
                        }
                    }
                }
            }

            return retval;
        }
        /// <summary>
        /// Adds or removes one grid row keyed by the expanded KeyValue. Returns false only when the
        /// key column or key value parameter is empty; every other path returns true.
        /// </summary>
        private async Task<bool> FireAddDeleteGridRow(BusinessRuleView rule, bool triggerResult,
            string controlValue)
        {
            var gridKeyColumn = GetRuleParameter(rule, BusinessRuleParameterType.ADR_GridKeyColumn);
            var keyValueParam = GetRuleParameter(rule, BusinessRuleParameterType.ADR_KeyValue);
            var gridContentColumn = GetRuleParameter(rule, BusinessRuleParameterType.ADR_GridContentColumn);
            var contentValueParam = GetRuleParameter(rule, BusinessRuleParameterType.ADR_ContentValue);
            if (gridKeyColumn.IsEmpty() || keyValueParam.IsEmpty())
            {
                return false;
            }

            var keyValue = await FieldHelper.GetControlValueExpandMacro(keyValueParam, JobData, string.Empty);
            var contentValue = new FieldValue();
            if (contentValueParam.NotEmpty())
            {
                contentValue = await FieldHelper.GetControlValueExpandMacro(contentValueParam, JobData, string.Empty);
            }
            var shouldAdd = false;
            // Without a run condition, the triggering control acts as a switch: a value read as
            // true adds the row, and anything else deletes it. With a condition, the condition
            // result decides.
            if (rule.RunCondition == null)
            {
                shouldAdd = StringHelper.ToBool(controlValue);
            }
            else
            {
                shouldAdd = triggerResult;
            }

            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                if (FieldHelper.GetControlByPageFieldId(targetPageFieldId) is ITextField targetControlField)
                {
                    if (targetControlField is IGridField grid)
                    {
                        var columnId = grid.GetGridPageFieldIdByFieldName(gridKeyColumn);
                        var col = grid.GetColumnByPageFieldId(columnId);
                        // Grids that have no column with the key field name are skipped.
                        if (col != null)
                        {
                            // When a content column is named, the expanded ContentValue goes into
                            // that column of the same new row, next to the key.
                            GridColumnInfo optionalAddColumn = null;
                            if (gridContentColumn.NotEmpty())
                            {
                                var optionalAddColumnId = grid.GetGridPageFieldIdByFieldName(gridContentColumn);
                                optionalAddColumn = grid.GetColumnByPageFieldId(optionalAddColumnId);
                            }

                            if (shouldAdd)
                            {
                                // The rule fires again each time the job opens, so a key that is
                                // already in the grid is not added twice.
                                if (grid.GetAllRows().Any(row => row.CellData.Any(cell => cell.GridColumnId == col.GridColumnId && cell.FieldValue == keyValue.Text)))
                                {
                                    continue;
                                }
                                await grid.AddRowWithData(row =>
                                {
                                    foreach (var cell in row.CellData)
                                    {
                                        if (optionalAddColumn != null && cell.GridColumnId == optionalAddColumn.GridColumnId)
                                        {
                                            cell.FieldValue = contentValue.Text;
                                            cell.FieldValueBytes = contentValue.Bytes;
                                        }
                                        else if (cell.GridColumnId == col.GridColumnId)
                                        {
                                            cell.FieldValue = keyValue.Text;
                                            cell.FieldValueBytes = keyValue.Bytes;
                                        }
                                    }
                                });
                            }
                            else
                            {
                                // find the row which contain the key value.
                                var rows = grid.GetAllRows();
                                foreach (var candidateRow in rows)
                                {
                                    foreach (var cell in candidateRow.CellData)
                                    {
                                        if (cell.GridColumnId == col.GridColumnId && cell.FieldValue == keyValue.Text)
                                        {
                                            await grid.DeleteRow(candidateRow.RowNumber);
                                            // Deletes only the first matching row and returns at
                                            // once, so later rows and later targets are not
                                            // examined.
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the value of the named field, optionally one sub-field, through macro expansion
        /// and writes it into the source control rather than the targets.
        /// </summary>
        private async Task<bool> FireGetFieldValue(int sourcePageFieldId, BusinessRuleView rule)
        {
            var getValueKeyFieldName = GetRuleParameter(rule, BusinessRuleParameterType.GetValueKeyFieldName);
            if (getValueKeyFieldName.IsEmpty())
            {
                return false;
            }

            var getValueSubFieldName = GetRuleParameter(rule, BusinessRuleParameterType.GetValueSubFieldName);
            var expandedFieldValue = await
                FieldHelper.GetControlValueExpandMacro(getValueKeyFieldName, JobData, getValueSubFieldName);
            if (expandedFieldValue != null)
            {
                await FieldHelper.SetControlValue(sourcePageFieldId, expandedFieldValue.Text);
            }

            // Returns true even when nothing was written.
            return true;
        }

        /// <summary>
        /// Overlay names are bar-separated. triggerResult is passed as the visibility, which is why
        /// this type is listed as toggled.
        /// </summary>
        private async Task ShowHideMapOverlays(BusinessRuleView rule, int sourcePageFieldId, bool triggerResult)
        {
            // ReSharper disable once PossibleNullReferenceException
            var overlaysParam = GetRuleParameter(rule, BusinessRuleParameterType.OverlayNames);
            var overlayNames = CommaListHelper.BarStringToList(overlaysParam);

            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                if (FieldHelper.GetControlByPageFieldId(targetPageFieldId) is IMapControl targetControlField)
                {
                    await targetControlField.ShowHideMapOverlays(overlayNames, triggerResult);
                }
            }
        }

        /// <summary>
        /// Adds a defect on each target map control. FireBusinessRule ignores any outcome here, so
        /// the rule reports false.
        /// </summary>
        private async Task AddDefectOnMapByCurrentLocation(BusinessRuleView rule)
        {
            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                if (FieldHelper.GetControlByPageFieldId(targetPageFieldId) is IMapControl targetControlField)
                {
                    await targetControlField.AddMapDefect();
                }
            }
        }

        /// <summary>
        /// Falls back to a search distance of 10 when no number is given.
        /// </summary>
        private async Task FireSelectAssetNearestDefectOnMap(BusinessRuleView rule, int sourcePageFieldId)
        {
            var layerNameParam = GetRuleParameter(rule, BusinessRuleParameterType.LayerName);
            var distanceParam = GetRuleParameter(rule, BusinessRuleParameterType.Distance);

            if (FieldHelper.GetControlByPageFieldId(sourcePageFieldId) is IMapControl sourceControlField)
            {
                var distance = 10.0;
                // The distance is parsed with the invariant culture first and then with the
                // current culture, so both "12.5" and a value in the local number format are
                // accepted.
                if (double.TryParse(distanceParam, NumberStyles.Float, CultureInfo.InvariantCulture, out var givenDistance) || double.TryParse(distanceParam, out givenDistance))
                {
                    distance = givenDistance;
                }
                await sourceControlField.GetAssetNearestDefectAsync(layerNameParam, distance);
            }
        }

        private async Task FireGetAssetAttributeNearestDefectOnMap(BusinessRuleView rule, int sourcePageFieldId)
        {
            var layerName = GetRuleParameter(rule, BusinessRuleParameterType.AttributeNearestDefect_LayerName);
            var distance = GetRuleParameter(rule, BusinessRuleParameterType.AttributeNearestDefect_Distance);
            var attributeKey = GetRuleParameter(rule, BusinessRuleParameterType.AttributeNearestDefect_AttributeKey);

            if (FieldHelper.GetControlByPageFieldId(sourcePageFieldId) is IMapControl sourceControlField)
            {
                var targetDistance = distance.ToDouble();
                var attributeValue = await sourceControlField.GetAssetAttributeNearestDefectAsync(layerName, targetDistance, attributeKey);

                foreach (var targetPageFieldId in rule.TargetPageFieldIds)
                {
                    if (FieldHelper.GetControlByPageFieldId(targetPageFieldId) is ITextField targetControlField)
                    {
                        await targetControlField.UpdateFieldValue(attributeValue);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the attribute named by AttributeName from the source map control and writes it to
        /// every text target. Nothing happens when the source is not a map control.
        /// </summary>
        private async Task GetAssetAttributeFromMapControl(BusinessRuleView rule, int sourcePageFieldId)
        {
            var getValueKeyFieldName = GetRuleParameter(rule, BusinessRuleParameterType.AttributeName);

            if (FieldHelper.GetControlByPageFieldId(sourcePageFieldId) is IMapControl sourceControlField)
            {
                var attributeValue = await sourceControlField.GetAssetAttributeValue(getValueKeyFieldName);
                foreach (var targetPageFieldId in rule.TargetPageFieldIds)
                {
                    if (FieldHelper.GetControlByPageFieldId(targetPageFieldId) is ITextField targetControlField)
                    {
                        await targetControlField.UpdateFieldValue(attributeValue);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the assets whose integer attribute named attributeKey lies within attributeValue
        /// plus or minus range, with both ends inclusive. For example, value 100 and range 5 keep
        /// values 95 to 105. Names are matched with ordinal, case-sensitive Equals, and attribute
        /// values that are not integers are ignored.
        /// </summary>
        private async Task<List<TreeNodeView>> FilterAssetsByAttribute(List<TreeNodeView> assets, string attributeKey, int attributeValue, int range)
        {
            var retval = new List<TreeNodeView>();
            var lowMark = attributeValue - range;
            var highMark = attributeValue + range;
            foreach (var asset in assets)
            {
                var attributes = await _staticDataService.GetTreeNodeAttributes(asset.ExternalId);
                foreach (var attribute in attributes)
                {
                    if (attributeKey.Equals(attribute.Name))
                    {
                        var value = 0;
                        if (int.TryParse(attribute.Value, out value))
                        {
                            if (value >= lowMark && value <= highMark)
                            {
                                retval.Add(asset);
                            }
                        }
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// The key is the external id as text, so selecting an entry stores that id.
        /// </summary>
        private List<ListPickerItem> GetAssetPickerList(List<TreeNodeView> filteredAssets)
        {
            var retval = new List<ListPickerItem>();
            foreach (var item in filteredAssets)
            {
                retval.Add(new ListPickerItem { Key = Convert.ToString(item.ExternalId), Description1 = item.Description });
            }

            return retval;
        }

        /// <summary>
        /// Expands all four parameters against the control value. An attribute value or range that
        /// is not an integer ends the rule with false. The candidates are the children of the
        /// expanded root node, filtered by FilterAssetsByAttribute, and they replace the items of
        /// each list target.
        /// </summary>
        private async Task<bool> FireGetAssetsNearAttribute(BusinessRuleView rule, string controlValue)
        {
            var retval = false;
            var externalTreeNodeParam = GetRuleParameter(rule, BusinessRuleParameterType.GetAssetsNearAttributeExternalRootId);
            var attributeKeyMacro = GetRuleParameter(rule, BusinessRuleParameterType.GetAssetsNearAttributeAttributeKey);
            var attributeValueMacro = GetRuleParameter(rule, BusinessRuleParameterType.GetAssetsNearAttributeAttributeValue);
            var rangeMacro = GetRuleParameter(rule, BusinessRuleParameterType.GetAssetsNearAttributeRange);
            var externalAssetId = await ExpandMacro(externalTreeNodeParam, controlValue);
            var attributeKey = await ExpandMacro(attributeKeyMacro, controlValue);
            var rawAttributeValue = await ExpandMacro(attributeValueMacro, controlValue);
            var rawRange = await ExpandMacro(rangeMacro, controlValue);
            if (!int.TryParse(rawAttributeValue, out var attributeValue))
            {
                return false;
            }

            if (!int.TryParse(rawRange, out var range))
            {
                return false;
            }
            var assetsOfSameClass = await _staticDataService.GetSubTreeNodes(externalAssetId);
            var filteredAssets = await FilterAssetsByAttribute(assetsOfSameClass, attributeKey, attributeValue, range);
            var pikerItems = GetAssetPickerList(filteredAssets);

            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                if (FieldHelper.GetControlByPageFieldId(targetPageFieldId) is ITextField targetControlField)
                {
                    if (targetControlField is IListControl targetListControl)
                    {
                        await targetListControl.UpdateListItems(pikerItems, false);
                        retval = true;
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Writes the attribute value to all targets, or null when the node or attribute is not
        /// found, and returns the combined result of the writes.
        /// </summary>
        private async Task<bool> FireGetAssetDataAttribute(BusinessRuleView rule, string controlValue)
        {
            var externalTreeNodeParam = GetRuleParameter(rule, BusinessRuleParameterType.GetAssetDataAttributeAssetExternalId);
            var attributeKeyMacro = GetRuleParameter(rule, BusinessRuleParameterType.GetAssetDataAttributeAttributeKey);
            var externalAssetId = await ExpandMacro(externalTreeNodeParam, controlValue);
            var attributeKey = await ExpandMacro(attributeKeyMacro, controlValue);
            var attributeData = await _staticDataService.GetTreeNodeAttribute(externalAssetId, attributeKey);
            var attribute = attributeData?.Value;
            var retval = await SetTargetPageFieldsValue(rule, attribute);
            return retval;
        }

        /// <summary>
        /// Expands the node id, key and value against the control value, adds the attribute, and
        /// returns the static data service's result.
        /// </summary>
        private async Task<bool> FireAddAssetDataAttribute(BusinessRuleView rule, string controlValue)
        {
            var externalTreeNodeParam = GetRuleParameter(rule, BusinessRuleParameterType.AddAssetDataAttributeAssetExternalId);
            var attributeKeyMacro = GetRuleParameter(rule, BusinessRuleParameterType.AddAssetDataAttributeAttributeKey);
            var attributeValueParam = GetRuleParameter(rule, BusinessRuleParameterType.AddAssetDataAttributeAttributeValue);

            var externalAssetId = await ExpandMacro(externalTreeNodeParam, controlValue);
            var attributeKey = await ExpandMacro(attributeKeyMacro, controlValue);
            var attributeValue = await ExpandMacro(attributeValueParam, controlValue);
            var retval = await _staticDataService.AddTreeNodeAttribute(externalAssetId, attributeKey, attributeValue);
            return retval;
        }

        /// <summary>
        /// With a lookup description, every lookup item updates one attribute: Key is the
        /// attribute, and Description1 is expanded as its value. In that case the rule returns
        /// false. Otherwise a single expanded key and value pair is updated and its result
        /// returned.
        /// </summary>
        private async Task<bool> FireChangeAssetDataAttribute(BusinessRuleView rule, string controlValue)
        {
            var retval = false;
            var externalTreeNodeParam = GetRuleParameter(rule, BusinessRuleParameterType.ChangeAssetDataAttributeAssetExternalId);
            var attributeKeyMacro = GetRuleParameter(rule, BusinessRuleParameterType.ChangeAssetDataAttributeAttributeKey);
            var attributeValueParam = GetRuleParameter(rule, BusinessRuleParameterType.ChangeAssetDataAttributeAttributeValue);
            var lookupDescription = GetRuleParameter(rule, BusinessRuleParameterType.ChangeAssetDataAttributeLookupDescription);
            var externalAssetId = await ExpandMacro(externalTreeNodeParam, controlValue);

            if (lookupDescription.NotEmpty())
            {
                // For fields that are 'Map Trees'
                var lookups = await FieldHelper.GetLookupItems(lookupDescription);
                if (lookups.Count > 0)
                {
                    foreach (var lookup in lookups)
                    {
                        var attributeKey = lookup.Key;
                        var parameterValue = lookup.Description1;
                        var attributeValue = await ExpandMacro(parameterValue, controlValue);
                        await _staticDataService.UpdateTreeNodeAttribute(
                            externalAssetId, attributeKey, attributeValue);
                    }
                }
            }
            else
            {
                var attributeKey = await ExpandMacro(attributeKeyMacro, controlValue);
                var attributeValue = await ExpandMacro(attributeValueParam, controlValue);
                retval = await _staticDataService.UpdateTreeNodeAttribute(
                        externalAssetId, attributeKey, attributeValue);
            }

            return retval;
        }

        /// <summary>
        /// Creates the tree node first. If a lookup is named, it then adds one attribute per lookup
        /// item, even if node creation reported false. The return value reflects only the node
        /// creation.
        /// </summary>
        private async Task<bool> FireAddAssetData(BusinessRuleView rule, string controlValue)
        {
            var assetExternalIdParentParam = GetRuleParameter(rule, BusinessRuleParameterType.AddAssetDataAssetParentExternalId);
            var assetExternalIdParam = GetRuleParameter(rule, BusinessRuleParameterType.AddAssetDataAssetExternalId);
            var assetDescriptionParam = GetRuleParameter(rule, BusinessRuleParameterType.AddAssetDataAssetDescription);
            var lookupDescription = GetRuleParameter(rule, BusinessRuleParameterType.AddDataAssetLookupDescription);
            var assetParentExternalId = await ExpandMacro(assetExternalIdParentParam, controlValue);
            var externalAssetId = await ExpandMacro(assetExternalIdParam, controlValue);
            var assetDescription = await ExpandMacro(assetDescriptionParam, controlValue);
            var retval = await _staticDataService.AddTreeNode(assetParentExternalId, externalAssetId, assetDescription);
            if (lookupDescription.NotEmpty())
            {
                var lookups = await FieldHelper.GetLookupItems(lookupDescription);
                if (lookups.Count > 0)
                {
                    foreach (var lookup in lookups)
                    {
                        var attributeKey = lookup.Key;
                        var parameterValue = lookup.Description1;
                        var attributeValue = await ExpandMacro(parameterValue, controlValue);
                        await _staticDataService.AddTreeNodeAttribute(
                            externalAssetId, attributeKey, attributeValue);
                    }
                }
            }

            return retval;
        }

        private async Task<bool> FireChangeAssetData(BusinessRuleView rule, string controlValue)
        {
            var assetExternalIdFieldName = GetRuleParameter(rule, BusinessRuleParameterType.ChangeAssetDataAssetExternalId);
            var assetDescriptionParam = GetRuleParameter(rule, BusinessRuleParameterType.ChangeAssetDataAssetDescription);
            var externalAssetId = await ExpandMacro(assetExternalIdFieldName, controlValue);
            var assetDescription = await ExpandMacro(assetDescriptionParam, controlValue);

            var retval = await _staticDataService.UpdateTreeNode(externalAssetId, assetDescription);

            // Other parts of the app hear about the new description through
            // ChangeTreeNodeDataMessage only when the update succeeded.
            if (retval)
            {
                var changeTreeNodeDataMessage = new ChangeTreeNodeDataMessage
                {
                    ExternalId = externalAssetId,
                    Description = assetDescription
                };

                _messagingService.Publish(changeTreeNodeDataMessage);
            }

            return retval;
        }

        private async Task<bool> FireMarkAssetData(BusinessRuleView rule, string controlValue)
        {
            var assetExternalIdFieldName = GetRuleParameter(rule, BusinessRuleParameterType.MarkAssetDataAssetExternalId);
            var assetColorCodeParam = GetRuleParameter(rule, BusinessRuleParameterType.MarkAssetDataAssetColorCode);
            var externalAssetId = await ExpandMacro(assetExternalIdFieldName, controlValue);
            var assetColor = await ExpandMacro(assetColorCodeParam, controlValue);

            // The expanded colour code is passed to MarkTreeNode unchanged.
            var retval = await _staticDataService.MarkTreeNode(externalAssetId, assetColor);

            return retval;
        }

        /// <summary>
        /// Fills the target grids with the asset's defect inspection history, one row per record,
        /// with columns chosen by the mapping lookup. Each record's media are added as
        /// media1.description, media1.data, media2.description and so on, so the mapping can place
        /// them in columns. When the asset id or class id is invalid, the grids are cleared and
        /// left empty, and the error is raised afterwards.
        /// </summary>
        private async Task FirePopulateGridFromDefectInspectionHistory(BusinessRuleView rule)
        {
            try
            {
                var assetIdFieldParam = GetRuleParameter(rule, BusinessRuleParameterType.AssetIdField);
                var assetClassIdFieldParam = GetRuleParameter(rule, BusinessRuleParameterType.AssetClassIdField);
                var defectInspectionHistoryMappingParam = GetRuleParameter(rule, BusinessRuleParameterType.InspectionHistoryMappingLookup);

                var assetIdField = FieldHelper.GetControlByFieldName(assetIdFieldParam);
                var assetClassIdField = FieldHelper.GetControlByFieldName(assetClassIdFieldParam);
                var defectInspectionHistoryMapping = await _staticDataService.GetLookupItems(defectInspectionHistoryMappingParam);

                var assetId = assetIdField.Text;
                var assetClassIdValid = int.TryParse(assetClassIdField.Text, out var assetClassId);

                List<Dictionary<string, FieldValue>> models = null;
                if (assetId.IsEmpty() == false && assetClassIdValid)
                {
                    var defectInspectionHistory = await _prisaRaMetadataService.GetDefectInspectionHistory(assetId, assetClassId);
                    models = ReflectionHelperService.ConvertToKeyFieldValueList(defectInspectionHistory, true);

                    // Media for every record that has a works request number are fetched in one
                    // call and grouped by that number.
                    var worksRequestNumbers = defectInspectionHistory.Where(d => d.WorksRequestNumber != null).Select(d => d.WorksRequestNumber).ToList();
                    var allMedia = await _prisaRaMetadataService.GetDefectInspectionHistoryMedia(worksRequestNumbers);
                    var mediaLookup = allMedia.ToLookup(m => m.WorksRequestNumber);

                    for (var i = 0; i < defectInspectionHistory.Count; i++)
                    {
                        var inspectionInfo = defectInspectionHistory[i];
                        // Relies on models[i] belonging to defectInspectionHistory[i], so both
                        // lists must keep the same order.
                        var model = models[i];

                        if (mediaLookup.Contains(inspectionInfo.WorksRequestNumber))
                        {
                            var mediaList = mediaLookup[inspectionInfo.WorksRequestNumber].ToList();

                            for (var mediaIndex = 0; mediaIndex < mediaList.Count; mediaIndex++)
                            {
                                var media = mediaList[mediaIndex];
                                // Media are numbered from 1 in the order the lookup returns them.
                                // For example, a record's second media item fills
                                // media2.description and media2.data.
                                model[$"media{mediaIndex + 1}.description"] = new FieldValue
                                {
                                    Text = media.MediaDescription
                                };
                                model[$"media{mediaIndex + 1}.data"] = new FieldValue
                                {
                                    Bytes = media.Data
                                };
                            }
                        }
                    }
                }

                foreach (var targetControlField in rule.TargetPageFieldIds.Select(targetPageFieldId => FieldHelper.GetControlByPageFieldId(targetPageFieldId)).ToList())
                {
                    if (targetControlField is GridControl grid)
                    {
                        await PopulateGridFromModels(grid, defectInspectionHistoryMapping, models);
                    }
                }

                // Checked only after the targets were cleared, so an invalid asset leaves empty
                // grids behind. The exception then reaches FireBusinessRules, which logs it.
                if (string.IsNullOrEmpty(assetId))
                {
                    throw new Exception("AssetId within field '" + assetIdFieldParam + "' cannot be blank");
                }

                if (!assetClassIdValid)
                {
                    throw new Exception("AssetClassId within field '" + assetClassIdFieldParam + "' with value of '" + assetClassIdField?.Text + "' is not a numeric integer");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private async Task FireStartSnailTrail(BusinessRuleView rule)
        {
            var mapFieldName = GetRuleParameter(rule, BusinessRuleParameterType.StartSnailTrail_SnailTrailMapField);
            var trailTypeParam = GetRuleParameter(rule, BusinessRuleParameterType.StartSnailTrail_SnailTrailType);

            var mapField = FieldHelper.GetControlByFieldName(mapFieldName) as IMapControl;

            TrailType trailType;
            try
            {
                // The parameter must name a TrailType member exactly, because this Enum.Parse
                // overload is case-sensitive. A bad name is rethrown with a readable message
                // before the map is touched.
                trailType = (TrailType)Enum.Parse(typeof(TrailType), trailTypeParam);
            }
            catch (Exception e)
            {
                throw new Exception("Snail trail type of " + trailTypeParam + " is invalid", e);
            }

            // A map field name that does not resolve to a map control is ignored without error.
            if (mapField != null)
            {
                await mapField.StartSnailTrail(trailType);
            }
        }

        private async Task FireStopSnailTrail(BusinessRuleView rule)
        {
            var mapFieldName = GetRuleParameter(rule, BusinessRuleParameterType.StopSnailTrail_SnailTrailMapField);
            var trailTypeParam = GetRuleParameter(rule, BusinessRuleParameterType.StopSnailTrail_SnailTrailType);

            var mapField = FieldHelper.GetControlByFieldName(mapFieldName) as IMapControl;

            TrailType trailType;
            try
            {
                trailType = (TrailType)Enum.Parse(typeof(TrailType), trailTypeParam);
            }
            catch (Exception e)
            {
                throw new Exception("Snail trail type of " + trailTypeParam + " is invalid", e);
            }

            if (mapField != null)
            {
                // Stopping returns the recorded trail as WKT text, which is written to every
                // target. Nothing is written when the map field cannot be found.
                var snailTrailWkt = await mapField.StopSnailTrail(trailType);

                foreach (var targetPageFieldId in rule.TargetPageFieldIds)
                {
                    await FieldHelper.SetControlValue(targetPageFieldId, snailTrailWkt);
                }
            }
        }

        /// <summary>
        /// Builds one row per condition inspection factor of the selected inspection type. Each row
        /// gets an AssetId entry so the mapping can place the asset id in a column. Without an
        /// asset id, or with an inspection type that is not numeric, the targets are only cleared.
        /// </summary>
        private async Task FirePopulateGridFromConditionInspectionFactors(BusinessRuleView rule)
        {
            try
            {
                var assetIdFieldParam = GetRuleParameter(rule,
                    BusinessRuleParameterType.PopulateGridFromConditionInspectionFactors_AssetIdField);
                var inspectionTypeIdFieldParam = GetRuleParameter(rule,
                    BusinessRuleParameterType.PopulateGridFromConditionInspectionFactors_InspectionTypeIdField);
                var inspectionConditionsMappingParam = GetRuleParameter(rule,
                    BusinessRuleParameterType.PopulateGridFromConditionInspectionFactors_MappingLookup);

                var assetIdField = FieldHelper.GetControlByFieldName(assetIdFieldParam);
                var inspectionTypeField = FieldHelper.GetControlByFieldName(inspectionTypeIdFieldParam);
                var inspectionConditionsMapping = await _staticDataService.GetLookupItems(inspectionConditionsMappingParam);

                string assetId = assetIdField?.Text;
                var inspectionTypeIdValid = int.TryParse(inspectionTypeField.Text, out var inspectionTypeId);

                List<Dictionary<string, FieldValue>> models = null;
                if (assetId.IsEmpty() == false && inspectionTypeIdValid)
                {
                    var conditionInspectionFactors = await _prisaRaMetadataService.GetConditionInspectionFactors(inspectionTypeId);
                    models = ReflectionHelperService.ConvertToKeyFieldValueList(conditionInspectionFactors, true);
                    models.ForEach(model => { model["AssetId"] = new FieldValue { Text = assetId }; });
                }

                foreach (var targetControlField in rule.TargetPageFieldIds.Select(targetPageFieldId => FieldHelper.GetControlByPageFieldId(targetPageFieldId)).ToList())
                {
                    if (targetControlField is GridControl grid)
                    {
                        await PopulateGridFromModels(grid, inspectionConditionsMapping, models);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Follows the same steps as the defect history rule, but media are grouped by
        /// InspectionDataId, and only the asset id is required.
        /// </summary>
        private async Task FirePopulateGridFromConditionInspectionHistory(BusinessRuleView rule)
        {
            try
            {
                var assetIdFieldParam = GetRuleParameter(rule, BusinessRuleParameterType.PopulateGridFromConditionInspectionHistory_AssetIdField);
                var conditionInspectionMappingParam = GetRuleParameter(rule, BusinessRuleParameterType.PopulateGridFromConditionInspectionHistory_MappingLookup);

                var assetIdField = FieldHelper.GetControlByFieldName(assetIdFieldParam);
                var conditionInspectionMapping = await _staticDataService.GetLookupItems(conditionInspectionMappingParam);

                string assetId = assetIdField?.Text;

                List<Dictionary<string, FieldValue>> models = null;
                if (assetId.IsEmpty() == false)
                {
                    var conditionInspectionHistory = await _prisaRaMetadataService.GetConditionInspectionHistory(assetId);
                    models = ReflectionHelperService.ConvertToKeyFieldValueList(conditionInspectionHistory, true);
                    var inspectionDataIds = conditionInspectionHistory.Select(d => d.InspectionDataId).ToList();
                    var allMedia = await _prisaRaMetadataService.GetConditionInspectionHistoryMedia(inspectionDataIds);
                    var mediaLookup = allMedia.ToLookup(m => m.InspectionDataId);

                    for (var i = 0; i < conditionInspectionHistory.Count; i++)
                    {
                        var inspectionInfo = conditionInspectionHistory[i];
                        var model = models[i];

                        if (mediaLookup.Contains(inspectionInfo.InspectionDataId))
                        {
                            var mediaList = mediaLookup[inspectionInfo.InspectionDataId].ToList();

                            for (var mediaIndex = 0; mediaIndex < mediaList.Count; mediaIndex++)
                            {
                                var media = mediaList[mediaIndex];
                                model[$"media{mediaIndex + 1}.description"] = new FieldValue { Text = media.MediaDescription };
                                model[$"media{mediaIndex + 1}.data"] = new FieldValue { Bytes = media.Data };
                            }
                        }
                    }
                }

                foreach (var targetControlField in rule.TargetPageFieldIds.Select(targetPageFieldId => FieldHelper.GetControlByPageFieldId(targetPageFieldId)).ToList())
                {
                    if (targetControlField is GridControl grid)
                    {
                        await PopulateGridFromModels(grid, conditionInspectionMapping, models);
                    }
                }

                if (string.IsNullOrEmpty(assetId))
                {
                    throw new Exception("AssetId within field '" + assetIdFieldParam + "' cannot be blank");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds one row per visible key of the repeater list. Each row copies the current text
        /// and bytes of every control named by a mapping key other than the repeater, and sets the
        /// repeater's entry to the list key. If the repeater list cannot be found, the grids are
        /// still updated with no rows, and then InvalidFieldException is raised.
        /// </summary>
        private async Task FirePopulateGridFromListAndLookup(BusinessRuleView rule)
        {
            try
            {
                var lookupDescriptionParam = GetRuleParameter(rule, BusinessRuleParameterType.PopulateGridFromListAndLookup_MappingLookup);
                var repeaterListFieldName = GetRuleParameter(rule, BusinessRuleParameterType.PopulateGridFromListAndLookup_RepeaterListField);
                var clearGridParam = GetRuleParameter(rule, BusinessRuleParameterType.PopulateGridFromListAndLookup_ClearGridBeforeAdding);
                var lookupMapping = await _staticDataService.GetLookupItems(lookupDescriptionParam);

                var repeaterListField = FieldHelper.GetControlByFieldName(repeaterListFieldName) as IListControl;
                var columnValues = repeaterListField != null ? repeaterListField.GetVisibleListItemKeys() : new List<string>();

                var models = columnValues.Select(repeaterValue =>
                {
                    var dict = new Dictionary<string, FieldValue>();
                    lookupMapping.Where(lookup => lookup.Key != repeaterListFieldName).ToList().ForEach(lookup =>
                    {
                        var lookupKeyFieldControl = FieldHelper.GetControlByFieldName(lookup.Key) as BaseControl;
                        if (lookupKeyFieldControl is BaseControl baseControl)
                        {
                            var controlValue = baseControl.Text;
                            var controlValueBytes = baseControl.GetControlValueBytes();
                            // The byte arrays are cloned, so the rows do not share one buffer with
                            // the source control.
                            dict[lookup.Key] = new FieldValue { Text = controlValue?.Clone() as string, Bytes = controlValueBytes?.Clone() as byte[] };
                        }
                    });
                    dict[repeaterListFieldName] = new FieldValue { Text = repeaterValue, Bytes = null };
                    return dict;
                }).ToList();

                foreach (var targetControlField in rule.TargetPageFieldIds.Select(targetPageFieldId => FieldHelper.GetControlByPageFieldId(targetPageFieldId)).ToList())
                {
                    if (targetControlField is GridControl grid)
                    {
                        // The grid is cleared only when the parameter is exactly "Y". Any other
                        // value appends to the existing rows.
                        await PopulateGridFromModels(grid, lookupMapping, models, clearGridParam == "Y");
                    }
                }

                if (repeaterListField == null)
                {
                    throw new InvalidFieldException(rule, repeaterListFieldName, false);
                }
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Takes contract item ids from the bar-separated text of the selected activities field,
        /// skipping anything that is not an integer; "12|x|7" gives ids 12 and 7. Adds one grid row
        /// per item, with an extra Total value of Quantity times Rate.
        /// </summary>
        private async Task FirePopulateGridFromContractActivities(BusinessRuleView rule)
        {
            try
            {
                var lookupDescriptionParam = GetRuleParameter(rule, BusinessRuleParameterType.PopulateGridFromContractActivities_MappingLookup);
                var clearGridParam = GetRuleParameter(rule, BusinessRuleParameterType.PopulateGridFromContractActivities_ClearGridBeforeAdding);
                var selectedContractItemsFieldParam = GetRuleParameter(rule, BusinessRuleParameterType.GetContractActivityLookups_SelectedContractActivitiesField);
                var selectedContractActivitiesField = FieldHelper.GetControlByFieldName(selectedContractItemsFieldParam);
                var contractItemIds = new List<int>();
                if (selectedContractActivitiesField != null && !string.IsNullOrEmpty(selectedContractActivitiesField.Text))
                {
                    foreach (var itemId in selectedContractActivitiesField.Text.Split('|').ToList())
                    {
                        if (int.TryParse(itemId, out var contractItemId))
                        {
                            contractItemIds.Add(contractItemId);
                        }
                    }
                }

                var lookupMapping = await _staticDataService.GetLookupItems(lookupDescriptionParam);
                var contractItems = await _prisaRaMetadataService.GetContractActivityItems(contractItemIds);
                var models = ReflectionHelperService.ConvertToKeyFieldValueList(contractItems, true);
                foreach (var dataRow in models)
                {
                    decimal quantity = 0;
                    if (dataRow.ContainsKey("Quantity") && dataRow["Quantity"] != null && !string.IsNullOrEmpty(dataRow["Quantity"].Text))
                    {
                        // A missing or unparsable Quantity or Rate counts as 0, which makes Total
                        // 0.
                        decimal.TryParse(dataRow["Quantity"].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out quantity);
                    }

                    decimal rate = 0;
                    if (dataRow.ContainsKey("Rate") && dataRow["Rate"] != null && !string.IsNullOrEmpty(dataRow["Rate"].Text))
                    {
                        decimal.TryParse(dataRow["Rate"].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out rate);
                    }

                    // Computed in decimal, so Quantity "2.5" and Rate "10" give exactly 25.0,
                    // written in the current culture's number format.
                    var total = quantity * rate;

                    dataRow["Total"] = new FieldValue { Text = total.ToString() };
                }

                foreach (var targetControlField in rule.TargetPageFieldIds.Select(targetPageFieldId => FieldHelper.GetControlByPageFieldId(targetPageFieldId)).ToList())
                {
                    if (targetControlField is GridControl grid)
                    {
                        await PopulateGridFromModels(grid, lookupMapping, models, clearGridParam == "Y");
                    }
                }
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Adds one grid row per model. Each mapping Key is a grid column field name, and its
        /// Description1 names either a model key or a macro. Columns that are not found in the grid
        /// (id 0) are ignored. Clearing happens before the empty checks, so a null or empty model
        /// list still clears the grid when clearGridBeforeAdd is set.
        /// </summary>
        private async Task PopulateGridFromModels(GridControl targetGrid, List<ListPickerItem> mapping, List<Dictionary<string, FieldValue>> models, bool clearGridBeforeAdd = true)
        {
            if (clearGridBeforeAdd)
            {
                await targetGrid.ClearGrid();
            }

            if (mapping == null || mapping.Count == 0)
            {
                return;
            }

            if (models == null || models.Count == 0)
            {
                return;
            }

            // Create a dictionary from mappings
            var gridPageFieldIdMappings = new Dictionary<int, string>();
            // When two mapping items resolve to the same column, the later item wins.
            mapping.ForEach(lookupItem =>
            {
                var gridPageFieldId = targetGrid.GetGridPageFieldIdByFieldName(lookupItem.Key);
                if (gridPageFieldId != 0)
                {
                    gridPageFieldIdMappings[gridPageFieldId] = lookupItem.Description1;
                }
            });

            foreach (var record in models)
            {
                var macroValues = new Dictionary<string, string>();
                foreach (var mappedProperty in gridPageFieldIdMappings.Values)
                {
                    // Mapped names that the record does not contain are treated as macros. They
                    // are expanded once per record, here, because the row callback below is
                    // synchronous.
                    if (!record.ContainsKey(mappedProperty) && !macroValues.ContainsKey(mappedProperty))
                    {
                        macroValues[mappedProperty] = await FieldHelper.ExpandMacro(mappedProperty, JobData, "", 0, true, true);
                    }
                }

                await targetGrid.AddRowWithData(row =>
                {
                    foreach (var cell in row.CellData)
                    {
                        var modelProperty = gridPageFieldIdMappings.ContainsKey(cell.PageFieldId) ? gridPageFieldIdMappings[cell.PageFieldId] : null;
                        if (modelProperty != null)
                        {
                            if (record.ContainsKey(modelProperty))
                            {
                                var modelPropertyValue = record[modelProperty];
                                cell.FieldValue = modelPropertyValue?.Text;
                                cell.FieldValueBytes = modelPropertyValue?.Bytes;
                            }
                            else
                            {
                                var modelPropertyMacro = macroValues[modelProperty];
                                // An expansion that returns its input unchanged is taken as
                                // unresolved, and the cell keeps its default. For example, if
                                // "Crew" expands to "Crew", nothing is written.
                                if (modelPropertyMacro != modelProperty)
                                {
                                    cell.FieldValue = modelPropertyMacro;
                                }
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// When the panel's asset class, component or ForceRerender flag differs from the current
        /// selection, the popup page is rebuilt. Otherwise the page's controls are reloaded with
        /// the selected asset's values. The page type parameter must name an AssetTabType member.
        /// An asset id that is missing, or a class id that is not numeric, is logged and then
        /// raised after any rendering.
        /// </summary>
        private async Task FireRenderPrisaRaPage(int sourcePageFieldId, BusinessRuleView rule)
        {
            try
            {
                var pageRulePanel = FieldHelper.GetControlByPageFieldId(sourcePageFieldId) as PageRulePanel;
                var pageTypeString = GetRuleParameter(rule, BusinessRuleParameterType.RenderPrisaRaPage_PageTypeString);
                var assetIdFieldParam = GetRuleParameter(rule, BusinessRuleParameterType.RenderPrisaRaPage_AssetIdField);
                var assetClassIdFieldParam = GetRuleParameter(rule, BusinessRuleParameterType.RenderPrisaRaPage_AssetClassIdField);
                var componentIdFieldParam = GetRuleParameter(rule, BusinessRuleParameterType.RenderPrisaRaPage_ComponentIdField);
                var assetIdField = FieldHelper.GetControlByFieldName(assetIdFieldParam);
                var assetClassIdField = FieldHelper.GetControlByFieldName(assetClassIdFieldParam);
                var componentIdField = FieldHelper.GetControlByFieldName(componentIdFieldParam);
                var pageType = (AssetTabType)Enum.Parse(typeof(AssetTabType), pageTypeString);
                var assetId = assetIdField.Text;
                var assetIdValid = (!string.IsNullOrEmpty(assetId));
                var assetClassIdValid = int.TryParse(assetClassIdField.Text, out var assetClassId);
                var componentId = 0;
                // An empty or non-numeric component field means component 0.
                if (!string.IsNullOrEmpty(componentIdField.Text) && int.TryParse(componentIdField.Text, out var parsedComponentId))
                {
                    componentId = parsedComponentId;
                }

                if (!assetIdValid)
                {
                    _logService.LogError("AssetId field '" + assetIdFieldParam + "' is not valid");
                }

                if (!assetClassIdValid)
                {
                    _logService.LogError(
                        "AssetClassId field '" + assetClassIdFieldParam + "' is not valid. Value: " + assetClassIdField.Text + " ");
                }

                if (pageRulePanel != null && (pageRulePanel.AssetClassId != assetClassId || pageRulePanel.ComponentId != componentId || pageRulePanel.ForceRerender))
                {
                    await RenderPrisaRaPageControls(assetClassId, componentId, pageRulePanel, pageType);
                    // Cleared once rendering returns, so the next run loads values instead of
                    // rebuilding again.
                    pageRulePanel.ForceRerender = false;
                }
                else if (pageRulePanel != null && !string.IsNullOrEmpty(assetId) && assetClassId != 0)
                {
                    // Values are loaded only when an asset is chosen and the class id is not zero.
                    await RenderPrisaRaPageValues(assetClassId, componentId, pageRulePanel, assetId);
                }

                // the following exception is thrown to stop the execution which control value changed of the source field. 
                // ensure this will stop the execute chain of the logic.
                if (!assetIdValid || !assetClassIdValid)
                {
                    throw new Exception("No valid asset selected.");
                }
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Only popup pages are rebuilt; on any other page nothing happens. A page collection is
        /// generated for the asset class group, class and component. When it has exactly one page,
        /// that page is wrapped in a new WizardPageControl, given a new panel configured like the
        /// current one, and swapped in place of the current popup.
        /// </summary>
        private async Task RenderPrisaRaPageControls(int assetClassId, int componentId, PageRulePanel pageRulePanel, AssetTabType pageType)
        {
            var currentPageWizardPageControl = FieldHelper.WizardPages.CurrentPage;
            if (!currentPageWizardPageControl.IsPopupPage)
            {
                return;
            }

            var assetClassGroupReference = await _prisaRaMetadataService.GetAssetClassGroupReference(assetClassId);
            // A class with no group reference uses group id 0.
            var assetClassGroupId = assetClassGroupReference != null ? assetClassGroupReference.AssetClassGroupId : 0;
            var pageCollection =
                await _prisaRaPageCollectionHelperService.GeneratePageCollection(
                    pageType, assetClassGroupId, assetClassId, componentId);
            if (pageCollection != null && pageCollection.Pages.Count == 1)
            {
                var newPage = pageCollection.Pages[0];
                // The new page keeps the current page's parameters, so settings passed to the
                // popup survive the rebuild.
                newPage.Parameters = currentPageWizardPageControl.Page.Parameters;
                var controlPageFieldInfo = pageRulePanel.PageFieldInfo;
                var jobType = currentPageWizardPageControl.JobType;
                var newWizardPageControl = new WizardPageControl
                {
                    WizardControl = currentPageWizardPageControl.WizardControl,
                    BusinessRuleHelper = this,
                    PageModelCoreMethods = currentPageWizardPageControl.PageModelCoreMethods,
                    FieldHelper = FieldHelper
                };

                await newWizardPageControl.SetPage(newPage, jobType);
                var newPageRulePanel =
                    (PageRulePanel)newWizardPageControl.InjectControl(pageRulePanel.GetType());
                newPageRulePanel.PageFieldInfo = controlPageFieldInfo;
                newPageRulePanel.BusinessRuleHelper = pageRulePanel.BusinessRuleHelper;
                newPageRulePanel.ConfigurePage(newWizardPageControl, pageType, assetClassId, assetClassGroupId, componentId);
                // Validation of the new page goes through the new panel's requirement and outcome
                // callbacks.
                newWizardPageControl.SetCustomValidation(new CustomValidation
                {
                    CustomValidationRequirement = newPageRulePanel.GetCustomValidationRequirement,
                    CustomValidationOutcome = newPageRulePanel.SetCustomValidationOutcome
                });
                await currentPageWizardPageControl.WizardControl.SwapPopupPage(currentPageWizardPageControl,
                    newWizardPageControl);
            }
        }

        /// <summary>
        /// Loads the asset's attribute and extra-field JSON as dictionaries keyed by field id.
        /// These are handed to the panel, which SavePrisaRaPageData later uses for comparison. Then
        /// the original and current value of each attribute or extra-field control are set.
        /// Controls with no stored value are reset to null, so values from a previously selected
        /// asset are not left behind.
        /// </summary>
        private async Task RenderPrisaRaPageValues(int assetClassId, int componentId, PageRulePanel pageRulePanel, string assetId)
        {
            var currentPageWizardPageControl = FieldHelper.WizardPages.CurrentPage;

            var assetAttributeData = await GetAssetAttributeDictionary(assetId, assetClassId);
            var assetExtraData = await GetAssetAttributeExtraDictionary(assetId, assetClassId, componentId);
            pageRulePanel.SetAssetData(assetId, assetAttributeData, assetExtraData);

            var attributeControls =
                currentPageWizardPageControl.GetControls(FieldSourceType.AssetAttribute);
            foreach (var control in attributeControls)
            {
                if (assetAttributeData != null && assetAttributeData.ContainsKey(control.FieldId))
                {
                    var fieldTypeId = (ControlType)control.PageFieldInfo.FieldTypeId;
                    var sourceFieldTypeId = (AssetFieldType)control.PageFieldInfo.SourceFieldTypeId;
                    var jsonValue = assetAttributeData[control.FieldId];
                    var stringValue = _prisaRaPageCollectionHelperService.GenerateControlValueStringFromJson(sourceFieldTypeId, fieldTypeId, jsonValue);
                    await control.SetOriginalFieldValue(stringValue);
                    await control.UpdateFieldValue(stringValue);
                }
                else
                {
                    await control.SetOriginalFieldValue(null);
                    await control.UpdateFieldValue(null);
                }
            }

            var extraControls = currentPageWizardPageControl.GetControls(FieldSourceType.AssetExtraField);

            foreach (var control in extraControls)
            {
                if (assetExtraData != null && assetExtraData.ContainsKey(control.FieldId))
                {
                    var fieldTypeId = (ControlType)control.PageFieldInfo.FieldTypeId;
                    var sourceFieldTypeId = (AssetFieldType)control.PageFieldInfo.SourceFieldTypeId;
                    var jsonValue = assetExtraData[control.FieldId];
                    var stringValue = _prisaRaPageCollectionHelperService.GenerateControlValueStringFromJson(sourceFieldTypeId, fieldTypeId, jsonValue);
                    await control.SetOriginalFieldValue(stringValue);
                    await control.UpdateFieldValue(stringValue);
                }
                else
                {
                    await control.SetOriginalFieldValue(null);
                    await control.UpdateFieldValue(null);
                }
            }
        }

		private async Task FireSavePrisaRaPageData(int sourcePageFieldId, BusinessRuleView rule)
		{
			try
			{
				// The map is moved first, before the panel's data is saved or discarded.
				await MapBase.Instance.MoveMapAsync();

				var pageRulePanel = FieldHelper.GetControlByPageFieldId(sourcePageFieldId) as PageRulePanel;
				// The source control is cast with as and then read directly, so it must be a
				// PageRulePanel.
				if (pageRulePanel.WillSaveData)
				{
					await SavePrisaRaPageData(pageRulePanel, rule);
				}
				else
				{
					// When edits are not being saved and the asset is new, a delete is published,
					// so the unsaved asset does not remain.
					if (pageRulePanel.IsNewAsset)
					{
						_messagingService.Publish(new ModifyAssetMessage
						{
							AssetId = pageRulePanel.AssetId,
							AssetClassId = pageRulePanel.AssetClassId,
							AssetModificationType = ModifyAssetMessage.AssetModificationTypeEnum.Delete
						});
					}
				}
			}
			catch (Exception ex)
			{
				_logService.LogException(ex);
				throw ex;
			}
		}

        /// <summary>
        /// Installs a validator on each numeric target. A depth is accepted only if it falls in
        /// some valid range for the asset class, with the lower bound exclusive and the upper bound
        /// inclusive. For a range of 0 to 1.5, the value 1.5 passes and 0 fails. A class id
        /// parameter that is not numeric becomes 0.
        /// </summary>
        private async Task FireDepthToInvertValidator(int sourcePageFieldId, BusinessRuleView rule)
        {
            // validate the control
			int.TryParse(GetRuleParameter(rule, BusinessRuleParameterType.ValidateDepthToInvert_AssetClassId), out var assetClassId);
            var depthToInvertValidRanges = await _prisaRaMetadataService.DepthToInvertValidRanges(assetClassId);

            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                if (FieldHelper.GetControlByPageFieldId(targetPageFieldId) is NumericControl control)
                {
                    control.CustomControlValidator = controlValue =>
                    {
                        var depth = controlValue.ToDouble();

                        return depthToInvertValidRanges.Any(r => depth > r.DepthMin && depth <= r.DepthMax);
                    };
                }
            }
        }

		/// <summary>
		/// Compares each attribute and extra-field control's text with the text generated from the
		/// panel's retained JSON value. Only values that differ are converted and stored, and then
		/// each changed set is saved. Saving attributes also refreshes the map asset's symbol and
		/// label. If the asset has no component yet, one is calculated and written to the geometry,
		/// the map, the panel and the component id field.
		/// </summary>
		private async Task SavePrisaRaPageData(PageRulePanel pageRulePanel, BusinessRuleView rule)
        {
            var assetId = pageRulePanel.AssetId;
            var assetClassGroupId = pageRulePanel.AssetClassGroupId;
            var assetClassId = pageRulePanel.AssetClassId;
            var componentId = pageRulePanel.ComponentId;
            var assetIdValid = (!string.IsNullOrEmpty(assetId));
            var assetClassIdValid = assetClassId > 0;
            if (!assetIdValid)
            {
                _logService.LogError("AssetId is not valid");
                return;
            }

            if (!assetClassIdValid)
            {
                _logService.LogError($"AssetClassId is not valid. Value: {assetClassId} ");
                return;
            }

            if (pageRulePanel != null && (!string.IsNullOrEmpty(assetId) && assetClassId != 0))
            {
                var currentPageWizardPageControl = FieldHelper.WizardPages.CurrentPage;
                var attributeControls =
                    currentPageWizardPageControl.GetControls(FieldSourceType.AssetAttribute);
                var extraControls = currentPageWizardPageControl.GetControls(FieldSourceType.AssetExtraField);
                var assetAttributeData = pageRulePanel.RetainedAssetAttributeData;
                var assetExtraData = pageRulePanel.RetainedAssetExtraData;

                var assetAttributeDataChanged = false;
                foreach (var control in attributeControls)
                {
                    var fieldId = control.PageFieldInfo.FieldId;
                    var controlTypeId = (ControlType)control.PageFieldInfo.FieldTypeId;
                    var fieldTypeId = (AssetFieldType)control.PageFieldInfo.SourceFieldTypeId;
                    var controlValue = control.Text;
                    // A field with no retained value is compared against the text generated from
                    // null, so any entry there counts as a change.
                    var jsonValue = assetAttributeData.ContainsKey(fieldId) ? assetAttributeData[fieldId] : null;
                    var localControlValue = _prisaRaPageCollectionHelperService.GenerateControlValueStringFromJson(fieldTypeId, controlTypeId, jsonValue);
                    if (controlValue != localControlValue)
                    {
                        var localJsonValue = _prisaRaPageCollectionHelperService.GenerateJsonValueObjectFromControlString(fieldTypeId, controlTypeId, controlValue);
                        assetAttributeData[fieldId] = localJsonValue;
                        assetAttributeDataChanged = true;
                    }
                }

                var assetExtraFieldDataChanged = false;
                foreach (var control in extraControls)
                {
                    var fieldId = control.PageFieldInfo.FieldId;
                    var controlTypeId = (ControlType)control.PageFieldInfo.FieldTypeId;
                    var fieldTypeId = (AssetFieldType)control.PageFieldInfo.SourceFieldTypeId;
                    var controlValue = control.Text;
                    var jsonValue = assetExtraData.ContainsKey(fieldId) ? assetExtraData[fieldId] : null;
                    var localControlValue = _prisaRaPageCollectionHelperService.GenerateControlValueStringFromJson(fieldTypeId, controlTypeId, jsonValue);
                    if (controlValue != localControlValue)
                    {
                        // Extra-field values are always converted as Text, whatever their source
                        // field type.
                        var localJsonValue = _prisaRaPageCollectionHelperService.GenerateJsonValueObjectFromControlString(AssetFieldType.Text, controlTypeId, controlValue);
                        assetExtraData[fieldId] = localJsonValue;
                        assetExtraFieldDataChanged = true;
                    }
                }

                if (assetAttributeDataChanged)
                {
                    var assetAttributeDataView = new AssetAttributeDataView
                    {
                        AssetId = assetId,
                        AssetClassId = assetClassId,
                        AttributesJson = _prisaRaPageCollectionHelperService.AttributeDictionaryToJson(assetAttributeData)
                    };
                    await _prisaRaMetadataService.SaveDirtyAssetAttributes(assetAttributeDataView);
                    var asset = await _gisDataService.GetAsset(assetClassId, assetId, true);
                    if (asset != null)
                    {
                        var symbol = await _prisaRaMetadataService.CalculateMapStyleIdForAsset(assetClassId, assetId);
                        // A style id that is not positive leaves the asset's existing symbol in
                        // place.
                        if (symbol > 0)
                        {
                            asset.Symbol = symbol;
                        }

                        var assetClass = await _gisDataService.GetAssetClass(assetClassId);
                        if (assetClass != null)
                        {
                            var label =
                                await _prisaRaMetadataService.GetAssetLabel(assetClassId, assetId, assetClass.LabelAttributeKey);
                            asset.Label = label;
                        }
                        await _gisDataService.UpdateAsset(asset);
                    }
                }

                if (assetExtraFieldDataChanged)
                {
                    var assetExtraDataView = new AssetExtraFieldDataView
                    {
                        AssetId = assetId,
                        AssetClassId = assetClassId,
                        ComponentId = componentId,
                        ExtraFieldsJson = _prisaRaPageCollectionHelperService.AttributeExtraDictionaryToJson(assetExtraData)
                    };
                    await _prisaRaMetadataService.SaveDirtyAssetExtraFieldsData(assetExtraDataView);
                }

                if (assetAttributeDataChanged | assetExtraFieldDataChanged)
                {
                    // The panel's retained data is refreshed, so a second save compares against
                    // what was just stored rather than saving the same edits again.
                    pageRulePanel.SetAssetData(assetId, assetAttributeData, assetExtraData);
                }

                // Component 0 means none is assigned. The component is derived from the attribute
                // data, which by now includes the user's edits.
                if (componentId == 0)
                {
                    componentId = await CalculateComponent(assetId, assetClassId, assetClassGroupId, assetAttributeData);
                    await SaveComponent(assetId, componentId);
                    MapBase.Instance.ComponentId = componentId.ToString();
                    pageRulePanel.ForceRerender = true;
                    pageRulePanel.UpdateComponent(componentId);

                    // Set the component Id
                    var targetComponentIdFieldName = GetRuleParameter(rule, BusinessRuleParameterType.SavePrisaRaPageData_ComponentIdField);
                    // The component id field named by the rule receives the new id as text, so the
                    // form shows the calculated component.
                    await FieldHelper.GetControlByFieldName(targetComponentIdFieldName).UpdateFieldValue(componentId.ToString());
                }
            }
        }

        /// <summary>
        /// Returns an empty dictionary when the asset has no stored attribute JSON, so callers can
        /// use ContainsKey without a null check.
        /// </summary>
        private async Task<Dictionary<int, object>> GetAssetAttributeDictionary(string assetId, int assetClassId)
        {
            var retval = new Dictionary<int, object>();
            var assetAttribute =
                await _prisaRaMetadataService.GetAssetAttribute(assetId, assetClassId);
            if (assetAttribute != null && !string.IsNullOrEmpty(assetAttribute.AttributesJson))
            {
                retval =
                    _prisaRaPageCollectionHelperService.AttributeJsonToDictionary(assetAttribute.AttributesJson);
            }

            return retval;
        }

        private async Task<Dictionary<int, object>> GetAssetAttributeExtraDictionary(string assetId, int assetClassId, int componentId)
        {
            var retval = new Dictionary<int, object>();
            var assetExtraFieldsData =
                await _prisaRaMetadataService.GetAssetExtraFieldsData(assetId, assetClassId, componentId);
            if (assetExtraFieldsData != null && !string.IsNullOrEmpty(assetExtraFieldsData.ExtraFieldsJson))
            {
                retval =
                    _prisaRaPageCollectionHelperService.AttributeExtraJsonToDictionary(assetExtraFieldsData
                        .ExtraFieldsJson);
            }

            return retval;
        }

        /// <summary>
        /// Reads the component mapping fields of the asset class group. Fields numbered 1 to 3
        /// supply integer mapping attributes. Field 4 supplies a depth, which is converted to a
        /// depth id through the asset class's utility point depths. The four values select the
        /// asset class component, and 0 is returned when none matches. A number with no value in
        /// the attribute data stays 0.
        /// </summary>
        private async Task<int> CalculateComponent(string assetId, int assetClassId, int assetClassGroupId, Dictionary<int, object> assetAttributeData)
        {
            var componentIdFields =
                await _prisaRaMetadataService.GetAssetAttributeComponentFields(assetClassGroupId);
            var mappingAttribute1 = 0;
            var mappingAttribute2 = 0;
            var mappingAttribute3 = 0;
            var depthId = 0;
            foreach (var field in componentIdFields)
            {
                var candidateComponentIdMappingFieldNumber = 0;
                if (field.ComponentIdFieldNumber != null)
                {
                    candidateComponentIdMappingFieldNumber = field.ComponentIdFieldNumber.Value;
                    if (assetAttributeData.ContainsKey(field.FieldId))
                    {
                        if (candidateComponentIdMappingFieldNumber == 1)
                        {
                            var tempJsonValue = assetAttributeData[field.FieldId];
                            mappingAttribute1 = Convert.ToInt32(tempJsonValue);
                        }

                        if (candidateComponentIdMappingFieldNumber == 2)
                        {
                            var tempJsonValue = assetAttributeData[field.FieldId];
                            mappingAttribute2 = Convert.ToInt32(tempJsonValue);
                        }

                        if (candidateComponentIdMappingFieldNumber == 3)
                        {
                            var tempJsonValue = assetAttributeData[field.FieldId];
                            mappingAttribute3 = Convert.ToInt32(tempJsonValue);
                        }

                        if (candidateComponentIdMappingFieldNumber == 4)
                        {
                            var tempJsonValue = assetAttributeData[field.FieldId];
                            var depthValue = Convert.ToDecimal(tempJsonValue);
                            var depthToInvertValue = await _prisaRaMetadataService.GetAssetClassUtilityPointDepth(assetClassId, depthValue);
                            // A depth that matches no entry gives depth id 0.
                            depthId = depthToInvertValue != null ? depthToInvertValue.DepthId : 0;
                        }
                    }
                }
            }

            var assetClassComponent = await _prisaRaMetadataService.GetAssetClassComponent(assetClassId, mappingAttribute1, mappingAttribute2, mappingAttribute3, depthId);
            return assetClassComponent != null ? assetClassComponent.ComponentId : 0;
        }

        private async Task SaveComponent(string assetId, int componentId)
        {
            // The geometry table holding the asset is determined first, because UpdateComponent
            // needs the table type.
            var geometryTableType = await _gisDataService.DetermineGeometryTable(assetId);
            await _gisDataService.UpdateComponent(geometryTableType, assetId, componentId);
        }

        /// <summary>The fire get contracts that the user is permitted to perform.</summary>
        /// <param name="rule">The business rule.</param>
        /// <returns>Task.</returns>
        /// <exception cref="Exception">Throws an exception.</exception>
        private async Task FireGetContractsByUserPermission(BusinessRuleView rule)
        {
            try
            {
                var contractTypeFieldParam = GetRuleParameter(rule, BusinessRuleParameterType.GetContractTypesByUserPermission_ListName);
                var contracts = await _staticDataService.GetLookupItems(contractTypeFieldParam);
                var contractsPermitted = await _prisaRaMetadataService.GetContractPermissions();
                // List items are kept only when their key equals the id of a permitted contract,
                // compared as text.
                var contractIdsPermitted = contractsPermitted.Select(contractPermission => contractPermission.ContractId.ToString()).ToList();
                var filteredContracts = contracts.Where(contractTypeListItem => contractIdsPermitted.Contains(contractTypeListItem.Key)).ToList();
                await SetTargetListItems(rule, filteredContracts);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
                throw ex;
            }
        }

        /// <summary>The fire get items for selected contract activity.</summary>
        /// <param name="sourcePageFieldId">The source page field id.</param>
        /// <param name="rule">The business rule.</param>
        /// <returns>Task.</returns>
        /// <exception cref="Exception">Throws an exception.</exception>
        private async Task FireGetItemsForSelectedActivity(int sourcePageFieldId, BusinessRuleView rule)
        {
            try
            {
                // The source control's text is passed to GetContractActivityItems unchanged. Each
                // item becomes a list entry keyed by its contract item id, with the properties
                // named in the pipe-separated field list joined as its text. The entries are
                // sorted by that text.
                var contractActivitiesFieldValue = FieldHelper.GetControlByPageFieldId(sourcePageFieldId).Text;
                var pipeSeparatedFieldList = GetRuleParameter(rule, BusinessRuleParameterType.GetContractItemLookups_FieldList);
                var contractItems = await _prisaRaMetadataService.GetContractActivityItems(contractActivitiesFieldValue);
                var activities = new List<ListPickerItem>();
                foreach (var contractItem in contractItems)
                {
                    var concatenatedString = ReflectionHelperService.ConcatenateProperties(contractItem, pipeSeparatedFieldList);
                    var newItem = new ListPickerItem(contractItem.ContractItemId.ToString(), concatenatedString, "");
                    activities.Add(newItem);
                }

                activities = activities.OrderBy((item) => { return item.Description1; }).ToList();
                await SetTargetListItems(rule, activities);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
                throw ex;
            }
        }

        /// <summary>The fire get service types that the user is permitted to perform.</summary>
        /// <param name="rule">The business rule.</param>
        /// <returns>Task.</returns>
        /// <exception cref="Exception">Throws an exception.</exception>
        private async Task FireGetServiceTypesByUserPermission(BusinessRuleView rule)
        {
            try
            {
                var serviceTypeFieldParam = GetRuleParameter(rule, BusinessRuleParameterType.GetServiceTypesByUserPermission_ListName);
                var serviceTypes = await _staticDataService.GetLookupItems(serviceTypeFieldParam);
                var serviceTypesPermitted = await _prisaRaMetadataService.GetServiceTypePermissions();
                // List items are kept only when their key equals the id of a permitted service
                // type, compared as text.
                var serviceTypeIdsPermitted = serviceTypesPermitted.Select(servicePermission => servicePermission.ServiceTypeId.ToString()).ToList();
                var filteredServiceTypes = serviceTypes.Where(serviceTypeListItem => serviceTypeIdsPermitted.Contains(serviceTypeListItem.Key)).ToList();
                await SetTargetListItems(rule, filteredServiceTypes);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Publishes an UpdatePageButtonMessage that sets the named button's disabled state on the
        /// bar-separated pages. An empty button name or page list ends the rule with no message.
        /// </summary>
        private async void FireUpdatePageButton(BusinessRuleView rule)
        {
            var buttonName = GetRuleParameter(rule, BusinessRuleParameterType.ButtonName);
            var pageNames = GetRuleParameter(rule, BusinessRuleParameterType.UpdateButtonPageName);
            if (string.IsNullOrEmpty(buttonName))
            {
                return;
            }

            if (string.IsNullOrEmpty(pageNames))
            {
                return;
            }

            var isDisabledMacro = GetRuleParameter(rule, BusinessRuleParameterType.IsDisabled);
            var isDisabled = await FieldHelper.ExpandMacro(isDisabledMacro, null, "");
            var buttonType = PageButtonType.Next;

            // Names are matched after upper-casing as PREVIOUS, NEXT or CLOSE. Any other name
            // keeps the Next default.
            switch (buttonName.ToUpper())
            {
                case "PREVIOUS":
                    buttonType = PageButtonType.Prev;
                    break;
                case "NEXT":
                    buttonType = PageButtonType.Next;
                    break;
                case "CLOSE":
                    buttonType = PageButtonType.Close;
                    break;
            }

            var updatePageButtonMessage = new UpdatePageButtonMessage
            {
                PageNames = pageNames.Split('|').Select(p => p.Trim()).ToList(),
                PageButtonType = buttonType,
                IsDisabled = isDisabled.ToBool()
            };
            _messagingService.Publish(updatePageButtonMessage);
        }

        /// <summary>
        /// Formats the difference between two date-time controls by replacing placeholders in the
        /// format string, ignoring case; the default format is {TOTALHOURS}. For example, from
        /// 08:00 to 10:30 on the same day, "{HOURS}h{MINUTES}m" gives "2h30m" and {TOTALHOURS}
        /// gives 2.5. Nothing happens unless both fields are date-time controls.
        /// </summary>
        private void FireCalculateElapsedTime(BusinessRuleView rule)
        {
            var fromDateTimeFieldNameParam = GetRuleParameter(rule, BusinessRuleParameterType.FromDateTimeFieldName);
            var toDateTimeFieldNameParam = GetRuleParameter(rule, BusinessRuleParameterType.ToDateTimeFieldName);
            var elapsedTimeFormatParam = GetRuleParameter(rule, BusinessRuleParameterType.ElapsedTimeFormat);
            var fromDateTimeField = FieldHelper.GetControlByFieldName(fromDateTimeFieldNameParam);
            var toDateTimeField = FieldHelper.GetControlByFieldName(toDateTimeFieldNameParam);
            if (fromDateTimeField is DateTimeControl && toDateTimeField is DateTimeControl)
            {
                // Text that does not parse leaves DateTime.MinValue, so a blank start makes the
                // elapsed time reach back to year 1.
                DateTime.TryParse(fromDateTimeField.Text, out var fromDateTime);
                DateTime.TryParse(toDateTimeField.Text, out var toDateTime);

                var elapsed = toDateTime - fromDateTime;

                if (elapsedTimeFormatParam.IsEmpty())
                {
                    elapsedTimeFormatParam = "{TOTALHOURS}";
                }

                // Each pattern includes its braces, so {DAYS} never matches inside {TOTALDAYS},
                // and the order of replacements does not matter.
                elapsedTimeFormatParam = Regex.Replace(elapsedTimeFormatParam, "{DAYS}", elapsed.Days.ToString(), RegexOptions.IgnoreCase);
                elapsedTimeFormatParam = Regex.Replace(elapsedTimeFormatParam, "{TOTALDAYS}", elapsed.TotalDays.ToString(), RegexOptions.IgnoreCase);

                elapsedTimeFormatParam = Regex.Replace(elapsedTimeFormatParam, "{HOURS}", elapsed.Hours.ToString(), RegexOptions.IgnoreCase);
                elapsedTimeFormatParam = Regex.Replace(elapsedTimeFormatParam, "{TOTALHOURS}", elapsed.TotalHours.ToString(), RegexOptions.IgnoreCase);

                elapsedTimeFormatParam = Regex.Replace(elapsedTimeFormatParam, "{MINUTES}", elapsed.Minutes.ToString(), RegexOptions.IgnoreCase);
                elapsedTimeFormatParam = Regex.Replace(elapsedTimeFormatParam, "{TOTALMINUTES}", elapsed.TotalMinutes.ToString(), RegexOptions.IgnoreCase);

                elapsedTimeFormatParam = Regex.Replace(elapsedTimeFormatParam, "{SECONDS}", elapsed.Seconds.ToString(), RegexOptions.IgnoreCase);
                elapsedTimeFormatParam = Regex.Replace(elapsedTimeFormatParam, "{TOTALSECONDS}", elapsed.TotalSeconds.ToString(), RegexOptions.IgnoreCase);

                foreach (var targetPageFieldId in rule.TargetPageFieldIds)
                {
                    FieldHelper.GetControlByPageFieldId(targetPageFieldId)?.UpdateFieldValue(elapsedTimeFormatParam);
                }
            }
        }

        private void FireShowMessage(BusinessRuleView rule)
        {
            // The message parameter is shown as it is, without macro expansion.
            var showMessageParam = GetRuleParameter(rule, BusinessRuleParameterType.ShowMessage);

            _messagingService.Publish(new ShowMessagePopup() { Message = showMessageParam });
        }

        /// <summary>
        /// Totals the named column of the source grid and writes the total to every target. Always
        /// returns false.
        /// </summary>
        private bool FireCalculateGridTotal(int sourcePageFieldId, BusinessRuleView rule)
        {
            var retval = false;
            var fieldNameParam = GetRuleParameter(rule, BusinessRuleParameterType.CalculateGridTotalFieldName);
            var decimalPlacesParam = GetRuleParameter(rule, BusinessRuleParameterType.CalculateGridTotalDecimalPlaces);
            if (FieldHelper.GetControlByPageFieldId(sourcePageFieldId) is IGridField gridField)
            {
                var gridTotalValue = gridField.CalculateGridTotal(fieldNameParam);
                var gridTotalValueFormatStyle = string.Empty;
                if (decimalPlacesParam.NotEmpty())
                {
                    // For example, "2" gives the format "F2", so 7.5 is written as "7.50". An
                    // empty format string gives the default double text.
                    gridTotalValueFormatStyle = "F" + decimalPlacesParam;
                }

                var gridTotalValueString = gridTotalValue.ToString(gridTotalValueFormatStyle);

                foreach (var targetPageFieldId in rule.TargetPageFieldIds)
                {
                    FieldHelper.GetControlByPageFieldId(targetPageFieldId)?.UpdateFieldValue(gridTotalValueString);
                }
            }

            return retval;
        }

        /// <summary>
        /// Passes the field name and value parameters to the source grid's CountGridRows and writes
        /// the count as text to every target. Always returns false.
        /// </summary>
        private bool FireCountGridRows(int sourcePageFieldId, BusinessRuleView rule)
        {
            var retval = false;
            var fieldNameParam = GetRuleParameter(rule, BusinessRuleParameterType.GridFieldName);
            var fieldValueParam = GetRuleParameter(rule, BusinessRuleParameterType.GridFieldValue);
            if (FieldHelper.GetControlByPageFieldId(sourcePageFieldId) is IGridField gridField)
            {
                var gridCountValue = gridField.CountGridRows(fieldNameParam, fieldValueParam);

                var gridCountValueString = gridCountValue.ToString();

                foreach (var targetPageFieldId in rule.TargetPageFieldIds)
                {
                    FieldHelper.GetControlByPageFieldId(targetPageFieldId)?.UpdateFieldValue(gridCountValueString);
                }
            }

            return retval;
        }

        private async Task<bool> FireFilteredLookup(BusinessRuleView rule, string controlValue)
        {
            var retval = false;
            // The filter codes come from the bar-separated control value, one code per selected
            // value.
            var filterCodes = CommaListHelper.BarStringToList(controlValue);
            var preFilterValue = GetRuleParameter(rule, BusinessRuleParameterType.LookupFilter_PreFilterValue);
            // A pre-filter either replaces the codes (PreFilterOnly "Y") or is put in front of
            // each one. For example, pre-filter "N" and control value "A|B" give the filters "N|A"
            // and "N|B".
            if (preFilterValue.NotEmpty())
            {
                var preFilterValueExpanded = await
                    FieldHelper.ExpandMacro(
                        preFilterValue, JobData, "", 0, true, false, true);

                var preFilterOnlyParameter = GetRuleParameter(rule, BusinessRuleParameterType.LookupFilter_PreFilterOnly);
                if (preFilterOnlyParameter == "Y")
                {
                    filterCodes = new List<string> { preFilterValueExpanded };
                }
                else
                {
                    for (var i = 0; i < filterCodes.Count; i++)
                    {
                        filterCodes[i] = preFilterValueExpanded + "|" + filterCodes[i];
                    }
                }
            }

            var lookupDescription = GetRuleParameter(rule, BusinessRuleParameterType.LookupDescription);

            var listItems = await FieldHelper.GetFilteredLookupItems(lookupDescription, filterCodes);

            // The system setting is passed to UpdateListItems as selectIfJustOne, which defaults
            // to false.
            var autoPopulateWhenOneItem = await _staticDataService.GetSystemSettingBool("AutoPopulateListsWhenOnlyOneItem", false);

            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                if (FieldHelper.GetControlByPageFieldId(targetPageFieldId) is IListControl targetControlField)
                {
                    await
                        targetControlField.UpdateListItems(listItems, autoPopulateWhenOneItem);
                    retval = true;
                }
            }

            return retval;
        }

        /// <summary>
        /// Works CalculateTotalMacro out left to right: operands and operators alternate between
        /// '|', e.g. "[&Length]|*|[&Width]|+|2"; "[&Name]" is the named field's text, other
        /// operands go through GetCalculationValue. ABS gives the absolute difference and a
        /// division by zero gives 0. The result goes to the targets with NumDecimalPlaces decimals.
        /// </summary>
        private async Task FireCalculateTotal(BusinessRuleView rule, string controlValue)
        {
            var tokens = GetRuleParameter(rule, BusinessRuleParameterType.CalculateTotalMacro).Split('|');
            var decimalPlaces = GetRuleParameter(rule, BusinessRuleParameterType.NumDecimalPlaces);
            var preventCascade = GetRuleParameter(rule, BusinessRuleParameterType.CalculateTotalMacro_PreventCascade).ToBool();
            var total = 0d;
            // op starts as Add, so the first operand is added to 0 and becomes the starting total.
            var op = OperatorType.Add;
            for (var i = 0; i < tokens.Length; i++)
            {
                var token = tokens[i].Trim();
                // Odd positions hold operators. An unrecognised operator maps to None, which the
                // switch below treats as addition.
                if (i % 2 == 1)
                {
                    op = GetCalculationOperator(token);
                    continue;
                }
                double value;
                if (token.StartsWith("[&") && token.EndsWith("]"))
                    value = (FieldHelper.GetControlByFieldName(token.Substring(2, token.Length - 3))?.Text).ToDouble();
                else
                    value = await GetCalculationValue(token, controlValue);
                // For example, "[&Length]|*|[&Width]|+|2" with Length 3 and Width 4 gives 0+3=3,
                // then 3*4=12, then 12+2=14.
                total = op switch
                {
                    OperatorType.Subtract => total - value,
                    OperatorType.Multiply => total * value,
                    OperatorType.Divide => value == 0 ? 0 : total / value,
                    OperatorType.Div => value == 0 ? 0 : Math.Truncate(total / value),
                    OperatorType.Mod => value == 0 ? 0 : total % value,
                    OperatorType.Abs => Math.Abs(total - value),
                    _ => total + value
                };
            }
            // Without NumDecimalPlaces, the default double formatting is used.
            var result = total.ToString(decimalPlaces.NotEmpty() ? "F" + decimalPlaces : "");
            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                // PreventCascade is passed as SetControlValue's preventCascadingBusinessRules flag
                // for every target.
                await FieldHelper.SetControlValue(targetPageFieldId, result, preventCascade);
            }
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces. Both "\" and "/" mean ordinary division.
        /// DIV truncates the quotient in FireCalculateTotal, so 7 DIV 2 gives 3.
        /// </summary>
        private static OperatorType GetCalculationOperator(string operatorString)
        {
            var retval = OperatorType.None;
            switch (operatorString.ToUpper().Trim())
            {
                case "+":
                    retval = OperatorType.Add;
                    break;
                case "-":
                    retval = OperatorType.Subtract;
                    break;
                case "*":
                    retval = OperatorType.Multiply;
                    break;
                case "\\":
                case "/":
                    retval = OperatorType.Divide;
                    break;
                case "DIV":
                    retval = OperatorType.Div;
                    break;
                case "ABS":
                    retval = OperatorType.Abs;
                    break;
                case "MOD":
                    retval = OperatorType.Mod;
                    break;
                default:
                    break;
            }

            return retval;
        }

        private async Task<double> GetCalculationValue(string calcValueString, string controlValue)
        {
            // Only tokens containing both '[' and ']' are expanded; plain numbers are parsed
            // directly.
            if (ContainsMacro(calcValueString))
            {
                calcValueString = await ExpandMacro(calcValueString, controlValue);
            }

            var calcValue = calcValueString.ToDouble();
            return calcValue;
        }

        /// <summary>
        /// Only checks that both brackets occur somewhere, in any order, so "]x[" also counts as a
        /// macro.
        /// </summary>
        public bool ContainsMacro(string macroText)
        {
            return (macroText.IndexOf("[", StringComparison.Ordinal) > -1 &&
                    macroText.IndexOf("]", StringComparison.Ordinal) > -1);
        }

        /// <summary>
        /// Uses the named key field's text as the key into the lookup list and writes the found
        /// value to every target. Always returns false.
        /// </summary>
        private async Task<bool> FireLookup(BusinessRuleView rule, string controlValue)
        {
            var retval = false;
            var lookupDescription = GetRuleParameter(rule, BusinessRuleParameterType.Lookup);
            var keyFieldNameParam = GetRuleParameter(rule, BusinessRuleParameterType.KeyFieldName);
            var keyFieldName = FieldHelper.GetControlByFieldName(keyFieldNameParam);
            if (keyFieldName != null && lookupDescription.NotEmpty())
            {
                var lookupValue = await FieldHelper.GetLookupValue(lookupDescription, keyFieldName.Text);

                foreach (var targetPageFieldId in rule.TargetPageFieldIds)
                {
                    await FieldHelper.SetControlValue(targetPageFieldId, lookupValue);
                }
            }

            return retval;
        }

        /// <summary>
        /// The reverse of FireLookup: finds the key whose value matches the named field's text and
        /// writes that key to every target. Always returns false.
        /// </summary>
        private async Task<bool> FireReverseLookup(BusinessRuleView rule, string controlValue)
        {
            var retval = false;
            var lookupDescription = GetRuleParameter(rule, BusinessRuleParameterType.ReverseLookupList);
            var valueFieldNameParam = GetRuleParameter(rule, BusinessRuleParameterType.ReverseLookupValueFieldName);
            var valueKeyFieldName = FieldHelper.GetControlByFieldName(valueFieldNameParam);
            if (valueKeyFieldName != null && lookupDescription.NotEmpty())
            {
                var lookupValue = await FieldHelper.GetLookupKey(lookupDescription, valueKeyFieldName.Text);

                foreach (var targetPageFieldId in rule.TargetPageFieldIds)
                {
                    await FieldHelper.SetControlValue(targetPageFieldId, lookupValue);
                }
            }

            return retval;
        }

        private void FireChangePage(BusinessRuleView rule, bool isScaffolding)
        {
            var pageName = GetRuleParameter(rule, BusinessRuleParameterType.ChangePageName);
            var validate = GetRuleParameter(rule, BusinessRuleParameterType.ChangePageValidate);
            // Navigation is requested by message. MustValidate comes from the ChangePageValidate
            // parameter, and the scaffolding flag travels with the request.
            _messagingService.Publish(new ShowPageMessage()
            {
                PageName = pageName,
                MustValidate = validate.ToBool(),
                IsScaffolding = isScaffolding
            });
        }

        private bool FireShowHidePage(BusinessRuleView rule, bool triggerResult)
        {
            var pageName = GetRuleParameter(rule, BusinessRuleParameterType.ShowHidePageName);
            // The page's visibility follows the run condition directly.
            var retval = FieldHelper.ChangePageVisibility(pageName, triggerResult);
            return retval;
        }

        private bool FireShowHideControl(BusinessRuleView rule, bool triggerResult)
        {
            var retval = false;

            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                if (FieldHelper.GetControlByPageFieldId(targetPageFieldId) is ITextField targetControlField)
                {
                    // A control that is the only control on its page is left visible.
                    if (!targetControlField.PageFieldInfo.IsSingleControlOnPage)
                    {
                        if (targetControlField is Xamarin.Forms.VisualElement element)
                        {
                            // The change is queued on the UI thread, and the rule does not wait
                            // for it before reporting success.
                            Xamarin.Forms.Device.InvokeOnMainThreadAsync(() => element.IsVisible = triggerResult);
                            retval = true;
                        }
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Targets become read-only when the condition is false. Status pickers use their own
        /// UpdateIsReadOnly. Every other target has IsReadOnly set directly.
        /// </summary>
        private bool FireEnableDisableControl(BusinessRuleView rule, bool triggerResult)
        {
            bool retval = false;

            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                var targetControlField = FieldHelper.GetControlByPageFieldId(targetPageFieldId);
                if (targetControlField is StatusPickerControl statusPicker)
                {
                    statusPicker.UpdateIsReadOnly(!triggerResult);
                    retval = true;
                }
                else
                {
                    targetControlField.IsReadOnly = !triggerResult;
                    retval = true;
                }
            }

            return retval;
        }

        /// <summary>
        /// Expands FieldValue with the control value, the source id and an optional sub-field name,
        /// then writes the result to every target.
        /// </summary>
        private async Task<bool> FireSetFieldValueOnTrigger(int sourcePageFieldId, BusinessRuleView rule, string controlValue, bool isScaffolding)
        {
            var fieldValueParam = GetRuleParameter(rule, BusinessRuleParameterType.FieldValue);
            var subFieldNameParam = GetRuleParameter(rule, BusinessRuleParameterType.SetFieldValueSubFieldName);
            var targetValue = await FieldHelper.ExpandMacro(fieldValueParam, JobData, controlValue, sourcePageFieldId, true, true, false, subFieldNameParam);

            // isScaffolding is passed as the cascade-prevention flag, so writes made while
            // scaffolding do not set off further rules.
            return await SetTargetPageFieldsValue(rule, targetValue, isScaffolding);
        }

        private bool FireSetMandatoryProperty(BusinessRuleView rule, bool triggerResult)
        {
            var retval = false;

            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                if (FieldHelper.GetControlByPageFieldId(targetPageFieldId) is ITextField targetControlField)
                {
                    // Each text target's mandatory state follows the run condition.
                    targetControlField.IsMandatory = triggerResult;
                    retval = true;
                }
            }

            return retval;
        }

        private async Task FireSubstringFieldValue(BusinessRuleView rule)
        {
            var startPosString = GetRuleParameter(rule, BusinessRuleParameterType.SubstringStartPosition);
            var numCharsString = GetRuleParameter(rule, BusinessRuleParameterType.SubstringNumCharacters);
            var fieldValueString = GetRuleParameter(rule, BusinessRuleParameterType.SubstringFieldValue);
            // The start position and length must both be integers, or the rule does nothing.
            if (!int.TryParse(startPosString, out var startPos))
            {
                return;
            }

            if (!int.TryParse(numCharsString, out var numChars))
            {
                return;
            }

            var expandedFieldValue = await ExpandMacro(fieldValueString);
            var newControlValue = PerformSubStringOperation(expandedFieldValue, startPos, numChars);

            foreach (var targetPageFieldId in rule.TargetPageFieldIds)
            {
                if (FieldHelper.GetControlByPageFieldId(targetPageFieldId) != null)
                {
                    await FieldHelper.SetControlValue(targetPageFieldId, newControlValue);
                }
            }
        }

        /// <summary>
        /// Returns the text from the zero-based startPos, with at most numChar characters. For
        /// "ABCDEF", start 2 and length 3 give "CDE", and start 4 and length 10 give "EF". A start
        /// equal to or beyond the length gives an empty string.
        /// </summary>
        private static string PerformSubStringOperation(string expandedControlValue, int startPos, int numChar)
        {
            var retval = "";
            var len = expandedControlValue.Length;
            if (len >= startPos)
            {
                retval = (len - startPos <= numChar)
                    ? expandedControlValue.Substring(startPos)
                    : expandedControlValue.Substring(startPos, numChar);
            }

            return retval;
        }

        private void FireValidateCurrentPage(BusinessRuleView rule, int sourcePageFieldId, bool isScaffolding)
        {
            // Nothing is validated while scaffolding. Otherwise one ValidateCurrentPageMessage is
            // published per target.
            if (!isScaffolding)
            {
                foreach (var targetPageFieldId in rule.TargetPageFieldIds)
                {
                    var targetField = FieldHelper.GetControlByPageFieldId(targetPageFieldId);
                    var validateMessage = new ValidateCurrentPageMessage { TargetField = targetField };
                    _messagingService.Publish(validateMessage);
                }
            }
        }

        private void FireValidateField(BusinessRuleView rule, string controlValue, bool triggerResult)
        {
            // The error is published only when the condition failed. With no configured message,
            // the text is "Invalid value: " followed by the control value.
            if (!triggerResult)
            {
                var message = GetRuleParameter(rule, BusinessRuleParameterType.ValidateFieldMessage);
                if (message.IsEmpty())
                {
                    message = "Invalid value: " + controlValue;
                }

                var errorMessage = new ValidateErrorMessage { Message = message };
                _messagingService.Publish(errorMessage);
            }
        }

        /// <summary>
        /// Returns the value of the first parameter with the given type id. It returns an empty
        /// string when the rule, its parameter list or a matching parameter is absent.
        /// </summary>
        private string GetRuleParameter(BusinessRuleView rule, BusinessRuleParameterType ruleParameterType)
        {
            var retval = string.Empty;
            if (rule?.Parameters != null)
            {
                foreach (var parameter in rule.Parameters)
                {
                    // Matched by numeric id, so each BusinessRuleParameterType value must equal
                    // the stored parameter type id.
                    if (parameter.TypeId == (int)ruleParameterType)
                    {
                        retval = parameter.Value;
                        break;
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// An event of None matches every rule in the category. For any other event the rule must
        /// list that event id, so a rule with no trigger events never matches.
        /// </summary>
        private bool CheckRuleCategoryAndEventType(BusinessRuleView rule, BusinessRuleCategoryType businessRuleCategory, TriggerEventType eventType)
        {
            var retval = false;
            if (rule.BusinessRuleCategoryId == (int)businessRuleCategory)
            {
                if (eventType == TriggerEventType.None)
                {
                    retval = true;
                }
                else if (rule.TriggerEventTypeIds?.Count > 0)
                {
                    foreach (var triggerEventTypeId in rule.TriggerEventTypeIds)
                    {
                        if (triggerEventTypeId == (int)eventType)
                        {
                            retval = true;
                            break;
                        }
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Each combinator folds one sub-result into the running result, which is null before the
        /// first operand. AND and OR take the first operand as it is. NOT accepts exactly one
        /// operand and throws on a second.
        /// </summary>
        private static readonly Dictionary<string, Func<bool?, bool, bool>> BooleanOperators = new Dictionary<string, Func<bool?, bool, bool>>()
        {
            {"AND", (previous, val) => !(previous == null) ? previous.Value && val : val},
            {"OR", (previous, val) => !(previous == null) ? previous.Value || val : val },
            {"NOT", (previous, val) => {
                if (previous != null)
                {
                    throw new Exception("NOT cannot have multiple arguments");
                }
                return !val;
            }},
        };

        /// <summary>
        /// Dates are compared only for DateTime controls, parsed with the fixed "yyyy-MM-dd
        /// HH:mm:ss" format. Numbers are compared only for numeric and textbox controls, each side
        /// parsed with the invariant culture first and then the current culture. Any other control
        /// type, or a side that does not parse, compares as false.
        /// </summary>
        private static bool GreaterThan(string checkValue, string triggerValue, ControlType controlType)
        {
            if (controlType == ControlType.DateTime)
            {
                var checkDate = DateHelper.StringToDateTime(checkValue, "yyyy-MM-dd HH:mm:ss");
                var triggerDate = DateHelper.StringToDateTime(triggerValue, "yyyy-MM-dd HH:mm:ss");
                if (checkDate != null && triggerDate != null)
                {
                    return checkDate > triggerDate;
                }
            }
            else if (controlType == ControlType.Numeric || controlType == ControlType.Textbox)
            {
                var checkIsDouble = double.TryParse(checkValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var checkNumeric) || double.TryParse(checkValue, out checkNumeric);
                var triggerIsDouble = double.TryParse(triggerValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var triggerNumeric) || double.TryParse(triggerValue, out triggerNumeric);
                return checkIsDouble && triggerIsDouble && checkNumeric > triggerNumeric;
            }

            return false;
        }

        /// <summary>
        /// The same as GreaterThan with the comparison reversed. Both sides must parse or the
        /// result is false, so "&lt;" is not simply the negation of "&gt;".
        /// </summary>
        private static bool LessThan(string checkValue, string triggerValue, ControlType controlType)
        {
            if (controlType == ControlType.DateTime)
            {
                var checkDate = DateHelper.StringToDateTime(checkValue, "yyyy-MM-dd HH:mm:ss");
                var triggerDate = DateHelper.StringToDateTime(triggerValue, "yyyy-MM-dd HH:mm:ss");
                if (checkDate != null && triggerDate != null)
                {
                    return checkDate < triggerDate;
                }
            }
            else if (controlType == ControlType.Numeric || controlType == ControlType.Textbox)
            {
                var checkIsDouble = double.TryParse(checkValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var checkNumeric) || double.TryParse(checkValue, out checkNumeric);
                var triggerIsDouble = double.TryParse(triggerValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var triggerNumeric) || double.TryParse(triggerValue, out triggerNumeric);
                return checkIsDouble && triggerIsDouble && checkNumeric < triggerNumeric;
            }

            return false;
        }

        /// <summary>
        /// Records that the asset was inspected now and had no defect. A blank asset id or a class
        /// id that is not an integer is logged and shown in a popup rather than rethrown, so this
        /// failure never reaches FireBusinessRules.
        /// </summary>
        private async Task FireUpdateNoDefect(BusinessRuleView rule)
        {
            try
            {
                var assetIdFieldParam = GetRuleParameter(rule, BusinessRuleParameterType.UpdateNoDefect_AssetIdField);
                var assetClassIdFieldParam = GetRuleParameter(rule, BusinessRuleParameterType.UpdateNoDefect_AssetClassIdField);

                var assetIdField = FieldHelper.GetControlByFieldName(assetIdFieldParam);
                var assetClassIdField = FieldHelper.GetControlByFieldName(assetClassIdFieldParam);

                var assetId = assetIdField.Text;
                var assetClassIdValid = int.TryParse(assetClassIdField.Text, out var assetClassId);

                if (string.IsNullOrEmpty(assetId))
                {
                    throw new Exception("AssetId within field '" + assetIdFieldParam + "' cannot be blank");
                }

                if (!assetClassIdValid)
                {
                    throw new Exception("AssetClassId within field '" + assetClassIdFieldParam + "' with value of '" + assetClassIdField?.Text + "' is not a numeric integer");
                }

                var inspectionNoDefectInfo = new InspectionNoDefectInfoView { AssetId = assetId, AssetClassId = assetClassId, InspectionDate = DateTime.Now };
                await _prisaRaMetadataService.SaveInspectionNoDefect(inspectionNoDefectInfo);
            }
            catch (Exception ex)
            {
                _logService.LogException(ex);
                var generalInfo = new ShowMessagePopup { Message = ex.Message };
                _messagingService.Publish(generalInfo);
            }
        }

        /// <summary>
        /// Operator names are exact dictionary keys. "==" and "Equals" are aliases, as are "&gt;"
        /// and "GreaterThan", and "&lt;" and "LessThan". "contains" uses String.Contains and is
        /// case-sensitive, while "like" is the case-insensitive form. "EndWith" and "starts with"
        /// ignore case in the current culture.
        /// </summary>
        private static readonly Dictionary<string, Func<string, string, ControlType, bool>> ComparisonOperators = new Dictionary<string, Func<string, string, ControlType, bool>>()
        {
            {"==", (checkValue, triggerValue, fieldDataType) => checkValue.SameAs(triggerValue)},
            {"Equals", (checkValue, triggerValue, fieldDataType) => checkValue.SameAs(triggerValue)},
            {"contains", (checkValue, triggerValue, fieldDataType) => checkValue.Contains(triggerValue)},
            {"like", (checkValue, triggerValue, fieldDataType) => checkValue.IndexOf(triggerValue, StringComparison.OrdinalIgnoreCase) >= 0},
            {"EndWith", (checkValue, triggerValue, fieldDataType) => checkValue.EndsWith(triggerValue, StringComparison.CurrentCultureIgnoreCase)},
            {"starts with", (checkValue, triggerValue, fieldDataType) => checkValue.StartsWith(triggerValue, StringComparison.CurrentCultureIgnoreCase)},
            {"!=", (checkValue, triggerValue, fieldDataType) => !checkValue.SameAs(triggerValue)},
            {">", (checkValue, triggerValue, fieldDataType) => GreaterThan(checkValue, triggerValue, fieldDataType)},
            {"<", (checkValue, triggerValue, fieldDataType) => LessThan(checkValue, triggerValue, fieldDataType)},
            {"GreaterThan", (checkValue, triggerValue, fieldDataType) => GreaterThan(checkValue, triggerValue, fieldDataType)},
            {"LessThan", (checkValue, triggerValue, fieldDataType) => LessThan(checkValue, triggerValue, fieldDataType)},
        };

        /// <summary>
        /// Recursively evaluates a tree of field comparisons and nested expressions, combined by
        /// one operator per node. Field comparisons are folded before nested expressions. AND stops
        /// at the first false and OR at the first true, so later children, and their macros, are
        /// not evaluated. A null expression, or a node with no children, is true. An unknown
        /// operator throws.
        /// </summary>
        public async Task<bool> Evaluate(BooleanExpressionView expression)
        {
            if (expression == null)
            {
                return true;
            }
            bool? result = null;
            if (!BooleanOperators.ContainsKey(expression.Operator))
            {
                throw new Exception("Unsupported boolean operator '" + expression.Operator + "'");
            }

            Func<bool?, bool, bool> op = BooleanOperators[expression.Operator];

            foreach (var expr in expression.PageFieldExpressions)
            {
                // For AND with children true and then false, the fold gives true, then false, and
                // the method returns false at once.
                result = op(result, await Evaluate(expr));
                if (expression.Operator == "AND" && result.Value == false)
                {
                    return result.Value;
                }

                if (expression.Operator == "OR" && result.Value)
                {
                    return result.Value;
                }
            }

            foreach (var expr in expression.BooleanExpressions)
            {
                result = op(result, await Evaluate(expr));
                if (expression.Operator == "AND" && result.Value == false)
                {
                    return result.Value;
                }

                if (expression.Operator == "OR" && result.Value)
                {
                    return result.Value;
                }
            }

            return result == null || result.Value;
        }

        /// <summary>
        /// Compares the current value of the referenced control, optionally narrowed to a
        /// sub-field, with the macro-expanded expression value. A control that cannot be found
        /// evaluates to false, while a null expression evaluates to true.
        /// </summary>
        private async Task<bool> Evaluate(PageFieldExpressionView expression)
        {
            if (expression == null)
            {
                return true;
            }

            var control = FieldHelper.GetControlByPageFieldId(expression.PageFieldId);
            if (control != null)
            {
                var fieldValue = string.Empty;

                if (control is BaseControl)
                {
                    // BaseControl supplies its value through GetControlValue. Other controls fall
                    // back to Text, with null becoming empty.
                    fieldValue = (control as BaseControl).GetControlValue();
                }
                else
                {
                    fieldValue = control.Text ?? string.Empty;
                }

                if (expression.SubField.NotEmpty())
                {
                    // Map controls read sub-fields themselves. Other controls have the sub-field
                    // extracted from their value by FieldHelper.
                    if (control is IMapControl gisControl)
                    {
                        fieldValue = gisControl.GetSubField(expression.SubField);
                    }
                    else
                    {
                        fieldValue = FieldHelper.GetSubField(expression.SubField, fieldValue);
                    }
                }

                // The right-hand value is expanded against JobData with an empty control value, so
                // it can refer to other fields of the job.
                var value = await ExpandMacro(expression.Value);

                if (!ComparisonOperators.ContainsKey(expression.Operator))
                {
                    throw new Exception("Unsupported comparison operator '" + expression.Operator + "'");
                }

                // The control's FieldTypeId is cast to ControlType, which decides whether ">" and
                // "<" compare as dates or as numbers.
                return ComparisonOperators[expression.Operator](fieldValue, value, (ControlType)control.PageFieldInfo.FieldTypeId);
            }

            return false;
        }
    }
}
