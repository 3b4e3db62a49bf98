// Stand-in for the Android host: the console host has no web views to debug.
namespace Android.Webkit
{
    public static class WebView
    {
        public static void SetWebContentsDebuggingEnabled(bool enabled)
        {
        }
    }
}
