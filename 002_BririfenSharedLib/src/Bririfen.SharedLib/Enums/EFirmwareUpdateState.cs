/*
 * Firmware update states, from checking and finding or not finding an update through download and
 * updating to success or failure.
 */
namespace Bririfen.SharedLib.Enums
{
    public enum EFirmwareUpdateState
    {
        CHECKING
        , NOUPDATE
        , UPDATEFOUND
        , NoUpdatesFound
        , Downloaded
        , UPDATEFAILED
        , Updating
        , UPDATEOK
        , UPDATENOK
    }
}
