namespace Bririfen.SharedLib.Enums
{
    public enum ESoftwareUpdateState
    {
        Initial
        , SearchingForUpdates
        , UpdatesFound
        , NoUpdatesFound
        , UpdatesWithAccessCodeFound
        , Downloaded
        , NotDownloaded
        , Updating
        , Success
        , Error
    }
}
