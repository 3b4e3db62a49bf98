/*
 * Reads the installed app's version name and version code from the Android PackageManager,
 * fetching a fresh PackageInfo on each call.
 */
using Android.Content.PM;
using MPUP2.XamarinForms.Providers;

namespace MPUP2.XamarinForms.Droid.Providers
{
    public class VersionNumberProvider : IVersionNumberProvider
    {
        public int GetBuild()
        {
            var packageInfo = GetPackageInfo();
#pragma warning disable CS0618
            return (int)packageInfo.LongVersionCode;
#pragma warning restore CS0618
        }

        public string GetVersion()
        {
            var packageInfo = GetPackageInfo();
            return packageInfo.VersionName;
        }

        private PackageInfo GetPackageInfo()
        {
            var context = Android.App.Application.Context;
            return context.PackageManager.GetPackageInfo(context.PackageName, 0);
        }
    }
}
