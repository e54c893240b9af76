/*
 * Device value groups; Ramp is an alias that shares the Functions value 1.
 */
namespace Bririfen.SharedLib.Enums
{
    public enum EDeviceValueGroup
    {
        Input,
        Functions,
        Output,
        Ramp = Functions
    }
}
