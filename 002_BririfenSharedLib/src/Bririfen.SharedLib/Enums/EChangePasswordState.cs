namespace Bririfen.SharedLib.Enums
{
    public enum EChangePasswordState
    {
        Initial
        , Changing
        , Failed
        , Success
    }
}
