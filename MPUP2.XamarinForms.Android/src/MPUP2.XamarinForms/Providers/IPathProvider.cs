/*
 * Declares platform file paths; App reads SettingsPath to load Settings.
 */
namespace MPUP2.XamarinForms.Providers
{
    public interface IPathProvider
    {
        string LocalFolder { get; }
        string SettingsPath { get; }
        string DatabasePath { get; }
        string LogFilePath { get; }
        string ArchiveLogPath { get; }
        string MergedLogPath { get; }
    }
}
