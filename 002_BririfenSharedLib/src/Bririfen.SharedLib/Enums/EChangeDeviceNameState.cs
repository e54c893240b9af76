/*
 * Steps of changing a device name, including failure when the name cannot be set.
 */
namespace Bririfen.SharedLib.Enums
{
    public enum EChangeDeviceNameState
    {
        Entering
        , Changing
        , ErrorNewNameCannotSet
        , Success
    }
}
