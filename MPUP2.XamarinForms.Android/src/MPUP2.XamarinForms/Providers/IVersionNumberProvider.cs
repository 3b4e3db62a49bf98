/*
 * Declares access to the app's build number and version string.
 */
namespace MPUP2.XamarinForms.Providers
{
    public interface IVersionNumberProvider
    {
        int GetBuild();
        string GetVersion();
    }
}
