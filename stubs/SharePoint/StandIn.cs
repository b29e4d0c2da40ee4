// Stands in for SharePoint Online (claims sign-in, digests, REST), the Azure Notification Hub and Google geocoding: one HTTPS server on localhost.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace SharePointStandIn
{
    public class StandIn : IDisposable
    {
        WebApplication app;
        Site site;
        Rest rest;
        Services services;
        byte[] secret;
        TextWriter log;

        public int Port { get; private set; }
        public string BaseUrl => "https://localhost:" + Port;
        public string Domain => "localhost:" + Port;
        public string SiteName => site.Name;
        public string SiteUrl => BaseUrl + "/sites/" + site.Name + "/";
        public string DataDir => site.DataDir;
        public string UserName => site.Accounts.Keys.First();
        public string Password => site.Accounts[UserName];
        public string HubName => site.HubName;
        public string HubConnectionString => "Endpoint=sb://localhost:" + Port + "/;SharedAccessKeyName=" + site.HubKeyName + ";SharedAccessKey=" + site.HubKey;

        class NoLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken t) => Task.CompletedTask;
            public Task StopAsync(CancellationToken t) => Task.CompletedTask;
        }

        // Starts the server (port 0 = any free port); the site file's lists are copied into dataDir on first start.
        public static StandIn Start(int port, string siteFile, string dataDir, string certPem, string keyPem, TextWriter log = null)
        {
            var s = new StandIn { log = log };
            s.site = new Site(siteFile, dataDir) { Log = s.Print };
            string secretFile = Path.Combine(dataDir, "secret.key");
            if (!File.Exists(secretFile))
                File.WriteAllBytes(secretFile, RandomNumberGenerator.GetBytes(32));
            s.secret = File.ReadAllBytes(secretFile);
            var cert = X509Certificate2.CreateFromPemFile(certPem, keyPem);
            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
            builder.Services.AddSingleton<IHostLifetime, NoLifetime>();
            builder.WebHost.UseKestrelCore().UseKestrelHttpsConfiguration().ConfigureKestrel(k =>
            {
                k.Limits.MaxRequestBodySize = 100 << 20;
                if (port == 0)
                    k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(cert));
                else
                    k.ListenLocalhost(port, l => l.UseHttps(cert));
            });
            s.app = builder.Build();
            s.app.Run(s.Handle);
            s.app.StartAsync().GetAwaiter().GetResult();
            var address = s.app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            s.Port = new Uri(address.Replace("[::1]", "localhost")).Port;
            s.rest = new Rest(s.site, s.BaseUrl);
            s.services = new Services(s.site, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(siteFile)), "places.json"), s.Print);
            return s;
        }

        public void Dispose()
        {
            app?.StopAsync().GetAwaiter().GetResult();
            (app as IDisposable)?.Dispose();
            app = null;
        }

        void Print(string line) => (log ?? Console.Out).WriteLine(line);

        async Task Handle(HttpContext ctx)
        {
            var req = ctx.Request;
            string method = req.Method.ToUpperInvariant(), xm = req.Headers["X-HTTP-Method"].ToString();
            if (method == "POST" && xm != "")
                method = xm.ToUpperInvariant();
            var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            Reply r;
            try
            {
                r = Route(method, req, ms.ToArray());
            }
            catch (SpError e)
            {
                r = Reply.Error(e);
            }
            catch (Exception e)
            {
                r = Reply.Error(new SpError(500, e.GetType().Name + ": " + e.Message, "-1, System.Exception"));
            }
            Print("[sp] " + req.Method + (method != req.Method ? "(" + method + ")" : "") + " " + req.Path.Value + req.QueryString.Value + " " + r.Status);
            ctx.Response.StatusCode = r.Status;
            if (r.ETag != null)
                ctx.Response.Headers["ETag"] = r.ETag;
            if (r.Cookies != null)
                ctx.Response.Headers["Set-Cookie"] = r.Cookies;
            if (r.Body != null && r.Body.Length > 0)
            {
                ctx.Response.ContentType = r.Type;
                await ctx.Response.Body.WriteAsync(r.Body);
            }
        }

        Reply Route(string method, HttpRequest req, byte[] body)
        {
            string path = req.Path.Value ?? "/";
            var seg = path.Split('/');
            if (path.Equals("/extSTS.srf", StringComparison.OrdinalIgnoreCase) && method == "POST")
                return Sts(Encoding.UTF8.GetString(body));
            if (path.Equals("/_forms/default.aspx", StringComparison.OrdinalIgnoreCase) && method == "POST")
                return Forms(Encoding.UTF8.GetString(body));
            if (path.Equals("/maps/api/geocode/json", StringComparison.OrdinalIgnoreCase) && method == "GET")
                return services.Geocode(Rest.ParseQuery(req.QueryString.Value));
            if (seg.Length == 4 && seg[1].Equals(site.HubName, StringComparison.OrdinalIgnoreCase) && seg[2].Equals("installations", StringComparison.OrdinalIgnoreCase))
                return services.Hub(method, seg[3], path, Rest.ParseQuery(req.QueryString.Value), req.Headers["Authorization"].ToString(), body);
            // Only the FedAuth and rtFa cookies from Forms sign a request in here, and both must
            // name the same unexpired user. SharePoint Online also accepts an OAuth bearer token
            // in the Authorization header, which this stub reads only on the hub path.
            string user = Check("fedauth", req.Cookies["FedAuth"]);
            if (user == null || user != Check("rtfa", req.Cookies["rtFa"]))
                throw new SpError(403, "Access denied. You do not have permission to perform this action or access this resource.", "-2147024891, System.UnauthorizedAccessException");
            string sitePrefix = "/sites/" + site.Name;
            if (method == "POST" && (path.Equals("/_api/contextinfo", StringComparison.OrdinalIgnoreCase) || path.Equals(sitePrefix + "/_api/contextinfo", StringComparison.OrdinalIgnoreCase)))
                return Reply.Json(200, new Newtonsoft.Json.Linq.JObject
                {
                    ["FormDigestTimeoutSeconds"] = 1800,
                    ["FormDigestValue"] = Digest(user, DateTime.UtcNow),
                    ["LibraryVersion"] = "16.0.0.0",
                    ["SiteFullUrl"] = BaseUrl + sitePrefix,
                    ["WebFullUrl"] = BaseUrl + sitePrefix
                });
            // One site serves all list calls: any path outside "/sites/{name}/" from the site file
            // gets 404, whereas a real tenant holds many sites.
            if (!path.StartsWith(sitePrefix + "/", StringComparison.OrdinalIgnoreCase))
                throw new SpError(404, "The site '" + path + "' does not exist on this tenant.", "-1, System.IO.FileNotFoundException");
            if (method != "GET" && !DigestValid(user, req.Headers["X-RequestDigest"].ToString()))
                throw new SpError(403, "The security validation for this page is invalid and might be corrupted. Please use your web browser's Back button to try your operation again.", "-2130575252, Microsoft.SharePoint.SPException");
            bool noMeta = req.Headers["Accept"].ToString().Contains("odata=nometadata");
            lock (site.Gate)
                return rest.Serve(method, path.Substring(sitePrefix.Length), req.QueryString.Value, body, req.Headers["If-Match"].ToString() is var m && m != "" ? m : null, noMeta);
        }

        // Signed, self-checking tokens (STS token, FedAuth, rtFa): base64url(kind|user|expiry).base64url(hmac).
        string Sign(string kind, string user, TimeSpan life)
        {
            // These tokens are signed with the 32-byte key kept in secret.key under dataDir, so
            // they stay valid across restarts that reuse that folder. Cookies and tokens issued by
            // Microsoft's real sign-in service fail the check here.
            string p = B64(Encoding.UTF8.GetBytes(kind + "|" + user + "|" + DateTimeOffset.UtcNow.Add(life).ToUnixTimeSeconds()));
            return p + "." + B64(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(p)));
        }

        string Check(string kind, string token)
        {
            var parts = (token ?? "").Split('.');
            if (parts.Length != 2 || parts[1] != B64(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(parts[0]))))
                return null;
            var f = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0].Replace('-', '+').Replace('_', '/').PadRight((parts[0].Length + 3) / 4 * 4, '='))).Split('|');
            return f.Length == 3 && f[0] == kind && long.Parse(f[2]) > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? f[1] : null;
        }

        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        string Digest(string user, DateTime at)
        {
            string when = at.ToString("dd MMM yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            return "0x" + Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes("digest|" + user + "|" + when))) + "," + when + " -0000";
        }

        bool DigestValid(string user, string digest)
        {
            int comma = digest.IndexOf(',');
            if (comma < 0 || !DateTime.TryParseExact(digest.Substring(comma + 1).Replace(" -0000", ""), "dd MMM yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var at))
                return false;
            return digest == Digest(user, at) && (DateTime.UtcNow - at).TotalSeconds <= 1800;
        }

        Reply Sts(string envelope)
        {
            XDocument doc;
            try
            {
                doc = XDocument.Parse(envelope);
            }
            catch (System.Xml.XmlException)
            {
                return Reply.Text(400, "Invalid STS request.", "text/plain");
            }
            string Find(string local) => doc.Descendants().FirstOrDefault(e => e.Name.LocalName == local)?.Value;
            string user = Find("Username"), pw = Find("Password"), applies = Find("AppliesTo");
            const string ns = "xmlns:S=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" xmlns:wsa=\"http://www.w3.org/2005/08/addressing\" xmlns:wst=\"http://schemas.xmlsoap.org/ws/2005/02/trust\" xmlns:wsp=\"http://schemas.xmlsoap.org/ws/2004/09/policy\"";
            if (user == null || pw == null || !site.Accounts.TryGetValue(user, out var good) || good != pw)
                return Reply.Text(200, "<?xml version=\"1.0\" encoding=\"utf-8\"?><S:Envelope " + ns + "><S:Body><S:Fault><S:Code><S:Value>S:Sender</S:Value><S:Subcode><S:Value>wst:FailedAuthentication</S:Value></S:Subcode></S:Code>"
                    + "<S:Reason><S:Text xml:lang=\"en-US\">Authentication Failure</S:Text></S:Reason><S:Detail><psf:error xmlns:psf=\"http://schemas.microsoft.com/Passport/SoapServices/SOAPFault\"><psf:value>0x80048821</psf:value>"
                    + "<psf:internalerror><psf:code>0x80041012</psf:code><psf:text>AADSTS50126: Error validating credentials due to invalid username or password.</psf:text></psf:internalerror></psf:error></S:Detail></S:Fault></S:Body></S:Envelope>",
                    "application/soap+xml; charset=utf-8");
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), end = DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-ddTHH:mm:ssZ");
            return Reply.Text(200, "<?xml version=\"1.0\" encoding=\"utf-8\"?><S:Envelope " + ns + "><S:Body><wst:RequestSecurityTokenResponse><wst:TokenType>urn:passport:compact</wst:TokenType>"
                + "<wsp:AppliesTo><wsa:EndpointReference><wsa:Address>" + SecurityElement.Escape(applies ?? "") + "</wsa:Address></wsa:EndpointReference></wsp:AppliesTo>"
                + "<wst:Lifetime><wsu:Created>" + now + "</wsu:Created><wsu:Expires>" + end + "</wsu:Expires></wst:Lifetime><wst:RequestedSecurityToken>"
                + "<wsse:BinarySecurityToken Id=\"Compact0\">t=" + Sign("sts", user, TimeSpan.FromHours(8)) + "</wsse:BinarySecurityToken></wst:RequestedSecurityToken></wst:RequestSecurityTokenResponse></S:Body></S:Envelope>",
                "application/soap+xml; charset=utf-8");
        }

        Reply Forms(string token)
        {
            token = Uri.UnescapeDataString(token.Trim());
            string user = Check("sts", token.StartsWith("t=") ? token.Substring(2) : token);
            if (user == null)
                throw new SpError(403, "The sign-in token is not valid.", "-2147024891, System.UnauthorizedAccessException");
            var r = Reply.Text(200, "<html><body>Signed in as " + SecurityElement.Escape(user) + "</body></html>", "text/html; charset=utf-8");
            r.Cookies = new[]
            {
                "rtFa=" + Sign("rtfa", user, TimeSpan.FromDays(5)) + "; path=/; secure; HttpOnly",
                "FedAuth=" + Sign("fedauth", user, TimeSpan.FromDays(5)) + "; path=/; secure; HttpOnly"
            };
            return r;
        }

        public static int Main(string[] args)
        {
            string Arg(string name, string def) => Array.IndexOf(args, name) is int i && i >= 0 && i + 1 < args.Length ? args[i + 1] : def;
            string here = AppContext.BaseDirectory;
            string cert = Arg("--cert", null), key = Arg("--key", null);
            if (cert == null || key == null)
            {
                Console.Error.WriteLine("usage: SharePoint --cert cert.pem --key key.pem [--port 8443] [--site site.json] [--data dir]");
                return 2;
            }
            using var s = Start(int.Parse(Arg("--port", "8443")), Arg("--site", Path.Combine(here, "site.json")), Arg("--data", "sp-data"), cert, key);
            Console.WriteLine("[sp] listening on " + s.SiteUrl + " as " + s.UserName + "; hub " + s.HubName + " " + s.HubConnectionString);
            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (o, e) => { e.Cancel = true; done.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
            done.Wait();
            return 0;
        }
    }
}
