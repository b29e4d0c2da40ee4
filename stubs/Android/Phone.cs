// Stands in for the Android device: it launches the app's MainLauncher activity, runs the activity stack, delivers intents and Firebase's first token refresh.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace AndroidDevice
{
    public sealed class Phone : IDisposable
    {
        readonly List<Activity> activities = new List<Activity>();
        readonly TextWriter console;

        public Phone()
        {
            Current = this;
            console = Console.Out;
            MainThread = new MainThread();
            Screen = new Screen(this);
            Console.SetOut(Screen.Capture);
        }

        public static Phone Current { get; private set; }

        // The phone's app-data folder: DEVICE_DIR, else ~/.dorbelia-device.
        public static string DeviceDir
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("DEVICE_DIR");
                return string.IsNullOrEmpty(dir) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dorbelia-device") : dir;
            }
        }

        public MainThread MainThread { get; }
        public Screen Screen { get; }

        // The terminal the screen is printed on.
        public TextWriter Out => console;

        // The launcher ends the program on KillProcess; tests keep running and see IsRunning false.
        public bool ExitOnKill { get; set; }

        public bool IsRunning { get; private set; }

        public Activity CurrentActivity => MainThread.Invoke(() => activities.LastOrDefault());

        // Starts the app as the launcher icon does, then Firebase's token refresh on its first start.
        public void Start(Assembly app)
        {
            var launcher = app.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                ?? throw new InvalidOperationException("No [Activity(MainLauncher = true)] in " + app.GetName().Name);
            bool firstStart = !File.Exists(Firebase.Iid.FirebaseInstanceId.TokenFile);
            IsRunning = true;
            StartActivity(new Intent(Application.Context, launcher));
            Screen.WaitIdle();
            if (firstStart && IsRunning)
            {
                RefreshToken(app);
                Screen.WaitIdle();
            }
        }

        // The person presses the device's back key.
        public void Back()
        {
            MainThread.Post(() => activities.LastOrDefault()?.OnBackPressed());
        }

        internal static void Deliver(Intent intent)
        {
            // Only an intent that names a component starts anything, and then only an activity of
            // this app. Any other intent is just printed by Show. Android would hand it to another
            // app that handles it, or throw ActivityNotFoundException when none does.
            if (intent.Component != null)
                Current.StartActivity(intent);
            else
                Show(intent);
        }

        static void Show(Intent intent)
        {
            if (intent.Action == Intent.ActionChooser)
            {
                Console.WriteLine("[intent] CHOOSER " + intent.Extras[Intent.ExtraTitle]);
                Show((Intent)intent.Extras[Intent.ExtraIntent]);
                return;
            }
            var what = intent.Action == Intent.ActionSend && intent.Extras.TryGetValue(Intent.ExtraStream, out var stream) ? stream : intent.Data;
            Console.WriteLine("[intent] " + intent.Action.Substring(intent.Action.LastIndexOf('.') + 1) + " " + what + (intent.Type == null ? string.Empty : " (" + intent.Type + ")"));
        }

        void StartActivity(Intent intent)
        {
            MainThread.Post(() =>
            {
                if (!IsRunning)
                    return;
                var previous = activities.LastOrDefault();
                // Each intent pushes a new instance on top, and intent flags and launch modes are
                // never looked at here. On Android, these can reuse an existing activity or clear
                // the ones above it.
                var activity = (Activity)Activator.CreateInstance(intent.Component, true);
                activity.Intent = intent;
                previous?.Pause();
                activities.Add(activity);
                activity.Create(null);
                activity.Resume();
                if (previous != null && previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                {
                    activities.Remove(previous);
                    previous.Destroy();
                }
            });
        }

        internal void Finished(Activity activity)
        {
            MainThread.Post(() =>
            {
                bool top = activities.LastOrDefault() == activity;
                if (!activities.Remove(activity))
                    return;
                if (top)
                    activity.Pause();
                activity.Destroy();
                // Once the last activity finishes, the app is marked closed, and later
                // StartActivity posts return without doing anything. On Android, the process is
                // not ended when its last activity finishes and can start activities again.
                if (activities.Count == 0)
                    Close();
                else if (top)
                    activities.Last().Restart();
            });
        }

        // Firebase makes the installation's token and tells the app's INSTANCE_ID_EVENT service, on a worker thread.
        void RefreshToken(Assembly app)
        {
            var type = app.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ServiceAttribute>() != null
                && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains("com.google.firebase.INSTANCE_ID_EVENT")));
            if (type == null)
                return;
            var token = Firebase.Iid.FirebaseInstanceId.Instance.Token;
            var service = (Firebase.Iid.FirebaseInstanceIdService)Activator.CreateInstance(type, true);
            service.OnCreate();
            Task.Run(() =>
            {
                try
                {
                    service.OnTokenRefresh();
                }
                catch (Exception e)
                {
                    MainThread.Crash(e);
                }
            }).Wait();
        }

        internal void Close()
        {
            if (!IsRunning)
                return;
            IsRunning = false;
            Console.WriteLine("[app] closed");
        }

        internal static void Kill()
        {
            var phone = Current;
            if (phone == null)
                return;
            phone.IsRunning = false;
            Console.WriteLine("[process] killed");
            phone.MainThread.Stop();
            if (phone.ExitOnKill)
            {
                phone.Out.Write(phone.Screen.TakeLines());
                phone.Out.Flush();
                Environment.Exit(0);
            }
        }

        public void Dispose()
        {
            IsRunning = false;
            Screen.Unload();
            MainThread.Stop();
            Console.SetOut(console);
            if (Current == this)
                Current = null;
        }
    }
}
