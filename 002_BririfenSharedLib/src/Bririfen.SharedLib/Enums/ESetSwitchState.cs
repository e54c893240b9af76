namespace Bririfen.SharedLib.Enums
{
    public enum ESetSwitchState
    {
        Initial
        , Saving
        , SaveOK
        , SaveNOK
    }
}
