// Stand-in for the Esri ArcGIS Runtime map engine (not served here): a plain engine that draws
// nothing. This file: the root namespace, tile info, data types, and the namespaces the app
// imports without using a type from them.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;

namespace Esri.ArcGISRuntime
{
    /// <summary>Runtime set-up; licensing is a no-op here.</summary>
    public static class ArcGISRuntimeEnvironment
    {
        /// <summary>Nothing to initialise in the stand-in.</summary>
        public static void Initialize()
        {
        }

        /// <summary>Accepts any licence string.</summary>
        public static void SetLicense(string licenseKey)
        {
        }
    }

    /// <summary>Load state of a loadable object.</summary>
    public enum LoadStatus
    {
        NotLoaded,
        Loaded
    }
}

namespace Esri.ArcGISRuntime.ArcGISServices
{
    /// <summary>Image format of tiles.</summary>
    public enum TileImageFormat
    {
        Png8
    }

    /// <summary>One level of a tiling scheme.</summary>
    public class LevelOfDetail
    {
        /// <summary>Creates a level.</summary>
        public LevelOfDetail(int level, double resolution, double scale)
        {
            Level = level;
            Resolution = resolution;
            Scale = scale;
        }

        /// <summary>Level number.</summary>
        public int Level { get; }
        /// <summary>Map units per pixel.</summary>
        public double Resolution { get; }
        /// <summary>Scale denominator.</summary>
        public double Scale { get; }
    }

    /// <summary>A tiling scheme, kept as plain data.</summary>
    public class TileInfo
    {
        /// <summary>Creates a tiling scheme.</summary>
        public TileInfo(int dpi, TileImageFormat format, IEnumerable<LevelOfDetail> levelsOfDetail, MapPoint origin, SpatialReference spatialReference, int tileWidth, int tileHeight)
        {
            Dpi = dpi;
            Format = format;
            LevelsOfDetail = levelsOfDetail.ToList();
            Origin = origin;
            SpatialReference = spatialReference;
            TileWidth = tileWidth;
            TileHeight = tileHeight;
        }

        /// <summary>Dots per inch of the tiles.</summary>
        public int Dpi { get; }
        /// <summary>Tile image format.</summary>
        public TileImageFormat Format { get; }
        /// <summary>The levels.</summary>
        public IReadOnlyList<LevelOfDetail> LevelsOfDetail { get; }
        /// <summary>Top-left origin.</summary>
        public MapPoint Origin { get; }
        /// <summary>Spatial reference of the scheme.</summary>
        public SpatialReference SpatialReference { get; }
        /// <summary>Tile width in pixels.</summary>
        public int TileWidth { get; }
        /// <summary>Tile height in pixels.</summary>
        public int TileHeight { get; }
    }
}

namespace Esri.ArcGISRuntime.Data
{
    /// <summary>Something with a geometry (a graphic).</summary>
    public interface GeoElement
    {
        /// <summary>The element's geometry.</summary>
        Esri.ArcGISRuntime.Geometry.Geometry Geometry { get; }
    }

    /// <summary>A table of features.</summary>
    public class FeatureTable
    {
        /// <summary>Creates a table description.</summary>
        public FeatureTable(string tableName, GeometryType geometryType)
        {
            TableName = tableName;
            GeometryType = geometryType;
        }

        /// <summary>Table name.</summary>
        public string TableName { get; }
        /// <summary>Geometry type of the table.</summary>
        public GeometryType GeometryType { get; }
    }

    /// <summary>A GeoPackage file.</summary>
    public class GeoPackage
    {
        private GeoPackage(string path)
        {
            Path = path;
        }

        /// <summary>Path of the file.</summary>
        public string Path { get; }

        /// <summary>Opens an existing file; throws FileNotFoundException when it is missing.</summary>
        public static Task<GeoPackage> OpenAsync(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("GeoPackage not found", path);
            }
            return Task.FromResult(new GeoPackage(path));
        }
    }
}

namespace Esri.ArcGISRuntime.Data.UtilityNetworks
{
    internal static class Placeholder
    {
    }
}

namespace Esri.ArcGISRuntime.Security
{
    internal static class Placeholder
    {
    }
}

namespace Esri.ArcGISRuntime.Tasks.Offline
{
    internal static class Placeholder
    {
    }
}

namespace Esri.ArcGISRuntime.Tasks.Geocoding
{
    internal static class Placeholder
    {
    }
}
