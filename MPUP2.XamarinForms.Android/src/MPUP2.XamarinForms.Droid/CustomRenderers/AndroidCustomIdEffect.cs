/*
 * Sets a fixed numeric Id on a view's native Android control when the view carries a
 * CustomIdEffect. The first CustomIdEffect in the element's Effects decides which of three
 * integers is applied.
 */
using MPUP2.XamarinForms.Model;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ResolutionGroupName("MPUP2")]
[assembly: ExportEffect(typeof(MPUP2.XamarinForms.Droid.CustomRenderers.AndroidCustomIdEffect), "CustomIdEffect")]
namespace MPUP2.XamarinForms.Droid.CustomRenderers
{
    class AndroidCustomIdEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            // FirstOrDefault yields null when no CustomIdEffect is attached, so the null check
            // below skips the whole switch.
            CustomIdEffect customIdEffect = (CustomIdEffect)Element.Effects.FirstOrDefault(e => e is CustomIdEffect);
            if (customIdEffect != null)
            {
                switch (customIdEffect.Type)
                {
                    case CustomIdType.ListItemBackIcon:
                        Control.Id = 2131296741;
                        break;
                    case CustomIdType.ListItemLabelText:
                        Control.Id = 2131296593;
                        break;
                    case CustomIdType.ListItemImage:
                        Control.Id = 2131296500;
                        break;
                    // Any other type leaves the control's existing Id unchanged.
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Nothing is undone on detach, so the assigned Id stays on the control.
        /// </summary>
        protected override void OnDetached() { }
    }
}
