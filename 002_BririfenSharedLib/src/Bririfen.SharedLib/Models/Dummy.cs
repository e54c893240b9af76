/*
 * Mutable data holder with master and detail text plus an accessory flag.
 */
namespace Bririfen.SharedLib.Models
{
    public class Dummy
    {
        public string Master { get; set; }
        public string Detail { get; set; }
        public bool HasAccessory { get; set; }
    }
}
