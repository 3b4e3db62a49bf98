/*
 * Interface with no members; Database implements it.
 */
namespace MPUP2.XamarinForms.Services.Database
{
    public interface IDatabase
    {
    }
}
