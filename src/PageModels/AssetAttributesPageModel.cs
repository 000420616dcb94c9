/*
 * Shows an asset's attributes as an editable list and writes them back. Init deserialises the
 * asset's AttributesJson into ListPickerItem entries, with the field name as Key and the value as
 * Description1. SaveAction turns the same list back into name/value pairs, serialises them and
 * sends them to the metadata service along with the asset and class ids from the stored init data,
 * and only then lets the popup close. SaveAction therefore depends on the init data that Init
 * keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Newtonsoft.Json;

namespace DalvaNex.Client.PageModels
{
	public class AssetAttributesPageModelInitData
	{
		public int AssetClassId { get; set; }
		public string AssetId { get; set; }
		public AssetAttributeDataView Asset { get; set; }
		public bool IsReadOnly { get; set; }
		public string IdAttributeKey { get; set; }
	}

	public class AssetAttributesPageModel : BasePopupPageModel
	{
		public List<ListPickerItem> Attributes
		{
			get { return _attributes; }
			set
			{
				// List does not override Equals, so this check skips the update only when the same
				// list instance is assigned again.
				if (Equals(Attributes, value)) {
					return;
				}
				_attributes = value;
				RaisePropertyChanged(nameof(Attributes));
			}
		}

		public bool IsReadOnly
		{
			get { return _isReadOnly; }
			set
			{
				if (_isReadOnly == value) {
					return;
				}
				_isReadOnly = value;
				RaisePropertyChanged(nameof(IsReadOnly));
			}
		}

		private AssetAttributesPageModelInitData _initData;
		IPrisaRaMetadataService _prisaRaMetadataService;
		ILogService _logService;
		private bool _isReadOnly;
		private List<ListPickerItem> _attributes = new List<ListPickerItem>();

		public AssetAttributesPageModel(ILogService logService, IMessagingService messagingService, ITranslator translator, IPrisaRaMetadataService prisaraMetadataService) : base("AssetAttributesPageModel", logService, messagingService, translator)
		{
			PageTitle = Translator.Translate("AssetAttributes");
			_prisaRaMetadataService = prisaraMetadataService;
			_logService = logService;
		}

		protected override async Task SaveAction(object returnObject = null)
		{
			// The base pops the popup only after the save below succeeds, so the page stays open
			// with the edited values when serialising or the save call fails.
			if (Attributes == null) {
				await base.SaveAction(returnObject);
				return;
			}
			try {
				var result = new List<AssetAttributeDataJsonProperty>();
				foreach (var attribute in Attributes) {
					// Order and keys come straight from the list, so each edited Description1
					// becomes the FieldValue of its matching FieldName.
					result.Add(new AssetAttributeDataJsonProperty() { FieldName = attribute.Key, FieldValue = attribute.Description1 });
				}

				var serializedAttributes = JsonConvert.SerializeObject(result);
				var attributeObj = new AssetAttributeDataView()
				{
					AssetId = _initData.AssetId,
					AssetClassId = _initData.AssetClassId,
					AttributesJson = serializedAttributes
				};
				if (!await _prisaRaMetadataService.SaveDirtyAssetAttributes(attributeObj)) {
					return;
				}
			}
			catch (Exception e) {
				LogService.LogException(e);
				return;
			}
			await base.SaveAction(returnObject);
		}

		public override void Init(object initData)
		{
			base.Init(initData);

			var data = initData as AssetAttributesPageModelInitData;
			if (data != null) {
				_initData = data;
				IsReadOnly = _initData.IsReadOnly;
				try {
					var attributes = JsonConvert.DeserializeObject<List<AssetAttributeDataJsonProperty>>(data.Asset.AttributesJson);
					if (attributes != null) {
						// An item is hidden when the page is read-only or when its key equals
						// IdAttributeKey; with IdAttributeKey "Serial" and IsReadOnly false, only
						// the "Serial" entry gets IsHidden true.
						var res = attributes.Select(x => new ListPickerItem { Key = x.FieldName, Description1 = x.FieldValue, IsHidden = _initData.IsReadOnly || x.FieldName.Equals(_initData.IdAttributeKey) });
						Attributes = res.ToList();

					}
				}
				catch (Exception ex) {
					// Malformed JSON or an exception while mapping is logged, and Attributes is
					// left as it was.
					_logService.LogException(ex);
				}
			}
		}
	}
}
