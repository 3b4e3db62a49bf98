/*
 * Shows Android AppCompat alert dialogs and hands each one's button choice back as a
 * Task<DialogResult>, with one live dialog per id. OkCancelDialog, OkDialog and YesNoDialog each
 * resolve the id and let ShowExisting re-show and return a dialog already registered under it.
 * Otherwise they build a non-cancelable dialog whose button handlers call DialogClosed and then
 * complete the task. _OpenDialogs is the state these methods share with ShownDialogs, which
 * re-shows hidden entries and lists the ids still showing. PingDialog stands apart and pushes a
 * popup page on the current Shell.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AndroidX.AppCompat.App;
using MPUP2.XamarinForms.Providers;
using MPUP2.XamarinForms.Views;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace MPUP2.XamarinForms.Droid.Providers
{
    public class DialogProvider : IDialogProvider
    {
        /// <summary>
        /// Holds an entry from the moment a dialog is created until one of its buttons is pressed,
        /// keyed by the resolved dialog id.
        /// </summary>
        private readonly Dictionary<string, OpenDialog> _OpenDialogs;

        public DialogProvider()
        {
            _OpenDialogs = new Dictionary<string, OpenDialog>();
        }

        public Task<DialogResult> OkCancelDialog(string title, string message, string okButtonText, string cancelButtonText, string dialogId = null)
        {
            // Without an explicit id the message doubles as the id, so two OkDialog calls with the
            // message "Connection lost" show a single dialog and return the same task.
            dialogId = dialogId ?? message;
            var existing = ShowExisting(dialogId);

            if (existing != null)
                return existing.CompletionTask;

            var tsc = new TaskCompletionSource<DialogResult>();

            var alert = new AlertDialog.Builder(Platform.CurrentActivity);

            alert.SetTitle(title);
            alert.SetMessage(message);
            // Back press and outside taps can't dismiss the dialog, so the task completes only
            // through a button handler, and the entry leaves _OpenDialogs only there.
            alert.SetCancelable(false);

            alert.SetPositiveButton(okButtonText, (sender, args) =>
            {
                // Removing the entry before SetResult means a continuation that asks for this id
                // again builds a new dialog rather than getting this finished task.
                DialogClosed(dialogId);
                tsc.SetResult(DialogResult.Ok);
            });
            alert.SetNegativeButton(cancelButtonText, (sender, args) =>
            {
                DialogClosed(dialogId);
                tsc.SetResult(DialogResult.Cancel);
            });

            var dialog = alert.Create();
            dialog.Show();
            _OpenDialogs.Add(dialogId, new OpenDialog { CompletionTask = tsc.Task, Dialog = dialog });

            return tsc.Task;
        }

        public Task<DialogResult> OkDialog(string title, string message, string okButtonText, string dialogId = null)
        {
            dialogId = dialogId ?? message;
            var existing = ShowExisting(dialogId);

            if (existing != null)
                return existing.CompletionTask;

            var tsc = new TaskCompletionSource<DialogResult>();

            var alert = new AlertDialog.Builder(Platform.CurrentActivity);

            alert.SetTitle(title);
            alert.SetMessage(message);
            alert.SetCancelable(false);

            alert.SetPositiveButton(okButtonText, (sender, args) =>
            {
                DialogClosed(dialogId);
                tsc.SetResult(DialogResult.Ok);
            });

            var dialog = alert.Create();
            _OpenDialogs.Add(dialogId, new OpenDialog { CompletionTask = tsc.Task, Dialog = dialog });
            dialog.Show();
            return tsc.Task;
        }

        public Task<DialogResult> YesNoDialog(string title, string message, string yesButtonText, string noButtonText, string dialogId = null)
        {
            dialogId = dialogId ?? message;
            var existing = ShowExisting(dialogId);

            if (existing != null)
                return existing.CompletionTask;

            var tsc = new TaskCompletionSource<DialogResult>();

            var alert = new AlertDialog.Builder(Platform.CurrentActivity);


            alert.SetTitle(title);
            alert.SetMessage(message);
            alert.SetCancelable(false);

            alert.SetPositiveButton(yesButtonText, (sender, args) =>
            {
                DialogClosed(dialogId);
                tsc.SetResult(DialogResult.Yes);
            });
            alert.SetNegativeButton(noButtonText, (sender, args) =>
            {
                DialogClosed(dialogId);
                tsc.SetResult(DialogResult.No);
            });

            var dialog = alert.Create();
            dialog.Show();
            _OpenDialogs.Add(dialogId, new OpenDialog { CompletionTask = tsc.Task, Dialog = dialog });
            return tsc.Task;
        }

        /// <summary>
        /// Not tracked in _OpenDialogs and returns nothing; iPEndPoint, possibly null, is passed
        /// straight to the popup page.
        /// </summary>
        public void PingDialog(System.Net.IPEndPoint iPEndPoint = null)
        {
            Shell.Current.Navigation.ShowPopup(new PopupPage(iPEndPoint));
        }

        /// <summary>
        /// Show is queued on the UI thread, while the returned query is lazy and reads IsShowing
        /// only when the caller enumerates it, so a dialog that is being re-shown may or may not be
        /// listed.
        /// </summary>
        public IEnumerable<string> ShownDialogs()
        {
            foreach (var dialog in _OpenDialogs)
            {
                if (!dialog.Value.Dialog.IsShowing)
                {
                    Platform.CurrentActivity.RunOnUiThread(() => { dialog.Value.Dialog.Show(); });
                }
            }

            return _OpenDialogs.Where(x => x.Value.Dialog.IsShowing).Select(y=> y.Key);
        }

        private void DialogClosed(string dialogId)
        {
            if (_OpenDialogs.ContainsKey(dialogId))
                _OpenDialogs.Remove(dialogId);
        }

        /// <summary>
        /// Calls Show again in case the dialog was hidden; a null result tells the caller to build
        /// a new dialog.
        /// </summary>
        private OpenDialog ShowExisting(string dialogId)
        {
            if (_OpenDialogs.ContainsKey(dialogId))
            {
                _OpenDialogs[dialogId].Dialog.Show();
                return _OpenDialogs[dialogId];
            }

            return null;
        }

        private class OpenDialog
        {
            public AlertDialog Dialog { get; set; }
            public Task<DialogResult> CompletionTask { get; set; }
        }
    }
}
