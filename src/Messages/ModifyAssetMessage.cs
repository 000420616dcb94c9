/*
 * IMessage describing a change to one asset by id, class id and change type.
 */
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
    public class ModifyAssetMessage : IMessage
    {
        public string AssetId { get; set; }

        public int AssetClassId { get; set; }

        public enum AssetModificationTypeEnum
        {
            /// <summary>
            /// Zero is the enum default, so a message whose type is never set reads as Unknown.
            /// </summary>
            Unknown = 0,
            Add = 1,
            Modify = 2,
            Delete = 3
        }

        public AssetModificationTypeEnum AssetModificationType { get; set; }
       
    }
}
