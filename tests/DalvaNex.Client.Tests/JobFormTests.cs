/*
 * Each test drives the app through AppSession's text commands ("tap", "type", "answer",
 * "location") and asserts on the screen text that the last command returned. Some tests first edit
 * the running server's Store under its lock (page collections, settings, lookups, asset data) and
 * only then sign in, so that the app works from the changed data. After "Save and close",
 * ServerJob and FieldValue read the job back from the Store to check what the sync delivered. Each
 * test owns its AppSession through a using declaration, so the app and the server stop when the
 * test ends.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace DalvaNex.Client.Tests
{
    /// <summary>
    /// The job form's jobs (F1-F12), walked on the Host's screen against the server; then the
    /// rules and validation they rest on.
    /// </summary>
    public class JobFormTests
    {
        /// <summary>
        /// "type" picks an entry by its placeholder text, quoted because it has spaces; this one is
        /// the Poles checked number, which most tests fill first because an empty or out-of-range
        /// value blocks Next and Save and close.
        /// </summary>
        private const string Poles = "\"No number entered\"";

        /// <summary>Signs in and opens J1001 (Inspection: Details, Capture, Readings, Map).</summary>
        private static AppSession OpenInspection()
        {
            // SignInToJobList gets past the urgent alert, so the caller starts on J1001's first
            // form page and must dispose the session.
            var app = new AppSession();
            app.SignInToJobList();
            app.Do("tap J1001");
            return app;
        }

        private static JsonObject ServerJob(AppSession app, int id)
        {
            // The tests take the Store's lock around every read or change of the server's live
            // data; DeepClone returns a copy that later server writes leave alone.
            lock (app.Store)
            {
                return (JsonObject)app.Store.Find("Jobs", id).O.DeepClone();
            }
        }

        /// <summary>
        /// JobDetails holds JSON as a string, so it is parsed a second time; the first FieldDetails
        /// entry with a matching FieldName supplies the value, and a missing field gives null.
        /// </summary>
        private static string FieldValue(JsonObject job, string name) =>
            (string)JsonNode.Parse((string)job["JobDetails"])["FieldDetails"].AsArray().FirstOrDefault(f => (string)f["FieldName"] == name)?["FieldValue"];

        [Fact]
        public void OpenJobBuildsTheFirstPageFromThePageCollection()
        {
            using var app = OpenInspection();
            // Checks the Details page as first built: entries show their placeholder and value,
            // and the pre-selected option is marked.
            string form = app.Last;
            Assert.Contains("1. Details", form);
            Assert.Contains("[entry No text entered] Inspect pole P-001", form);
            Assert.Contains("Poles checked", form);
            Assert.Contains("[tap] Fine (selected)", form);
            Assert.Contains("Check every pole on the feeder and record hazards.", form);
            Assert.Contains("[tap] Save and close", form);
        }

        [Fact]
        public void NextAndPreviousMoveThroughThePages()
        {
            using var app = OpenInspection();
            // Poles checked gets a valid 5 first, otherwise Next is refused.
            Assert.Contains("1. Capture", app.Do($"type {Poles} 5", "tap Next"));
            Assert.Contains("1. Readings", app.Do("tap Next"));
            Assert.Contains("[row] P-001 | 12.5", app.Last);
            Assert.Contains("1. Capture", app.Do("tap Previous"));
        }

        [Fact]
        public void FieldsOfEachKindTakeInput()
        {
            using var app = OpenInspection();
            // One command for each field kind: text entry, number entry, option tap and checkbox
            // toggle.
            app.Do("type \"No text entered\" Inspect pole P-001 twice", $"type {Poles} 7", "tap Wet", "tap checkbox");
            string form = app.Do("tap Select an item", "tap Major");
            Assert.Contains("[entry No text entered] Inspect pole P-001 twice", form);
            Assert.Contains("[entry No number entered] 7", form);
            Assert.Contains("[tap] Wet (selected)", form);
            Assert.Contains("[x]", form);
            // The trailing newline makes the match stop at the value, so a longer label that
            // starts with Major does not pass.
            Assert.Contains("[tap] Major\n", form);
            // Tapping the date placeholder opens a picker with its own Save, and after Save the
            // placeholder text is gone from the form.
            app.Do("tap No date and time selected");
            Assert.Contains("[tap] Save", app.Last);
            Assert.DoesNotContain("No date and time selected", app.Do("tap Save"));
        }

        [Fact]
        public void DateOn29FebruaryMovedToACommonYearSaves28February()
        {
            using var app = new AppSession();
            lock (app.Store)
            {
                // The stored job is edited in place before sign-in. JobDetails is parsed, gets an
                // InspectedOn field dated 29 Feb 2028 added, and is written back as a string.
                JsonObject job = app.Store.Find("Jobs", 1001).O;
                var details = JsonNode.Parse((string)job["JobDetails"]);
                details["FieldDetails"].AsArray().Add(JsonNode.Parse(
                    "{\"JobFieldDetailId\":10013,\"PageFieldId\":103,\"FieldId\":3,\"IsSystemField\":false,\"FieldName\":\"InspectedOn\",\"FieldValue\":\"2028-02-29 10:00:00\",\"AlternativeKey\":0}"));
                job["JobDetails"] = details.ToJsonString();
            }
            app.SignInToJobList();
            // the year wheel's up button (7) moves it to 2029
            Assert.Contains("[tap] 28 Feb 2029 10:00", app.Do("tap J1001", "tap 29 Feb 2028 10:00", "tap 7", "tap Save"));
        }

        [Fact]
        public void SaveAndCloseQueuesTheJobAndTheServerHoldsItAfterTheSync()
        {
            using var app = OpenInspection();
            app.Do("type \"No text entered\" Inspect pole P-001 and stay", $"type {Poles} 12");
            // The job list row shows the new description once Save and close has queued and synced
            // the job.
            Assert.Contains("[row] J1001 | Inspect pole P-001 and stay", app.Do("tap Save and close"));
            JsonObject job = ServerJob(app, 1001);
            Assert.Equal("Inspect pole P-001 and stay", (string)job["JobDescription"]);
            // Field values reach the server as strings, so the typed 12 is compared as "12".
            Assert.Equal("12", FieldValue(job, "PolesChecked"));
            // the Document field holds no document: nothing is uploaded for it
            Assert.DoesNotContain(app.Store.Binaries, b => b.JobMasterId == 1001 && b.PageFieldId == 207);
        }

        [Fact]
        public void DeleteJobTakesItOffTheList()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // a new job whose type lets its maker delete it
            app.Do("tap Add job", "tap Pole and feeder", "tap North Crew", "type \"No text entered\" Check the stay", "tap Delete job");
            // "[Yes]" is the confirm dialog's button, and "answer Yes" accepts it.
            Assert.Contains("[Yes]", app.Last);
            string list = app.Do("answer Yes");
            Assert.Contains("[row] J1001", list);
            Assert.DoesNotContain("Check the stay", list);
        }

        [Fact]
        public void ChangeStatusGoesToTheServerOnSave()
        {
            using var app = OpenInspection();
            app.Do($"type {Poles} 5", "tap Allocated");
            Assert.Contains("== Change status from Allocated ==", app.Last);
            Assert.Contains("[tap] On site", app.Do("tap On site"));
            Assert.Contains("[row] J1001 | Inspect pole P-001 | 12 Main St, Morwell | On site", app.Do("tap Save and close"));
            // The status change only counts if the server's job record holds the new status id
            // after the sync.
            Assert.Equal(3, (int)ServerJob(app, 1001)["JobStatusTypeId"]);
        }

        [Fact]
        public void ConfiguredRulesExpandEachMacroKeepTheirBarsAndAddTheirRowOnce()
        {
            using var app = new AppSession();
            lock (app.Store)
            {
                // Stamp inspector: a macro used twice, and HideListItems on the severity with two
                // keys; Hazard found: AddDeleteGridRow adds an HZ reading; the empty Repair method:
                // AddGridRowsFromField adds none
                JsonObject pages = app.Store.Find("PageCollections", 1).O;
                // PageFields indexes follow the order of the fields in the seeded page collection,
                // so reordering that data breaks this test. The macro's [Space] parts put the
                // spaces around the dash.
                pages["Pages"][0]["PageFields"][9]["BusinessRules"][0]["Parameters"][0]["Value"] = "[CurrentUserName][Space]-[Space][Now]";
                pages["Pages"][0]["PageFields"][9]["BusinessRules"].AsArray().Add(JsonNode.Parse(
                    "{\"BusinessRuleTypeId\":98,\"TargetPageFieldIds\":[112],\"TriggerEventTypeIds\":[1],\"BusinessRuleCategoryId\":1,\"Parameters\":[{\"TypeId\":136,\"Value\":\"MINOR|SMALL\"}]}"));
                pages["Pages"][0]["PageFields"][3]["BusinessRules"].AsArray().Add(JsonNode.Parse(
                    "{\"BusinessRuleTypeId\":50,\"TargetPageFieldIds\":[301],\"TriggerEventTypeIds\":[1],\"BusinessRuleCategoryId\":1,\"Parameters\":[{\"TypeId\":12,\"Value\":\"Pole\"},{\"TypeId\":13,\"Value\":\"HZ\"}]}"));
                pages["Pages"][0]["PageFields"][12]["BusinessRules"].AsArray().Add(JsonNode.Parse(
                    "{\"BusinessRuleTypeId\":79,\"TargetPageFieldIds\":[301],\"TriggerEventTypeIds\":[1],\"BusinessRuleCategoryId\":1,\"Parameters\":[{\"TypeId\":95,\"Value\":\"Pole\"}]}"));
                // The edited collection is written back with Change before sign-in, so the app
                // gets the new rules.
                app.Store.Change("PageCollections", pages);
            }
            app.SignInToJobList();
            // [Now] changes from run to run, so only the expanded user name and the start of the
            // date are checked.
            Assert.Contains("Alex Field - 20", app.Do("tap J1001", "tap Stamp inspector"));
            string severities = app.Do("tap Select an item");
            Assert.Contains("[row] Major", severities);
            Assert.DoesNotContain("[row] Minor", severities);
            // the rule fires again when the job opens, and the row is still there once
            app.Do("tap Close", "tap checkbox", $"type {Poles} 5", "tap Save and close", "tap J1001", "tap Select an item", "tap Fallen line", "tap Next", "tap Next");
            // The job is reopened, which fires the rule again; exactly one HZ row shows that the
            // second firing added no row.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(app.Last, @"\[row\] HZ"));
            Assert.DoesNotContain("[row] - |", app.Last);
        }

        [Fact]
        public void StatusRulesCheckTheChildJobsAndTheOtherJobs()
        {
            using var app = new AppSession();
            lock (app.Store)
            {
                // on the status: one job is on site at a time (ValidateJobStatusByJobs), and every
                // child must be Allocated (ValidateJobStatusByChildren)
                JsonObject pages = app.Store.Find("PageCollections", 1).O;
                // Field index 6 is the status field, where both validation rules are attached.
                var rules = pages["Pages"][0]["PageFields"][6]["BusinessRules"].AsArray();
                rules.Add(JsonNode.Parse(
                    "{\"BusinessRuleTypeId\":61,\"TargetPageFieldIds\":[],\"TriggerEventTypeIds\":[1],\"BusinessRuleCategoryId\":2," +
                    "\"Parameters\":[{\"TypeId\":51,\"Value\":\"ONSITE\"},{\"TypeId\":52,\"Value\":\"Another job is on site\"}]}"));
                rules.Add(JsonNode.Parse(
                    "{\"BusinessRuleTypeId\":60,\"TargetPageFieldIds\":[],\"TriggerEventTypeIds\":[1],\"BusinessRuleCategoryId\":2," +
                    "\"Parameters\":[{\"TypeId\":49,\"Value\":\"ALLOC\"},{\"TypeId\":50,\"Value\":\"Children not done\"}]}"));
                app.Store.Change("PageCollections", pages);
            }
            app.SignInToJobList();
            // J1002's one child, J1003, is Allocated, and no other job is on site
            string form = app.Do("tap J1002", "tap Allocated", "tap On site");
            Assert.DoesNotContain("Children not done", form);
            Assert.DoesNotContain("Another job is on site", form);
            Assert.Contains("[tap] On site", form);
            // with J1002 on site, J1001 may not go, though its child rule (the last) passes
            form = app.Do($"type {Poles} 5", "tap Save and close", "tap J1001", "tap Allocated", "tap On site");
            Assert.Contains("Another job is on site", form);
            // The refused change leaves J1001's status showing Allocated.
            Assert.Contains("[tap] Allocated", form);
        }

        [Fact]
        public void What3WordsRuleFillsTheFieldFromTheLocation()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // "location" feeds the device position before the job opens. AppSession points
            // W3WServiceUrl at the test server, so the lookup goes there.
            app.Do("location -38.203,146.517", "tap J1001", $"type {Poles} 5", "tap Next");
            string page = app.Do("tap No location entered");
            Assert.Contains("[tap] -38.203, 146.517", page);
            // The pattern expects three dot-joined lowercase words, then the icon line, then the
            // what3words label, each on its own numbered line.
            Assert.Matches(@"\n\d+\. [a-z]+\.[a-z]+\.[a-z]+\n\d+\. \[icon\] icon-F033E\n\d+\. what3words", page);
        }

        [Fact]
        public void InspectionAttributesPageShowsTheAssetAndKeepsTheEdit()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // J1004's side panel: Asset, Attributes, Extra fields; RenderPrisaRaPage builds the page
            app.Do("tap J1004", "tap icon-F035C", "tap 15");
            // The page opens with the asset's stored values: material Concrete and 14 in the
            // number entry.
            Assert.Contains("[tap] Concrete", app.Last);
            Assert.Contains("[entry No number entered] 14", app.Last);
            // SavePrisaRaPageData stores the edit (the upload waits for AssetAttributeSyncSeconds)
            app.Do("type \"No number entered\" 15", "tap Concrete", "tap Steel", "tap Save", "tap Save and close");
            // the style rules restyle P-003: no longer in the concrete pole's grey
            Assert.DoesNotContain("#757575", app.Do("tap J1004", "tap P-003"));
            // Reopening the panel shows the saved 15 and Steel.
            Assert.Contains("[entry No number entered] 15", app.Do("tap Close", "tap icon-F035C", "tap 15"));
            Assert.Contains("[tap] Steel", app.Last);
        }

        [Fact]
        public void AssetAttributesFromTheMapAreEdited()
        {
            using var app = new AppSession();
            lock (app.Store)
            {
                // the map offers Attributes when PrisaRa mode is off
                JsonObject setting = app.Store.Find("Settings", 4).O;
                // Setting 4 is switched to "false" before sign-in and written back with Change, so
                // the app starts with PrisaRa mode off.
                setting["SettingValue"] = "false";
                app.Store.Change("Settings", setting);
            }
            app.SignInToJobList();
            app.Do("tap J1001", $"type {Poles} 5", "tap Next", "tap Next", "tap Next", "tap P-001");
            // only the Pole layer, then tap pole P-001
            app.Do("tap Layers", "tap Snail Trail", "tap Conductor", "tap Property", "tap Close", "tap 1 -38.203,146.517");
            string page = app.Do("tap Attributes");
            // The asset id field is shown but disabled; the editable value sits in numbered row 6.
            Assert.Contains("[entry ] P-001 (disabled)", page);
            Assert.Contains("6. [entry ] 12", page);
            // The row is changed to 13 and saved; reopening Attributes proves the value was
            // stored.
            app.Do("type 6 13", "tap Save");
            Assert.Contains("6. [entry ] 13", app.Do("tap Attributes"));
        }

        // Rules and validation the form rests on.

        [Fact]
        public void EventRulesSetValuesFilterListsAndShowFields()
        {
            using var app = OpenInspection();
            // SetFieldValueOnTrigger expands the macros into the read-only Inspector field
            Assert.Contains("Alex Field 20", app.Do("tap Stamp inspector"));
            // FilteredLookup: the repair methods follow the severity
            app.Do("tap Select an item", "tap Minor", "tap Select an item");
            Assert.Contains("[row] Tighten fittings", app.Last);
            Assert.DoesNotContain("Replace component", app.Last);
            app.Do("tap Close");
            // ShowHideControl runs when the page opens: Hazard type shows once Hazard found is on
            Assert.DoesNotContain("Hazard type", app.Last);
            // Next and then Previous reopen the page, the moment the show/hide rule runs; ticking
            // the box alone does not show the field.
            app.Do("tap checkbox", $"type {Poles} 5", "tap Next", "tap Previous");
            Assert.Contains("Hazard type", app.Last);
        }

        [Fact]
        public void GridRowsEditAndAddUpIntoTheTotalAndCancelDropsTheEdit()
        {
            using var app = OpenInspection();
            // The third page is the Readings grid, and tapping the P-001 row opens it for editing.
            app.Do($"type {Poles} 5", "tap Next", "tap Next", "tap P-001");
            app.Do("type \"No number entered\" 13", "tap Save", "tap icon-F0416");
            app.Do("type \"No text entered\" P-002", "type \"No number entered\" 7.5", "tap Save");
            Assert.Contains("[row] P-001 | 13\n", app.Last);
            Assert.Contains("[row] P-002 | 7.5\n", app.Last);
            // CalculateGridTotal: 13 + 7.5
            Assert.Contains(". 20.5\n", app.Last);
            // A new row that is cancelled and confirmed with Yes is dropped, and the total stays
            // at 20.5.
            app.Do("tap icon-F0416", "type \"No text entered\" P-009", "tap Cancel");
            string grid = app.Do("answer Yes");
            Assert.DoesNotContain("P-009", grid);
            Assert.Contains(". 20.5\n", grid);
        }

        [Fact]
        public void RowKeptByARowMoveShowsAfterACancelOnTheNextRow()
        {
            using var app = OpenInspection();
            app.Do($"type {Poles} 5", "tap Next", "tap Next", "tap icon-F0416", "type \"No text entered\" P-002", "tap Save");
            // P-001 is set to 99, Next moves the editor to the P-002 row and keeps that edit, and
            // Cancel drops only the P-002 changes.
            app.Do("tap P-001", "type \"No number entered\" 99", "tap Next", "tap Cancel");
            string grid = app.Do("answer Yes");
            Assert.Contains("[row] P-001 | 99\n", grid);
            // P-002 has no number, so the total is 99 alone, shown with one decimal place.
            Assert.Contains(". 99.0\n", grid);
        }

        [Fact]
        public void TreePickChoosesAnAssetUnderTheParent()
        {
            using var app = OpenInspection();
            // Tapping the parent asset opens the tree with its first child's attributes; tapping
            // another child switches to it.
            app.Do($"type {Poles} 5", "tap Next", "tap North Substation");
            Assert.Contains("[row] Height | 12", app.Last);
            Assert.Contains("[row] Height | 11", app.Do("tap Pole P-002"));
            Assert.Contains("[tap] North Substation | Pole P-002", app.Do("tap Close"));
            app.Do("tap Save and close");
            // The Site field stores parent and child keys as "|"-joined key=value pairs.
            Assert.Equal("ParentAsset=S1|ChildAsset=S1-F1-P002", FieldValue(ServerJob(app, 1001), "Site"));
        }

        [Fact]
        public void ValidateRuleStopsThePageMoveWithItsMessage()
        {
            using var app = OpenInspection();
            // 25 is over the limit, so the move is refused with the rule's message. The form stays
            // on Details, and 20, the limit itself, is let through.
            app.Do($"type {Poles} 25", "tap Next");
            Assert.Contains("At most 20 poles per job", app.Last);
            Assert.Contains("1. Details", app.Do("answer OK"));
            Assert.Contains("1. Capture", app.Do($"type {Poles} 20", "tap Next"));
        }

        [Fact]
        public void CloseRefusedForARuleMessageGoesOnceTheValueIsCorrected()
        {
            using var app = OpenInspection();
            // Closing with 64 is refused, and after 20 is typed it closes straight to the job
            // list.
            Assert.Contains("cannot be closed", app.Do($"type {Poles} 64", "tap Save and close"));
            Assert.Contains("Search jobs", app.Do("answer OK", $"type {Poles} 20", "tap Save and close"));
        }

        [Fact]
        public void BoundedNumberMustBeFilledAndAnInvalidJobCannotClose()
        {
            using var app = OpenInspection();
            // An empty bounded number fails Next, and the same field later blocks Save and close.
            Assert.Contains("Poles checked must be a number.", app.Do("tap Next"));
            app.Do("answer OK", "tap Save and close");
            Assert.Contains("This job has invalid fields and cannot be closed.", app.Last);
            Assert.Contains("1. Details", app.Do("answer OK"));
        }

        [Fact]
        public void MandatoryFieldMustBeFilled()
        {
            using var app = OpenInspection();
            // Typing an empty text clears the mandatory description field, so Next reports the
            // page as invalid.
            app.Do("type \"No text entered\" ", $"type {Poles} 5", "tap Next");
            Assert.Contains("Some fields on this page are missing or invalid.", app.Last);
            Assert.Contains("1. Details", app.Do("answer OK"));
        }

        [Fact]
        public void HierarchyPickMakesTheSubAssetTheJobsMapAsset()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // Only the Pole layer is left on, then Inspect and a tap at the map point pick P-003.
            app.Do("tap J1004", "tap P-003", "tap Layers", "tap Electrical", "tap Land", "tap Pole", "tap Close",
                "tap Inspect", "tap map -38.2025,146.516");
            Assert.Contains("Selected P-003", app.Last);
            Assert.Contains("Selected P-002", app.Do("tap Hierarchy", "tap Distribution pole", "tap Timber 11 m", "tap P-002", "tap Close"));
            app.Do("tap Close", "tap Save and close", "tap icon-F04E6");
            // The picked sub-asset, not the one tapped on the map, ends up in the Map field after
            // the sync.
            Assert.Contains("AssetKey=P-002", FieldValue(ServerJob(app, 1004), "Map"));
        }

        [Fact]
        public void CollapsingASubTypeLeavesTheSiblingWhoseKeyItPrefixes()
        {
            using var app = new AppSession();
            lock (app.Store)
            {
                // sub type 11 beside sub type 1 (Timber 11 m), with pole P-004 under it
                app.Store.Change("Lookups", JsonNode.Parse("{\"LookupId\":20,\"LookupTypeId\":7,\"FilterCode\":\"10|1|1\",\"LookupKey\":\"11\",\"LookupValue\":\"Timber 15 m\",\"SortOrder\":3}").AsObject());
                // P-002's attribute row is copied as P-004, with its sub type changed from 1 to 11
                // by editing the JSON text.
                JsonObject pole = (JsonObject)app.Store.Set("AssetAttributeData").First(r => (string)r.O["AssetId"] == "P-002").O.DeepClone();
                pole["AssetId"] = "P-004";
                pole["AttributesJson"] = ((string)pole["AttributesJson"]).Replace("P-002", "P-004").Replace("\"Asset sub type\",\"value\":1}", "\"Asset sub type\",\"value\":11}");
                // The upsert is keyed on AssetClassId and AssetId. P-004 is a new key, so P-002's
                // row stays and a second row is added.
                app.Store.Upsert("AssetAttributeData", pole, new[] { "AssetClassId", "AssetId" });
            }
            app.SignInToJobList();
            app.Do("tap J1004", "tap P-003", "tap Layers", "tap Electrical", "tap Land", "tap Pole", "tap Close",
                "tap Inspect", "tap map -38.2025,146.516", "tap Hierarchy", "tap Distribution pole");
            // the popup opens with Timber 11 m (id ..._1, a prefix of Timber 15 m's ..._11) folded
            const string underTimber15 = @"Timber 15 m [^\n]*\n\d+\. \[row\] P-004 ";
            Assert.Matches(underTimber15, app.Do("tap Timber 15 m"));
            // open and close Timber 11 m again
            string tree = app.Do("tap Timber 11 m", "tap Timber 11 m");
            // Once Timber 11 m is folded again, its P-002 is hidden, but Timber 15 m, whose id has
            // Timber 11 m's id as a prefix, keeps P-004 showing.
            Assert.DoesNotContain("P-002", tree);
            Assert.Matches(underTimber15, tree);
        }
    }
}
