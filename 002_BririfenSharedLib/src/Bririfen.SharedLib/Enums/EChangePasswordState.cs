/*
 * Stages of a password change: unknown, changing, NOK or OK.
 */
namespace Bririfen.SharedLib.Enums
{
    public enum EChangePasswordState
    {
        Unknown
        , Changing
        , NOK
        , OK
    }
}
