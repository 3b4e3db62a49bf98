/*
 * Replaces the Android renderer for every SearchBar in the app. After the base renderer builds the
 * native control, it finds the framework's search plate child view by name and paints its
 * background transparent.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using MPUP2.XamarinForms.Droid.CustomRenderers;
using Android.Graphics.Drawables;
using Android.Text;

[assembly: ExportRenderer(typeof(SearchBar), typeof(SearchBarCustomRenderer))]
namespace MPUP2.XamarinForms.Droid.CustomRenderers
{
    public class SearchBarCustomRenderer : SearchBarRenderer
    {
        public SearchBarCustomRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<SearchBar> e)
        {
            // Must run first, because Control is created by the base renderer.
            base.OnElementChanged(e);
            // GetIdentifier resolves the view id from its fully qualified "package:type/name"
            // string at run time and returns 0 when nothing matches.
            int resId = Resources.GetIdentifier("android:id/search_plate", null, null);
            Android.Views.View searchPlate = Control.FindViewById(resId);
            searchPlate.SetBackgroundColor(Android.Graphics.Color.Transparent);
        }
    }
}
