/*
 * Groups WFGATTCharacteristic objects under a service Uuid. The constructor starts an empty list,
 * but the public setter can replace it, including with null.
 */
using System;
using System.Collections.Generic;

namespace Bririfen.SharedLib.Models
{
    public class WFGATTService
    {
        public WFGATTService(Guid Uuid)
        {
            this.Uuid = Uuid;
            this.GATTCharacteristics = new List<WFGATTCharacteristic>();
        }

        public Guid Uuid { get; set; }

        public List<WFGATTCharacteristic> GATTCharacteristics { get; set; }
    }
}
