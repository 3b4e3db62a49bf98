/*
 * Interface with no members; AuthService implements it.
 */
namespace MPUP2.XamarinForms.Services.AuthService
{
    public interface IAuthService
    {
    }
}
