/*
 * Implements IDatabase, which declares no members, so this class needs none.
 */
namespace MPUP2.XamarinForms.Services.Database
{
    public class Database : IDatabase
    {
    }
}
