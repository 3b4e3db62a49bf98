// Stand-in for Mono.Android: declared so the namespace the app imports exists.
namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
    }
}
