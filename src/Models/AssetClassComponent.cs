/*
 * Defines a SQLite-mapped record that links a component to an asset class, with up to four
 * optional attribute values, built from AssetClassComponentView.
 */
using Newtonsoft.Json;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class AssetClassComponent : Interfaces.IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ComponentId { get; set; }

        public int AssetClassId { get; set; }

        public int? Attribute1 { get; set; }

        public int? Attribute2 { get; set; }

        public int? Attribute3 { get; set; }

        public int? Attribute4 { get; set; }

        public AssetClassComponent()
        {

        }

        /// <summary>
        /// Copies every view field; Id stays 0 so AutoIncrement assigns it on insert.
        /// </summary>
        public AssetClassComponent(AssetClassComponentView view)
        {
            ComponentId = view.ComponentId;
            AssetClassId = view.AssetClassId;
            Attribute1 = view.Attribute1;
            Attribute2 = view.Attribute2;
            Attribute3 = view.Attribute3;
            Attribute4 = view.Attribute4;
        }
    }
}
