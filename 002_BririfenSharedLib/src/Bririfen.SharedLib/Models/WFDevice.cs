/*
 * Wraps a Bluetooth LE device found by a scan, holds lists of its GATT services and
 * characteristics, and derives a device type and display text from its advertised name. The first
 * TrySet call binds the wrapper to that device's Uuid. Later calls refresh Name and DeviceType
 * only when the incoming device has the same Uuid. Each call returns the same instance, so calls
 * can be chained. Parsing expects underscore-separated names, and a parsing error inside TrySet is
 * swallowed.
 */
using Plugin.BluetoothLE;
using System;
using System.Collections.Generic;

namespace Bririfen.SharedLib.Models
{
    public class WFDevice
    {
        public WFDevice()
        {
            GATTServices = new List<IGattService>();
            GATTCharacteristics = new List<IGattCharacteristic>();           
        }

        public IDevice Device { get; set; }
        public List<IGattService> GATTServices = new List<IGattService>();
        public List<IGattCharacteristic> GATTCharacteristics = new List<IGattCharacteristic>();
        public string Name { get; set; }
        /// <summary>
        /// Type of the device, for example WAF, WAG...
        /// </summary>
        public string DeviceType { get; set; }

        /// <summary>
        /// This stays Guid.Empty until the first TrySet call. After that it fixes which device this
        /// wrapper accepts name updates from.
        /// </summary>
        public Guid Uuid { get; private set; }

        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Name)) 
                {
                    // a name without a type and serial after its prefix is shown as it is
                    if (Name.ToLower() != "ota" && Name.IndexOf("_", Math.Min(4, Name.Length), StringComparison.InvariantCulture) < 0)
                    {
                        // For example, "PD3" or "WAG_PD3" reach this line and are shown unchanged,
                        // because neither has an underscore at index 4 or later.
                        return Name;
                    }
                    // For "OTA_WAG_PD3_SN125469", dropping four characters leaves
                    // "WAG_PD3_SN125469", so this returns "Update ! WAG | PD3_SN125469".
                    if (Name.ToLower().StartsWith("ota_")) 
                    {
                        //OTA_WAG_PD3_SN125469
                        var tmp = Name.Substring(4);
                        var serial = tmp.Substring(0, tmp.IndexOf("_", StringComparison.InvariantCulture));
                        var type = tmp.Substring(tmp.IndexOf("_", StringComparison.InvariantCulture) + 1);
                        return "Update ! " + serial + " | " + type;
                    }
                    else if(Name.ToLower() == "ota")
                    {
                        return "OTA";
                    }
                    else
                    {
                        //WAG_PD3_SN125469
                        var tmp = Name.Substring(4);
                        // For "WAG_PD3_SN125469", this gives "PD3 | SN125469". The earlier check
                        // guarantees an underscore after the fourth character, so IndexOf finds
                        // one here.
                        var serial = tmp.Substring(0, tmp.IndexOf("_", StringComparison.InvariantCulture));
                        var type = tmp.Substring(tmp.IndexOf("_", StringComparison.InvariantCulture) + 1);
                        return serial + " | " + type;
                    }
                }
                else 
                {
                    return "???";
                }
            }
        }
   
        /// <summary>
        /// The advertised local name takes priority over the device name. "WAG_PD3_SN125469" yields
        /// DeviceType "PD3", and "ota" names are parsed the same way; any other name gives "PD3".
        /// Binding happens outside the try, so a null scan result or device throws to the caller. A
        /// null name, or one with no underscore after the fourth character, throws inside the try
        /// and is swallowed. In that case Name is already updated but DeviceType keeps its old
        /// value.
        /// </summary>
        public WFDevice TrySet(IScanResult scanResult)
        {
            if (Uuid == Guid.Empty)
            {
                Device = scanResult.Device;
                Uuid = Device.Uuid;
            }

            try
            {
                if (Uuid == scanResult.Device.Uuid)
                {
                    Name = scanResult.AdvertisementData?.LocalName ?? scanResult.Device.Name;
                    if (Name.ToLower().StartsWith("wag", StringComparison.InvariantCulture))
                    {
                        var str = Name.Substring(4);
                        DeviceType = str.Substring(0, str.IndexOf("_", StringComparison.InvariantCulture));
                    }
                    else if (Name.ToLower().StartsWith("ota", StringComparison.InvariantCulture))
                    {
                        var str = Name.Substring(4);
                        DeviceType = str.Substring(0, str.IndexOf("_", StringComparison.InvariantCulture));
                    }
                    else
                    {
                        DeviceType = "PD3";
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return this;
        }

        /// <summary>
        /// This overload behaves like the scan-result one, but it reads only device.Name and has no
        /// "ota" branch, so an OTA-named device gets DeviceType "PD3".
        /// </summary>
        public WFDevice TrySet(IDevice device)
        {
            if (Uuid == Guid.Empty)
            {
                Device = device;
                Uuid = Device.Uuid;
            }

            try
            {
                if (Uuid == device.Uuid)
                {
                    Name = device.Name;
                    if (Name.ToLower().StartsWith("wag", StringComparison.InvariantCulture))
                    {
                        var str = Name.Substring(4);
                        DeviceType = str.Substring(0, str.IndexOf("_", StringComparison.InvariantCulture));
                    }
                    else
                    {
                        DeviceType = "PD3";
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return this;
        }


    }
}
