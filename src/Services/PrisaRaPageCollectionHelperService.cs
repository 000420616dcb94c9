/*
 * Builds a one-page form description for an asset's attribute fields and extra fields, and
 * converts field values between their stored JSON form and control strings. GeneratePageCollection
 * fetches field metadata and class permissions, turns each field into a page field through
 * GeneratePageFieldView, then attaches event rules: cascading lookup filters between parent and
 * child fields, calculated totals driven by equations, and a depth-to-invert check. Page fields
 * refer to each other through the names GenerateFieldName produces and through negative
 * PageFieldIds. The prefilter helpers build the same pipe-separated chains, either as macros or as
 * actual values, and the JSON helpers map an id/value array to a dictionary and back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Newtonsoft.Json;

namespace DalvaNex.Client.Services
{
    /// <summary>
    /// Apart from the services injected once in the constructor, the class keeps no state between
    /// calls; every page collection is built from scratch.
    /// </summary>
    internal class PrisaRaPageCollectionHelperService : IPrisaRaPageCollectionHelperService
    {
        private readonly IMessagingService _messagingService;
        private readonly IStaticDataService _staticDataService;
        private readonly IW3WService _w3wService;
        private readonly ISettingsService _settingsService;
        private readonly IGisDataService _gisDataService;
        private readonly IPrisaRaMetadataService _prisaRaMetadataService;
        private readonly ILogService _logService;

        public PrisaRaPageCollectionHelperService(IMessagingService messagingService,
                                                     IStaticDataService staticDataService,
                                                     IW3WService w3wService,
                                                     ISettingsService settingsService,
                                                     IGisDataService gisDataService,
                                                     IPrisaRaMetadataService prisaRaMetadataService,
                                                     ILogService logService)
        {
            _messagingService = messagingService;
            _staticDataService = staticDataService;
            _w3wService = w3wService;
            _settingsService = settingsService;
            _gisDataService = gisDataService;
            _prisaRaMetadataService = prisaRaMetadataService;
            _logService = logService;
        }

        /// <summary>
        /// The three metadata fetches run one after another, and all page fields are created before
        /// rules that need to look up other fields are attached. Attribute fields take the first
        /// rows and extra fields follow.
        /// </summary>
        public async Task<PageCollectionView> GeneratePageCollection(AssetTabType prisaRaPageType, int assetClassGroupId, int assetClassId, int componentId)
        {
            var pageTypeId = (int)prisaRaPageType;

            List<PageFieldView> pageFields = new List<PageFieldView>();

            List<AssetAttributeFieldView> assetAttributes = await _prisaRaMetadataService.GetAssetAttributeFields(pageTypeId, assetClassGroupId);
            List<AssetExtraFieldView> assetExtraFields = await _prisaRaMetadataService.GetAssetExtraFields(pageTypeId, assetClassId, componentId);
            AssetClassPermissionView assetClassPermissions = await _prisaRaMetadataService.GetAssetClassPermissions(assetClassId);
            // A missing permission record, or a PermissionId of 0 or below, falls back to Full. So
            // a null record and a record with PermissionId 0 both give Full, while a positive id
            // is cast straight to the enum.
            AssetClassPermissionType permissionType = (AssetClassPermissionType)(assetClassPermissions != null && (int)assetClassPermissions.PermissionId > 0 ? (int)assetClassPermissions.PermissionId : (int)AssetClassPermissionType.Full);
            int pageRowIndex = 0;

            // Keyed by the child's field id, holding the parent's page field. It is filled while
            // walking the list, so a child is linked only when its parent comes earlier in
            // assetAttributes. If two parents name the same child, the later one replaces the
            // earlier one.
            Dictionary<int, PageFieldView> pageFieldsByParentFieldId = new Dictionary<int, PageFieldView>();

            for (int i = 0; i < assetAttributes.Count; ++i)
            {
                AssetAttributeFieldView assetAttribute = assetAttributes[i];
                string preFilterExpression = CalculatePrefilterMacroExpression(assetAttribute, assetClassId, assetAttributes);
                // Defaults for this asset class and class-independent defaults (null AssetClassId)
                // are both kept in list order, and only the first one is used. So whichever
                // matching entry comes first wins, whether it is class-specific or general.
                List<AssetAttributeFieldView.LookupDefault> assetLookupDefaults = assetAttribute.LookupDefaults.Where(lookupDefault => lookupDefault.AssetClassId == assetClassId || (lookupDefault.AssetClassId == null)).ToList();
                string defaultValue = (assetLookupDefaults.Count > 0) ? assetLookupDefaults[0].ValueId : null;
                PageFieldView pageFieldView = GeneratePageFieldView(FieldSourceType.AssetAttribute, assetAttribute.FieldId, assetAttribute.FieldLabel, assetAttribute.FieldTypeId, permissionType, assetAttribute.IsFinancial, assetAttribute.LuTableName, null, preFilterExpression, defaultValue, pageRowIndex, assetAttribute.IsMandatory);
                pageFields.Add(pageFieldView);
                ++pageRowIndex;
                if (assetAttribute.ChildFieldId != null && assetAttribute.ChildFieldId != 0)
                {
                    // The parent is registered before the lookup below, so a child that appears
                    // later in the loop finds it here.
                    pageFieldsByParentFieldId[(int)assetAttribute.ChildFieldId] = pageFieldView;
                }
                if (pageFieldsByParentFieldId.ContainsKey(assetAttribute.FieldId))
                {
                    PageFieldView parent = pageFieldsByParentFieldId[assetAttribute.FieldId];
                    PageFieldView child = pageFieldView;
                    AssignLookupBusinessRule(parent, child);
                }

                string additionalProcessing = assetAttribute.AdditionalProcessing;
                // Contains is an ordinal, case-sensitive substring test, so any processing text
                // that includes "DepthToInvert" anywhere gets the validation rule.
                if (StringHelper.NotEmpty(additionalProcessing) && additionalProcessing.Contains("DepthToInvert"))
                {
                    AssignDepthToInvertValidationBusinessRule(pageFieldView, assetClassId);
                }
            }

            // A second pass runs so that an equation can refer to attributes listed after the
            // calculated field. Extra fields are not yet in pageFields here, so equations only
            // ever resolve to attribute fields.
            for (int i = 0; i < assetAttributes.Count; ++i)
            {
                AssetAttributeFieldView assetAttribute = assetAttributes[i];
                if (!StringHelper.IsEmpty(assetAttribute.Equation))
                {
                    PageFieldView childPageFieldView = pageFields.FirstOrDefault(pageField => pageField.FieldId == assetAttribute.FieldId);
                    if (childPageFieldView != null)
                    {
                        AssignCalculatedTotalBusinessRule(childPageFieldView, assetAttribute.Equation, assetAttributes, pageFields);
                    }
                }
            }

            for (int i = 0; i < assetExtraFields.Count; ++i)
            {
                AssetExtraFieldView assetExtraField = assetExtraFields[i];
                string luOptions = assetExtraField.Options;
                string preFilter = null;
                // Extra fields get no lookup table, prefilter or default, are never financial or
                // mandatory, and get no business rules. Their options string is what drives their
                // list parameters.
                PageFieldView pageFieldView = GeneratePageFieldView(FieldSourceType.AssetExtraField, assetExtraField.FieldId, assetExtraField.FieldLabel, assetExtraField.FieldTypeId, permissionType, false, null, luOptions, preFilter, null, pageRowIndex, false);
                pageFields.Add(pageFieldView);
                ++pageRowIndex;
            }

            // This also covers permission None, because every field is then created invisible. In
            // that case the instruction label shares row 0 with the first hidden field.
            if (!pageFields.Any(pageField => pageField.IsVisible))
            {
                pageFields.Add(GenerateEmptyInstructionPageField());
            }

            // Everything goes on one page with a single column. PageId 0 and snapshot id 0 mark a
            // layout that was generated on the client, and GridPages is left empty.
            PageView pageView = new PageView()
            {
                PageId = 0,
                NumColumns = 1,
                PageFields = pageFields
            };

            return new PageCollectionView
            {
                PageCollectionSnapshotId = 0,
                GridPages = new List<PageView>(),
                Pages = new List<PageView>() { pageView }
            };
        }

        #region Field View Generation

        /// <summary>
        /// Parameters depend on the mapped control type id and on the source field type, which is
        /// why Slider and Numeric are tested on assetFieldType. A lookup parameter is written only
        /// when its value is non-empty, so callers can pass null for anything that does not apply.
        /// </summary>
        private PageFieldView GeneratePageFieldView(FieldSourceType fieldSourceType, int fieldId, string fieldLabel, AssetFieldType assetFieldType, AssetClassPermissionType assetClassPermissionType, bool isFinancial, string luTableName, string luOptions, string preFilter, string defaultValue, int pageRowIndex, bool isMandatory = false)
        {
            List<ParameterView> parameters = new List<ParameterView>();

            // Field types missing from fieldTypeMappings map to 0. They get none of the
            // type-specific parameters below, apart from the Slider and Numeric ones, which are
            // checked on the source type.
            int fieldTypeId = GetFGFieldTypeId(assetFieldType);
            if (fieldTypeId == 5) //Look Up Combo
            {
                if (!StringHelper.IsEmpty(luTableName))
                {
                    parameters.Add(new ParameterView() { TypeId = (int)PageFieldParameterType.ListPickerLookupType, Value = luTableName });
                }
                if (!StringHelper.IsEmpty(luOptions))
                {
                    // The "Y" flag is written together with the options string, so a field that
                    // has options always carries both parameters.
                    parameters.Add(new ParameterView() { TypeId = (int)PageFieldParameterType.ListPickerUseOptions, Value = "Y" });
                    parameters.Add(new ParameterView() { TypeId = (int)PageFieldParameterType.ListPickerOptions, Value = luOptions });
                }
                if (!StringHelper.IsEmpty(preFilter))
                {
                    parameters.Add(new ParameterView() { TypeId = (int)PageFieldParameterType.ListPickerPreFilterLookupValue, Value = preFilter });
                }
                if (!StringHelper.IsEmpty(defaultValue))
                {
                    parameters.Add(new ParameterView() { TypeId = (int)PageFieldParameterType.ListPickerDefaultValue, Value = defaultValue });
                }
            }
            if (fieldTypeId == 18) //Query Combo
            {
                if (!StringHelper.IsEmpty(luTableName))
                {
                    parameters.Add(new ParameterView() { TypeId = (int)PageFieldParameterType.ListSelectorLookupType, Value = luTableName });
                }
                if (!StringHelper.IsEmpty(luOptions))
                {
                    parameters.Add(new ParameterView() { TypeId = (int)PageFieldParameterType.ListSelectorUseOptions, Value = "Y" });
                    parameters.Add(new ParameterView() { TypeId = (int)PageFieldParameterType.ListSelectorOptions, Value = luOptions });
                }
                if (!StringHelper.IsEmpty(preFilter))
                {
                    parameters.Add(new ParameterView() { TypeId = (int)PageFieldParameterType.ListSelectorPreFilterLookupValue, Value = preFilter });
                }
                if (!StringHelper.IsEmpty(defaultValue))
                {
                    parameters.Add(new ParameterView() { TypeId = (int)PageFieldParameterType.ListSelectorDefaultValue, Value = defaultValue });
                }
            }
            if (fieldTypeId == 6) //Date/DateTime 
            {
                // Only the DATE/DATETIME option differs between Date and the other type that maps
                // to 6.
                if (assetFieldType == AssetFieldType.Date)
                {
                    parameters.Add(new ParameterView() { TypeId = (int)PageFieldParameterType.DateTimeType, Value = "DATE" });
                }
                else
                {
                    parameters.Add(new ParameterView() { TypeId = (int)PageFieldParameterType.DateTimeType, Value = "DATETIME" });
                }
            }
            if (assetFieldType == AssetFieldType.Slider)
            {
                // Sliders are fixed to whole numbers from 0 to 100 whatever the metadata says.
                parameters.Add(new ParameterView() { TypeId = (int)PageFieldParameterType.DecimalPlaces, Value = "0" });
                parameters.Add(new ParameterView() { TypeId = (int)PageFieldParameterType.MinimumValue, Value = "0" });
                parameters.Add(new ParameterView() { TypeId = (int)PageFieldParameterType.MaximumValue, Value = "100" });
            }
            if (assetFieldType == AssetFieldType.Numeric)
            {
                parameters.Add(new ParameterView() { TypeId = (int)PageFieldParameterType.DecimalPlaces, Value = "2" });
            }

            // Visibility depends only on the class permission. Read-only applies to the whole
            // class, or only to financial fields under NonFinancial. For example, a financial
            // field under NonFinancial is visible but read-only.
            bool isVisible = assetClassPermissionType != AssetClassPermissionType.None;
            bool isReadonly = assetClassPermissionType == AssetClassPermissionType.ReadOnly || (isFinancial && assetClassPermissionType == AssetClassPermissionType.NonFinancial);
            // The label is compared case-insensitively, so "Asset ID" is also locked. A null label
            // throws here, so every field must have a label.
            if (fieldLabel.ToLowerInvariant().Equals("asset id"))
            {
                isReadonly = true;
            }
            // A read-only field can never be mandatory, because the user could not fill it in.
            isMandatory = (!isReadonly) && isMandatory;

            PageFieldView pageFieldView = new PageFieldView
            {
                PageFieldId = fieldId * -1, //Negative unique Ids signify that the field isn't saved on the server. We can reference them directly using our generated page field ids
                FieldSource = fieldSourceType,
                FieldId = fieldId,
                FieldLabel = fieldLabel,
                FieldName = GenerateFieldName(fieldId),
                FieldTypeId = fieldTypeId,
                SourceFieldTypeId = (int)assetFieldType,
                PageRow = pageRowIndex,
                PageColumn = 0,
                IsReadOnly = isReadonly,
                IsVisible = isVisible,
                IsMandatory = (!isReadonly) && isMandatory,
                LabelPositionTypeId = (int)LabelPositionType.Top,
                IsSystemField = false,
                IsSingleControlOnPage = false,
                Parameters = parameters,
                BusinessRules = new List<BusinessRuleView>() //These are added later
            };

            return pageFieldView;
        }

        /// <summary>
        /// Uses the Job source and field id 0, so it cannot clash with the negative ids of
        /// generated fields. It is bold and read-only, and it carries no rules.
        /// </summary>
        private PageFieldView GenerateEmptyInstructionPageField()
        {
            string noFieldsInstruction = "There are no fields to display for this item, or you do not have permissions to view them.";
            PageFieldView pageFieldView = new PageFieldView
            {
                PageFieldId = 0,
                FieldSource = FieldSourceType.Job,
                FieldId = 0,
                FieldLabel = noFieldsInstruction,
                FieldName = "NoFieldsInstruction",
                FieldTypeId = (int)AssetFieldType.InstructionLabel,
                SourceFieldTypeId = (int)AssetFieldType.InstructionLabel,
                PageRow = 0,
                PageColumn = 0,
                IsReadOnly = true,
                IsVisible = true,
                IsMandatory = false,
                LabelPositionTypeId = (int)LabelPositionType.Top,
                IsSystemField = false,
                IsSingleControlOnPage = false,
                Parameters = new List<ParameterView> { new ParameterView { TypeId = (int)PageFieldParameterType.IsBold, Value = "Y" } },
                BusinessRules = new List<BusinessRuleView>()
            };

            return pageFieldView;
        }

        #endregion

        #region Business Rules

        /*
         * The 'Parent' type is basically whatever control is displayed before the 'Child' control
         * In this scenario (in prisara) the child's list is refiltered by the parent's value whenever the parent changes.
         */
        private void AssignLookupBusinessRule(PageFieldView parent, PageFieldView child)
        {
            // Both values may end up null when the child has no matching parameter. The rule is
            // still added, with null parameter values.
            string luTablename;
            string preFilterExpression;

            // This reads back the lookup table and prefilter parameters that GeneratePageFieldView
            // wrote for list pickers and list selectors. Any other child type gets no cascade rule.
            if (child.FieldTypeId == (int)ControlType.ListPicker)
            {
                luTablename = child.Parameters.Where(parameter => parameter.TypeId == (int)PageFieldParameterType.ListPickerLookupType)?.FirstOrDefault()?.Value;
                preFilterExpression = child.Parameters.Where(parameter => parameter.TypeId == (int)PageFieldParameterType.ListPickerPreFilterLookupValue)?.FirstOrDefault()?.Value;
            }
            else if (child.FieldTypeId == (int)ControlType.ListSelector)
            {
                luTablename = child.Parameters.Where(parameter => parameter.TypeId == (int)PageFieldParameterType.ListSelectorLookupType)?.FirstOrDefault()?.Value;
                preFilterExpression = child.Parameters.Where(parameter => parameter.TypeId == (int)PageFieldParameterType.ListSelectorPreFilterLookupValue)?.FirstOrDefault()?.Value;
            }
            else
            {
                return;
            }

            // The rule lives on the parent and targets the child. When the parent changes, the
            // child's list is refiltered by "prefilter|parent value", so the child's trailing
            // "|[&parent]" macro is left out of the prefilter.
            // A prefilter without that macro (e.g. the class id alone) is kept whole.
            var macroIndex = preFilterExpression?.LastIndexOf("|[&", StringComparison.Ordinal) ?? -1;
            // For example, a child prefilter "42|[&PRP_Virtual_7]" becomes "42" here, and the rule
            // then filters with "42|" followed by the parent's current value. A prefilter "42" on
            // its own has no macro and stays "42".
            if (macroIndex >= 0)
            {
                preFilterExpression = preFilterExpression.Substring(0, macroIndex);
            }
            // The target is the child's negative PageFieldId, which is what lets a rule refer to a
            // page field that was never saved.
            BusinessRuleView lookupBR = new BusinessRuleView
            {
                BusinessRuleCategoryId = (int)BusinessRuleCategoryType.Event,
                IsToggled = false,
                BusinessRuleTypeId = (int)BusinessRuleType.FilteredLookup,
                TriggerEventTypeIds = new List<int> { (int)TriggerEventType.SourceChanged },
                Parameters = new List<ParameterView>()
                {
                    new ParameterView { TypeId = (int)BusinessRuleParameterType.LookupDescription, Value = luTablename },
                    new ParameterView { TypeId = (int)BusinessRuleParameterType.LookupFilter_PreFilterValue, Value = preFilterExpression }
                },
                TargetPageFieldIds = new List<int> { child.PageFieldId }
            };

            // Assign the BR to the 'Parent' control
            parent.BusinessRules.Add(lookupBR);
        }

        private void AssignCalculatedTotalBusinessRule(PageFieldView child, string equation, List<AssetAttributeFieldView> assetAttributes, List<PageFieldView> pagefieldViews)
        {
            // Tokens are separated by '|'. Numeric tokens are attribute field ids and are replaced
            // by "[&field name]", which FireCalculateTotal reads. All other tokens (operators,
            // constants) are kept as they are. For example, "12|*|15" becomes
            // "[&PRP_Virtual_12]|*|[&PRP_Virtual_15]".
            string[] equationFields = equation.Split('|');

            // The equation text keeps its tokens in order, while the operand list collects the
            // page fields that can carry the rule.
            List<string> deNormalisedList = new List<string>();
            List<PageFieldView> pageFieldViewsUsedInCalculation = new List<PageFieldView>();

            foreach (string equationItem in equationFields)
            {
                int fieldId = 0;
                // The token kind is decided only by int.TryParse, so a token such as "100" is
                // looked up as a field id, while "1.5" or "*" is copied as text.
                bool success = int.TryParse(equationItem, out fieldId);
                if (success)
                {
                    AssetAttributeFieldView calculationItem = assetAttributes.FirstOrDefault(assetAttribute => assetAttribute.FieldId == fieldId);
                    string fieldLabel = calculationItem?.FieldLabel;
                    if (fieldLabel == null)
                    {
                        // One unresolved id drops the whole rule for this field, even if other
                        // operands did resolve.
                        return; //Field id is supposed to reference an attribute, but it was not found.
                    }

                    PageFieldView pageFieldView = pagefieldViews.FirstOrDefault(pageField => pageField.FieldId == fieldId);
                    if (pageFieldView != null)
                    {
                        // An id repeated in the equation is added again. With "10|+|10" and a
                        // total with id 20, both list entries are field 10; entry 1 is not above
                        // 20, so entry 1, which is field 10 again, gets the rule.
                        pageFieldViewsUsedInCalculation.Add(pageFieldView);
                    }

                    string replacement = "[&" + GenerateFieldName(fieldId) + "]";
                    deNormalisedList.Add(replacement);
                }
                else
                {
                    deNormalisedList.Add(equationItem);
                }
            }

            // The same field names are then used as "[&...]" macros, so the joined text keeps the
            // original '|' token layout with names in place of ids.
            string deNormalisedEquation = string.Join("|", deNormalisedList);
            PageFieldView targetControl = null;
            // Operands are sorted by FieldId. The rule goes on the lowest operand only when the
            // calculated field's id lies between the two lowest operand ids, or when there is only
            // one operand; otherwise it goes on the second lowest. With no operand page field, no
            // rule is added. With operands 10 and 30, a total with id 20 puts the rule on 10,
            // and a total with id 40 puts it on 30.
            pageFieldViewsUsedInCalculation = pageFieldViewsUsedInCalculation.OrderBy(item => item.FieldId).ToList();
            if (pageFieldViewsUsedInCalculation.Count < 2 || (pageFieldViewsUsedInCalculation[0].FieldId < child.FieldId && pageFieldViewsUsedInCalculation[1].FieldId > child.FieldId))
            {
                targetControl = pageFieldViewsUsedInCalculation.FirstOrDefault();
            }
            else
            {
                targetControl = pageFieldViewsUsedInCalculation[1];
            }
            if (targetControl != null)
            {
                // The result is written to the calculated field with two decimal places, whatever
                // the operands hold.
                BusinessRuleView calculatorBR = new BusinessRuleView
                {
                    BusinessRuleCategoryId = (int)BusinessRuleCategoryType.Event,
                    IsToggled = false,
                    BusinessRuleTypeId = (int)BusinessRuleType.CalculateTotal,
                    TriggerEventTypeIds = new List<int> { (int)TriggerEventType.SourceChanged },
                    Parameters = new List<ParameterView>()
                    {
                        new ParameterView { TypeId = (int)BusinessRuleParameterType.CalculateTotalMacro, Value = deNormalisedEquation },
                        new ParameterView { TypeId = (int)BusinessRuleParameterType.NumDecimalPlaces, Value = "2" }
                    },
                    TargetPageFieldIds = new List<int> { child.PageFieldId }
                };

                // Assign the BR to the Target control
                targetControl.BusinessRules.Add(calculatorBR);
            }
        }

        private void AssignDepthToInvertValidationBusinessRule(PageFieldView pageFieldView, int assetClassId)
        {
            // The check is installed when the field's value is set. It receives the asset class so
            // it can be evaluated for that class.
            BusinessRuleView lookupBR = new BusinessRuleView
            {
                BusinessRuleCategoryId = (int)BusinessRuleCategoryType.Event,
                IsToggled = false,
                BusinessRuleTypeId = (int)BusinessRuleType.ValidateDepthToInvert,
                TriggerEventTypeIds = new List<int> { (int)TriggerEventType.SourceChanged },
                Parameters = new List<ParameterView>()
                {
                    new ParameterView { TypeId = (int)BusinessRuleParameterType.ValidateDepthToInvert_AssetClassId, Value = assetClassId.ToString() },
                },
                TargetPageFieldIds = new List<int> { pageFieldView.PageFieldId }
            };
            // The field that triggers the rule is also its only target, so the check runs against
            // the field's own new value.
            pageFieldView.BusinessRules.Add(lookupBR);
        }

        #endregion

        #region Type Mapping & Serialisation

        /// <summary>
        /// Each entry maps a source field type id to a control type id. Two source ids can share a
        /// control type, for example 4 and 5 both give 6, which GeneratePageFieldView separates
        /// with the DATE/DATETIME parameter.
        /// </summary>
        private static readonly List<FieldTypeMap> fieldTypeMappings = new List<FieldTypeMap>
        {
            new FieldTypeMap() { AF_FieldTypeId = 1, FG_FieldTypeId = 4 },
            new FieldTypeMap() { AF_FieldTypeId = 2, FG_FieldTypeId = 2 },
            new FieldTypeMap() { AF_FieldTypeId = 3, FG_FieldTypeId = 5 },
            new FieldTypeMap() { AF_FieldTypeId = 4, FG_FieldTypeId = 6 },
            new FieldTypeMap() { AF_FieldTypeId = 5, FG_FieldTypeId = 6 },
            new FieldTypeMap() { AF_FieldTypeId = 6, FG_FieldTypeId = 2 },
            new FieldTypeMap() { AF_FieldTypeId = 7, FG_FieldTypeId = 9 },
            new FieldTypeMap() { AF_FieldTypeId = 8, FG_FieldTypeId = 18 }
        };

        private int GetFGFieldTypeId(AssetFieldType afFieldType)
        {
            // A linear search over the small table; the first match is used, and a missing one
            // gives 0.
            FieldTypeMap match = fieldTypeMappings.Find(mapping => mapping.AF_FieldTypeId == (int)afFieldType);
            if (match == null)
            {
                return 0;
            }
            else
            {
                return match.FG_FieldTypeId;
            }
        }

        /// <summary>
        /// A pair of ids used only by the mapping table above.
        /// </summary>
        internal class FieldTypeMap
        {
            public int AF_FieldTypeId { get; set; }
            public int FG_FieldTypeId { get; set; }
        }

        /// <summary>
        /// One element of the stored JSON array, shaped like {"id": 12, "value": ...}. Value keeps
        /// whatever type Json.NET produced for the token.
        /// </summary>
        internal class AFAttributeItem
        {
            [JsonProperty("id")]
            public int Id { get; set; }

            [JsonProperty("value")]
            public object Value { get; set; }
        }

        /// <summary>
        /// Duplicates are checked before filtering, so two entries with id 0 also throw even though
        /// they would be dropped. Ids of 0 or below are left out of the result. For example,
        /// [{"id":3,"value":"a"},{"id":0,"value":null}] gives {3: "a"}.
        /// </summary>
        public Dictionary<int, object> AttributeJsonToDictionary(string json)
        {
            var jsonItems = JsonConvert.DeserializeObject<List<AFAttributeItem>>(json);
            bool hasDefaultId = jsonItems.Any(attributeItem => attributeItem.Id == 0);

            List<int> duplicateIds = jsonItems.GroupBy(attributeItem => attributeItem.Id)
                                              .Where(group => group.Count() > 1)
                                              .Select(y => y.Key).ToList();

            if (duplicateIds.Count > 0)
            {
                // The message lists every repeated id, for example "3,7", and no partial
                // dictionary is returned.
                throw new Exception("Attributes with duplicate ids encountered: " + string.Join(",", duplicateIds) + ".\nCannot proceed.");
            }

            return jsonItems.Where(attributeItem => attributeItem.Id > 0).ToDictionary(afAttributeItem => afAttributeItem.Id, afAttributeItem => afAttributeItem.Value);
        }

        /// <summary>
        /// Works the same way as AttributeJsonToDictionary: duplicate ids throw, and ids of 0 or
        /// below are dropped.
        /// </summary>
        public Dictionary<int, object> AttributeExtraJsonToDictionary(string json)
        {
            var jsonItems = JsonConvert.DeserializeObject<List<AFAttributeItem>>(json);
            bool hasDefaultId = jsonItems.Any(extraAttributeItem => extraAttributeItem.Id == 0);

            var duplicateItems = jsonItems.GroupBy(extraAttributeItem => extraAttributeItem.Id)
                                          .Where(group => group.Count() > 1)
                                          .Select(y => y.Key).ToList();

            if (duplicateItems.Count > 0)
            {
                throw new Exception("Attributes with duplicate ids encountered: " + string.Join(",", duplicateItems) + ".\nCannot proceed.");
            }

            return jsonItems.Where(afExtraAttribute => afExtraAttribute.Id > 0).ToDictionary(extraAttributeItem => extraAttributeItem.Id, extraAttributeItem => extraAttributeItem.Value);
        }

        /// <summary>
        /// Every key is written, including 0 or negative ones, in the dictionary's enumeration
        /// order. Reading the result back with AttributeJsonToDictionary would drop any such keys.
        /// </summary>
        public string AttributeDictionaryToJson(Dictionary<int, object> dictionary)
        {
            List<AFAttributeItem> jsonItems = dictionary.Keys.Select(key => new AFAttributeItem
            {
                Id = key,
                Value = dictionary[key]
            }).ToList();

            return JsonConvert.SerializeObject(jsonItems);
        }

        public string AttributeExtraDictionaryToJson(Dictionary<int, object> dictionary)
        {
            List<AFAttributeItem> jsonItems = dictionary.Keys.Select(key => new AFAttributeItem
            {
                Id = key,
                Value = dictionary[key]
            }).ToList();

            return JsonConvert.SerializeObject(jsonItems);
        }

        /// <summary>
        /// Turns one stored value into the text a control shows. Null becomes "", and fieldType
        /// does not affect the result.
        /// </summary>
        public string GenerateControlValueStringFromJson(AssetFieldType fieldType, ControlType controlType, object jsonValue)
        {
            if (jsonValue == null)
            {
                return "";
            }
            if (controlType == ControlType.DateTime)
            {
                // The value may arrive as a DateTime or as text. Text is parsed with
                // DateTime.TryParse in the current culture, and text that cannot be parsed becomes
                // "".
                DateTime? value = jsonValue as DateTime?;
                if (value == null && jsonValue != null && DateTime.TryParse(jsonValue.ToString(), out DateTime result))
                {
                    value = result;
                }

                if (value == null)
                {
                    return "";
                }

                return DateHelper.DateTimeToString(value.Value);
            }
            if (controlType == ControlType.Checkbox)
            {
                // A real boolean becomes "Y" or "N".
                if (jsonValue?.GetType() == typeof(bool))
                {
                    if ((bool)jsonValue)
                    {
                        return "Y";
                    }
                    else
                    {
                        return "N";
                    }
                }
            }
            if (controlType == ControlType.Checkbox)
            {
                // Any other value on a checkbox becomes "Y" only when it is exactly the string
                // "Yes". "yes", "Y" or a number all give "N".
                if (jsonValue as string == "Yes")
                {
                    return "Y";
                }
                else
                {
                    return "N";
                }
            }

            // Every other control type uses ToString, so numbers are formatted in the current
            // culture.
            return jsonValue.ToString();
        }

        /// <summary>
        /// The reverse of GenerateControlValueStringFromJson. A CheckBox field stored as true
        /// becomes "Y" and then true again, while a text checkbox holding "Yes" becomes "Y" and
        /// then "Yes" again.
        /// </summary>
        public Object GenerateJsonValueObjectFromControlString(AssetFieldType fieldType, ControlType controlType, string controlValue)
        {
            if (controlType == ControlType.DateTime)
            {
                // Control text must match "yyyy-MM-dd HH:mm:ss". Anything else is stored as an
                // empty string, not as null.
                DateTime? value = DateHelper.StringToDateTime(controlValue?.ToString(), "yyyy-MM-dd HH:mm:ss");
                if (value == null)
                {
                    return "";
                }
                return value;
            }
            // Only CheckBox source fields are stored as booleans. The other checkbox-backed fields
            // keep "Yes" or "No" text, and any value other than "Y" counts as unchecked.
            if (controlType == ControlType.Checkbox && fieldType == AssetFieldType.CheckBox)
            {
                if (controlValue == "Y")
                {
                    return true;
                }
                return false;
            }
            if (controlType == ControlType.Checkbox)
            {
                if (controlValue == "Y")
                {
                    return "Yes";
                }
                return "No";
            }

            if (fieldType == AssetFieldType.Numeric)
            {
                decimal result;
                // This parses invariant text, as the numeric control holds. Unparsable or empty
                // text is stored as null, not as 0.
                var success = decimal.TryParse(controlValue, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
                if (success)
                {
                    return result;
                }

                return null;
            }

            if (fieldType == AssetFieldType.Slider || fieldType == AssetFieldType.DropDown)
            {
                int result;
                // Parsed with int.TryParse in the current culture. "12" becomes 12, while "12.5"
                // or empty text becomes null.
                var success = int.TryParse(controlValue, out result);
                if (success)
                {
                    return result;
                }

                return null;
            }

            // Every other field type keeps the control text unchanged, including null.
            return controlValue;
        }

        #endregion

        #region Prefilter Calculation

        /// <summary>
        /// Walks up the ChildFieldId chain by recursion, adding one "[&amp;name]" macro per
        /// ancestor. With field 7 (FilterByAssetClassId, child 8), field 8 (child 9) and class 42:
        /// field 7 gives "42", field 8 gives "42|[&amp;PRP_Virtual_7]", and field 9 gives
        /// "42|[&amp;PRP_Virtual_7]|[&amp;PRP_Virtual_8]". The ChildFieldId links must not form a
        /// cycle, or the recursion never ends.
        /// </summary>
        public static string CalculatePrefilterMacroExpression(AssetAttributeFieldView assetAttribute, int assetClassId, List<AssetAttributeFieldView> assetAttributes)
        {
            string calculatedPrefilterMacroExpression = string.Empty;

            int fieldId = assetAttribute.FieldId;
            // try get a parent with the current field as its child
            AssetAttributeFieldView parentAssetAttribute = assetAttributes.Find(aa => aa.ChildFieldId == fieldId);
            if (parentAssetAttribute != null)
            {
                //Calculate Parent Macro part
                string parentPrefilterString = CalculatePrefilterMacroExpression(parentAssetAttribute, assetClassId, assetAttributes);
                string parentFieldLabel = GenerateFieldName(parentAssetAttribute.FieldId);
                // If the parent chain yields nothing, the macro is dropped and only this field's
                // own class filter can apply. A chain whose top field does not filter by class
                // therefore produces no cascade.
                if (!string.IsNullOrEmpty(parentPrefilterString))
                {
                    calculatedPrefilterMacroExpression = parentPrefilterString + "|[&" + parentFieldLabel + "]";
                }
            }

            // if no cascaded macro exists, but the prefilter should contain the get assetclassId value use that in itself
            if (string.IsNullOrEmpty(calculatedPrefilterMacroExpression) && assetAttribute.FilterByAssetClassId)
            {
                calculatedPrefilterMacroExpression = assetClassId.ToString();
            }

            return calculatedPrefilterMacroExpression;
        }

        /// <summary>
        /// Builds the same chain as CalculatePrefilterMacroExpression, but with the ancestors'
        /// current values in place of macros. In the example above, with field 7 holding 3 and
        /// field 8 holding 11, field 9 gives "42|3|11".
        /// </summary>
        public static string CalculatePrefilterValueExpression(AssetAttributeFieldView assetAttribute, int assetClassId, List<AssetAttributeFieldView> assetAttributes, List<AssetAttributeDataJsonProperty> assetAttributeValues)
        {
            string calculatedPrefilterValueExpression = string.Empty;

            int fieldId = assetAttribute.FieldId;
            // try get a parent with the current field as its child
            AssetAttributeFieldView parentAssetAttribute = assetAttributes.Find(aa => aa.ChildFieldId == fieldId);
            if (parentAssetAttribute != null)
            {
                // get the value for the parent
                string parentPrefilterValueString = CalculatePrefilterValueExpression(parentAssetAttribute, assetClassId, assetAttributes, assetAttributeValues);
                if (!string.IsNullOrEmpty(parentPrefilterValueString))
                {
                    // get a value for the parent control
                    string parentAttributeValue = assetAttributeValues.Find(aav => aav.FieldId == parentAssetAttribute.FieldId)?.FieldValue;
                    // An ancestor with no value breaks the chain at that point. The field then
                    // falls back to the class id, if it filters by class, or to an empty string.
                    if (!string.IsNullOrEmpty(parentAttributeValue))
                    {
                        calculatedPrefilterValueExpression = parentPrefilterValueString + "|" + parentAttributeValue;
                    }
                }
            }

            // if no cascaded macro exists, but the prefilter should contain the get assetclassId value use that in itself
            if (string.IsNullOrEmpty(calculatedPrefilterValueExpression) && assetAttribute.FilterByAssetClassId)
            {
                calculatedPrefilterValueExpression = assetClassId.ToString();
            }

            return calculatedPrefilterValueExpression;
        }

        #endregion

        /// <summary>
        /// Produces the name every macro and lookup uses. Field 12 becomes "PRP_Virtual_12".
        /// </summary>
        public static string GenerateFieldName(int fieldId)
        {
            return "PRP_Virtual_" + fieldId.ToString();
        }

        /// <summary>
        /// The inverse of GenerateFieldName: "PRP_Virtual_12" gives 12. A name that does not leave
        /// an integer once the prefix is removed gives 0, and a null name throws.
        /// </summary>
        public static int GetFieldIdFromName(string fieldName)
        {
            int fieldId = 0;
            int.TryParse(fieldName.Replace("PRP_Virtual_", ""), out fieldId);
            return fieldId;
        }
    }
}
