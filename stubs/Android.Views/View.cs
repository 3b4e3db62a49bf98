// Stand-in for the Android host: a native view.
using Android.Content;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public int Id { get; set; }

        public Content.Res.Resources Resources { get; } = new Content.Res.Resources();

        // A view without children finds only itself.
        public virtual View FindViewById(int id)
        {
            return id == Id ? this : null;
        }

        public void SetBackgroundColor(Graphics.Color color)
        {
            Background = new Graphics.Drawables.ColorDrawable(color);
        }

        public Graphics.Drawables.Drawable Background { get; private set; }
    }
}
