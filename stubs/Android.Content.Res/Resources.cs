// Stand-in for the Android host: resources of the platform.
namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        // The platform's id of the search view's plate; the stand-in's own number in the platform's range (0x01...).
        internal const int SearchPlateId = 0x01020390;

        // Only the search plate is known to the stand-in host; any other name gives 0, as Android answers for an unknown name.
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            return name == "android:id/search_plate" ? SearchPlateId : 0;
        }
    }
}
