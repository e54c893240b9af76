/*
 * Pairs a characteristic Uuid, kept as a string, with its raw value text and the unit and exponent
 * that were in effect.
 */
namespace Bririfen.SharedLib.Models
{
    using Interfaces;
    using Bririfen.SharedLib.Enums;
    
    public  class WFGATTSavedConfig
    {
        public string Uuid { get; set; }

        public string CurrentRawValue { get; set; }

        public EUnit CurrentUnit { get; set; }

        public EExponent CurrentExponent { get; set; }
    }
}
