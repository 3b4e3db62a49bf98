// Stand-in for Mono.Android: declared so the namespace the app imports exists.
namespace Android.Text
{
    public static class TextUtils
    {
    }
}
