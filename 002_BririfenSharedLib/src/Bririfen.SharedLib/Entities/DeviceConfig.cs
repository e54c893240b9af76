/*
 * Entity used both as an SQLite table row and as a JSON document, where each stored property maps
 * to a snake_case JSON field. The local database Id is kept out of JSON, so saved configurations
 * can be exchanged without their row keys.
 */
using System;
using SQLite;
using Newtonsoft.Json;

namespace Bririfen.SharedLib.Entities
{
    [Table(nameof(DeviceConfig))]
    public class DeviceConfig
    {
        public DeviceConfig()
        {
        }

        /// <summary>
        /// JsonIgnore means a serialized configuration never carries this local row number, and a
        /// deserialized one arrives with Id 0.
        /// </summary>
        [PrimaryKey]
        [AutoIncrement]
        [JsonIgnore]
        public int Id { get; set; }

        [MaxLength(64)]
        [JsonProperty(PropertyName = "config_name")]
        public String ConfigName { get; set; }

        [JsonProperty(PropertyName = "timestamp")]
        public DateTime TimeStamp { get; set; }

        [MaxLength(32)]
        [JsonProperty(PropertyName = "type")]
        public String DeviceType { get; set; }

        /// <summary>
        /// The variant column holds at most one character.
        /// </summary>
        [MaxLength(1)]
        [JsonProperty(PropertyName = "variant")]
        public String DeviceVariant { get; set; }

        [MaxLength(32)]
        [JsonProperty(PropertyName = "software_version")]
        public String SoftwareVersion { get; set; }

        [MaxLength(32)]
        [JsonProperty(PropertyName = "firmware_version")]
        public String FirmwareVersion { get; set; }

        [MaxLength(32)]
        [JsonProperty(PropertyName = "app_version")]
        public String AppVersion { get; set; }

        [MaxLength(512)]
        [JsonProperty(PropertyName = "capabilities")]
        public String Capabilities { get; set; }

        /// <summary>
        /// Unlike the other string columns, this one has no MaxLength attribute.
        /// </summary>
        [JsonProperty(PropertyName = "device_config")]
        public String Config { get; set; }
    }
}
