/*
 * Types of value a data item can hold: basic types such as integers, strings and bools, plus
 * device-specific kinds.
 */
using System;

namespace Bririfen.SharedLib.Enums
{
    public enum EDataType
    {
        SignedInt32,
        UnsignedInt32,
        Byte,
        String,
        Bool,
        ErrorState,
        DeviceState,
        EnabledTrigger,
        SignalType,
        CableBreak,
        DitherEnable,
        SolenoidType,
        System
    }
}
