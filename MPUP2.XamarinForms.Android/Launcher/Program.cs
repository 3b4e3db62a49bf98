/*
 * Registers the activity-start handler and the Ctrl+C handler before starting the main launcher,
 * so that first start is already handled, and then blocks in Looper.Loop. Activities are kept in a
 * dictionary by type, so each type is created only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.OS;

namespace Launcher
{
    /// <summary>
    /// Starts MPUP as Android does: launches its main activity, runs the main looper and brings up the
    /// app's activities that intents name, until the app is stopped (Ctrl+C, or Looper.MainLooper.Quit()).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var app = typeof(MPUP2.XamarinForms.App).Assembly;
            // First throws if no type carries an ActivityAttribute with MainLauncher true; if
            // several do, the first in GetTypes order wins.
            var mainLauncher = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            var activities = new Dictionary<Type, Activity>();
            var mainThread = new Handler(Looper.MainLooper);

            Looper.PrepareMainLooper();
            AndroidHost.ActivityStarted += intent =>
            {
                var type = intent.Component == null ? null : app.GetType(intent.Component.ClassName);
                if (type == null || !typeof(Activity).IsAssignableFrom(type))
                    return;

                // Creation runs on the thread inside Looper.Loop, the only place the dictionary is
                // used, so a type started twice is created once.
                mainThread.Post(() =>
                {
                    if (activities.ContainsKey(type))
                        return;

                    activities[type] = (Activity)Activator.CreateInstance(type);
                    new Instrumentation().CallActivityOnCreate(activities[type], null);
                });
            };
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                Looper.MainLooper.Quit();
            };

            var context = Application.Context;
            // NewTask is needed because the start comes from the application context, not from an
            // activity.
            context.StartActivity(new Intent(context, mainLauncher).SetAction(Intent.ActionMain).AddCategory(Intent.CategoryLauncher).SetFlags(ActivityFlags.NewTask));
            Looper.Loop();
        }
    }
}
