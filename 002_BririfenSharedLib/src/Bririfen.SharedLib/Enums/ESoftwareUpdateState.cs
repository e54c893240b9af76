/*
 * Software update screen states, from searching through download and updating to showing success,
 * failure or no update.
 */
namespace Bririfen.SharedLib.Enums
{
    public enum ESoftwareUpdateState
    {
        Search
        , SearchingForUpdates
        , ShowUpdateFound
        , ShowUpdateNoneFound
        , ShowUpdateNoAccessCode
        , Downloaded
        , ShowDownloadFail
        , Updating
        , ShowUpdateSuccess
        , ShowUpdateFail
    }
}
