/*
 * Mutable data holder with master and detail text, an icon string, an identifier string and an
 * accessory flag.
 */
namespace Bririfen.SharedLib.Models
{
    public class Generic
    {

        public string Master { get; set; }
        public string Detail { get; set; }

        public string Icon { get; set; }

        public string Identifier { get; set; }

        public bool HasAccessory { get; set; }
    }
}
