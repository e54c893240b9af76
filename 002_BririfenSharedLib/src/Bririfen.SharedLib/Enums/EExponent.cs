/*
 * Exponent choices for a value: Nothing, Zero, Kilo or Mega, numbered 0 to 3.
 */
namespace Bririfen.SharedLib.Enums
{
    public enum EExponent
    {
        Nothing,
        Zero,
        Kilo,
        Mega
    }
}
