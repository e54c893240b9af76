namespace Bririfen.SharedLib.Enums
{
    public enum EChangeDeviceNameState
    {
        Initial
        , Changing
        , Failed
        , Success
    }
}
