// Stand-in for Xamarin.Forms.Platform.Android: the renderer and effect bases the app derives from.
using global::Android.Content;
using global::Android.Widget;

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : System.EventArgs where TElement : Element
    {
    }

    public interface IVisualElementRenderer
    {
        void SetElement(VisualElement element);
    }

    public class SearchBarRenderer : global::Android.Views.View, IVisualElementRenderer
    {
        public SearchBarRenderer(Context context) : base(context)
        {
        }

        public SearchView Control { get; protected set; }

        // Hands the element to the renderer, then attaches the element's effects to the search view.
        public void SetElement(VisualElement element)
        {
            OnElementChanged(new ElementChangedEventArgs<SearchBar>());
            Platform.AttachEffects(element, Control);
        }

        // Creates the native search view, as Forms does before a renderer derived from this one goes on.
        protected virtual void OnElementChanged(ElementChangedEventArgs<SearchBar> e)
        {
            Control ??= new SearchView(Context);
        }
    }

    public abstract class PlatformEffect : Effect
    {
        public global::Android.Views.View Control { get; internal set; }

        protected abstract void OnAttached();

        internal void SendAttached()
        {
            OnAttached();
        }

        protected abstract void OnDetached();
    }
}
