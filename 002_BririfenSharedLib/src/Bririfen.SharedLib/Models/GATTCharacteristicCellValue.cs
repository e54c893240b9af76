/*
 * Mutable data holder for one characteristic row: label and string value, notifying flag, property
 * name and GATT UUID as text.
 */
namespace Bririfen.SharedLib.Models
{
    public class GATTCharacteristicCellValue
    {
        public string Characteristic { get; set; }
        public string CurrentValue { get; set; }

        public bool IsNotifying { get; set; }

        public string PropertyName { get; set; }

        public string GATTUuid { get; set; }

        /// <summary>
        /// These three flags are independent booleans; nothing here enforces any relation between
        /// them.
        /// </summary>
        public bool IsLocked { get; set; }
        public bool IsBlocked { get; set; }
        public bool IsAlwaysEditable { get; set; }
    }
}
