// Stands in for the FFImageLoading package: the shared image service, its configuration and the loader behind CachedImage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FFImageLoading.Config
{
    public class Configuration
    {
        public HttpClient HttpClient { get; set; }
    }
}

namespace FFImageLoading
{
    public class ImageService
    {
        public static ImageService Instance { get; } = new ImageService();

        public FFImageLoading.Config.Configuration Config { get; } = new FFImageLoading.Config.Configuration();
    }
}

namespace FFImageLoading.Work
{
    public static class ImageLoader
    {
        static readonly HttpClient DefaultClient = new HttpClient();
        static readonly Dictionary<string, Tuple<byte[], DateTime>> Cache = new Dictionary<string, Tuple<byte[], DateTime>>();

        // The image's bytes from a URL (kept for cacheDuration), a file or a stream.
        public static async Task<byte[]> LoadAsync(ImageSource source, TimeSpan? cacheDuration)
        {
            byte[] data;
            if (source is UriImageSource uriSource)
            {
                var key = uriSource.Uri.AbsoluteUri;
                lock (Cache)
                {
                    if (Cache.TryGetValue(key, out var cached) && cached.Item2 > DateTime.UtcNow)
                        return cached.Item1;
                }
                var client = ImageService.Instance.Config.HttpClient ?? DefaultClient;
                using (var response = await client.GetAsync(uriSource.Uri))
                {
                    response.EnsureSuccessStatusCode();
                    data = await response.Content.ReadAsByteArrayAsync();
                }
                // A null duration caches nothing here, where the real library falls back to its
                // configured cache duration, and this cache lives in memory only, so it ends with
                // the process.
                if (cacheDuration.HasValue && data.Length > 0)
                {
                    lock (Cache)
                        Cache[key] = Tuple.Create(data, DateTime.UtcNow + cacheDuration.Value);
                }
            }
            else if (source is FileImageSource fileSource)
            {
                data = await File.ReadAllBytesAsync(fileSource.File);
            }
            else if (source is StreamImageSource streamSource)
            {
                using (var stream = await streamSource.Stream(CancellationToken.None))
                using (var memory = new MemoryStream())
                {
                    await stream.CopyToAsync(memory);
                    data = memory.ToArray();
                }
            }
            else
            {
                throw new NotSupportedException("Unsupported image source " + source.GetType().Name);
            }
            if (data.Length == 0)
                throw new InvalidDataException("The image is empty");
            return data;
        }
    }
}
