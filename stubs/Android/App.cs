// Stands in for Mono.Android's app model (Android.App, Android.Content, Android.OS, Android.Net, Android.Util, Android.Runtime): activities, services, intents, clipboard, package info, logging.
using System;
using System.Collections.Generic;
using AndroidDevice;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public string Label { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
    }

    public class Application : Android.Content.Context
    {
        static Application context;

        // The application context of the app running on the device.
        public static Android.Content.Context Context => context ?? (context = new Application());
    }

    public class Activity : Android.Content.Context
    {
        public Android.Content.Intent Intent { get; internal set; }
        public bool IsFinishing { get; private set; }

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public void Finish()
        {
            if (IsFinishing)
                return;
            IsFinishing = true;
            Phone.Current?.Finished(this);
        }

        public void RunOnUiThread(Action action)
        {
            MainThread.Current.Run(action);
        }

        internal void Create(Android.OS.Bundle bundle)
        {
            OnCreate(bundle);
            OnStart();
        }

        internal void Resume()
        {
            OnResume();
        }

        internal void Restart()
        {
            OnStart();
            OnResume();
        }

        internal void Pause()
        {
            OnPause();
        }

        internal void Destroy()
        {
            OnStop();
            OnDestroy();
        }
    }

    public class Service : Android.Content.Context
    {
        public virtual void OnCreate()
        {
        }
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string ClipboardService = "clipboard";

        public string PackageName => "com.dorbelia.smartserv";
        public Android.Content.PM.PackageManager PackageManager { get; } = new Android.Content.PM.PackageManager();
        public Android.Content.Res.Resources.Theme Theme { get; } = new Android.Content.Res.Resources.Theme();
        public Java.IO.File FilesDir => new Java.IO.File(System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Phone.DeviceDir, "files")).FullName);

        public void StartActivity(Type type)
        {
            // The new intent keeps only the activity type and drops the context, whereas Android
            // also takes the app's package from the context.
            StartActivity(new Intent(this, type));
        }

        public void StartActivity(Intent intent)
        {
            Phone.Deliver(intent);
        }

        public Java.Lang.Object GetSystemService(string name)
        {
            // Only the clipboard name gives a service here; any other name gives null, where
            // Android returns the matching system service for its known names.
            return name == ClipboardService ? ClipboardManager.Device : null;
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 268435456,
        GrantReadUriPermission = 1
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        public Intent(Context context, Type type)
        {
            Component = type;
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; }
        public Type Component { get; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public Dictionary<string, object> Extras { get; } = new Dictionary<string, object>();

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent PutExtra(string name, Java.Lang.Object value)
        {
            Extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            Extras[name] = value;
            return this;
        }

        public static Intent CreateChooser(Intent target, string title)
        {
            return new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
        }
    }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }

    public class ClipData : Java.Lang.Object
    {
        readonly List<Item> items = new List<Item>();

        public ClipData(string label, Item item)
        {
            Label = label;
            items.Add(item);
        }

        public string Label { get; }
        public int ItemCount => items.Count;

        public Item GetItemAt(int index)
        {
            return items[index];
        }

        public static ClipData NewPlainText(string label, string text)
        {
            return new ClipData(label, new Item(text));
        }

        public class Item : Java.Lang.Object
        {
            public Item(string text)
            {
                Text = text;
            }

            public string Text { get; }
        }
    }

    // The device's one clipboard, shared by every app context of the process.
    public class ClipboardManager : Java.Lang.Object
    {
        internal static readonly ClipboardManager Device = new ClipboardManager();
        ClipData clip;

        // Android confirms a copy on the screen.
        public ClipData PrimaryClip
        {
            get { return clip; }
            set { clip = value; Console.WriteLine("[clipboard] " + value?.GetItemAt(0).Text); }
        }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation
    {
        Unspecified = -1,
        Portrait = 1
    }

    [Flags]
    public enum PackageInfoFlags
    {
        None = 0
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }
        public string VersionName { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        // The installed package's version: DEVICE_APP_VERSION, else 2.1.0.
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // The package name and flags are ignored and no name is ever rejected, whereas Android
            // throws NameNotFoundException for a package that is not installed.
            var version = Environment.GetEnvironmentVariable("DEVICE_APP_VERSION");
            return new PackageInfo { PackageName = packageName, VersionName = string.IsNullOrEmpty(version) ? "2.1.0" : version };
        }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public class Theme : Java.Lang.Object
        {
            public bool ResolveAttribute(int resid, Android.Util.TypedValue outValue, bool resolveRefs)
            {
                // Every attribute counts as found and its own id is returned as the resource id;
                // Android resolves it through the theme and returns false when the theme lacks it.
                outValue.ResourceId = resid;
                return true;
            }
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public static Uri FromFile(Java.IO.File file)
        {
            return new Uri(new System.Uri(file.AbsolutePath).AbsoluteUri);
        }

        public override string ToString()
        {
            return text;
        }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        P = 28
    }

    public static class Build
    {
        public static class VERSION
        {
            // The stand-in device reports Android 9.
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }

    public static class Process
    {
        public static int MyPid()
        {
            return Environment.ProcessId;
        }

        public static void KillProcess(int pid)
        {
            if (pid == MyPid())
                Phone.Kill();
        }
    }
}

namespace Android.Webkit
{
    public class MimeTypeMap : Java.Lang.Object
    {
        static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            { "pdf", "application/pdf" }, { "jpg", "image/jpeg" }, { "jpeg", "image/jpeg" }, { "png", "image/png" }, { "gif", "image/gif" },
            { "txt", "text/plain" }, { "doc", "application/msword" }, { "docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { "xls", "application/vnd.ms-excel" }, { "xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" }, { "mp4", "video/mp4" }
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        public string GetMimeTypeFromExtension(string extension)
        {
            // Only these eleven lowercase extensions give a type, and any other gives null;
            // Android's table knows many more.
            return Types.TryGetValue(extension ?? string.Empty, out var type) ? type : null;
        }
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Debug(string tag, string msg)
        {
            return Write("D", tag, msg);
        }

        public static int Info(string tag, string msg)
        {
            return Write("I", tag, msg);
        }

        public static int Warn(string tag, string msg)
        {
            return Write("W", tag, msg);
        }

        public static int Error(string tag, string msg)
        {
            return Write("E", tag, msg);
        }

        // Logcat is the developer's console (stderr), not the screen.
        static int Write(string priority, string tag, string msg)
        {
            Console.Error.WriteLine(priority + "/" + tag + ": " + msg);
            // The count returned is the message's characters, while Android returns the bytes
            // written to the log.
            return msg?.Length ?? 0;
        }
    }

    public class TypedValue : Java.Lang.Object
    {
        public int ResourceId { get; set; }
    }
}

namespace Android.Runtime
{
    // Field writes through JNI only change how the native widget looks; nothing to do without one.
    public static class JNIEnv
    {
        public static IntPtr FindClass(Type type)
        {
            return new IntPtr(type.MetadataToken);
        }

        public static IntPtr GetFieldID(IntPtr jclass, string name, string sig)
        {
            return new IntPtr(name.GetHashCode() & 0x7fffffff);
        }

        public static void SetField(IntPtr jobject, IntPtr jfieldID, int val)
        {
        }
    }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android
{
    public sealed class Resource
    {
        public sealed class Attribute
        {
            public const int SelectableItemBackground = 16843534;
        }
    }
}
