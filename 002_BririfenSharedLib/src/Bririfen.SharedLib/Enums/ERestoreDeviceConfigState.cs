/*
 * Stages of restoring a saved device configuration, from initial through waiting to an OK or NOK
 * result.
 */
namespace Bririfen.SharedLib.Enums
{
    public enum ERestoreDeviceConfigState
    {
        Initial
        , ConfigLoaded
        , Waiting
        , Result_OK
        , Result_NOK
    }
}
