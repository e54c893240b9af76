/*
 * Holds a GATT descriptor's Uuid, which is set at construction and can be changed later.
 */
using System;

namespace Bririfen.SharedLib.Models
{
    public class WFGATTDescriptor
    {
        public WFGATTDescriptor(Guid Uuid)
        {
            this.Uuid = Uuid;
        }

        public Guid Uuid { get; set; }
        
    }
}
