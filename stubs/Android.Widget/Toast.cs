// Stand-in for the Android host: a toast is printed; the search view is a plain view.
using Android.Content;

namespace Android.Widget
{
    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class Toast : Java.Lang.Object
    {
        private readonly string _Text;
        private readonly ToastLength _Duration;

        private Toast(string text, ToastLength duration)
        {
            _Text = text;
            _Duration = duration;
        }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast(text, duration);
        }

        public void Show()
        {
            Android.App.AndroidHost.Show($"[toast {_Duration}] {_Text}");
        }
    }

    public class SearchView : Views.View
    {
        public SearchView(Context context) : base(context)
        {
        }
    }
}
