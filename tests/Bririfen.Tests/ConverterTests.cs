/*
 * Checks StringConverter and VersionNumberConverter on their own, without the app: Base64 forms of
 * a saved configuration's JSON, and version strings packed into integers, as 2.10.15 gives
 * 2,010,015 = 2 × 1,000,000 + 10 × 1,000 + 15.
 */
using System;
using System.Text;
using Bririfen.SharedLib.Entities;
using Bririfen.SharedLib.Infrastructure;
using Newtonsoft.Json;
using Xunit;

namespace Bririfen.Tests
{
    public class ConverterTests
    {
        [Fact]
        public void StringConverter_SavedConfigurationFileRoundTrip()
        {
            // The name carries Ö and °, so the round trip must keep characters outside ASCII.
            string json = JsonConvert.SerializeObject(new DeviceConfig { ConfigName = "Presse 1 (Öl, 45 °C)", DeviceType = "pd3", DeviceVariant = "A", Config = "[]" });

            byte[] file = StringConverter.Base64EncodeAsByteArray(json);
            string restored = StringConverter.Base64DecodeFromByteArray(file);

            // The byte array form holds exactly the ASCII bytes of the Base64 string form.
            Assert.Equal(StringConverter.Base64Encode(json), Encoding.ASCII.GetString(file));
            Assert.Equal(json, StringConverter.Base64Decode(StringConverter.Base64Encode(json)));
            Assert.Equal("Presse 1 (Öl, 45 °C)", JsonConvert.DeserializeObject<DeviceConfig>(restored).ConfigName);
            // Three bytes give four Base64 characters with no padding.
            Assert.Equal("UEQz", StringConverter.Base64Encode("PD3"));
        }

        [Fact]
        public void VersionNumberConverter_StringToIntAndBack()
        {
            Assert.Equal(2010015, VersionNumberConverter.StringToInt("2.10.15"));
            Assert.Equal("2.10.15", VersionNumberConverter.IntToString(2010015));
        }

        [Fact]
        public void VersionNumberConverter_ShortVersionGivesMaxValue()
        {
            // A version with only two parts gives int.MaxValue rather than a packed number.
            Assert.Equal(int.MaxValue, VersionNumberConverter.StringToInt("1.1"));
        }

        [Theory]
        [InlineData("4.2.1", 4)]
        [InlineData("", int.MaxValue)]
        public void VersionNumberConverter_GetMajor(string version, int expected)
        {
            Assert.Equal(expected, VersionNumberConverter.GetMajor(version));
        }
    }
}
