// Stand-in for Xamarin.CommunityToolkit on the Android host: a popup shown is printed.
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Extensions
{
    public static class NavigationExtensions
    {
        // The app's popups hold a label: the host prints its text now and every text it gets later.
        public static void ShowPopup(this INavigation navigation, BasePopup popup)
        {
            var label = (Label)popup.Content;
            label.Draw = text => Android.App.AndroidHost.Show("[popup] " + text);
            label.Draw(label.Text);
        }
    }
}
