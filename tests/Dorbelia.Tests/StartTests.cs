using System.IO;
using System.Linq;
using System.Net;
using Dorbelia.Droid;
using Dorbelia.Droid.APNS;
using Dorbelia.IoC;
using Dorbelia.Pages;
using Dorbelia.Tests.Support;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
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

        [Fact]
        public void Sign_in_through_the_login_page_shows_the_requests_home_and_registers_the_push_tag()
        {
            using (var app = new AppSession(sp))
            {
                app.SignIn("9000000001", "customer1");
                Assert.IsType<ComplaintsListPage>(app.Screen.Page);
                app.Screen.WaitIdle();
                var installations = JObject.Parse(File.ReadAllText(Path.Combine(sp.Server.DataDir, "hub.json")));
                var tags = installations.Properties().Select(p => p.Value["tags"]?.ToString() ?? "");
                Assert.Contains(tags, t => t.Contains("9000000001_"));
            }
        }

        [Fact]
        public void DependencyService_reaches_the_android_heads_clipboard()
        {
            using (var app = new AppSession(sp))
            {
                var pasted = app.Phone.MainThread.Invoke(() =>
                {
                    DependencyService.Get<IClipBoard>().PutTextToClipBoard("SR-1024");
                    return DependencyService.Get<IClipBoard>().GetTextFromClipBoard();
                });
                Assert.Equal("SR-1024", pasted);
            }
        }

        [Fact]
        public void The_hub_accepts_the_heads_SAS_token_and_refuses_one_signed_with_a_wrong_key()
        {
            var installation = new DeviceInstallation { installationId = "test-install", platform = "gcm", pushChannel = "t", tags = new[] { "x" } };
            var good = sp.Server.HubConnectionString;
            var wrong = good.Substring(0, good.IndexOf("SharedAccessKey=") + 16) + "d3Jvbmcta2V5";
            Assert.Equal(HttpStatusCode.OK, AzureMessaging.CreateOrUpdateInstallationAsync(installation, sp.Server.HubName, good).Result);
            Assert.Equal(HttpStatusCode.Unauthorized, AzureMessaging.CreateOrUpdateInstallationAsync(installation, sp.Server.HubName, wrong).Result);
        }
    }
}
