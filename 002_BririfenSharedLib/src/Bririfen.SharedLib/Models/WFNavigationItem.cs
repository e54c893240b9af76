/*
 * A plain data holder for a navigation entry's title, icon, identifier and large-title flag.
 */
namespace Bririfen.SharedLib.Models
{
    public class WFNavigationItem
    {
        public string Title { get; set; }
        public string Icon { get; set; }
        public string Identifier { get; set; }
        public bool LargeTitle { get; set; }
    }
}
