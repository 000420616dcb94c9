/*
 * Holds the context of one asset page inside a wizard: the page control, page type, asset class
 * and component identifiers, and asset data retained for the page. ConfigurePage must be called
 * first. It resets retained data and marks the asset as new when the component id is zero. After
 * that, SetAssetData can store the asset id and the attribute and extra dictionaries. Before the
 * page closes, GetCustomValidationRequirement reports whether validation is needed and its result,
 * and SetCustomValidationOutcome turns the outcome into WillSaveData. The panel renders no label
 * and contributes no field data of its own.
 */
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Models;
using System.Collections.Generic;

namespace DalvaNex.Client.CustomControls
{
    public class PageRulePanel : BaseControl
    {
        /// <summary>
        /// Set only by ConfigurePage; GetCustomValidationRequirement dereferences it, so that
        /// method needs configuration first.
        /// </summary>
        private WizardPageControl _pageControl;

        private AssetTabType _pageType;
        public AssetTabType PageType
        {
            get => _pageType;
            private set
            {
                if (_pageType == value) return;

                _pageType = value;
                OnPropertyChanged();
            }
        }

        private int _assetClassId;
        public int AssetClassId
        {
            get => _assetClassId;
            private set
            {
                if (_assetClassId == value) return;

                _assetClassId = value;
                OnPropertyChanged();
            }
        }

        private int _assetClassGroupId;
        public int AssetClassGroupId
        {
            get => _assetClassGroupId;
            private set
            {
                if (_assetClassGroupId == value) return;

                _assetClassGroupId = value;
                OnPropertyChanged();
            }
        }

        private int _componentId;
        public int ComponentId
        {
            get => _componentId;
            private set
            {
                if (_componentId == value) return;

                _componentId = value;
                OnPropertyChanged();
            }
        }

        private bool _isNewAsset;
        public bool IsNewAsset
        {
            get => _isNewAsset;
            private set
            {
                if (_isNewAsset == value) return;

                _isNewAsset = value;
                OnPropertyChanged();
            }
        }

        private bool _willSaveData;
        public bool WillSaveData
        {
            get => _willSaveData;
            set
            {
                if (_willSaveData == value) return;

                _willSaveData = value;
                OnPropertyChanged();
            }
        }
        
        public void ConfigurePage(WizardPageControl pageControl, AssetTabType pageType, int assetClassId, int assetClassGroupId, int componentId)
        {
            _pageControl = pageControl;
            PageType = pageType;
            AssetClassId = assetClassId;
            AssetClassGroupId = assetClassGroupId;
            ComponentId = componentId;
            // Retained data from a previously configured page is cleared so it does not carry over
            // to the new one.
            RetainedAssetAttributeData = null;
            RetainedAssetExtraData = null;
            DataIsSet = false;

            // Component id zero marks an asset not yet saved.
            IsNewAsset = componentId == 0;
        }

        private string _assetId;
        public string AssetId
        {
            get => _assetId;
            private set
            {
                if (_assetId == value) return;

                _assetId = value;
                OnPropertyChanged();
            }
        }
        
        public void SetAssetData(string assetId, Dictionary<int, object> assetAttributeData, Dictionary<int, object> assetExtraData)
        {
            AssetId = assetId;
            RetainedAssetAttributeData = assetAttributeData;
            RetainedAssetExtraData = assetExtraData;
            // DataIsSet stays true until the next ConfigurePage call.
            DataIsSet = true;
        }

        public void UpdateComponent(int componentId)
        {
            // IsNewAsset keeps the value computed by ConfigurePage.
            ComponentId = componentId;
        }

        /// <summary>
        /// Public field without change notification, unlike the properties around it.
        /// </summary>
        public bool ForceRerender;

        private bool _dataIsSet;
        public bool DataIsSet
        {
            get => _dataIsSet;
            private set
            {
                if (_dataIsSet == value) return;

                _dataIsSet = value;
                OnPropertyChanged();
            }
        }
        
        private Dictionary<int, object> _retainedAssetAttributeData;
        public Dictionary<int, object> RetainedAssetAttributeData
        {
            get => _retainedAssetAttributeData;
            private set
            {
                // Equals on a Dictionary compares references, so assigning a different dictionary
                // with the same content still raises a change.
                if (Equals(RetainedAssetAttributeData, value)) return;

                _retainedAssetAttributeData = value;
                OnPropertyChanged();
            }
        }

        private Dictionary<int, object> _retainedAssetExtraData;
        public Dictionary<int, object> RetainedAssetExtraData
        {
            get => _retainedAssetExtraData;
            private set
            {
                if (Equals(RetainedAssetExtraData, value)) return;

                _retainedAssetExtraData = value;
                OnPropertyChanged();
            }
        }

        public override LabelPositionType LabelPosition => LabelPositionType.None;

        public override JobFieldDetailView GetFieldData()
        {
            // The panel has no value of its own to submit.
            return null;
        }

        public CustomValidationRequirement GetCustomValidationRequirement()
        {
            // Validation is required for a new asset or when the page control reports changes.
            // Validate always runs, on a worker thread whose Result is awaited synchronously, even
            // when ValidationRequired is false. New assets get the delete warning key, existing
            // ones the no-save key.
            return new CustomValidationRequirement
            {
                ValidationRequired = IsNewAsset || _pageControl.ChangesDetected(),
                ValidationOutcome = System.Threading.Tasks.Task.Run(async () => await _pageControl.Validate()).Result,
                WarningMessageKey = IsNewAsset ? "CloseInvalidAssetPageMessageDelete" : "CloseInvalidPageMessageNoSave"
            };
        }

        public void SetCustomValidationOutcome(CustomValidationOutcome customValidationOutcome)
        {
            // Data is saved only when validation was both performed and succeeded; skipped
            // validation also leaves WillSaveData false.
            if (customValidationOutcome.PerformedValidation && customValidationOutcome.ValidationSucceeded)
            {
                WillSaveData = true;
            }
            else
            {
                WillSaveData = false;
            }
        }
    }
}
