namespace Bririfen.SharedLib.Enums
{
    public enum EPasswordState
    {
        Initial
        , NoPasswordSet
        , PasswordSetNoLogin
        , PasswordSetLoggedIn
    }
}
