/*
 * Declares the button results returned by IDialogProvider's dialogs.
 */
namespace MPUP2.XamarinForms.Providers
{
    public enum DialogResult
    {
        Ok,
        Cancel,
        Yes,
        No
    }
}
