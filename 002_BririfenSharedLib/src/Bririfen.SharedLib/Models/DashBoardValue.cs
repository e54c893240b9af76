/*
 * Carries a characteristic label, its current value as text, and a notifying flag.
 */
namespace Bririfen.SharedLib.Models
{
    public class DashBoardValue
    {
        public string Characteristic { get; set; }
        public string CurrentValue { get; set; }

        public bool IsNotifying { get; set; }
    }
}
