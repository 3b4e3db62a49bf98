// Stand-in for the Android host: a toast is printed; the search view holds its search plate.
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
        private readonly Views.View _SearchPlate;

        public SearchView(Context context) : base(context)
        {
            _SearchPlate = new Views.View(context) { Id = Content.Res.Resources.SearchPlateId };
        }

        // The plate, the strip under the query text, is the search view's one child.
        public override Views.View FindViewById(int id)
        {
            return id == _SearchPlate.Id ? _SearchPlate : base.FindViewById(id);
        }
    }
}
