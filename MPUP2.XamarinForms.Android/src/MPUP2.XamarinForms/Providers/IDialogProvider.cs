/*
 * Declares the platform's dialogs. OkCancel, Ok and YesNo complete asynchronously with a
 * DialogResult and take an optional dialogId. PingDialog optionally takes an endpoint and returns
 * nothing.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace MPUP2.XamarinForms.Providers
{
    public interface IDialogProvider
    {
        Task<DialogResult> OkCancelDialog(string title, string message, string okButtonText, string cancelButtonText, string dialogId = null);
        Task<DialogResult> OkDialog(string title, string message, string okButtonText, string dialogId = null);
        Task<DialogResult> YesNoDialog(string title, string message, string yesButtonText, string noButtonText, string dialogId = null);
        void PingDialog(IPEndPoint iPEndPoint = null);
        IEnumerable<string> ShownDialogs();
    }
}
