/*
 * Builds a PageCollectionView for an asset tab type, class group, class and component. It converts
 * attribute JSON to and from int-keyed dictionaries, with separate pairs for plain and extra
 * attributes. It also maps single values between a control's string form and a JSON value by field
 * and control type.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Interfaces
{
    public interface IPrisaRaPageCollectionHelperService
    {
        Task<PageCollectionView> GeneratePageCollection(AssetTabType prisaRaPageType, int assetClassGroupId, int assetClassId, int componentId);

        Dictionary<int, object> AttributeJsonToDictionary(string json);
        Dictionary<int, object> AttributeExtraJsonToDictionary(string json);
        string AttributeDictionaryToJson(Dictionary<int, object> dictionary);
        string AttributeExtraDictionaryToJson(Dictionary<int, object> dictionary);

        string GenerateControlValueStringFromJson(AssetFieldType fieldType, ControlType controlType, object jsonValue);
        object GenerateJsonValueObjectFromControlString(AssetFieldType fieldType, ControlType controlType, string controlValue);

    }
}
