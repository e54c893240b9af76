namespace Bririfen.SharedLib.Enums
{
    public enum ERestoreDeviceConfigState
    {
        Initial
        , ConfigLoaded
        , Restoring
        , RestoreOK
        , RestoreNOK
    }
}
