// Stand-in for Xamarin.Forms.Platform.Android: the renderer and effect bases the app derives from.
using global::Android.Content;
using global::Android.Widget;

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : System.EventArgs where TElement : Element
    {
    }

    public class SearchBarRenderer : global::Android.Views.View
    {
        public SearchBarRenderer(Context context) : base(context)
        {
        }

        public SearchView Control { get; protected set; }

        protected virtual void OnElementChanged(ElementChangedEventArgs<SearchBar> e)
        {
        }
    }

    public abstract class PlatformEffect : Effect
    {
        public global::Android.Views.View Control { get; internal set; }

        protected abstract void OnAttached();

        protected abstract void OnDetached();
    }
}
