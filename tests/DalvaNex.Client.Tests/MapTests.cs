/*
 * Drives the client through sign-in, job forms and their map pages by scripted taps, typing and
 * location fixes, then checks the printed screen text or the records the server's store holds
 * afterwards. Each test opens its own AppSession and disposes it with using, so the screen, store
 * and culture changes don't reach other tests. Tests that need server data changed edit the store
 * before SignInToJobList, so the client loads the changed records when it starts. Most tests start
 * from OpenJobMap, which leaves the session on J1001's map page.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace DalvaNex.Client.Tests
{
    /// <summary>
    /// The job-list map and the job form's map page, walked on the Host's screen against the server.
    /// The map draws nothing: the screen prints its centre, scale, graphics count, their colours and callout.
    /// </summary>
    public class MapTests
    {
        /// <summary>Signs in and opens the map page of J1001's map field (linked to pole P-001).</summary>
        private static AppSession OpenJobMap()
        {
            var app = new AppSession();
            app.SignInToJobList();
            // The typed value fills the form's required number field so the three Next taps can
            // move past it to the page holding the map field.
            app.Do("tap J1001", "type \"No number entered\" 3", "tap Next", "tap Next", "tap Next");
            return app;
        }

        [Fact]
        public void JobListMapShowsJobsAndDepotsAndOpensAJobFromItsPin()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // The callout taps below use exact coordinates, so they depend on where the map sets
            // the depot and job pins.
            Assert.Contains("[map]", app.Do("tap Map"));
            // a depot's callout has no button
            Assert.Contains("   [callout] 1 Depot Rd, Morwell North Crew", app.Do("tap map -38.201,146.51"));
            Assert.Contains("[callout] 12 Main St, Morwell Inspect pole P-001", app.Do("tap map -38.203,146.517"));
            Assert.Contains("[entry No text entered] Inspect pole P-001", app.Do("tap 12 Main St"));
        }

        [Fact]
        public void MapFieldOpensTheMapOnTheJobAndZoomsAndSwitchesBasemap()
        {
            using var app = OpenJobMap();
            Assert.Contains("[tap] P-001", app.Last);
            // The map centres on P-001's place at scale 1:4514; the zoom-in below halves the
            // denominator, 4514 / 2 = 2257.
            Assert.Contains("[map] -38.203,146.517 1:4514", app.Do("tap P-001"));
            Assert.Contains("1:2257", app.Do("tap +"));
            // Once the aerial basemap is on, the button offers a switch back to Road.
            Assert.Contains("[button] Road", app.Do("tap Aerial"));
        }

        [Fact]
        public void NextJobMapOpensOnItsJobAndTheListStillTakesAFilter()
        {
            using var app = OpenJobMap();
            // Taps 17 to open J1002's child jobs, as in the linking test below, and reaches J1003
            // from there.
            app.Do("tap P-001", "tap Close", "tap Save and close", "tap 17", "tap J1003");
            // The trailing space stops the match at the centre, so the scale may be any value.
            Assert.Contains("[map] -38.2046,146.519 ", app.Do("tap P-002"));
            app.Do("tap Close", "tap Save and close", "tap icon-F0CE1", "tap Filter jobs", "tap All priorities", "tap Urgent", "tap Close");
            // J1001 is not in the list after the Urgent priority filter is applied.
            Assert.DoesNotContain("J1001", app.Do("tap Apply"));
        }

        [Fact]
        public void DownloadedAssetLayersAreIdentifiedByTap()
        {
            using var app = OpenJobMap();
            // The downloaded exports cover types 1, 3 and 4, sorted first so their order doesn't
            // matter.
            Assert.Equal(new[] { 1, 3, 4 }, app.Store.Exports.Select(e => e.Type).OrderBy(t => t));
            // This single tap falls on both a pole and a conductor, so identify has to list every
            // layer hit, not just the first.
            var found = app.Do("tap P-001", "tap map -38.204,146.518");
            Assert.Contains("P-002 Pole", found);
            Assert.Contains("L-001 Conductor", found);
            Assert.Contains("PR-014 Property", app.Do("tap map -38.203404,146.517783"));
        }

        [Fact]
        public void DefectPlacedOnTheMapIsSavedWithTheJob()
        {
            using var app = OpenJobMap();
            // The placed defect adds one graphic to the 8 the page shows before it, as in the
            // snail trail test.
            Assert.Contains("9 graphics", app.Do("tap P-001", "tap Add defect", "tap map -38.2035,146.5175"));
            app.Do("tap Close", "tap Save and close", "tap icon-F04E6");
            // After the save, the tap on icon-F04E6 comes before the server's stored job is read.
            var job = app.Store.Find("Jobs", 1001).O.ToJsonString();
            Assert.Contains("DefectLatitude=-38.2035", job);
        }

        [Fact]
        public void OnlyTheChosenLayersAreIdentified()
        {
            using var app = OpenJobMap();
            Assert.Contains("[row] Conductor", app.Do("tap P-001", "tap Layers"));
            // After the layer taps, the same place that gave both P-002 and L-001 before now
            // yields only the pole.
            var found = app.Do("tap Snail Trail", "tap Electrical", "tap Land", "tap Pole", "tap Close", "tap map -38.204,146.518");
            Assert.Contains("P-002 Pole", found);
            Assert.DoesNotContain("L-001", found);
        }

        [Fact]
        public void AssetAddedOnTheMapIsUploadedOnSync()
        {
            using var app = OpenJobMap();
            app.Do("tap P-001", "tap Layers", "tap Snail Trail", "tap Electrical", "tap Land", "tap Pole", "tap Close");
            Assert.Contains("[button] Point", app.Do("tap Add asset"));
            Assert.Contains("8 graphics", app.Do("tap Point", "tap map -38.2028,146.5165", "tap OK"));
            app.Do("tap Close", "tap Save and close", "tap icon-F04E6");
            // Seeded asset ids hold a hyphen, as P-001 does, so the one id without one is the
            // asset added here; Single fails if there are none or several.
            var added = app.Store.Set("Assets").Select(r => r.O).Single(a => !((string)a["AssetId"]).Contains("-"));
            // Class 10 is the class the GIS delta test below posts for a pole.
            Assert.Equal(10, (int)added["AssetClassId"]);
            // Only the leading digits of the projected x coordinate are checked, so rounding in
            // later digits doesn't fail the test.
            Assert.StartsWith("POINT (1631014", (string)added["Wkt"]);
        }

        [Fact]
        public void AssetAddedOnTheMapIsUploadedOnSyncOnACommaDecimalDevice()
        {
            var (current, byDefault) = (CultureInfo.CurrentCulture, CultureInfo.DefaultThreadCurrentCulture);
            try
            {
                // Both cultures are set so threads started during the run pick up the comma
                // decimal separator too; the finally block restores both values.
                CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
                AssetAddedOnTheMapIsUploadedOnSync();
            }
            finally
            {
                (CultureInfo.CurrentCulture, CultureInfo.DefaultThreadCurrentCulture) = (current, byDefault);
            }
        }

        [Fact]
        public void InspectionPanelIdentifiesTheInspectedAssetAndItsHierarchy()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            app.Do("tap J1004", "tap P-003", "tap Layers", "tap Electrical", "tap Land", "tap Pole", "tap Close");
            Assert.Contains("[button] Condition", app.Do("tap Inspect"));
            // With only the Pole layer chosen, the inspect tap identifies P-003 by class and key.
            Assert.Contains("Pole P-003", app.Do("tap map -38.2025,146.516"));
            // the inspected pole's branch is open: its group, type and sub type by name
            Assert.Matches(@"(?s)\[row\] Overhead network.*\[row\] Transmission pole.*\[row\] Concrete 14 m.*\[row\] P-003", app.Do("tap Hierarchy"));
            // Opening another type and sub type under the hierarchy shows the poles beneath them,
            // here P-002.
            Assert.Contains("[row] P-002", app.Do("tap Distribution pole", "tap Timber 11 m"));
        }

        [Fact]
        public void OtherCrewsSnailTrailIsShownWithItsLayer()
        {
            using var app = OpenJobMap();
            // The leading space keeps a count such as 18 from matching.
            Assert.Contains(" 8 graphics", app.Do("tap P-001"));
            Assert.Contains(" 9 graphics", app.Do("tap Layers", "tap Snail Trail", "tap Close"));
        }

        [Fact]
        public void RuleButtonPlacesTheDefectAtTheMapCentre()
        {
            using var app = OpenJobMap();
            app.Do("tap P-001", "tap Close", "tap Place defect here", "tap Save and close", "tap icon-F04E6");
            // The rule places the defect at the map centre, and the page opens centred at -38.203.
            Assert.Contains("DefectLatitude=-38.203", app.Store.Find("Jobs", 1001).O.ToJsonString());
        }

        [Fact]
        public void AddingAnAssetNeedsExactlyOneLayer()
        {
            using var app = OpenJobMap();
            var refused = app.Do("tap P-001", "tap Add asset");
            Assert.Contains("Select exactly one layer on the map to add an asset to.", refused);
            // Once the warning is answered, no geometry buttons appear, so asset-add mode never
            // starts.
            Assert.DoesNotContain("[button] Point", app.Do("answer OK"));
        }

        [Fact]
        public void AssetAddedByAnotherCrewArrivesInAGisDeltaAndIsMerged()
        {
            using var app = new AppSession();
            // Setting 8 is changed before sign-in so the session starts with it.
            app.Store.Find("Settings", 8).O["SettingValue"] = "1";
            app.SignInToJobList();
            using var http = new System.Net.Http.HttpClient();
            // The bearer token is issued straight from the store for the same user, so the post is
            // made as that user without a sign-in through the client.
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                (string)app.Store.Issue(app.Store.User("sam@example.com"))["access_token"]);
            // The map tap at -38.2028,146.5165 below is expected to hit this point, so its
            // projected coordinates must lie at that place.
            var body = "{\"AssetId\":\"P-009\",\"AssetClassId\":10,\"AssetGeometry\":\"POINT (16310142.17 -4608114.4)\"}";
            // Result blocks until the post completes, so the asset exists on the server before the
            // sleep starts.
            Assert.True(http.PostAsync(app.Url + "/Asset/Detail", new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);
            // GIS sync runs at most once a GisSyncSeconds
            System.Threading.Thread.Sleep(1500);
            app.Do("tap icon-F04E6", "tap J1001", "type \"No number entered\" 3", "tap Next", "tap Next", "tap Next");
            Assert.Contains("P-009 Pole", app.Do("tap P-001", "tap map -38.2028,146.5165"));
        }

        [Fact]
        public void AssetsAreFoundByKeyAndTheMapFollowsOwnPosition()
        {
            using var app = OpenJobMap();
            app.Do("tap P-001", "tap Search", "type 11 P-00");
            var found = app.Do("tap Find");
            // Each found row shows the asset's key, its class and the matched attribute with its
            // value.
            Assert.Contains("[row] P-001 Pole | AssetId : P-001", found);
            Assert.Contains("[row] P-003 Pole", found);
            app.Do("tap Close", "tap Location");
            // After the Location tap, each reported fix moves the map centre to that fix.
            Assert.Contains("[map] -38.26,146.56", app.Do("location -38.26,146.56"));
        }

        [Fact]
        public void WithFakeLocationOnButNoFakeRouteOrPointTheMapFollowsTheDevice()
        {
            using var app = new AppSession();
            // Setting 22 is switched on before sign-in; with no fake route or point set, the map
            // still centres on the reported fix.
            app.Store.Find("Settings", 22).O["SettingValue"] = "true";
            app.SignInToJobList();
            app.Do("tap J1001", "type \"No number entered\" 3", "tap Next", "tap Next", "tap Next", "tap P-001", "tap Location");
            Assert.Contains("[map] -38.26,146.56", app.Do("location -38.26,146.56"));
        }

        [Fact]
        public void AssetsAreLinkedToAndUnlinkedFromTheJob()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // J1003 (Repair: may change its asset, can't add one) under J1002's child count button
            app.Do("tap 17", "tap J1003", "tap P-002");
            // J1003's Link assets mode does not offer Add asset.
            Assert.DoesNotContain("Add asset", app.Do("tap Link assets"));
            // link P-003; unlink P-002 by its tick (the first) in the list of the two assets at its place
            app.Do("tap map -38.2025,146.516", "tap map -38.204,146.518", "tap checkbox", "tap Link assets");
            // The form now shows the newly linked P-003.
            Assert.Contains("[tap] P-003", app.Do("tap Close"));
            app.Do("tap Save and close", "tap icon-F04E6");
            // The lock is held while the job is read, so the read doesn't interleave with other
            // code that locks the store.
            lock (app.Store)
            {
                // Single fails unless exactly one asset stays linked, so this proves P-002 was
                // unlinked as well as P-003 linked.
                Assert.Equal("P-003", (string)app.Store.Find("Jobs", 1003).O["Assets"].AsArray().Single()["AssetKey"]);
            }
        }

        [Fact]
        public void DefectPlacedNearAPoleFillsItsMaterialFromTheMap()
        {
            using var app = OpenJobMap();
            // FindAssetNearestDefect (Pole, 50 m) selects P-003 14 m away; GetAssetAttribute reads its Material
            app.Do("tap P-001", "tap Add defect", "tap map -38.2026,146.5161");
            var form = app.Do("tap Close");
            Assert.Contains("[tap] P-003", form);
            Assert.Contains("[tap] Concrete", form);
        }

        [Fact]
        public void DefectRuleWhoseDistanceIsNoNumberSearchesTenMetres()
        {
            using var app = new AppSession();
            lock (app.Store)
            {
                JsonObject pages = app.Store.Find("PageCollections", 1).O;
                // The second parameter of the map field's second rule becomes a value that is not
                // a number; it is written back before sign-in so the client loads the changed page
                // collection.
                pages["Pages"][3]["PageFields"][0]["BusinessRules"][1]["Parameters"][1]["Value"] = "near";
                app.Store.Change("PageCollections", pages);
            }
            app.SignInToJobList();
            // P-003 is 7 m from the defect
            app.Do("tap J1001", "type \"No number entered\" 3", "tap Next", "tap Next", "tap Next", "tap P-001", "tap Add defect", "tap map -38.20255,146.51605");
            Assert.Contains("[tap] P-003", app.Do("tap Close"));
        }

        [Fact]
        public void SnailTrailRecordedFromLocationFixesIsUploadedOnSync()
        {
            using var app = OpenJobMap();
            // the map's location display exists once the map has been shown
            app.Do("tap P-001", "tap Close", "tap Start trail", "location -38.203,146.517", "location -38.204,146.518",
                "location -38.205,146.519", "tap Stop trail", "tap Save and close", "tap icon-F04E6");
            // The store already holds a trail with TransactionId trail-sam-1, so the test picks
            // the one other trail; Single fails if there are none or several.
            var wkt = (string)app.Store.Set("SnailTrails").Select(r => r.O).Single(t => (string)t["TransactionId"] != "trail-sam-1")["Wkt"];
            Assert.StartsWith("LINESTRING (16310197.8", wkt);
            // WKT puts commas between the points of a line, so three parts mean one point for each
            // of the three fixes.
            Assert.Equal(3, wkt.Split(',').Length);
        }

        [Fact]
        public void MapIsRestyledAfterAStyleSync()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // zoomed in, the job-list map draws the assets: timber poles in the pole style's colour
            Assert.Contains("#D32F2F", app.Do("tap Map", "tap +"));
            lock (app.Store)
            {
                // The style is cloned because a JSON node can only have one parent; Upsert keyed
                // on StyleId then replaces style 1 with the copy.
                var pole = (System.Text.Json.Nodes.JsonObject)app.Store.Set("MapStyles").First(r => (int)r.O["StyleId"] == 1).O.DeepClone();
                pole["FillColor"] = "#00FF00";
                app.Store.Upsert("MapStyles", pole, new[] { "StyleId" });
            }
            var map = app.Do("tap icon-F04E6");
            // After the icon tap the map shows the new fill colour and none of the old one, so it
            // was redrawn with the changed style.
            Assert.Contains("#00FF00", map);
            Assert.DoesNotContain("#D32F2F", map);
        }
    }
}
