using System.Net;
using Xamarin.CommunityToolkit.UI.Views;

namespace MPUP2.XamarinForms.Views
{
    public class PopupPage : Popup
    {
        private readonly IPEndPoint _EndPoint;

        public PopupPage(IPEndPoint endPoint)
        {
            _EndPoint = endPoint;
        }
    }
}
