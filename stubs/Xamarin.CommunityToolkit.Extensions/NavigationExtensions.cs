// Stand-in for Xamarin.CommunityToolkit on the Android host: a popup shown is printed.
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Extensions
{
    public static class NavigationExtensions
    {
        public static void ShowPopup(this INavigation navigation, BasePopup popup)
        {
            Android.App.AndroidHost.Show("[popup] " + popup);
        }
    }
}
