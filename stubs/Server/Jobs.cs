// Stand-in for the company's REST server: jobs, job binaries, status changes, route planning,
// messages, locations and device installations of the client API.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using static DalvaNex.Server.Store;

namespace DalvaNex.Server
{
    public static partial class ServerApp
    {
        // Planning assumptions: average drive speed and time spent at each job.
        const double SpeedMetresPerSecond = 40000 / 3600.0;
        const int MinutesOnSite = 30;

        /// <summary>Seed jobs get JobDetails as a JSON string and non-null lists; ids continue after the seed's.</summary>
        static void Prepare(Store s)
        {
            foreach (var job in s.Set("Jobs").Select(r => r.O))
            {
                if (job["JobDetails"] is JsonObject details)
                {
                    job["JobDetails"] = details.ToJsonString();
                }
                job["Assets"] ??= new JsonArray();
                job["TreeExternalIds"] ??= new JsonArray();
            }
            s.NextId = Math.Max(s.NextId, s.Set("Jobs").Select(r => Int(r.O["JobMasterId"])).DefaultIfEmpty(0).Max());
        }

        /// <summary>The status type of an id, from any status tree.</summary>
        static JsonObject Status(Store s, int id) => s.Set("JobStatusTypeTrees").SelectMany(t => t.O["JobStatusTypes"].AsArray())
            .Cast<JsonObject>().FirstOrDefault(st => Int(st["JobStatusTypeId"]) == id);

        /// <summary>A job as downloaded: its binaries listed, its status and priority texts and colours, list members never null.</summary>
        static JsonObject JobOut(Store s, Row r)
        {
            var o = (JsonObject)r.O.DeepClone();
            var id = Int(o["JobMasterId"]);
            var status = Status(s, Int(o["JobStatusTypeId"]));
            var priority = s.Set("JobPriorityTypes").Select(p => p.O).FirstOrDefault(p => Int(p["JobPriorityTypeId"]) == Int(o["JobPriorityTypeId"]));
            o["JobStatusDescription"] = (string)status?["Description"];
            o["JobStatusColourHex"] = (string)status?["ColorHex"];
            o["JobPriorityDescription"] = (string)priority?["PriorityValue"];
            o["JobPriorityColourHex"] = (string)priority?["ColorHex"];
            var bins = s.Binaries.Where(b => b.JobMasterId == id).ToList();
            o["FieldBinaryDetails"] = Arr(bins.Where(b => b.GridColumnId == null).Select(FieldBin));
            o["GridBinaryDetails"] = Arr(bins.Where(b => b.GridColumnId != null).Select(GridBin));
            return o;
        }

        static JsonNode FieldBin(Binary b) => Obj(("FieldBinaryDataId", b.Id), ("PageFieldId", b.PageFieldId));

        static JsonNode GridBin(Binary b) => Obj(("GridBinaryDataId", b.Id), ("PageFieldId", b.PageFieldId), ("RowNumber", b.RowNumber), ("GridColumnId", b.GridColumnId));

        static void MapJobs(RouteGroupBuilder g, Store s)
        {
            g.MapGet("/jobs/synclist", (HttpContext c) =>
            {
                var from = From(QueryValue(c, "lastSyncTime"));
                lock (s)
                {
                    var crews = s.CrewsOf(UserOf(c));
                    var down = new JsonArray();
                    var remove = new JsonArray();
                    foreach (var r in s.Set("Jobs").Where(r => r.Changed > from))
                    {
                        var mine = !r.Gone && crews.Contains(Int(r.O["CrewId"])) && (bool?)Status(s, Int(r.O["JobStatusTypeId"]))?["CanDownload"] != false;
                        if (mine || from > DateTime.MinValue)
                        {
                            (mine ? down : remove).Add(Int(r.O["JobMasterId"]));
                        }
                    }
                    return Json(Obj(("Timestamp", Stamp(s.Now())), ("DownloadJobs", down), ("RemoveJobs", remove)));
                }
            });
            g.MapGet("/jobs/jobdata", (HttpContext c) =>
            {
                var ids = Ids(QueryValue(c, "jobMasterIds"));
                lock (s)
                {
                    return Json(Stamped("Jobs", Arr(ids.Select(id => s.Find("Jobs", id)).Where(r => r != null).Select(r => JobOut(s, r))), s));
                }
            });
            g.MapPost("/jobs/jobdata", async (HttpContext c) =>
            {
                var jobs = (await Body(c)).AsArray();
                lock (s)
                {
                    return Json(Stamped("Jobs", Arr(jobs.Select(j => SaveJob(s, Own(j))).ToList()), s));
                }
            });
            g.MapPost("/jobs/changestatus", async (HttpContext c) =>
            {
                var body = await Body(c);
                lock (s)
                {
                    foreach (var change in body["JobChanges"].AsArray())
                    {
                        var row = s.Find("Jobs", Int(change["JobMasterId"]));
                        var status = Status(s, Int(change["JobStatusTypeId"]));
                        if (row != null && status != null)
                        {
                            row.O["JobStatusTypeId"] = Int(change["JobStatusTypeId"]);
                            row.O["IsClosed"] = (bool)status["IsClosed"];
                            var history = row.O["StatusHistory"] as JsonArray ?? (JsonArray)(row.O["StatusHistory"] = new JsonArray());
                            history.Add(Own(change));
                            s.Change("Jobs", row.O);
                        }
                    }
                    return Results.StatusCode(202);
                }
            });
            g.MapPut("/jobs/{id:int}/lastUpdated", async (HttpContext c, int id) =>
            {
                var stamp = (string)(await Body(c))["LastUpdated"];
                lock (s)
                {
                    var row = s.Find("Jobs", id);
                    if (row == null || !DateTime.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    {
                        return row == null ? Results.NotFound() : Results.BadRequest();
                    }
                    row.O["LastUpdated"] = stamp;
                    row.Changed = From(stamp);
                    return Results.NoContent();
                }
            });
            g.MapPost("/jobs/{id:int}/fieldbinarydata", (HttpContext c, int id) => SaveBinary(c, s, id, false));
            g.MapPost("/jobs/{id:int}/gridbinarydata", (HttpContext c, int id) => SaveBinary(c, s, id, true));
            g.MapGet("/jobs/fieldbinarydata/{id:int}", (int id) => GetBinary(s, id));
            g.MapGet("/jobs/gridbinarydata/{id:int}", (int id) => GetBinary(s, id));
            g.MapGet("/crews/routes", (HttpContext c) =>
            {
                var crews = Ids(QueryValue(c, "crewIds"));
                lock (s)
                {
                    return Json(Stamped("Routes", Arr(s.Since("Routes", DateTime.MinValue).Where(r => crews.Contains(Int(r["CrewId"])))), s));
                }
            });
            g.MapPost("/crews/{crewId:int}/routeplans", async (HttpContext c, int crewId) => RequestPlan(s, UserOf(c), crewId, await Body(c)));
            g.MapGet("/crews/{crewId:int}/routeplans/{planId:int}", (int crewId, int planId) =>
            {
                lock (s)
                {
                    var plan = s.Set("RoutePlans").Select(r => r.O).FirstOrDefault(p => Int(p["RoutePlanId"]) == planId && Int(p["CrewId"]) == crewId);
                    return plan == null ? Results.NotFound() : Json(Obj(("RoutePlanId", planId), ("RoutePlanState", plan["RoutePlanState"].DeepClone())));
                }
            });
            g.MapGet("/messages", (HttpContext c) =>
            {
                var crews = Ids(QueryValue(c, "crewIds"));
                var from = From(QueryValue(c, "from"));
                lock (s)
                {
                    var user = Int(UserOf(c)["UserId"]);
                    var list = s.Since("Messages", from).Where(m => m["CrewIds"] is not JsonArray a || a.Count == 0 || a.Select(Int).Intersect(crews).Any()).ToList();
                    list.ForEach(m => m["MessageReceiptStatusId"] = s.Receipts.TryGetValue((user, Int(m["MessageId"])), out var st) ? st : 0);
                    return Json(Stamped("Messages", Arr(list), s));
                }
            });
            g.MapPost("/messages/{id:int}/receipts", async (HttpContext c, int id) =>
            {
                var status = Int((await Body(c))["MessageReceiptStatusId"]);
                lock (s)
                {
                    if (s.Find("Messages", id) == null || status < 0 || status > 2)
                    {
                        return Results.NotFound();
                    }
                    var key = (Int(UserOf(c)["UserId"]), id);
                    s.Receipts[key] = Math.Max(status, s.Receipts.GetValueOrDefault(key));
                    return Results.StatusCode(202);
                }
            });
            g.MapPost("/user/location", async (HttpContext c) =>
            {
                var body = await Body(c);
                lock (s)
                {
                    s.Set("UserLocations").Add(new Row { O = Obj(("UserId", Int(UserOf(c)["UserId"])), ("Latitude", (double?)body["Latitude"]), ("Longitude", (double?)body["Longitude"])), Changed = s.Now() });
                    return Results.Ok();
                }
            });
            g.MapPost("/cloudnotification/installation", async (HttpContext c) =>
            {
                var device = (string)(await Body(c))["DeviceId"];
                lock (s)
                {
                    s.Installations[device ?? ""] = Int(UserOf(c)["UserId"]);
                    return Results.Ok();
                }
            });
            g.MapDelete("/cloudnotification/installation/{deviceId}", (string deviceId) =>
            {
                lock (s)
                {
                    return s.Installations.Remove(deviceId) ? Results.NoContent() : Results.NotFound();
                }
            });
        }

        /// <summary>
        /// Stores an uploaded job: new jobs get a JobMasterId and number, field and grid details get
        /// ids, and the details as stored are answered.
        /// </summary>
        static JsonObject SaveJob(Store s, JsonObject j)
        {
            var clientJobId = (string)j["ClientJobId"];
            var id = Int(j["JobMasterId"]);
            if (id <= 0 || s.Find("Jobs", id) == null)
            {
                id = ++s.NextId;
            }
            foreach (var k in new[] { "Id", "ClientJobId", "FieldBinaryData", "GridBinaryData", "FieldDetails", "GridDetails", "FieldBinaryDetails", "GridBinaryDetails", "IsFavourite", "IsSelected", "IsNew" })
            {
                j.Remove(k);
            }
            j["JobMasterId"] = id;
            if (string.IsNullOrEmpty((string)j["JobNumber"]))
            {
                j["JobNumber"] = "J" + id;
            }
            var details = JsonNode.Parse(string.IsNullOrEmpty((string)j["JobDetails"]) ? "{}" : (string)j["JobDetails"], Ci).AsObject();
            foreach (var (list, key) in new[] { ("FieldDetails", "JobFieldDetailId"), ("GridDetails", "JobGridDetailId") })
            {
                details[list] ??= new JsonArray();
                foreach (var d in details[list].AsArray().Where(d => Int(d[key]) == 0))
                {
                    d[key] = ++s.NextId;
                }
            }
            j["JobDetails"] = details.ToJsonString();
            var assets = (string)j["AssetDetails"];
            if (!string.IsNullOrEmpty(assets) && JsonNode.Parse(assets) is JsonArray a)
            {
                j["Assets"] = a;
            }
            j["Assets"] ??= new JsonArray();
            j["TreeExternalIds"] ??= new JsonArray();
            j["IsClosed"] = (bool?)Status(s, Int(j["JobStatusTypeId"]))?["IsClosed"] ?? false;
            var parent = s.Find("Jobs", Int(j["ParentJobMasterId"]));
            if (parent != null && (bool?)parent.O["IsParent"] != true)
            {
                parent.O["IsParent"] = true;
                s.Change("Jobs", parent.O);
            }
            var now = s.Now();
            j["LastUpdated"] = Stamp(now);
            s.Change("Jobs", j, now);
            return Obj(("JobMasterId", id), ("ClientJobId", clientJobId), ("JobNumber", (string)j["JobNumber"]),
                ("FieldDetails", details["FieldDetails"].DeepClone()), ("GridDetails", details["GridDetails"].DeepClone()));
        }

        /// <summary>
        /// Keeps one uploaded file (multipart part "files"), named PageFieldId or
        /// PageFieldId,GridColumnId,RowNumber; a newer file for the same place replaces the older.
        /// </summary>
        static async Task<IResult> SaveBinary(HttpContext c, Store s, int jobMasterId, bool grid)
        {
            var file = (await c.Request.ReadFormAsync()).Files.GetFile("files");
            var place = file == null ? null : Ids(file.FileName.Trim('"'));
            if (place == null || place.Count != (grid ? 3 : 1))
            {
                return Results.BadRequest();
            }
            var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            lock (s)
            {
                var job = s.Find("Jobs", jobMasterId);
                if (job == null)
                {
                    return Results.NotFound();
                }
                var bin = new Binary { Id = ++s.NextId, JobMasterId = jobMasterId, PageFieldId = place[0], Bytes = ms.ToArray() };
                if (grid)
                {
                    bin.GridColumnId = place[1];
                    bin.RowNumber = place[2];
                }
                s.Binaries.RemoveAll(b => b.JobMasterId == jobMasterId && b.PageFieldId == bin.PageFieldId && b.GridColumnId == bin.GridColumnId && b.RowNumber == bin.RowNumber);
                s.Binaries.Add(bin);
                s.Change("Jobs", job.O);
                var mine = s.Binaries.Where(b => b.JobMasterId == jobMasterId && (b.GridColumnId != null) == grid);
                return Json(Arr(mine.Select(grid ? GridBin : (Func<Binary, JsonNode>)FieldBin)));
            }
        }

        static IResult GetBinary(Store s, int id)
        {
            lock (s)
            {
                var bin = s.Binaries.FirstOrDefault(b => b.Id == id);
                return bin == null ? Results.NotFound() : Results.Bytes(bin.Bytes, "application/octet-stream");
            }
        }

        /// <summary>
        /// Accepts a plan request and works it out in the background: state 1 (queued) until
        /// done, then 6 (finished) or 7 (rejected: a crew not the user's, an unknown job, a job of none of
        /// the user's crews, or a job without a place).
        /// </summary>
        static IResult RequestPlan(Store s, JsonObject user, int crewId, JsonNode body)
        {
            lock (s)
            {
                var id = ++s.NextId;
                var plan = Obj(("RoutePlanId", id), ("CrewId", crewId), ("RoutePlanState", Obj(("RoutePlanStateId", 1), ("Description", "Queued"))));
                s.Set("RoutePlans").Add(new Row { O = plan, Changed = s.Now() });
                var jobIds = body["JobMasterIds"]?.AsArray().Select(Int).ToList() ?? new List<int>();
                var start = (Num(body["StartLatitude"]), Num(body["StartLongitude"]));
                Task.Run(() =>
                {
                    lock (s)
                    {
                        // An optimise request names no jobs: it plans over all the crew's open jobs.
                        var jobs = jobIds.Count == 0
                            ? s.Set("Jobs").Where(r => !r.Gone && Int(r.O["CrewId"]) == crewId && (bool?)Status(s, Int(r.O["JobStatusTypeId"]))?["IsClosed"] != true
                                && r.O["Latitude"] != null && r.O["Longitude"] != null).ToList()
                            : jobIds.Select(j => s.Find("Jobs", j)).ToList();
                        // Named jobs may belong to any crew of the user's (one plan over a list of two crews).
                        var crews = s.CrewsOf(user);
                        var ok = crews.Contains(crewId) && jobs.Count > 0 && jobs.All(r => r != null && crews.Contains(Int(r.O["CrewId"])) && r.O["Latitude"] != null && r.O["Longitude"] != null);
                        if (ok)
                        {
                            Plan(s, crewId, start, jobs, jobIds.Count == 0);
                        }
                        plan["RoutePlanState"] = ok ? Obj(("RoutePlanStateId", 6), ("Description", "Finished")) : Obj(("RoutePlanStateId", 7), ("Description", "Rejected: unknown crew or job, or a job without a location"));
                    }
                });
                return Json(Obj(("RoutePlanId", id), ("RoutePlanState", plan["RoutePlanState"].DeepClone())));
            }
        }

        /// <summary>
        /// The jobs in the order named, or nearest-neighbour order from the start point when
        /// nearestFirst (an optimise): each job gets its drive from the stop before (metres,
        /// seconds) and a StartOn on arrival; the crew's route summary is kept.
        /// </summary>
        static void Plan(Store s, int crewId, (double Lat, double Lon) at, List<Row> jobs, bool nearestFirst)
        {
            var now = s.Now();
            var time = now;
            var first = (DateTime?)null;
            double total = 0;
            var line = new List<string> { Pt(at) };
            var left = jobs.ToList();
            while (left.Count > 0)
            {
                var next = nearestFirst ? left.OrderBy(r => Metres(at, Place(r))).First() : left[0];
                left.Remove(next);
                var metres = Metres(at, Place(next));
                var secs = (int)Math.Round(metres / SpeedMetresPerSecond);
                first ??= time;
                time = time.AddSeconds(secs);
                total += metres;
                next.O["DriveDistance"] = Math.Round(metres, 1);
                next.O["DriveTime"] = secs;
                next.O["StartOn"] = Stamp(time);
                next.O["LastUpdated"] = Stamp(now);
                s.Change("Jobs", next.O);
                time = time.AddMinutes(MinutesOnSite);
                at = Place(next);
                line.Add(Pt(at));
            }
            s.Change("Routes", Obj(("CrewId", crewId), ("CreatedTime", Stamp(now)), ("StartTime", Stamp(first.Value)), ("EndTime", Stamp(time)),
                ("TotalDriveDistance", Math.Round(total, 1)), ("TotalDriveTime", (int)Math.Round(total / SpeedMetresPerSecond)), ("RouteGeometryWkt", "LINESTRING (" + string.Join(", ", line) + ")")));
        }

        static (double, double) Place(Row r) => (Num(r.O["Latitude"]), Num(r.O["Longitude"]));

        static string Pt((double Lat, double Lon) p) => string.Format(CultureInfo.InvariantCulture, "{0} {1}", p.Lon, p.Lat);

        /// <summary>Great-circle distance in metres.</summary>
        static double Metres((double Lat, double Lon) a, (double Lat, double Lon) b)
        {
            double rad(double d) => d * Math.PI / 180;
            var h = Math.Pow(Math.Sin(rad(b.Lat - a.Lat) / 2), 2) + Math.Cos(rad(a.Lat)) * Math.Cos(rad(b.Lat)) * Math.Pow(Math.Sin(rad(b.Lon - a.Lon) / 2), 2);
            return 2 * 6371000 * Math.Asin(Math.Sqrt(h));
        }
    }
}
