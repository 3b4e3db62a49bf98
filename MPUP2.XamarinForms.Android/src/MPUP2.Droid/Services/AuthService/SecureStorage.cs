/*
 * Implements the app's key/value storage interface by handing each call straight to
 * Xamarin.Essentials SecureStorage; Retrieve returns the platform task unchanged, while Store
 * awaits SetAsync.
 */
using MPUP2.XamarinForms.Services.AuthService;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace MPUP2.Droid.Services.AuthService
{
    public class SecureStorage : ISecureStorage
    {
        public void Remove(string key)
        {
            Xamarin.Essentials.SecureStorage.Remove(key);
        }

        public Task<string> Retrieve(string key)
        {
            return Xamarin.Essentials.SecureStorage.GetAsync(key);
        }

        public async Task Store(string key, string value)
        {
            await Xamarin.Essentials.SecureStorage.SetAsync(key, value);
        }
    }
}
