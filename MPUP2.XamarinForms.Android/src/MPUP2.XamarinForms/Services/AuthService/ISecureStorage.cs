/*
 * String storage by key: storing and retrieving are asynchronous, while removing is synchronous.
 */
using System.Threading.Tasks;

namespace MPUP2.XamarinForms.Services.AuthService
{
    public interface ISecureStorage
    {
        void Remove(string key);
        Task<string> Retrieve(string key);
        Task Store(string key, string value);
    }
}
