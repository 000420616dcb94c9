/*
 * Exercises the job list by signing a new AppSession in, changing server data in its Store under a
 * lock, and then reading the text screen the app returns. That screen is read after a sync, a
 * timer, a search, a filter or another command. ChangeJob edits one stored job and records the
 * change so that a sync delivers it. After turns a row's text into the item number of the control
 * listed just below it, and WaitForRoute keeps re-reading the screen while a route plan runs.
 * Where the app sends data back, assertions check the Store as well as the screen.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using System.Threading;
using DalvaNex.Server;
using Xunit;

namespace DalvaNex.Client.Tests
{
    /// <summary>
    /// The job list's jobs (J1-J15), walked on the Host's screen against the server.
    /// </summary>
    public class JobListTests
    {
        /// <summary>
        /// The sync icon tap; the capture tests tap the same icon after Save and close.
        /// </summary>
        private const string Sync = "tap icon-F04E6";

        /// <summary>Changes a server job and stamps it, so the next sync carries it.</summary>
        private static void ChangeJob(AppSession app, int id, string field, JsonNode value)
        {
            lock (app.Store)
            {
                JsonObject job = app.Store.Find("Jobs", id).O;
                // JsonNode converts implicitly from strings and ints, so callers can pass plain
                // values such as a description or a status id.
                job[field] = value;
                app.Store.Change("Jobs", job);
            }
        }

        /// <summary>The number of the screen item right after the first one containing text.</summary>
        private static string After(string screen, string text)
        {
            // Keeps only numbered item lines such as "3. [row] J1001 ..." and "4. [button]
            // icon-F04CE", so that After(screen, "[row] J1001") returns "4".
            var items = screen.Split('\n').Where(l => Regex.IsMatch(l, @"^\d+\. ")).ToList();
            // If no item contains text, FindIndex gives -1 and the first item's number comes back;
            // if the match is the last item, the index is out of range and the test throws.
            return items[items.FindIndex(l => l.Contains(text)) + 1].Split('.')[0];
        }

        [Fact]
        public void RowsShowTheFieldsOfTheListConfig()
        {
            using var app = new AppSession();
            lock (app.Store)
            {
                JsonObject config = app.Store.Find("JobListConfigs", 1).O;
                JsonArray fields = config["JobListConfigFields"].AsArray();
                // The JobAddress field is dropped from list config 1 before sign-in, so the rows
                // must show no address.
                fields.Remove(fields.First(f => (string)f["FieldName"] == "JobAddress"));
                app.Store.Change("JobListConfigs", config);
            }
            string list = app.SignInToJobList();
            Assert.Contains("[row] J1001 | Inspect pole P-001 | Allocated", list);
            Assert.DoesNotContain("12 Main St", list);
        }

        [Fact]
        public void ListConfigWithNoFieldListStillShowsTheRows()
        {
            using var app = new AppSession();
            lock (app.Store)
            {
                // The field list is set to null on the stored object before sign-in, without
                // Change.
                app.Store.Find("JobListConfigs", 1).O["JobListConfigFields"] = null;
            }
            Assert.Contains("Storm warning", app.SignIn());
            // The alert is dismissed by hand, as SignInToJobList does, so that the test can first
            // assert the alert is there.
            string list = app.Do("tap Storm", "tap Close", "tap Close");
            Assert.DoesNotContain("! crash", list);
            // With no field list the row still appears, shown by its icon, and no crash marker is
            // on the screen.
            Assert.Contains("[row] icon-F012F", list);
            // the job count badge, last on the screen: Alex's four top-level jobs
            Assert.Matches(@"\n\d+\. 4\s*$", list);
        }

        [Fact]
        public void SyncBringsAJobAddedOnTheServer()
        {
            using var app = new AppSession();
            Assert.DoesNotContain("J1005", app.SignInToJobList());
            lock (app.Store)
            {
                // J1001's object is taken through Store.Own and given a new id, number and
                // description, making a fifth job that only a sync can bring.
                JsonObject job = Store.Own(app.Store.Find("Jobs", 1001).O);
                job["JobMasterId"] = 1005;
                job["JobNumber"] = "J1005";
                job["JobDescription"] = "Check fuse F-7";
                app.Store.Change("Jobs", job);
            }
            Assert.Contains("[row] J1005 | Check fuse F-7", app.Do(Sync));
        }

        [Fact]
        public void PullingTheListSyncs()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            ChangeJob(app, 1001, "JobDescription", "Inspect pole P-001 again");
            // No sync is tapped here: pulling the list on J1001 must fetch the changed description
            // by itself.
            Assert.Contains("[row] J1001 | Inspect pole P-001 again", app.Do("pull J1001"));
        }

        [Fact]
        public void SyncUpdatesChangedRowsAndDropsRemovedJobs()
        {
            using var app = new AppSession();
            Assert.Contains("J2001", app.SignInToJobList());
            ChangeJob(app, 1001, "JobDescription", "Inspect pole P-001 again");
            lock (app.Store)
            {
                app.Store.Remove("Jobs", 2001);
            }
            // A single sync must both update J1001's text and drop J2001, which was removed on the
            // server.
            string list = app.Do(Sync);
            Assert.Contains("[row] J1001 | Inspect pole P-001 again", list);
            Assert.DoesNotContain("J2001", list);
        }

        [Fact]
        public void TimerSyncKeepsTheStatusTextOfAChangedRow()
        {
            // Both the app setting SyncCheckSeconds and the server's setting 1 are set to "1"
            // before sign-in.
            using var app = new AppSession(new Dictionary<string, string> { ["SyncCheckSeconds"] = "1" });
            lock (app.Store)
            {
                app.Store.Find("Settings", 1).O["SettingValue"] = "1";
            }
            app.SignInToJobList();
            ChangeJob(app, 1002, "JobStatusTypeId", 3);
            lock (app.Store)
            {
                app.Store.Remove("Jobs", 2001);
            }
            // No sync is tapped, so within this four-second wait the timer alone must carry the
            // status change and the removal of J2001.
            Thread.Sleep(4000);
            string list = app.Do("menu", "menu");
            // The row must show the new status text, and with J2001 removed the four top-level
            // jobs drop to the 3 on the badge.
            Assert.Contains("[row] J1002 | Feeder 1 patrol | Feeder 1, Morwell | On site", list);
            // the job count badge, last on the screen, follows the rows the sync removed
            Assert.Matches(@"\n\d+\. 3\s*$", list);
        }

        [Fact]
        public void SearchNarrowsTheListAndClearingRestoresIt()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // Searching for "pole" keeps only J1001; tapping icon-F0156 must then clear the search
            // and bring J2001 back.
            string found = app.Do("type \"Search jobs\" pole");
            Assert.Contains("J1001 | Inspect pole", found);
            Assert.DoesNotContain("J1002", found);
            Assert.DoesNotContain("J2001", found);
            Assert.Contains("J2001", app.Do("tap icon-F0156"));
        }

        [Fact]
        public void FilterByPriorityShowsOnlyThoseJobs()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // The priority is picked on the filter page and the picker is closed; the filter
            // button must already read Urgent before Apply narrows the list.
            app.Do("tap Filter jobs", "tap All priorities", "tap Urgent", "tap Close");
            Assert.Contains("[button] Urgent", app.Last);
            string list = app.Do("tap Apply");
            Assert.Contains("[row] J1002 | Feeder 1 patrol", list);
            Assert.DoesNotContain("J1001", list);
            Assert.DoesNotContain("J2001", list);
        }

        [Fact]
        public void FilterOfACrewTheUserLeftReadsAllCrews()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            app.Do("tap Filter jobs", "tap All crews", "tap South Crew", "tap Close", "tap Apply");
            // Alex moves from North and South Crew to North and East Crew; the crew change syncs his crews
            lock (app.Store)
            {
                // The user's crews become 1 and 3, and crew 3 is recorded as changed, so the next
                // sync carries the new crew list while the South Crew filter is still applied.
                app.Store.Find("Users", 1).O["CrewIds"] = new JsonArray(1, 3);
                app.Store.Change("Crews", app.Store.Find("Crews", 3).O);
            }
            string filter = app.Do(Sync, "tap Filter jobs");
            Assert.DoesNotContain("! crash", filter);
            // The filter must fall back to All crews rather than keep a crew the user has left, or
            // crash on it.
            Assert.Contains("[button] All crews", filter);
        }

        [Fact]
        public void MapAndListSwitch()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            string map = app.Do("tap Map");
            Assert.Contains("[map]", map);
            Assert.DoesNotContain("[row] J1001", map);
            string list = app.Do("tap Jobs");
            Assert.Contains("[row] J1001", list);
            Assert.DoesNotContain("[map]", list);
        }

        [Fact]
        public void FavouriteStarsTheJobAndTheFavouritesFilterKeepsIt()
        {
            using var app = new AppSession();
            // the star button right after J1001's row
            string star = After(app.SignInToJobList(), "[row] J1001");
            // Tapping the star changes its icon at the same item number.
            Assert.Contains(star + ". [button] icon-F04CE", app.Do("tap " + star));
            // the star stays when a sync brings the job changed on the server
            ChangeJob(app, 1001, "JobDescription", "Inspect pole P-001 again");
            // The sync brings J1001 back changed, and the Favourite filter must still keep it,
            // which shows the star survived the update.
            app.Do(Sync, "tap Filter jobs", "tap All jobs", "tap Favourite");
            string list = app.Do("tap Apply");
            Assert.Contains("[row] J1001", list);
            Assert.DoesNotContain("J1002", list);
        }

        [Fact]
        public void ChildJobsAndBackToParents()
        {
            using var app = new AppSession();
            // the child count button right after J1002's row
            string children = app.Do("tap " + After(app.SignInToJobList(), "[row] J1002"));
            Assert.Contains("Feeder 1 patrol", children);
            Assert.Contains("[row] J1003 | Replace cross-arm on P-002", children);
            Assert.DoesNotContain("J1001", children);
            string parents = app.Do("tap icon-F0CE1");
            Assert.Contains("[row] J1001", parents);
            Assert.DoesNotContain("J1003", parents);
        }

        [Fact]
        public void TheNextUserSignsInToTheTopLevelList()
        {
            using var app = new AppSession();
            // The first user logs out from inside J1002's children; the second user must still
            // land on the top-level list, where J2001 is.
            app.Do("tap " + After(app.SignInToJobList(), "[row] J1002"), "menu", "tap Logout");
            Assert.Contains("[row] J2001", app.SignIn("sam@example.com", "sam-pass-2"));
        }

        [Fact]
        public void MarkAllReadEmptiesTheNewJobsFilter()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            app.Do("tap Filter jobs", "tap All jobs", "tap New");
            Assert.Contains("[row] J1001", app.Do("tap Apply"));
            // With the New filter applied, icon-F05E0 must mark every job read and leave no rows.
            string list = app.Do("tap icon-F05E0");
            Assert.DoesNotContain("[row]", list);
        }

        [Fact]
        public void UnreadFlagOpensMessagesAndClearsOnceAllAreRead()
        {
            using var app = new AppSession();
            Assert.Contains("[tap] icon-F06CF", app.SignInToJobList());
            Assert.Contains("[row] Welcome", app.Do("tap icon-F06CF"));
            // Both messages are opened and closed, then the list is closed, and the flag icon must
            // have changed from icon-F06CF to icon-F01EE.
            app.Do("tap Welcome", "tap Close", "tap South yard", "tap Close", "tap Close");
            Assert.Contains("[tap] icon-F01EE", app.Last);
        }

        [Fact]
        public void RoutePlanOrdersTheJobsOnTheServer()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // the job-list map: 4 jobs and 2 depots
            Assert.Contains(" 6 graphics", app.Do("tap Map", "location -38.201,146.51", "tap Reroute", "tap Optimise"));
            WaitForRoute(app);
            Assert.Contains("Route planned", app.Last);
            Assert.NotNull(app.Store.Find("Routes", 1));
            // the route's distance over the map, and its line on it
            var map = app.Do("answer OK");
            // After OK the map shows the route's distance, and the graphics count rises from 6 to
            // 7 with the route line.
            Assert.Contains("0.80 km", map);
            Assert.Contains(" 7 graphics", map);
        }

        /// <summary>Looks at the screen until the plan is done (polled every 5 s) or 20 s pass.</summary>
        private static void WaitForRoute(AppSession app)
        {
            var clock = Stopwatch.StartNew();
            // Sends an empty command every 500 ms so that Last is re-read. The loop ends silently
            // after 20 s, which leaves the caller's assertion to fail.
            while (!app.Last.Contains("Route planned") && clock.Elapsed.TotalSeconds < 20)
            {
                Thread.Sleep(500);
                app.Do("");
            }
        }

        [Fact]
        public void RerouteKeepsTheOrderDraggedByHand()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // the whole list, of North and South Crew, planned for the first from its depot:
            // nearest-first would be J1004, J1001, J1002
            app.Do("location -38.201,146.51", "tap Reroute", "drag J1002 1", "tap Reroute");
            WaitForRoute(app);
            Assert.Contains("Route planned", app.Last);
            Assert.Matches(@"(?s)\[row\] J1002.*\[row\] J1001.*\[row\] J1004.*\[row\] J2001", app.Last);
        }

        [Fact]
        public void DeepLinksOpenAJobOrTheAddPage()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // The edit link opens job 1004's form, whose entry shows P-003, and Save and close
            // returns to the list before the add link is followed.
            Assert.Contains("[entry No text entered] P-003", app.Do("link dalvanex://edit?jobmasterid=1004"));
            app.Do("tap Save and close");
            // The add link carries a position and an address with %20 for its space, and it must
            // open the Add job page.
            Assert.Contains("== Add job ==", app.Do("link dalvanex://add?latitude=-38.2&longitude=146.5&jobaddress=7%20High%20St"));
        }

        [Fact]
        public void BulkChangeSetsTheStatusOfTheChosenJobs()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            app.Do("tap Bulk change", "tap J2001", "tap No status selected", "tap Allocated");
            string list = app.Do("tap Apply");
            Assert.Contains("[row] J2001 | Vegetation check near PR-014 | 14 Main St, Morwell | Allocated", list);
            // Both the row and the server change: the stored JobStatusTypeId must now be 2.
            Assert.Equal(2, (int)app.Store.Find("Jobs", 2001).O["JobStatusTypeId"]);
        }

        [Fact]
        public void AddJobOpensTheFormAndTheSavedJobReachesTheServer()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // Choosing Repair and then North Crew leads to the form, which shows a Parent job
            // item.
            app.Do("tap Add job", "tap Repair", "tap North Crew");
            Assert.Contains("Parent job", app.Last);
            app.Do("type \"No text entered\" Fix the gate");
            Assert.Contains("Fix the gate", app.Do("tap Save and close"));
            // The saved job must reach the Store with CrewId 1, for the North Crew that was
            // chosen.
            Assert.Contains(app.Store.Set("Jobs"), r => (string)r.O["JobDescription"] == "Fix the gate" && (int)r.O["CrewId"] == 1);
        }

        [Fact]
        public void ConnectivityIconFollowsTheNetwork()
        {
            using var app = new AppSession();
            // icon-F05A9 online (wifi), icon-F0929 offline (wifi-off)
            Assert.Contains("[icon] icon-F05A9", app.SignInToJobList());
            // The finally block restores the network even when the offline checks fail, and it
            // checks that the online icon comes back.
            try
            {
                string offline = app.Do("network none");
                Assert.Contains("[icon] icon-F0929", offline);
                Assert.DoesNotContain("icon-F05A9", offline);
            }
            finally
            {
                Assert.Contains("[icon] icon-F05A9", app.Do("network internet"));
            }
        }
    }
}
