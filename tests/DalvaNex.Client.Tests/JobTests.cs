/*
 * Drives the app through AppSession commands and checks the screen text each command returns. The
 * first test covers a full sign-in, where the urgent alert has to be read before the job list can
 * be reached. The second test checks that a wrong password leaves the app on Login.
 */
using Xunit;

namespace DalvaNex.Client.Tests
{
    /// <summary>
    /// One short test a job, walked from the start on the Host's screen against the server.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void StartSignInReadTheUrgentAlertAndSeeTheJobList()
        {
            using var app = new AppSession();
            Assert.Contains("== Login ==", app.Last);
            Assert.Contains("[row] Storm warning", app.SignIn());
            // Close is refused while the alert is unread, and OK dismisses that message.
            Assert.Contains("Read all alerts before closing.", app.Do("tap Close"));
            Assert.Contains("Severe wind expected", app.Do("answer OK", "tap Storm"));
            // Two Close taps back out of the opened alert to the job list.
            var list = app.Do("tap Close", "tap Close");
            Assert.Contains("J1001 | Inspect pole P-001", list);
            Assert.Contains("J1002 | Feeder 1 patrol", list);
            Assert.Contains("[row] Logout", app.Do("menu"));
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            using var app = new AppSession();
            var screen = app.SignIn(password: "wrong");
            Assert.Contains("== Login ==", screen);
            Assert.DoesNotContain("J1001", screen);
        }
    }
}
