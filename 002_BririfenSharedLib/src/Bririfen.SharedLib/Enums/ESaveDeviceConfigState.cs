namespace Bririfen.SharedLib.Enums
{
    public enum ESaveDeviceConfigState
    {
        Initial
        , Reading
        , ReadOK
        , ReadNOK
        , Saving
        , SavedOK
        , SavedNOK
    }
}
