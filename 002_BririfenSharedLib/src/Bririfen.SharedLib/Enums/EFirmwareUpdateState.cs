namespace Bririfen.SharedLib.Enums
{
    public enum EFirmwareUpdateState
    {
        Initial
        , SearchingForUpdates
        , UpdatesFound
        , NoUpdatesFound
        , Downloaded
        , NotDownloaded
        , Updating
        , Success
        , Error
    }
}
