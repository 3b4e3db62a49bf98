// Stand-in for Xamarin.Essentials on the Android host: the current activity, the main thread and secure storage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Android.App;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Activity CurrentActivity { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            CurrentActivity = activity;
        }

        // Essentials asks for no permissions here, so it awaits no answer.
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }
    }

    public static class MainThread
    {
        /// <summary>
        /// The action is always posted here, even when called on the main thread, where Essentials
        /// runs the action at once.
        /// </summary>
        public static void BeginInvokeOnMainThread(Action action)
        {
            new Handler(Looper.MainLooper).Post(action);
        }
    }

    // Values are kept in a file in the app's files folder (Android keeps them in the app's preferences, encrypted).
    public static class SecureStorage
    {
        private static readonly object _Lock = new object();

        private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Application.Context.PackageName + ".xamarinessentials.json");

        public static Task<string> GetAsync(string key)
        {
            lock (_Lock)
            {
                return Task.FromResult(Read().TryGetValue(key, out var value) ? value : null);
            }
        }

        /// <summary>
        /// A null value is stored as null here, while Essentials throws ArgumentNullException for
        /// it.
        /// </summary>
        public static Task SetAsync(string key, string value)
        {
            lock (_Lock)
            {
                var values = Read();
                values[key] = value;
                Write(values);
            }
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            lock (_Lock)
            {
                var values = Read();
                var removed = values.Remove(key);
                Write(values);
                return removed;
            }
        }

        private static Dictionary<string, string> Read()
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();
        }

        private static void Write(Dictionary<string, string> values)
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }
    }
}
