/*
 * Starts one in-process SharePoint server per test collection, with a temporary root for its data
 * and device folders. It then points the SharePointREST configuration at the server and signs in.
 * SiteFile locates the site description the server loads. UseServiceAccount can be called again to
 * restore the sign-in after a test changes credentials. Dispose stops the server and removes the
 * temporary root.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SharePointREST.Client;
using SharePointREST.Config;
using SharePointStandIn;
using Xunit;

namespace Dorbelia.Tests.Support
{
    /// <summary>
    /// The SharePoint stand-in in-process on a free port with its own data and device folders; the
    /// library is pointed at it and signed in. SSL_CERT_FILE must name make-cert's bundle.pem.
    /// </summary>
    public class SharePointFixture : IDisposable
    {
        public StandIn Server { get; }
        public string Root { get; }
        public StringWriter Log { get; } = new StringWriter();

        public SharePointFixture()
        {
            // The server's cert.pem and key.pem are taken from the folder of the SSL_CERT_FILE
            // bundle. Without them the constructor throws before anything starts.
            var bundle = Environment.GetEnvironmentVariable("SSL_CERT_FILE");
            var certDir = String.IsNullOrEmpty(bundle) ? null : Path.GetDirectoryName(Path.GetFullPath(bundle));
            if (certDir == null || !File.Exists(Path.Combine(certDir, "cert.pem")))
            {
                throw new InvalidOperationException("Set SSL_CERT_FILE to the bundle.pem printed by stubs/SharePoint/make-cert DIR.");
            }
            Root = Path.Combine(Path.GetTempPath(), "sp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "data"));
            // Gives code running outside an AppSession a device folder; each AppSession sets its
            // own and restores this value when disposed.
            Environment.SetEnvironmentVariable("DEVICE_DIR", Path.Combine(Root, "device"));

            // Port 0 lets the server pick a free port, which is read back through Server.BaseUrl.
            // The log is wrapped as synchronized because the server may write to it from several
            // threads.
            Server = StandIn.Start(0, SiteFile(), Path.Combine(Root, "data"),
                Path.Combine(certDir, "cert.pem"), Path.Combine(certDir, "key.pem"), TextWriter.Synchronized(Log));
            UseServiceAccount();
        }

        public void UseServiceAccount()
        {
            Configuration.TenantUrl = Server.BaseUrl;
            Configuration.SiteName = Server.SiteName;
            Configuration.SPDefaultUserName = Server.UserName;
            Configuration.SPDefaultPassword = Server.Password;
            // Blocks until the cookie sign-in completes, so the tests start signed in.
            SharePointClient.InitializeCookie(true).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Prefers a site.json copied next to the test binaries, otherwise walks up the parent
        /// folders looking for stubs/SharePoint/site.json. If no parent has it, dir ends up null
        /// and dir.FullName throws.
        /// </summary>
        static string SiteFile()
        {
            var local = Path.Combine(AppContext.BaseDirectory, "site.json");
            if (File.Exists(local))
            {
                return local;
            }
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "SharePoint", "site.json")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs", "SharePoint", "site.json");
        }

        public void Dispose()
        {
            Server.Dispose();
            try
            {
                // Files still held open can make the delete throw IOException, which is ignored so
                // that disposal completes.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Every class marked with this collection shares the one fixture, and xUnit runs them one
    /// after another. That lets them change the library's static configuration without interfering.
    /// </summary>
    [CollectionDefinition("SharePoint")]
    public class SharePointCollection : ICollectionFixture<SharePointFixture>
    {
    }
}
