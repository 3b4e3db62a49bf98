// Stand-in for Xamarin.Forms: the application, its pages and elements.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;

namespace Xamarin.Forms
{
    public class Element
    {
        public IList<Effect> Effects { get; } = new List<Effect>();
    }

    public class VisualElement : Element
    {
    }

    public class View : VisualElement
    {
    }

    public class SearchBar : View
    {
    }

    public class Label : View
    {
        private string _Text;

        public string Text
        {
            get => _Text;
            set
            {
                _Text = value;
                Draw?.Invoke(value);
            }
        }

        // Set by the platform while the label is on screen: it draws every text the label gets.
        internal Action<string> Draw { get; set; }
    }

    public class Application : Element
    {
        public static Application Current { get; set; }

        public Page MainPage { get; set; }

        protected virtual void OnStart()
        {
        }

        internal void SendStart()
        {
            OnStart();
        }
    }

    public interface INavigation
    {
    }

    public class Page : Element
    {
        public INavigation Navigation { get; } = new NavigationProxy();

        // Shown by the host as a dialog; the host's user answers with accept (true) or cancel (false).
        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            var answer = new TaskCompletionSource<bool>();
            new AndroidX.AppCompat.App.AlertDialog.Builder(Android.App.Application.Context)
                .SetTitle(title)
                .SetMessage(message)
                .SetPositiveButton(accept, (sender, args) => answer.SetResult(true))
                .SetNegativeButton(cancel, (sender, args) => answer.SetResult(false))
                .Create()
                .Show();
            return answer.Task;
        }

        private class NavigationProxy : INavigation
        {
        }
    }

    public class Shell : Page
    {
        public static Shell Current => Application.Current?.MainPage as Shell;
    }

    public static class Forms
    {
        // The stand-in platform needs no set-up.
        public static void Init(Context activity, Android.OS.Bundle bundle)
        {
        }
    }

    public static class FormsMaterial
    {
        // The stand-in platform needs no set-up.
        public static void Init(Context context, Android.OS.Bundle bundle)
        {
        }
    }
}
