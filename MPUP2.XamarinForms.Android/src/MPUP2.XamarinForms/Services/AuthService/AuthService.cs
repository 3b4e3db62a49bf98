/*
 * Implements IAuthService, which declares no members, so this class needs none.
 */
namespace MPUP2.XamarinForms.Services.AuthService
{
    public class AuthService : IAuthService
    {
    }
}
