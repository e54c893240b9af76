/*
 * Describes a firmware update as read from JSON: the target version, the minimum firmware and
 * software versions, an access code, a description and the list of variants.
 * WFApplicationState.FirmwareUpdate builds one in code with only Version and UpdateDescription
 * set.
 */
namespace Bririfen.SharedLib.Models
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;

    public class WFUpdateInfo
    {
        [JsonProperty(PropertyName = "version")]
        public Version Version { get; set; }

        [JsonProperty(PropertyName = "required_firmware_version")]
        public Version RequiredFirmwareVersion { get; set; }

        [JsonProperty(PropertyName = "required_software_version")]
        public Version RequiredSoftwareVersion { get; set; }

        [JsonProperty(PropertyName = "access_code")]
        public string AccessCode { get; set; }

        [JsonProperty(PropertyName = "update_description")]
        public string UpdateDescription { get; set; }

        [JsonProperty(PropertyName = "variant")]
        public List<string> Variants { get; set; }
    }
}
