// Stand-in for Xamarin.Forms: effects attached to elements.
namespace Xamarin.Forms
{
    public abstract class Effect
    {
        public Element Element { get; internal set; }
    }

    public class RoutingEffect : Effect
    {
        protected RoutingEffect(string effectId)
        {
            EffectId = effectId;
        }

        internal string EffectId { get; }
    }
}
