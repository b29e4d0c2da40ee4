/*
 * Starts the app on a new AppSession and checks where it lands before any input. The current
 * activity must be MainActivity and the screen must show the login page.
 */
using Dorbelia.Droid;
using Dorbelia.Pages;
using Dorbelia.Tests.Support;
using Xunit;

namespace Dorbelia.Tests
{
    [Collection("SharePoint")]
    public class StartTests
    {
        readonly SharePointFixture sp;

        public StartTests(SharePointFixture sp)
        {
            this.sp = sp;
        }

        [Fact]
        public void Launcher_runs_splash_then_main_activity_and_the_login_page_shows()
        {
            using (var app = new AppSession(sp))
            {
                Assert.IsType<MainActivity>(app.Phone.CurrentActivity);
                Assert.IsType<LoginPage>(app.Screen.Page);
            }
        }
    }
}
