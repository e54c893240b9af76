/*
 * SQLite table entity that pairs a device token with an access token, each capped at 128
 * characters, under an auto-incremented Id.
 */
using System;
using SQLite;

namespace Bririfen.SharedLib.Entities
{
    [Table(nameof(DeviceAccess))]
    public class DeviceAccess
    {
        public DeviceAccess()
        {
        }

        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }

        [MaxLength(128)]
        public String DeviceToken { get; set; }

        [MaxLength(128)]
        public String AccessToken { get; set; }
    }
}
