// Stand-in for the Android host: the package manager answers from the app's AndroidManifest.xml.
using System;

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800
    }

    [Flags]
    public enum PackageInfoFlags
    {
    }

    public class PackageManager : Java.Lang.Object
    {
        internal PackageManager()
        {
        }

        /// <summary>
        /// The package name is ignored here, so this always answers for this app; Android answers
        /// for the named package and throws NameNotFoundException for an unknown one.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            return new PackageInfo
            {
                LongVersionCode = long.Parse(App.AndroidHost.ManifestValue("versionCode")),
                VersionName = App.AndroidHost.ManifestValue("versionName")
            };
        }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public long LongVersionCode { get; internal set; }

        public string VersionName { get; internal set; }
    }
}
