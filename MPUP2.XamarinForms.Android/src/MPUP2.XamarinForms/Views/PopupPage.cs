/*
 * Shows a popup whose only content is a label that reports a single-cast ping. The constructor
 * shows a waiting text and starts Ping on the thread pool. Ping sends the request through the
 * resolved IMPUPService from this phone's address, then polls the units in range. It writes the
 * outcome to the label on the main thread. With a null end point, only the no-unit text appears
 * and nothing is sent.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Garvobex.Interoperability.Library.Dasap.Protocol;
using Microsoft.Extensions.DependencyInjection;
using MPUP2.XamarinForms.Localization;
using MPUP2.XamarinForms.Services.MPUPService;
using MPUP2.XamarinForms.Services.NetworkManager;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace MPUP2.XamarinForms.Views
{
    /// <summary>
    /// Pings a unit single-cast from this phone's address through the running pickup point and shows whether it answered.
    /// </summary>
    public class PopupPage : Popup
    {
        private const int _AnswerTimeout = 5000; //ms
        private const int _AnswerCheckInterval = 100; //ms

        private readonly IPEndPoint _EndPoint;
        private readonly Label _Answer;

        public PopupPage(IPEndPoint endPoint)
        {
            _EndPoint = endPoint;
            _Answer = new Label { Text = endPoint == null ? AppResources.PingNoUnit : string.Format(AppResources.PingWaiting, endPoint) };
            Content = _Answer;

            if (endPoint != null)
                Task.Run(Ping);
        }

        private async Task Ping()
        {
            var service = App.ServiceProvider.GetService<IMPUPService>();
            // Taken before the request, so only a unit record timed at or after it counts as an
            // answer; older traffic from that unit does not.
            var pinged = TimeOffsetHandler.UtcNow;
            service.RequestSendingSingleCastPing(_EndPoint, App.ServiceProvider.GetService<INetworkManager>().IpAddress);

            var answered = false;
            // Checks at most 50 times (5000 / 100 ms) and stops at the first match.
            for (var waited = 0; !answered && waited < _AnswerTimeout; waited += _AnswerCheckInterval)
            {
                await Task.Delay(_AnswerCheckInterval).ConfigureAwait(false);
                answered = service.GetUnitsInRange().Any(u => _EndPoint.Equals(u.UnitEndPoint) && u.UtcTime >= pinged);
            }

            MainThread.BeginInvokeOnMainThread(() => _Answer.Text = string.Format(answered ? AppResources.PingAnswered : AppResources.PingNoAnswer, _EndPoint));
        }
    }
}
