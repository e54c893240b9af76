namespace Bririfen.SharedLib.Enums
{
    public enum EChangeDeviceNameState
    {
        Entering
        , Changing
        , ErrorNewNameCannotSet
        , NewScriptAvailableSuccess
    }
}
