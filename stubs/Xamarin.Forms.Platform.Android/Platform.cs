// Stand-in for Xamarin.Forms.Platform.Android: renders a Forms view with the renderer and the effects that the loaded assemblies export.
using System;
using System.Linq;
using System.Reflection;
using global::Android.Content;

namespace Xamarin.Forms.Platform.Android
{
    public static class Platform
    {
        // Creates the renderer exported for the element's type and hands it the element.
        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
        {
            ExportRendererAttribute export = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetCustomAttributes<ExportRendererAttribute>())
                .FirstOrDefault(e => e.HandlerType == element.GetType());
            if (export == null)
                throw new NotSupportedException("The stand-in platform renders only views with an exported renderer, not " + element.GetType());

            var renderer = (IVisualElementRenderer)Activator.CreateInstance(export.TargetType, context);
            renderer.SetElement(element);
            return renderer;
        }

        // Attaches to the control the platform effect exported as ResolutionGroupName + "." + id for each routing effect of the element; an unresolved one is left out, as Forms does.
        internal static void AttachEffects(VisualElement element, global::Android.Views.View control)
        {
            foreach (RoutingEffect routingEffect in element.Effects.OfType<RoutingEffect>())
            {
                Type effectType = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => a.GetCustomAttributes<ExportEffectAttribute>().Select(e => new { Name = a.GetCustomAttribute<ResolutionGroupNameAttribute>()?.ShortName + "." + e.Id, e.Type }))
                    .FirstOrDefault(e => e.Name == routingEffect.EffectId)?.Type;
                if (effectType == null)
                    continue;

                var effect = (PlatformEffect)Activator.CreateInstance(effectType, true);
                effect.Element = element;
                effect.Control = control;
                effect.SendAttached();
            }
        }
    }
}
