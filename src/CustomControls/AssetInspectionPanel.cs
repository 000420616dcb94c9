using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using DalvaNex.Client.PageModels;
using FreshTinyIoC;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// Panel shown on the map while inspecting: the inspected asset and the defect, condition,
    /// hierarchy and clear-sub-asset actions of MapBase (its BindingContext).
    /// </summary>
    public class AssetInspectionPanel : ContentView
    {
        private readonly Label _assetLabel = new Label();
        private readonly Button _hierarchyButton;
        private string _assetClassName;
        private int _systemNameId;

        public AssetInspectionPanel()
        {
            _hierarchyButton = new Button { Text = "Hierarchy", Command = new Command(ShowHierarchy), IsVisible = false };
            // the asset the job's map field takes: the inspected one, or the sub-asset picked in the hierarchy
            var selected = new Label();
            selected.SetBinding(Label.TextProperty, nameof(MapBase.AssetKey), stringFormat: "Selected {0}");
            Content = new StackLayout
            {
                BackgroundColor = Color.White,
                Children =
                {
                    _assetLabel,
                    selected,
                    CommandButton("Defect", nameof(MapBase.DefectInspectionTappedCommand)),
                    CommandButton("Condition", nameof(MapBase.ConditionInspectionTappedCommand)),
                    _hierarchyButton,
                    CommandButton("Clear sub-asset", nameof(MapBase.ClearSubAssetCommand))
                }
            };
        }

        /// <summary>
        /// Key of the inspected asset (empty when none).
        /// </summary>
        public string AssetKey { get; private set; } = string.Empty;

        /// <summary>
        /// Class id of the inspected asset, as text.
        /// </summary>
        public string AssetLayer { get; private set; } = string.Empty;

        private static Button CommandButton(string text, string commandPath)
        {
            var button = new Button { Text = text };
            button.SetBinding(Button.CommandProperty, commandPath);
            return button;
        }

        /// <summary>
        /// Makes the asset the inspected one; the hierarchy is offered when canShowHierarchy and
        /// the asset has a system name in its attribute data.
        /// </summary>
        public async Task Update(int assetClassId, string assetKey, List<MapGroupView> mapGroups, bool canShowHierarchy)
        {
            AssetKey = assetKey ?? string.Empty;
            AssetLayer = assetClassId.ToString();
            _assetClassName = mapGroups?.SelectMany(g => g.AssetClasses)
                .FirstOrDefault(c => c.AssetClassId == assetClassId)?.AssetClassValue ?? string.Empty;
            _assetLabel.Text = $"{_assetClassName} {AssetKey}".Trim();

            _systemNameId = 0;
            if (canShowHierarchy && AssetKey.Length > 0)
            {
                var metadataService = FreshTinyIoCContainer.Current.Resolve<IPrisaRaMetadataService>();
                _systemNameId = (await metadataService.GetAssetAttribute(AssetKey, assetClassId))?.SystemNameId ?? 0;
            }
            _hierarchyButton.IsVisible = _systemNameId != 0;
        }

        /// <summary>
        /// Forgets the inspected asset.
        /// </summary>
        public void Clear()
        {
            AssetKey = string.Empty;
            AssetLayer = string.Empty;
            _assetClassName = string.Empty;
            _systemNameId = 0;
            _assetLabel.Text = string.Empty;
            _hierarchyButton.IsVisible = false;
        }

        private void ShowHierarchy()
        {
            var map = MapBase.Instance;
            int.TryParse(AssetLayer, out int assetClassId);
            // The chosen leaf is a sub-asset of the same class; its description is its key.
            var initData = new ParentChildHierarchyInitData
            {
                Title = _assetClassName,
                AssetLayer = assetClassId,
                AssetKey = AssetKey,
                SubAssetLayer = assetClassId,
                SubAssetKey = map.AssetKey == AssetKey ? null : map.AssetKey,
                HierarchySearchFieldId = _systemNameId,
                HierarchySearchFieldValue = _assetClassName,
                OnSelect = data =>
                {
                    if (data != null)
                        map.SubAssetSelectedCommand.Execute(new JobAssetView(AssetLayer, data.Description, null));
                    return Task.CompletedTask;
                }
            };
            map.HierarchyTappedCommand.Execute(initData);
        }
    }
}
