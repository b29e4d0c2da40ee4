// Stands in for the Java runtime classes of Mono.Android that the Android head calls (Object handles, Math, Locale, File).
using System;
using System.Threading;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        static long lastHandle;

        public Object()
        {
            // Handles come from a process-wide counter, starting at 1, not from JNI references.
            Handle = new IntPtr(Interlocked.Increment(ref lastHandle));
        }

        public IntPtr Handle { get; private set; }

        public void Dispose()
        {
            Handle = IntPtr.Zero;
        }
    }

    public static class Math
    {
        public static double Abs(double a)
        {
            return System.Math.Abs(a);
        }
    }
}

namespace Java.Util
{
    public class Locale : Java.Lang.Object
    {
        public Locale(string language, string country)
        {
            Language = language;
            Country = country;
        }

        public string Language { get; }
        public string Country { get; }

        // The device's language setting: DEVICE_LOCALE, else LANG (e.g. "en_US.UTF-8"), else en_US.
        public static Locale Default
        {
            get
            {
                var setting = Environment.GetEnvironmentVariable("DEVICE_LOCALE");
                if (string.IsNullOrEmpty(setting))
                    setting = Environment.GetEnvironmentVariable("LANG");
                setting = (setting ?? string.Empty).Split('.', '@')[0].Replace('-', '_');
                if (setting.Length < 2 || setting == "C" || setting == "POSIX")
                    setting = "en_US";
                var parts = setting.Split('_');
                return new Locale(parts[0].ToLowerInvariant(), parts.Length > 1 ? parts[1].ToUpperInvariant() : string.Empty);
            }
        }

        public override string ToString()
        {
            return Country.Length == 0 ? Language : Language + "_" + Country;
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
    }
}
