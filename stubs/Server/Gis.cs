// Stand-in for the company's REST server (asset, inspection and GIS endpoints, the GIS exports
// as GeoPackage/MBTiles files) and for what3words' coordinate conversion.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using static DalvaNex.Server.Store;

namespace DalvaNex.Server
{
    public static partial class ServerApp
    {
        static void MapGis(WebApplication app, RouteGroupBuilder g, Store s)
        {
            lock (s)
            {
                var now = s.Now();
                foreach (var (type, name) in new[] { (3, "osm"), (4, "aerial") })
                {
                    var id = ++s.NextId;
                    s.Exports.Add((id, type, now, $"{name}_{id}.mbtiles", Tiles(s, type == 4)));
                }
            }
            g.MapGet("/versions/prisara", (HttpContext c) =>
            {
                lock (s)
                {
                    return Json(s.PrisaRaVersion > QueryValue(c, "staticDataVersionNumber", 0) ? Arr(new[] { Obj(("VersionNumberTypeId", 1), ("CurrentNumber", s.PrisaRaVersion),
                        ("AutoSync", true), ("IsPrisaRa", true), ("LastUpdated", Stamp(s.Now()))) }) : new JsonArray());
                }
            });
            foreach (var (route, set) in new[] { ("/Settings/prisara", "PrisaRaSettings"), ("/DefectInspection/DefectTypes", "DefectTypes"),
                ("/ConditionInspection/ConditionInspectionTypes", "ConditionInspectionTypes"), ("/ConditionInspection/ConditionInspectionFactors", "ConditionInspectionFactors"),
                ("/AssetAttributes/FieldDefinitions", "AssetAttributeFields"), ("/AssetAttributes/ExtraFieldDefinitions", "AssetExtraFields"),
                ("/AssetClasses/GroupReferences", "AssetClassGroupReferences"), ("/AssetClasses/Components", "AssetClassComponents"),
                ("/AssetClasses/UtilityPointDepths", "AssetClassUtilityPointDepths"), ("/ContractActivities", "ContractActivities") })
            {
                g.MapGet(route, () => { lock (s) return Json(Arr(s.Since(set, DateTime.MinValue))); });
            }
            foreach (var (route, set, key) in new[] { ("/DefectInspection/History", "DefectInspectionHistory", "DefectInspectionHistory"),
                ("/ConditionInspection/History", "ConditionInspectionHistory", "ConditionInspectionHistory"),
                ("/DefectInspection/NoDefectHistory", "InspectionNoDefectHistory", "InspectionNoDefectHistory"),
                ("/AssetAttributes", "AssetAttributeData", "AssetAttributeData"), ("/AssetAttributes/ExtraFields", "AssetExtraFieldData", "AssetExtraFieldsData"),
                ("/Styles", "MapStyles", "MapStyleData"), ("/Styles/rules", "MapStyleAssetClasses", "MapStyleAssetClassData"), ("/Styles/staticRules", "MapStyleStaticRules", "MapStyleStaticRuleData") })
            {
                g.MapGet(route, (HttpContext c) =>
                {
                    lock (s)
                    {
                        var to = Stamp(s.Now());
                        var page = s.Since(set, From(QueryValue(c, "from"))).Skip(QueryValue(c, "skip", 0)).Take(QueryValue(c, "take", int.MaxValue));
                        return Json(Obj((key, Arr(page)), ("To", to)));
                    }
                });
            }
            g.MapGet("/DefectInspection/HistoryMedia", (HttpContext c) => Media(s, QueryValue(c, "worksRequestNumber")));
            g.MapGet("/ConditionInspection/HistoryMedia", (HttpContext c) => Media(s, QueryValue(c, "inspectionDataId")));
            g.MapPost("/AssetAttributes", async Task<IResult> (HttpContext c) => Accept(s, "AssetAttributeData", (await Body(c)).AsArray(), "AssetClassId", "AssetId"));
            g.MapPost("/AssetAttributes/ExtraFields", async Task<IResult> (HttpContext c) => Accept(s, "AssetExtraFieldData", (await Body(c)).AsArray(), "AssetClassId", "AssetId", "ComponentId"));
            g.MapPost("/Asset/Detail", async (HttpContext c) =>
            {
                var body = await Body(c);
                Geometry geometry;
                try
                {
                    geometry = new WKTReader().Read((string)body["AssetGeometry"]);
                }
                catch (Exception)
                {
                    return Results.BadRequest();
                }
                lock (s)
                {
                    var classId = Int(body["AssetClassId"]);
                    var asset = s.Set("Assets").Select(r => r.O).FirstOrDefault(a => (string)a["AssetId"] == (string)body["AssetId"] && Int(a["AssetClassId"]) == classId)
                        ?? Obj(("AssetId", (string)body["AssetId"]), ("AssetClassId", classId), ("ComponentId", 0), ("Symbol", StyleOf(s, classId)));
                    asset["Wkt"] = geometry.AsText();
                    Delta(s, new[] { s.Upsert("Assets", asset, new[] { "AssetId", "AssetClassId" }).O }, new JsonObject[0]);
                    return Results.Ok();
                }
            });
            g.MapPost("/Gis/SnailTrial", async (HttpContext c) =>
            {
                var body = await Body(c);
                lock (s)
                {
                    var trail = Own(body);
                    trail["Wkt"] = new WKBReader().Read(Convert.FromBase64String((string)body["WKB"])).AsText();
                    trail.Remove("WKB");
                    Delta(s, new JsonObject[0], new[] { s.Upsert("SnailTrails", trail, new[] { "TransactionId" }).O });
                    return Results.Ok();
                }
            });
            g.MapGet("/Gis/GisExports", (HttpContext c) =>
            {
                var from = From(QueryValue(c, "from"));
                lock (s)
                {
                    var list = from == DateTime.MinValue ? new[] { Full(s) }.Concat(s.Exports.Where(e => e.Type > 2))
                        : s.Exports.Where(e => e.Type == 2 && e.Time > from);
                    return Json(Obj(("Timestamp", Stamp(s.Now())), ("GisExportInfoList", Arr(list.Select(e => Obj(("GisExportId", e.Id), ("ExportTypeId", e.Type)))))));
                }
            });
            g.MapGet("/Gis/GisExport/{id:int}", (HttpContext c, int id) =>
            {
                (int Id, int Type, DateTime Time, string Name, byte[] Bytes) export;
                lock (s)
                {
                    export = s.Exports.FirstOrDefault(e => e.Id == id);
                }
                if (export.Bytes == null)
                {
                    return Results.NotFound();
                }
                c.Response.Headers.ContentDisposition = "attachment; filename=" + export.Name;
                return Results.File(export.Bytes, "application/octet-stream", enableRangeProcessing: true);
            });
            app.MapGet("/convert-to-3wa", (HttpContext c) =>
            {
                var ll = QueryValue(c, "coordinates").Split(',');
                // Any non-empty key is accepted here, while the what3words API checks the key and
                // refuses one it does not know.
                if (QueryValue(c, "key") == "" || ll.Length != 2 || !double.TryParse(ll[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                    || !double.TryParse(ll[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon) || Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
                {
                    return Results.BadRequest();
                }
                var words = Words(lat, lon);
                var (clat, clon) = Coordinates(words).Value;
                // Unlike what3words, whose addresses are three dictionary words naming roughly 3 m
                // squares and whose reply also carries the square's bounds, country, nearest place
                // and map link, this reply holds only the made-up syllable words, the cell centre
                // and a fixed "en" language.
                return Json(Obj(("words", words), ("coordinates", Obj(("lat", clat), ("lng", clon))), ("language", "en")));
            });
        }

        static IResult Media(Store s, string linkedId)
        {
            lock (s)
            {
                return Json(Arr(s.Since("HistoryMedia", DateTime.MinValue).Where(m => (string)m["LinkedId"] == linkedId)));
            }
        }

        /// <summary>Keeps uploaded asset rows (clean) and answers the accepted list.</summary>
        static IResult Accept(Store s, string set, JsonArray rows, params string[] keys)
        {
            lock (s)
            {
                var accepted = new JsonArray();
                foreach (var row in rows.Select(Own).ToList())
                {
                    row["IsDirty"] = false;
                    s.Upsert(set, row, keys);
                    accepted.Add(row.DeepClone());
                }
                return Json(accepted);
            }
        }

        static int StyleOf(Store s, int classId) =>
            s.Set("MapStyleAssetClasses").Select(r => r.O).Where(m => Int(m["AssetClassId"]) == classId).Select(m => Int(m["StyleId"])).FirstOrDefault();

        /// <summary>The Full export of the current assets, rebuilt only after they changed.</summary>
        static (int Id, int Type, DateTime Time, string Name, byte[] Bytes) Full(Store s)
        {
            var changed = s.Set("Assets").Concat(s.Set("SnailTrails")).Select(r => r.Changed).DefaultIfEmpty(DateTime.MinValue).Max();
            if (!s.Exports.Any(e => e.Type == 1) || s.FullBuilt < changed)
            {
                var id = ++s.NextId;
                s.Exports.RemoveAll(e => e.Type == 1);
                s.Exports.Add((id, 1, s.Now(), $"Full_{id}.gpkg", Gpkg(s, s.Since("Assets", DateTime.MinValue), s.Since("SnailTrails", DateTime.MinValue))));
                s.FullBuilt = changed;
            }
            return s.Exports.First(e => e.Type == 1);
        }

        /// <summary>A Delta export holding the changed rows; its name sorts in the order deltas are made.</summary>
        static void Delta(Store s, IEnumerable<JsonObject> assets, IEnumerable<JsonObject> trails)
        {
            var id = ++s.NextId;
            var now = s.Now();
            s.Exports.Add((id, 2, now, $"Delta_{now:yyyyMMddHHmmssfffffff}_{id}.gpkg", Gpkg(s, assets, trails)));
        }

        static readonly string[] Tables = { "map_point_index", "map_point_multi_index", "map_line_index", "map_line_multi_index", "map_plant_index", "map_plant_multi_index" };

        /// <summary>
        /// Writes a Gis.gpkg as the app reads it: plain SQLite tables, geometry as raw WKB in Web
        /// Mercator (the seed's WKT is Web Mercator) with its extent in xmin..ymax.
        /// </summary>
        static byte[] Gpkg(Store s, IEnumerable<JsonObject> assets, IEnumerable<JsonObject> trails)
        {
            var path = Path.Combine(Path.GetTempPath(), "dalvanex-" + Guid.NewGuid() + ".gpkg");
            using (var db = new SqliteConnection($"Data Source={path};Pooling=False"))
            {
                db.Open();
                using var tx = db.BeginTransaction();
                // None of the GeoPackage standard's own tables, such as gpkg_spatial_ref_sys and
                // gpkg_contents, are created, and geometries carry no GeoPackage binary header, so
                // only readers that query these tables directly as plain SQLite get the data.
                var sql = new StringBuilder("CREATE TABLE map_group (id INTEGER PRIMARY KEY, Map_Group_ID INTEGER, Map_Group_Name TEXT, Asset_Class_ID INTEGER, is_deleted INTEGER);"
                    + "CREATE TABLE LUT_Asset_Class (Asset_Class_ID INTEGER PRIMARY KEY, Asset_Class TEXT, Asset_Class_Group_ID INTEGER, IsPoint INTEGER, IsLine INTEGER, IsPolygon INTEGER, "
                    + "Is_Active INTEGER, is_deleted INTEGER, LabelAttributeKey TEXT, IdAttributeKey TEXT, IsAddressLayer INTEGER);"
                    + "CREATE TABLE asset_class_web_map_zoom_level (id INTEGER PRIMARY KEY, asset_class_id INTEGER, min_zoom_level INTEGER, max_zoom_level INTEGER);"
                    + "CREATE TABLE snail_trail_index (id INTEGER PRIMARY KEY, xmin REAL, xmax REAL, ymin REAL, ymax REAL, asset_class_id INTEGER, logged_by_id INTEGER, "
                    + "start_time TEXT, end_time TEXT, transaction_id TEXT, is_deleted INTEGER, is_expired INTEGER, geom BLOB, is_dirty INTEGER);"
                    + "CREATE TABLE MapAssetAttribute (MapAssetAttributeId INTEGER PRIMARY KEY, MapAssetClassId INTEGER, AttributeKey TEXT, AttributeValue TEXT, LastUpdated TEXT, MapAssetId TEXT);");
                foreach (var t in Tables)
                {
                    sql.Append($"CREATE TABLE {t} (pkid INTEGER PRIMARY KEY, xmin REAL, xmax REAL, ymin REAL, ymax REAL, asset_id TEXT, asset_class_id INTEGER, component_id INTEGER, "
                        + "symbol INTEGER, disposal_date TEXT, geom BLOB, is_dirty INTEGER, label TEXT, external_id TEXT, address TEXT);");
                }
                Exec(db, sql.ToString());
                foreach (var group in s.Since("MapGroups", DateTime.MinValue))
                {
                    foreach (var classId in group["AssetClassIds"].AsArray())
                    {
                        Exec(db, "INSERT INTO map_group (Map_Group_ID, Map_Group_Name, Asset_Class_ID, is_deleted) VALUES ($1, $2, $3, 0)", group["MapGroupId"], group["MapGroupName"], classId);
                    }
                }
                foreach (var ac in s.Since("AssetClasses", DateTime.MinValue))
                {
                    Exec(db, "INSERT INTO LUT_Asset_Class VALUES ($1, $2, $3, $4, $5, $6, 1, 0, $7, $8, $9)", ac["AssetClassId"], ac["AssetClass"], ac["AssetClassGroupId"],
                        ac["IsPoint"], ac["IsLine"], ac["IsPolygon"], ac["LabelAttributeKey"], ac["IdAttributeKey"], ac["IsAddressLayer"]);
                    Exec(db, "INSERT INTO asset_class_web_map_zoom_level (asset_class_id, min_zoom_level, max_zoom_level) VALUES ($1, $2, $3)", ac["AssetClassId"], ac["MinZoomLevel"], ac["MaxZoomLevel"]);
                }
                foreach (var a in assets)
                {
                    var geom = new WKTReader().Read((string)a["Wkt"]);
                    var table = (geom.OgcGeometryType switch
                    {
                        OgcGeometryType.Point => 0, OgcGeometryType.MultiPoint => 1, OgcGeometryType.LineString => 2,
                        OgcGeometryType.MultiLineString => 3, OgcGeometryType.Polygon => 4, _ => 5
                    });
                    var e = geom.EnvelopeInternal;
                    Exec(db, $"INSERT INTO {Tables[table]} (xmin, xmax, ymin, ymax, asset_id, asset_class_id, component_id, symbol, geom, is_dirty, label, external_id, address) "
                        + "VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, 0, $10, $11, $12)", e.MinX, e.MaxX, e.MinY, e.MaxY, a["AssetId"], a["AssetClassId"], a["ComponentId"],
                        a["Symbol"], new WKBWriter().Write(geom), a["Label"], a["ExternalId"], a["Address"]);
                }
                foreach (var t in trails)
                {
                    var geom = new WKTReader().Read((string)t["Wkt"]);
                    var e = geom.EnvelopeInternal;
                    Exec(db, "INSERT INTO snail_trail_index (xmin, xmax, ymin, ymax, asset_class_id, logged_by_id, start_time, end_time, transaction_id, is_deleted, is_expired, geom, is_dirty) "
                        + "VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, 0)", e.MinX, e.MaxX, e.MinY, e.MaxY, t["AssetClassId"], t["LoggedById"], t["StartTime"],
                        t["EndTime"], t["TransactionId"], t["IsDeleted"], t["IsExpired"], new WKBWriter().Write(geom));
                }
                tx.Commit();
            }
            var bytes = File.ReadAllBytes(path);
            File.Delete(path);
            return bytes;
        }

        /// <summary>Runs SQL with $1..$n bound to the values (JSON values unwrapped, null as NULL).</summary>
        static void Exec(SqliteConnection db, string sql, params object[] values)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            for (var i = 0; i < values.Length; i++)
            {
                object v = values[i] switch
                {
                    JsonValue j when j.GetValueKind() == System.Text.Json.JsonValueKind.String => (string)j,
                    JsonValue j when j.GetValueKind() == System.Text.Json.JsonValueKind.Number => Num(j),
                    JsonValue j => (bool)j ? 1 : 0,
                    var other => other
                };
                cmd.Parameters.AddWithValue("$" + (i + 1), v ?? DBNull.Value);
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// An MBTiles file (TMS rows) with one 256 px PNG tile per zoom 0..19 over the seed's
        /// map centre: a plain road-map or aerial-looking pattern.
        /// </summary>
        static byte[] Tiles(Store s, bool aerial)
        {
            var path = Path.Combine(Path.GetTempPath(), "dalvanex-" + Guid.NewGuid() + ".mbtiles");
            var centre = s.Config["MapCenter"].AsArray();
            double lat = (double)centre[0], lon = (double)centre[1];
            using (var db = new SqliteConnection($"Data Source={path};Pooling=False"))
            {
                db.Open();
                Exec(db, "CREATE TABLE metadata (name TEXT, value TEXT); CREATE TABLE tiles (zoom_level INTEGER, tile_column INTEGER, tile_row INTEGER, tile_data BLOB);");
                Exec(db, "INSERT INTO metadata VALUES ('name', $1), ('format', 'png')", aerial ? "aerial" : "osm");
                var png = Png((x, y) => aerial ? ((byte)(60 + (x * 7 + y * 13) % 24), (byte)(90 + (x * 5 + y * 3) % 30), (byte)50)
                    : (x % 64 == 0 || y % 64 == 0 ? ((byte)210, (byte)205, (byte)200) : Math.Abs(x - y) < 4 ? ((byte)255, (byte)255, (byte)255) : ((byte)242, (byte)239, (byte)233)));
                for (var z = 0; z <= 19; z++)
                {
                    var n = 1 << z;
                    var x = (int)((lon + 180) / 360 * n);
                    var r = lat * Math.PI / 180;
                    var y = (int)((1 - Math.Log(Math.Tan(r) + 1 / Math.Cos(r)) / Math.PI) / 2 * n);
                    Exec(db, "INSERT INTO tiles VALUES ($1, $2, $3, $4)", z, x, n - 1 - y, png);
                }
            }
            var bytes = File.ReadAllBytes(path);
            File.Delete(path);
            return bytes;
        }

        /// <summary>A 256x256 RGB PNG from a pixel function.</summary>
        static byte[] Png(Func<int, int, (byte R, byte G, byte B)> pixel)
        {
            const int size = 256;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                for (var y = 0; y < size; y++)
                {
                    z.WriteByte(0);
                    for (var x = 0; x < size; x++)
                    {
                        var (r, g, b) = pixel(x, y);
                        z.Write(new[] { r, g, b });
                    }
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            void chunk(string type, byte[] data)
            {
                var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                png.Write(BigEndian((uint)data.Length));
                png.Write(body);
                uint crc = 0xFFFFFFFF;
                foreach (var b in body)
                {
                    crc ^= b;
                    for (var k = 0; k < 8; k++)
                    {
                        crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                    }
                }
                png.Write(BigEndian(~crc));
            }
            chunk("IHDR", BigEndian(size).Concat(BigEndian(size)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
            chunk("IDAT", raw.ToArray());
            chunk("IEND", new byte[0]);
            return png.ToArray();
        }

        static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        // what3words stand-in: a cell of 1e-4 degrees (about 11 m) is numbered, the number scrambled
        // by a multiplier invertible modulo 10^18, and written as 9 base-100 digits, 3 syllables
        // (consonant + vowel) a word. Coordinates() undoes Words() to the cell centre.
        const string Consonants = "bcdfghjklmnprstvwxyz";
        const ulong Modulus = 1_000_000_000_000_000_000, Scramble = 7_919_000_000_003_177, Unscramble = 139_181_036_512_433_113;

        static string Words(double lat, double lon)
        {
            var row = (ulong)Math.Min(1_799_999, Math.Floor((lat + 90) * 10000));
            var col = (ulong)Math.Floor((lon + 180) * 10000) % 3_600_000;
            var n = (ulong)((UInt128)(row * 3_600_000 + col) * Scramble % Modulus);
            var text = new StringBuilder();
            for (var i = 0; i < 9; i++, n /= 100)
            {
                var d = (int)(n % 100);
                text.Insert(0, $"{Consonants[d / 5]}{"aeiou"[d % 5]}" + (i % 3 == 0 && i > 0 ? "." : ""));
            }
            return text.ToString();
        }

        static (double Lat, double Lon)? Coordinates(string words)
        {
            var parts = (words ?? "").Split('.');
            if (parts.Length != 3 || parts.Any(p => p.Length != 6))
            {
                return null;
            }
            ulong n = 0;
            foreach (var p in parts)
            {
                for (var i = 0; i < 6; i += 2)
                {
                    int c = Consonants.IndexOf(p[i]), v = "aeiou".IndexOf(p[i + 1]);
                    if (c < 0 || v < 0)
                    {
                        return null;
                    }
                    n = n * 100 + (ulong)(c * 5 + v);
                }
            }
            var cell = (ulong)((UInt128)n * Unscramble % Modulus);
            if (cell >= 1_800_000UL * 3_600_000)
            {
                return null;
            }
            return ((cell / 3_600_000) / 10000.0 - 90 + 0.00005, (cell % 3_600_000) / 10000.0 - 180 + 0.00005);
        }
    }
}
