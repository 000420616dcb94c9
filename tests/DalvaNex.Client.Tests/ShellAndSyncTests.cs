/*
 * Drives one AppSession per test with text commands such as tap, type, menu, answer, sleep and
 * network, and checks the screen text each command returns. Tests also change the server's Store
 * directly to set up data or to see what a sync sent. Store access is wrapped in lock (app.Store),
 * so each read or change happens as one step while the server is still serving the app. Count
 * opens the app's own SQLite file to see what reached the device. Timer tests set SyncCheckSeconds
 * to 1 and then wait with real sleeps.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using DalvaNex.Server;
using Xamarin.Forms;
using Xunit;

namespace DalvaNex.Client.Tests
{
    /// <summary>
    /// The shell (menu, log out, settings, sleep) and sync, walked on the Host's screen against the server.
    /// </summary>
    public class ShellAndSyncTests
    {
        /// <summary>Adds a job for the North crew to the server.</summary>
        private static void AddJob(AppSession app, int id, string description)
        {
            // Locked so that copying job 1001 and saving the new job happen together while the
            // server may be answering the app.
            lock (app.Store)
            {
                // Starts from job 1001's object and changes only the id, number and description,
                // so every other field matches job 1001.
                var job = Store.Own(app.Store.Find("Jobs", 1001).O);
                job["JobMasterId"] = id;
                job["JobNumber"] = "J" + id;
                job["JobDescription"] = description;
                // With id 1101 the saved job is numbered J1101, and the test waits for a sync to
                // show it as "J1101 | Timer found me".
                app.Store.Change("Jobs", job);
            }
        }

        /// <summary>A count from the app's local database; the values go in as parameters.</summary>
        private static int Count(AppSession app, string sql, params object[] args)
        {
            // Opens unity.sq3 in the session's folder, the database the app fills during sync, so
            // a test can check what reached the device.
            var db = new SQLite.SQLiteConnection(System.IO.Path.Combine(app.Folder, "unity.sq3"));
            try
            {
                // The args bind to the ? placeholders in order, for example JobMasterId 1103 in
                // the sync tests.
                return db.ExecuteScalar<int>(sql, args);
            }
            finally
            {
                // Closed in finally, so the connection is released even when the query throws.
                db.Close();
            }
        }

        /// <summary>
        /// Reads from the running Application's resource dictionary, so tests compare the live
        /// values the app uses.
        /// </summary>
        private static object Resource(string key) => Application.Current.Resources[key];

        [Fact]
        public void SideMenuFollowsTheSignInStateAndOpensPages()
        {
            using var app = new AppSession();
            var menu = app.Do("menu");
            Assert.Contains("[row] Login", menu);
            Assert.DoesNotContain("Logout", menu);
            Assert.Contains("== About ==", app.Do("tap About"));
            // About leaves the menu shut, so the menu is opened again before tapping Login.
            app.Do("menu", "tap Login");
            app.SignInToJobList();
            menu = app.Do("menu");
            Assert.Contains("[row] Jobs", menu);
            Assert.DoesNotContain("[row] Login", menu);
            Assert.Contains("== Settings ==", app.Do("tap Settings"));
        }

        [Fact]
        public void LogOutClearsTheUserAndGoesBackToLogin()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // Logout from the menu goes to Login. Afterwards the menu has no Logout and About no
            // longer shows the user's name.
            Assert.Contains("== Login ==", app.Do("menu", "tap Logout"));
            Assert.DoesNotContain("Logout", app.Do("menu"));
            Assert.DoesNotContain("Alex Field", app.Do("tap About"));
        }

        [Fact]
        public void LanguageChangesThePageAndMenuTexts()
        {
            using var app = new AppSession();
            // Choosing French retitles the page at once, so the English "Service URL" label is
            // gone right away.
            Assert.Contains("== Paramètres ==", app.Do("menu", "tap Settings", "tap French"));
            Assert.DoesNotContain("Service URL", app.Last);
            Assert.Contains("[row] À propos", app.Do("menu"));
            // The menu and the language list are in French now, so the next taps have to use the
            // French labels Paramètres and Espagnol.
            Assert.Contains("== Ajustes ==", app.Do("tap Paramètres", "tap Espagnol"));
        }

        [Fact]
        public void ThemeSwitchPointsTheThemedResourcesAtTheOtherSet()
        {
            using var app = new AppSession();
            // At start the themed entries match the Dark set.
            Assert.Equal(Resource("DarkBackgroundColor"), Resource("ThemedBackgroundColor"));
            Assert.Contains("[tap] Light (selected)", app.Do("menu", "tap Settings", "tap Light"));
            Assert.Equal(Resource("LightBackgroundColor"), Resource("ThemedBackgroundColor"));
            Assert.Equal(Resource("LightTextColor"), Resource("ThemedTextColor"));
        }

        [Fact]
        public void SettingsAreKeptAcrossRestarts()
        {
            using var app = new AppSession();
            app.Do("menu", "tap Settings", "tap Light", "tap French");
            // Restart returns the first screen, and it is in French ("Saisissez") only if the
            // language choice was kept.
            Assert.Contains("Saisissez", app.Restart());
            Assert.Equal(Resource("LightBackgroundColor"), Resource("ThemedBackgroundColor"));
            var settings = app.Do("menu", "tap Paramètres");
            Assert.Contains("[tap] Clair (selected)", settings);
            Assert.Contains("[tap] Français (selected)", settings);
        }

        [Fact]
        public void SignedInUserGoesStraightToTheJobListAfterARestart()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // A kept sign-in opens straight on the job list, with no Login screen in between.
            Assert.Contains("J1001 | Inspect pole P-001", app.Restart());
        }

        [Fact]
        public void UnknownEmailIsRefusedByProvisioning()
        {
            using var app = new AppSession();
            // Next with an email looks up the service. An unknown email gets "No service found",
            // and after OK there is still no password field.
            var screen = app.Do("type Username nobody@example.com", "tap Next");
            Assert.Contains("-- No service found", screen);
            Assert.DoesNotContain("[entry Password]", app.Do("answer OK"));
        }

        [Fact]
        public void ServiceUrlSetByHandSkipsProvisioning()
        {
            // Provisioning points at a local port that this test never serves, so sign-in can only
            // succeed through the service URL typed in settings.
            using var app = new AppSession(new Dictionary<string, string> { ["ProvisioningServiceUrl"] = "http://127.0.0.1:9" });
            app.Do("menu", "tap Settings", "type \"Service URL\" " + app.Url, "menu", "tap Login");
            Assert.Contains("J1001 | Inspect pole P-001", app.SignInToJobList());
            // About shows the typed URL followed by the client API path with version v1.
            Assert.Contains(app.Url + "/dalvaNex.api.client/api/v1", app.Do("menu", "tap About"));
        }

        [Fact]
        public void SignInWithTheServerAwaySaysItCannotBeReached()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            app.Do("menu", "tap Logout");
            // Stopping the server after logout makes the next sign-in fail on the network, not on
            // the password.
            app.Server.StopAsync().Wait();
            var screen = app.Do("type Username alex@example.com", "type Password alex-pass-1", "tap Login");
            Assert.Contains("The service cannot be reached. Check the service URL or try again later.", screen);
        }

        [Fact]
        public void SignedInAppKeepsItsJobsWhenTheServerIsAway()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // With the user already signed in and the server stopped, a sync tap and then a
            // restart both still show the stored jobs.
            app.Server.StopAsync().Wait();
            var list = app.Do("tap icon-F04E6");
            Assert.Contains("J1001 | Inspect pole P-001", list);
            Assert.DoesNotContain("== Login ==", list);
            Assert.Contains("J1001 | Inspect pole P-001", app.Restart());
        }

        [Fact]
        public void ClientApiVersionAboveTheRangeRefusesSignIn()
        {
            using var app = new AppSession();
            // The server now offers only client API v6, so sign-in stops with an update message,
            // and OK returns to Login.
            app.Store.Config["ClientApiVersions"] = new JsonArray("v6");
            var screen = app.SignIn();
            Assert.Contains("The job service is newer than this app supports. Please update the app.", screen);
            Assert.Contains("== Login ==", app.Do("answer OK"));
        }

        [Fact]
        public void AuthApiVersionAboveTheRangeRefusesSignIn()
        {
            using var app = new AppSession();
            // An auth API list of only v4 is refused as early as the Next step, before any
            // password is asked for.
            app.Store.Config["AuthApiVersions"] = new JsonArray("v4");
            var screen = app.Do("type Username alex@example.com", "tap Next");
            Assert.Contains("The authentication service is newer than this app supports. Please update the app.", screen);
        }

        [Fact]
        public void MsalSchemeShowsOnlyTheSingleSignOnButton()
        {
            using var app = new AppSession();
            // With this scheme object in the server config, the screen after Next offers the
            // organisation-account button and no password entry.
            app.Store.Config["AuthenticationScheme"] = new JsonObject { ["AuthProvider"] = 2, ["ClientId"] = "c", ["TenantId"] = "t", ["Scopes"] = new JsonArray() };
            var screen = app.Do("type Username alex@example.com", "tap Next");
            Assert.Contains("Log in with your organisation account.", screen);
            Assert.DoesNotContain("[entry Password]", screen);
        }

        [Fact]
        public void UserWithNoCrewIsRefused()
        {
            using var app = new AppSession();
            // Casey signs in correctly but has no crew. After OK the menu still has no Logout, so
            // no session was kept.
            var screen = app.SignIn("casey@example.com", "casey-pass-3");
            Assert.Contains("Your user does not belong to any crew. Please contact your administrator.", screen);
            Assert.DoesNotContain("Logout", app.Do("answer OK", "menu"));
        }

        [Fact]
        public void TokenIsRefreshedBeforeExpiryAndAFailedRefreshEndsTheSession()
        {
            using var app = new AppSession();
            // With a 30-second lifetime, the next sync refreshes the token, and the server's
            // refresh token under key 1 changes.
            app.Store.Config["TokenLifetimeSeconds"] = 30;
            app.SignInToJobList();
            var token = app.Store.RefreshTokens[1];
            app.Do("tap icon-F04E6");
            Assert.NotEqual(token, app.Store.RefreshTokens[1]);
            // Clearing the server's refresh tokens makes the next refresh fail. The app then shows
            // "Session expired" and ends the session.
            app.Store.RefreshTokens.Clear();
            var screen = app.Do("tap icon-F04E6");
            Assert.Contains("-- Session expired", screen);
            Assert.Contains("== Login ==", app.Do("answer OK"));
            Assert.DoesNotContain("Logout", app.Do("menu"));
        }

        [Fact]
        public void AboutShowsTheUserCrewsVersionAndEnvironment()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            var about = app.Do("menu", "tap About");
            Assert.Contains("Alex Field", about);
            Assert.Contains("North Crew, South Crew", about);
            // The version is read at test time, so this check holds for any build number.
            Assert.Contains(Xamarin.Essentials.AppInfo.VersionString, about);
            Assert.Contains("Local stand-in", about);
        }

        [Fact]
        public void BackgroundTimerSyncsWithoutATap()
        {
            // SyncCheckSeconds 1 gives one-second timer checks. Settings row 1 is set to "1" under
            // the lock before sign-in, so the server already has it when the app signs in.
            using var app = new AppSession(new Dictionary<string, string> { ["SyncCheckSeconds"] = "1" });
            lock (app.Store)
            {
                app.Store.Find("Settings", 1).O["SettingValue"] = "1";
            }
            app.SignInToJobList();
            AddJob(app, 1101, "Timer found me");
            // Four seconds covers several timer checks. Opening and closing the menu reads the
            // current screen without tapping anything that syncs.
            Thread.Sleep(4000);
            Assert.Contains("J1101 | Timer found me", app.Do("menu", "menu"));
        }

        [Fact]
        public void SleepStopsTheSyncTimerAndResumeStartsIt()
        {
            using var app = new AppSession(new Dictionary<string, string> { ["SyncCheckSeconds"] = "1" });
            lock (app.Store)
            {
                app.Store.Find("Settings", 1).O["SettingValue"] = "1";
            }
            app.SignInToJobList();
            // The job is added only after sleep has taken effect. Three seconds, several check
            // periods, then pass with J1102 still absent. After resume, the same wait brings it
            // in.
            app.Do("sleep");
            Thread.Sleep(1500);
            AddJob(app, 1102, "Found after resume");
            Thread.Sleep(3000);
            Assert.DoesNotContain("J1102", app.Do("menu", "menu"));
            app.Do("resume");
            Thread.Sleep(3000);
            Assert.Contains("J1102 | Found after resume", app.Do("menu", "menu"));
        }

        [Fact]
        public void ReadReceiptOfTheUrgentAlertIsPostedOnSync()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            app.Do("tap icon-F04E6");
            // One sync after sign-in must leave the server's receipt entry under key (1, 2)
            // holding 2.
            Assert.Equal(2, app.Store.Receipts[(1, 2)]);
        }

        [Fact]
        public void LocationIsLoggedToTheServerOnSync()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // The location command sets the device position before the sync tap. The server's last
            // UserLocations entry then carries the same latitude and longitude.
            app.Do("location -38.25,146.55", "tap icon-F04E6");
            lock (app.Store)
            {
                var last = app.Store.Set("UserLocations").Last().O;
                Assert.Equal(-38.25, (double)last["Latitude"]);
                Assert.Equal(146.55, (double)last["Longitude"]);
            }
        }

        [Fact]
        public void DeleteOfflineDataLogsOutAndEmptiesTheJobList()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // Deleting offline data first asks for confirmation, and only Yes goes on.
            var ask = app.Do("menu", "tap Settings", "tap Delete offline data");
            Assert.Contains("All data stored on this device will be deleted and you will be logged out. Continue?", ask);
            Assert.Contains("== Login ==", app.Do("answer Yes"));
            // The check is that the JobMaster table is gone from sqlite_master, not just emptied.
            Assert.Equal(0, Count(app, "select count(*) from sqlite_master where name = ?", "JobMaster"));
            Assert.DoesNotContain("Alex Field", app.Do("menu", "tap About"));
            // the next sign-in finds the service again and syncs from the start
            app.Do("menu", "tap Login");
            app.SignInToJobList();
            // Reaching "[tap] Concrete" inside J1004 shows that data came back in the fresh sync.
            Assert.Contains("[tap] Concrete", app.Do("tap J1004", "tap icon-F035C", "tap 15"));
            // After a restart the user is still signed in, so Logout is in the menu and leads to
            // Login.
            app.Restart();
            Assert.Contains("== Login ==", app.Do("menu", "tap Logout"));
        }

        [Fact]
        public void DeleteOfflineDataBeforeAnySignInGoesBackToLogin()
        {
            using var app = new AppSession();
            // With nothing signed in or stored, Yes still lands on Login.
            app.Do("menu", "tap Settings", "tap Delete offline data");
            Assert.Contains("== Login ==", app.Do("answer Yes"));
        }

        [Fact]
        public void WhileEditingOnlyTheLiteSyncRuns()
        {
            using var app = new AppSession(new Dictionary<string, string> { ["SyncCheckSeconds"] = "1" });
            lock (app.Store)
            {
                app.Store.Find("Settings", 1).O["SettingValue"] = "1";
            }
            app.SignInToJobList();
            AddJob(app, 1103, "Waits for the full sync");
            // Opening J1001 and tapping On site leaves the app in an edit while the timer ticks
            // for 3.5 seconds.
            app.Do("location -38.26,146.56", "tap J1001", "tap 2", "tap On site");
            Thread.Sleep(3500);
            app.Do("location -38.26,146.56");
            lock (app.Store)
            {
                // Only the lite sync ran during the edit. The new location reached the server, but
                // job 1001's status there is not 2, and job 1103 never reached the local JobMaster
                // table.
                Assert.NotEqual(2, Store.Int(app.Store.Find("Jobs", 1001).O["JobStatusTypeId"]));
                Assert.Equal(-38.26, (double)app.Store.Set("UserLocations").Last().O["Latitude"]);
            }
            Assert.Equal(0, Count(app, "select count(*) from JobMaster where JobMasterId = ?", 1103));
        }

        [Fact]
        public void OnMobileDataUnderWiFiOnlyOnlyTheLiteSyncRuns()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // The settings taps are made before going back to Jobs. The sync tap that follows runs
            // on mobile data, and only the location is sent.
            app.Do("menu", "tap Settings", "tap 13", "menu", "tap Jobs");
            AddJob(app, 1103, "Waits for Wi-Fi");
            try
            {
                app.Do("network mobile", "location -38.27,146.57", "tap icon-F04E6");
                lock (app.Store)
                {
                    Assert.Equal(-38.27, (double)app.Store.Set("UserLocations").Last().O["Latitude"]);
                }
                Assert.Equal(0, Count(app, "select count(*) from JobMaster where JobMasterId = ?", 1103));
            }
            finally
            {
                // The network is set back in finally, so the session's connection state is reset
                // even when an assert fails.
                app.Do("network internet");
            }
        }

        [Fact]
        public void InspectionMetadataAndHistoriesAreSynced()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            lock (app.Store)
            {
                // Adds defect type 9 on the server. After the sync tap it must be in the local
                // DefectType table, and the other inspection tables must hold the counts given.
                app.Store.Change("DefectTypes", new JsonObject { ["DefectTypeId"] = 9, ["AssetClassId"] = 10, ["ComponentId"] = 1, ["ServiceTypePriorityId"] = 1, ["DefectTypeDescription"] = "Leaning pole" });
            }
            app.Do("tap icon-F04E6");
            Assert.Equal(1, Count(app, "select count(*) from DefectType where DefectTypeId = ?", 9));
            Assert.Equal(1, Count(app, "select count(*) from DefectInspectionInfo"));
            Assert.Equal(1, Count(app, "select count(*) from ConditionInspectionInfo"));
            Assert.Equal(6, Count(app, "select count(*) from AssetAttributeData"));
        }

        [Fact]
        public void MissingUsernameOrPasswordIsAskedFor()
        {
            using var app = new AppSession();
            // Next with an empty username asks for one. Login with a username but no password asks
            // for the password.
            Assert.Contains("Please enter a username.", app.Do("tap Next"));
            var screen = app.Do("answer OK", "type Username alex@example.com", "tap Next", "tap Login");
            Assert.Contains("Please enter a password.", screen);
        }

        [Fact]
        public void OfflineDataIsNotDeletedWhileAJobWaitsForUpload()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            app.Do("tap J1001");
            // The job is opened and given two seconds before the server stops. The edit saved
            // afterwards cannot upload, so deleting offline data is refused.
            Thread.Sleep(2000);
            app.Server.StopAsync().Wait();
            app.Do("type 6 4", "tap Save and close");
            var screen = app.Do("menu", "tap Settings", "tap Delete offline data");
            Assert.Contains("Some jobs have not been synchronised yet. Synchronise them before deleting the offline data.", screen);
        }
    }
}
