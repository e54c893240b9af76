/*
 * Units a device value can carry; Nothing is value 0 and is the default of an unset field.
 */
namespace Bririfen.SharedLib.Enums
{
    public enum EUnit
    {
        Nothing
        , Celsius
        , Voltage
        , Ampere
        , MilliAmpere
        , Hertz
        ,Seconds
        ,Percent
        ,Baud
        ,Address
        ,Digital
        ,Bus
        ,MilliSeconds
        ,Bar
    }
}
