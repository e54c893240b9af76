/*
 * Checks the update service by asking it for real listings and files. Each theory case lists the
 * updates for one device type and update kind, downloads one file by its relative path, and checks
 * both the matching list entry and the file's text. Another test expects null for an unknown
 * device type or file path, and a third checks that version comparison looks only at the requested
 * number of fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using Xunit;

namespace Bririfen.Tests
{
    public class UpdateServiceTests
    {
        // Paths as WFScanFragment, WFFirmwareUpdateActivity and WFSoftwareUpdateActivity build them.
        [Theory]
        [InlineData("PD3", UpdateService.UpdateType.Firmware, "1.3.1", null, "1_3/1_3_1_apploader.gbl")]
        [InlineData("pd3", UpdateService.UpdateType.Software, "1.4.0", null, "1_4/1_4_0_GESO_A.bin")]
        [InlineData("pd3", UpdateService.UpdateType.MCUFirmware, "1.5.0", "PD3-1500", "1_5/1_5_0_GESO_IOL.bin")]
        public async Task ListsAndDownloadsAnUpdate(string deviceType, UpdateService.UpdateType type, string version, string accessCode, string path)
        {
            UpdateService service = new UpdateService();

            List<WFUpdateInfo> updateInfos = await service.GetUpdateInfos(deviceType, type);
            // The listing gets the device type as given, so the first case asks with "PD3" in
            // capitals, while the download always gets it in lower case.
            byte[] file = await service.DownloadFileAsync(deviceType.ToLower(), type, path);

            // Version equality compares every field, so "1.3.1" matches only an entry whose
            // version also has no fourth field.
            WFUpdateInfo updateInfo = Assert.Single(updateInfos, u => u.Version == new Version(version));
            Assert.NotNull(updateInfo.RequiredFirmwareVersion);
            // The firmware and software cases expect no access code, and the MCU firmware case
            // expects "PD3-1500".
            Assert.Equal(accessCode, updateInfo.AccessCode);
            Assert.Contains("IO-Link", updateInfo.Variants);
            Assert.Contains("VERSION=" + version, Encoding.ASCII.GetString(file));
        }

        [Fact]
        public async Task UnknownDeviceTypeOrFile_GivesNull()
        {
            UpdateService service = new UpdateService();

            Assert.Null(await service.GetUpdateInfos("pd9", UpdateService.UpdateType.Firmware));
            Assert.Null(await service.DownloadFileAsync("pd3", UpdateService.UpdateType.Firmware, "9_9/9_9_0_application.gbl"));
        }

        [Theory]
        [InlineData("1.4.0", "1.4.7", 2, 0)]
        [InlineData("1.4.0", "1.4.7", 3, -1)]
        [InlineData("1.5.0", "1.4.9", 2, 1)]
        [InlineData("1.3", "1.3.0.0", 4, 0)]
        [InlineData("1.3.0.2", "1.3.0.1", 4, 1)]
        public void CompareVersions_ComparesTheGivenNumberOfFields(string a, string b, int fieldCount, int expected)
        {
            Assert.Equal(expected, Math.Sign(UpdateService.CompareVersions(new Version(a), new Version(b), fieldCount)));
        }
    }
}
