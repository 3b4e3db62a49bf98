/*
 * Declares the CustomIdType values that CustomIdEffect.Type can carry.
 */
namespace MPUP2.XamarinForms.Model
{
    public enum CustomIdType
    {
        ListItemBackIcon,
        ListItemLabelText,
        ListItemImage
    }
}
