/*
 * Password protection states of a device: unknown, disabled, protected or enabled.
 */
namespace Bririfen.SharedLib.Enums
{
    public enum EPasswordState
    {
        Unknown
        , Disabled
        , Protected
        , Enabled
    }
}
