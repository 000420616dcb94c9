using System;
using System.Threading;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Xamarin.Forms.Internals;

namespace DalvaNex.Client.Helpers
{
    public class AerialImageTiledLayer : ImageTiledLayer
    {
        private readonly IGisDataService _gisDataService;

        public AerialImageTiledLayer(TileInfo tileInfo, Envelope fullExtent, IGisDataService gisDataService) : base(tileInfo, fullExtent)
        {
            _gisDataService = gisDataService;

            // Utilize the no-data image provided by the map service instead of allowing the ArcGIS Runtime to generate its own.
            NoDataTileBehavior = NoDataTileBehavior.Show;
        }

        protected override async Task<ImageTileData> GetTileDataAsync(int level, int row, int column, CancellationToken cancellationToken)
        {
            ImageTileData imageTileData = null;
            // The runtime numbers rows from the top, the service from the bottom, so the row is
            // flipped within the 2^level rows at this level. Example: level 3 has 8 rows, so row 0
            // becomes 7 and row 7 becomes 0.
            int invertedRow = ((int)Math.Pow(2.0, level) - row) - 1;

            MapTile mapTile = await _gisDataService.GetTile(level, invertedRow, column);
            // A null tile gives a null result, which leaves the layer to apply NoDataTileBehavior
            // for that cell.
            if (mapTile != null)
            {
                // The coordinates are the requested ones, so they are in the runtime's
                // row numbering.
                imageTileData = new ImageTileData(level, row, column, mapTile.TileData, "");
            }

            return imageTileData;
        }
    }
}
