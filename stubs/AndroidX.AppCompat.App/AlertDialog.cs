// Stand-in for AndroidX AppCompat on the Android host: dialogs are printed and their buttons clicked by the host's user.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;

namespace AndroidX.AppCompat.App
{
    public static class AppCompatDelegate
    {
        public const int ModeNightNo = 1;

        /// <summary>
        /// This is only stored here, while AppCompat also applies the mode to running activities,
        /// which can recreate them.
        /// </summary>
        public static int DefaultNightMode { get; set; }
    }

    public class AlertDialog : Java.Lang.Object
    {
        private readonly string _Title;
        private readonly string _Message;
        private readonly List<KeyValuePair<string, EventHandler<DialogClickEventArgs>>> _Buttons;

        private AlertDialog(string title, string message, List<KeyValuePair<string, EventHandler<DialogClickEventArgs>>> buttons)
        {
            _Title = title;
            _Message = message;
            _Buttons = buttons;
        }

        public bool IsShowing { get; private set; }

        public void Show()
        {
            if (IsShowing)
                return;

            IsShowing = true;
            AndroidHost.DialogShown(this, $"[dialog] {_Title}: {_Message}" + string.Concat(_Buttons.Select(b => $" [{b.Key}]")));
        }

        internal bool HasButton(string text)
        {
            return IsShowing && _Buttons.Any(b => b.Key == text);
        }

        // A click dismisses the dialog, then runs the button's handler.
        internal void Click(string text)
        {
            if (!HasButton(text))
                return;

            IsShowing = false;
            AndroidHost.DialogDismissed(this);
            _Buttons.First(b => b.Key == text).Value?.Invoke(this, new DialogClickEventArgs());
        }

        public class Builder : Java.Lang.Object
        {
            private readonly List<KeyValuePair<string, EventHandler<DialogClickEventArgs>>> _Buttons = new List<KeyValuePair<string, EventHandler<DialogClickEventArgs>>>();
            private string _Title;
            private string _Message;

            public Builder(Context context)
            {
            }

            public Builder SetTitle(string title)
            {
                _Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                _Message = message;
                return this;
            }

            // The host's user can only leave a dialog by its buttons.
            public Builder SetCancelable(bool cancelable)
            {
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                // Each call adds a button here, so a repeated positive or negative button shows
                // twice; Android's dialog has one slot for each kind, and a later call replaces
                // the earlier one.
                _Buttons.Add(new KeyValuePair<string, EventHandler<DialogClickEventArgs>>(text, handler));
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _Buttons.Add(new KeyValuePair<string, EventHandler<DialogClickEventArgs>>(text, handler));
                return this;
            }

            public AlertDialog Create()
            {
                return new AlertDialog(_Title, _Message, _Buttons);
            }
        }
    }
}
