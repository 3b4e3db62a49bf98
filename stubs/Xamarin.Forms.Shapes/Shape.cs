// Stand-in for Xamarin.Forms: declared so the namespace the app imports exists.
namespace Xamarin.Forms.Shapes
{
    public abstract class Shape : View
    {
    }
}
