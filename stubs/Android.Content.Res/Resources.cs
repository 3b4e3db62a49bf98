// Stand-in for the Android host: resources of the platform.
namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        // The stand-in host renders no native views, so no identifier is found (0, as Android answers for an unknown name).
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            return 0;
        }
    }
}
