/*
 * Maps a download URL to a file in the app's private files folder, writes the downloaded bytes
 * there, and starts Android intents that view or share that file. The path that GetFileLocation
 * returns is what SaveFile, OpenFile and ShareFile expect, and the MIME type for both intents is
 * guessed from the file extension.
 */
using System;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Webkit;

namespace Dorbelia.Droid.IoC
{
    /// <summary>
    /// Keeps downloaded attachments in the app's files folder and hands them to other apps to view or share.
    /// </summary>
    public class FileDownloadProvider : IFileDownloadProvider
    {
        public string GetFileLocation(string fileName)
        {
            var name = Uri.UnescapeDataString(fileName.Split('?')[0].TrimEnd('/').Split('/').Last());
            return Path.Combine(Application.Context.FilesDir.AbsolutePath, name);
        }

        public void SaveFile(string location, byte[] bytes)
        {
            // Any file already at that path is overwritten.
            File.WriteAllBytes(location, bytes);
            Console.WriteLine("[file] saved " + location + " (" + bytes.Length + " bytes)");
        }

        public void OpenFile(string location)
        {
            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(Android.Net.Uri.FromFile(new Java.IO.File(location)), MimeType(location));
            // NewTask is needed because the activity is started from the application context, not
            // from an activity.
            intent.AddFlags(ActivityFlags.NewTask | ActivityFlags.GrantReadUriPermission);
            Application.Context.StartActivity(intent);
        }

        public void ShareFile(string location)
        {
            var intent = new Intent(Intent.ActionSend);
            intent.SetType(MimeType(location));
            intent.PutExtra(Intent.ExtraStream, Android.Net.Uri.FromFile(new Java.IO.File(location)));
            var chooser = Intent.CreateChooser(intent, "Share");
            chooser.AddFlags(ActivityFlags.NewTask);
            Application.Context.StartActivity(chooser);
        }

        public void openItuneStore()
        {
            new AndroidMethods().OpenStore();
        }

        static string MimeType(string location)
        {
            var extension = Path.GetExtension(location).TrimStart('.').ToLowerInvariant();
            return MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension) ?? "*/*";
        }
    }
}
