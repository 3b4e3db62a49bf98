/*
 * A routing effect resolved to the platform effect registered as MPUP2.CustomIdEffect.
 */
using Xamarin.Forms;

namespace MPUP2.XamarinForms.Model
{
    public class CustomIdEffect : RoutingEffect
    {
        public CustomIdEffect() : base("MPUP2.CustomIdEffect")
        {
        }

        public CustomIdType Type { get; set; }
    }
}
