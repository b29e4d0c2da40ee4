using System;
using System.IO;
using System.Linq;
using AndroidDevice;
using Dorbelia.Session;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dorbelia.Tests.Support
{
    /// <summary>
    /// The app on a fresh Android stand-in, pointed at the SharePoint stand-in the way stubs/start presets the
    /// device, started from its launcher activity; touches are typed as on the text screen.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        readonly string previousDevice = Environment.GetEnvironmentVariable("DEVICE_DIR");

        public Phone Phone { get; }
        public Screen Screen => Phone.Screen;
        public string DeviceDir { get; }

        public AppSession(SharePointFixture sp)
        {
            DeviceDir = Path.Combine(sp.Root, "device-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DeviceDir);
            var server = sp.Server;
            var settings = new JObject
            {
                ["ActiveDomain"] = server.Domain,
                ["ActiveSite"] = server.SiteName,
                ["ActiveUsername"] = server.UserName,
                ["ActivePassword"] = server.Password,
                ["AzureEndpoint"] = server.HubConnectionString,
                ["AzureHubName"] = server.HubName,
                ["GeocodeUrl"] = server.BaseUrl
            };
            File.WriteAllText(Path.Combine(DeviceDir, "settings.json"), settings.ToString());
            Environment.SetEnvironmentVariable("DEVICE_DIR", DeviceDir);
            SessionManager.Logout();
            Phone = new Phone();
            Phone.Start(typeof(Dorbelia.Droid.SplashActivity).Assembly);
        }

        public string Do(string command) => Screen.Do(command);

        /// <summary>A value the app has stored in the device's settings.</summary>
        public string Setting(string key) => (string)JObject.Parse(File.ReadAllText(Path.Combine(DeviceDir, "settings.json")))[key];

        /// <summary>The number of the first item on the screen whose text holds the given text.</summary>
        public int Find(string text, string kind = null)
        {
            Screen.Print();
            var item = Screen.Items.FirstOrDefault(i => (kind == null || i.Kind == kind) && i.Text != null && i.Text.Contains(text));
            Assert.True(item != null, "no " + (kind ?? "item") + " '" + text + "' on\n" + Screen.Print());
            return item.Number;
        }

        public string Tap(string text, string kind = null) => Do("tap " + Find(text, kind));

        public string Type(string placeholderOrLabel, string text) => Do("type " + Find(placeholderOrLabel) + " " + text);

        /// <summary>Signs in on the login page with a site-file user (country India).</summary>
        public string SignIn(string mobile, string password)
        {
            Screen.Print();
            var entries = Screen.Items.Where(i => i.Kind == "entry").ToList();
            Do("type " + entries[0].Number + " " + mobile);
            Do("type " + entries[1].Number + " " + password);
            return Tap("Login", "button");
        }

        public void Dispose()
        {
            Phone.Dispose();
            SessionManager.Logout();
            Environment.SetEnvironmentVariable("DEVICE_DIR", previousDevice);
        }
    }
}
