/*
 * Migrate returns the same DeviceConfig instance it receives, unchanged, and a null argument comes
 * back as null.
 */
namespace Bririfen.SharedLib.Infrastructure
{
    using Bririfen.SharedLib.Entities;
    using Bririfen.SharedLib.Enums;

    public static class DeviceConfigMigrator
    {
        public static DeviceConfig Migrate(DeviceConfig deviceConfig)
        {
            return deviceConfig;
        }
    }
}
