// Stand-in for Mono.Android: an ARGB colour.
namespace Android.Graphics
{
    public struct Color
    {
        private readonly int _Argb;

        public Color(int argb)
        {
            _Argb = argb;
        }

        public static Color Transparent => new Color(0);
    }
}
