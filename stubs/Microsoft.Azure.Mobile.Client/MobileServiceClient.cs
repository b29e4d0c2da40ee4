// Stands in for the Microsoft.Azure.Mobile.Client package: the client and its push installation id, kept in $DEVICE_DIR/installation-id.
using System;
using System.IO;

namespace Microsoft.WindowsAzure.MobileServices
{
    public class MobileServiceClient
    {
        public MobileServiceClient(string mobileAppUri)
        {
            MobileAppUri = new Uri(mobileAppUri);
        }

        public Uri MobileAppUri { get; }
    }

    public static class MobileServiceClientExtensions
    {
        public static Push GetPush(this MobileServiceClient client)
        {
            return new Push(client);
        }
    }

    public class Push
    {
        static readonly object Gate = new object();

        public Push(MobileServiceClient client)
        {
            Client = client;
        }

        public MobileServiceClient Client { get; }

        public string InstallationId
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("DEVICE_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dorbelia-device");
                var file = Path.Combine(dir, "installation-id");
                lock (Gate)
                {
                    if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file).Trim(), out var id))
                        return id.ToString();
                    Directory.CreateDirectory(dir);
                    var created = Guid.NewGuid().ToString();
                    File.WriteAllText(file, created);
                    return created;
                }
            }
        }
    }
}
