// Stand-in for Xamarin.CommunityToolkit: its initialiser.
namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        // The stand-in toolkit needs no set-up.
        public static void Init()
        {
        }
    }
}
