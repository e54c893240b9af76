/*
 * Holds process-wide mutable state in static properties: platform, culture, connection and OTA
 * update flags, and the firmware image bytes. Any caller can read or overwrite these values, and
 * they persist between callers. FirmwareUpdate builds a new WFUpdateInfo on every read, and it
 * always reports version 1.3.0.
 */
using System;
using Bririfen.SharedLib.Models;

namespace Bririfen.SharedLib.Infrastructure
{
    public static class WFApplicationState
    {
        public static string CurrentPlatform { get; set; }

        public static int FirstViewIndex { get; set; }

        public static bool LostConnectionToDevice { get; set; }

        /// <summary>
        /// WFGATTCharacteristic.GetValue sets this to true when a System characteristic's first
        /// byte is 128.
        /// </summary>
        public static bool ParameterUpdateViaBus { get; set; }

        public static string CurrentCulture { get; set; }

        public static bool NewsUpdateChecked { get; set; }

        public static bool OTAUpdateInProgress { get; set; }

        public static bool OTAUpdateRetry { get; set; }

        public static byte[] ApplicationFile { get; set; }

        public static byte[] ApploaderFile { get; set; }

        public static Guid OTADeviceUuid { get; set; }

        /// <summary>
        /// Set, if there is a new firmware.
        /// </summary>
        public static WFUpdateInfo FirmwareUpdate
        {
            get
            {
                return new WFUpdateInfo
                {
                    Version = new Version(1, 3, 0),
                    UpdateDescription = "New: Password protection"
                };
            }
        }

    }
}
