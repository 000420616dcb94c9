// Stand-in for the company's REST server (auth API, client API, provisioning, GIS exports) and
// what3words: the server's state, loaded from seed.json and kept in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.Tokens;

namespace DalvaNex.Server
{
    /// <summary>
    /// One stored record with the server time it last changed; Gone marks a deletion.
    /// </summary>
    public class Row
    {
        public JsonObject O;
        public DateTime Changed;
        public bool Gone;
    }

    /// <summary>
    /// A stored job binary (field or grid cell).
    /// </summary>
    public class Binary
    {
        public int Id;
        public int JobMasterId;
        public int PageFieldId;
        public int? GridColumnId;
        public int? RowNumber;
        public byte[] Bytes;
    }

    /// <summary>
    /// All server data. Every change goes through Change/Remove so "changed since" queries and the
    /// static data version numbers follow it. Callers lock on the store.
    /// </summary>
    public class Store
    {
        public static readonly JsonNodeOptions Ci = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // set name -> (id property, static data version type; 0 = none, -1 = inspection metadata)
        static readonly Dictionary<string, (string Id, int Type)> Sets = new Dictionary<string, (string, int)>(StringComparer.OrdinalIgnoreCase)
        {
            ["Crews"] = ("CrewId", 5), ["JobListConfigs"] = ("JobListConfigId", 6), ["LookupTypes"] = ("LookupTypeId", 7),
            ["Lookups"] = ("LookupId", 7), ["JobTypes"] = ("JobTypeId", 8), ["PageCollections"] = ("PageCollectionSnapshotId", 8),
            ["Settings"] = ("SettingId", 9), ["JobStatusTypeTrees"] = ("JobStatusTypeTreeId", 10), ["JobPriorityTypes"] = ("JobPriorityTypeId", 11),
            ["MapStyles"] = ("StyleId", 12), ["MapStyleAssetClasses"] = ("StyleAssetClassId", 12), ["MapStyleStaticRules"] = ("StyleStaticRuleId", 12),
            ["TreeNodes"] = ("TreeNodeId", 0), ["Jobs"] = ("JobMasterId", 0), ["Messages"] = ("MessageId", 0), ["Users"] = ("UserId", 0),
            ["Assets"] = ("AssetId", 0), ["Routes"] = ("CrewId", 0), ["PrisaRaSettings"] = ("Key", -1), ["DefectTypes"] = ("DefectTypeId", -1),
            ["ConditionInspectionTypes"] = ("InspectionTypeId", -1), ["ConditionInspectionFactors"] = ("InspectionTypeFactorId", -1),
            ["AssetAttributeFields"] = ("FieldId", -1), ["AssetExtraFields"] = ("FieldId", -1), ["AssetClassGroupReferences"] = ("AssetClassId", -1),
            ["AssetClassComponents"] = ("ComponentId", -1), ["AssetClassUtilityPointDepths"] = ("DepthId", -1), ["ContractActivities"] = ("ContractItemId", -1),
        };

        readonly Dictionary<string, List<Row>> _data = new Dictionary<string, List<Row>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<int, int> _versions = new Dictionary<int, int>();
        readonly Dictionary<int, DateTime> _versionTimes = new Dictionary<int, DateTime>();
        readonly SymmetricSecurityKey _key = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
        DateTime _last;

        public readonly JsonObject Config;
        public readonly List<Binary> Binaries = new List<Binary>();
        public readonly Dictionary<(int User, int Message), int> Receipts = new Dictionary<(int, int), int>();
        public readonly Dictionary<int, Guid> RefreshTokens = new Dictionary<int, Guid>();
        public readonly Dictionary<string, int> Installations = new Dictionary<string, int>();
        /// <summary>GIS exports: ExportTypeId 1 Full, 2 Delta, 3 osm, 4 aerial.</summary>
        public readonly List<(int Id, int Type, DateTime Time, string Name, byte[] Bytes)> Exports = new List<(int, int, DateTime, string, byte[])>();
        public DateTime FullBuilt = DateTime.MinValue;
        public int PrisaRaVersion = 1;
        public int NextId = 100000;

        /// <summary>
        /// Reads the seed: every top-level array becomes a set of rows, every other value config.
        /// </summary>
        public Store(string seedPath)
        {
            var root = JsonNode.Parse(File.ReadAllText(seedPath), Ci).AsObject();
            Config = new JsonObject(Ci);
            var now = Now();
            foreach (var (name, node) in root)
            {
                if (node is JsonArray list && list.All(n => n is JsonObject))
                {
                    _data[name] = list.Select(n => new Row { O = Own(n), Changed = now }).ToList();
                }
                else
                {
                    Config[name] = node.DeepClone();
                }
            }
            foreach (var type in new[] { 1, 5, 6, 7, 8, 9, 10, 11, 12 })
            {
                _versions[type] = 1;
                _versionTimes[type] = now;
            }
            foreach (var b in Set("FieldBinaries"))
            {
                Binaries.Add(new Binary
                {
                    Id = ++NextId, JobMasterId = Int(b.O["JobMasterId"]), PageFieldId = Int(b.O["PageFieldId"]),
                    GridColumnId = (int?)b.O["GridColumnId"], RowNumber = (int?)b.O["RowNumber"], Bytes = Convert.FromBase64String((string)b.O["Base64"])
                });
            }
        }

        /// <summary>Server clock (UTC), strictly increasing so every change has its own time.</summary>
        public DateTime Now()
        {
            var now = DateTime.UtcNow;
            _last = now > _last ? now : _last.AddTicks(1);
            return _last;
        }

        /// <summary>The server's timestamp text: no zone suffix, full precision.</summary>
        public static string Stamp(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", Inv);

        /// <summary>Reads a client "from" value (own stamp, "s" form or MM/dd/yyyy); empty = the start.</summary>
        public static DateTime From(string s) => string.IsNullOrWhiteSpace(s) ? DateTime.MinValue
            : DateTime.Parse(s.Trim().TrimEnd('Z'), Inv, DateTimeStyles.AllowWhiteSpaces);

        /// <summary>A detached copy whose property names read case-insensitively.</summary>
        public static JsonObject Own(JsonNode n) => JsonNode.Parse(n.ToJsonString(), Ci).AsObject();

        /// <summary>A JSON number whatever its stored type; missing = 0.</summary>
        public static double Num(JsonNode n) => n == null ? 0 : double.Parse(n.ToJsonString(), Inv);

        public static int Int(JsonNode n) => (int)Num(n);

        /// <summary>The whole numbers of a comma list; other entries are skipped.</summary>
        public static List<int> Ids(string csv) => (csv ?? "").Split(',').Select(x => int.TryParse(x.Trim(), NumberStyles.Integer, Inv, out var i) ? (int?)i : null)
            .Where(i => i != null).Select(i => i.Value).ToList();

        public static JsonObject Obj(params (string Name, JsonNode Value)[] props)
        {
            var o = new JsonObject();
            foreach (var (name, value) in props)
            {
                o[name] = value;
            }
            return o;
        }

        public static JsonArray Arr(IEnumerable<JsonNode> items) => new JsonArray(items.ToArray());

        public List<Row> Set(string name)
        {
            if (!_data.TryGetValue(name, out var rows))
            {
                _data[name] = rows = new List<Row>();
            }
            return rows;
        }

        public Row Find(string set, object id)
        {
            var key = Sets.TryGetValue(set, out var s) ? s.Id : "Id";
            return Set(set).FirstOrDefault(r => !r.Gone && string.Equals(r.O[key]?.ToString(), id?.ToString(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Live rows changed after from, as copies.</summary>
        public IEnumerable<JsonObject> Since(string set, DateTime from) =>
            Set(set).Where(r => !r.Gone && r.Changed > from).Select(r => (JsonObject)r.O.DeepClone());

        /// <summary>Ids of rows removed after from.</summary>
        public List<int> GoneSince(string set, DateTime from) =>
            Set(set).Where(r => r.Gone && r.Changed > from).Select(r => Int(r.O[Sets[set].Id])).ToList();

        /// <summary>Adds or replaces a record by its id and stamps it; static data bumps its version.</summary>
        public Row Change(string set, JsonObject o, DateTime? at = null) =>
            Upsert(set, o, new[] { Sets.TryGetValue(set, out var s) ? s.Id : "Id" }, at);

        /// <summary>Adds or replaces the live record matching o on the given key properties.</summary>
        public Row Upsert(string set, JsonObject o, string[] keys, DateTime? at = null)
        {
            var row = Set(set).FirstOrDefault(r => !r.Gone && keys.All(k => string.Equals(r.O[k]?.ToString(), o[k]?.ToString(), StringComparison.OrdinalIgnoreCase)));
            if (row == null)
            {
                Set(set).Add(row = new Row());
            }
            row.O = o;
            row.Changed = at ?? Now();
            Bump(set, row.Changed);
            return row;
        }

        /// <summary>Marks a record removed, so "gone" queries report it.</summary>
        public void Remove(string set, object id)
        {
            var row = Find(set, id);
            if (row != null)
            {
                row.Gone = true;
                row.Changed = Now();
                Bump(set, row.Changed);
            }
        }

        void Bump(string set, DateTime at)
        {
            var type = Sets.TryGetValue(set, out var s) ? s.Type : 0;
            if (type == -1)
            {
                PrisaRaVersion++;
            }
            else if (type > 0)
            {
                _versions[1]++;
                _versions[type] = _versions[1];
                _versionTimes[type] = _versionTimes[1] = at;
            }
        }

        /// <summary>Version entries newer than the client's overall number, with the overall entry.</summary>
        public JsonArray Versions(int clientNumber)
        {
            var changed = _versions.Where(v => v.Value > clientNumber).OrderBy(v => v.Key);
            return Arr(changed.Select(v => Obj(("VersionNumberTypeId", v.Key), ("CurrentNumber", v.Value), ("AutoSync", true),
                ("IsPrisaRa", false), ("LastUpdated", Stamp(_versionTimes[v.Key])))));
        }

        public JsonObject User(string email) => Set("Users").Select(r => r.O)
            .FirstOrDefault(u => string.Equals((string)u["Email"], email?.Trim(), StringComparison.OrdinalIgnoreCase));

        public List<int> CrewsOf(JsonObject user) => user["CrewIds"].AsArray().Select(Int).ToList();

        /// <summary>Issues an HMAC-signed JWT with exp and a new refresh token.</summary>
        public JsonObject Issue(JsonObject user)
        {
            var id = Int(user["UserId"]);
            var life = Config["TokenLifetimeSeconds"] != null ? Int(Config["TokenLifetimeSeconds"]) : 3600;
            var now = DateTime.UtcNow;
            var token = new JwtSecurityToken("dalvanex-stand-in", "dalvanex-client",
                new[] { new Claim("sub", id.ToString(Inv)), new Claim("email", (string)user["Email"]), new Claim("name", (string)user["Fullname"]) },
                now, now.AddSeconds(life), new SigningCredentials(_key, SecurityAlgorithms.HmacSha256));
            RefreshTokens[id] = Guid.NewGuid();
            return Obj(("email", (string)user["Email"]), ("full_name", (string)user["Fullname"]),
                ("access_token", new JwtSecurityTokenHandler().WriteToken(token)), ("expires_in", life), ("refresh_token", RefreshTokens[id].ToString()));
        }

        /// <summary>The user of a valid, unexpired bearer token, or null.</summary>
        public JsonObject Bearer(string header)
        {
            if (header == null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            try
            {
                var p = new TokenValidationParameters
                {
                    IssuerSigningKey = _key, ValidIssuer = "dalvanex-stand-in", ValidAudience = "dalvanex-client", ClockSkew = TimeSpan.Zero
                };
                new JwtSecurityTokenHandler().ValidateToken(header.Substring(7).Trim(), p, out var token);
                return Find("Users", ((JwtSecurityToken)token).Subject)?.O;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool SameSecret(string a, string b) =>
            a != null && b != null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
    }
}
