// Stand-in for Xamarin.CommunityToolkit: popups.
namespace Xamarin.CommunityToolkit.UI.Views
{
    public abstract class BasePopup : Xamarin.Forms.Element
    {
        public Xamarin.Forms.View Content { get; set; }
    }

    public class Popup : BasePopup
    {
    }
}
