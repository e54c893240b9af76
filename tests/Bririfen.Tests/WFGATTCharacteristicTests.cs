/*
 * Checks how the characteristic model turns device bytes into display text and input text into
 * device bytes, and that every resource key has an English text. It covers signed 32-bit values
 * scaled by an exponent, single-byte codes, strings, system messages and the minimum and maximum
 * shown for a unit.
 */
using System;
using System.Linq;
using System.Reflection;
using Bririfen.SharedLib.Enums;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Models;
using Xunit;

namespace Bririfen.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel with each other, which matters
    /// because one test here changes the static WFApplicationState.
    /// </summary>
    [Collection("App")]
    public class WFGATTCharacteristicTests
    {
        [Fact]
        public void EveryResourceKeyHasAnEnglishText()
        {
            // Each non-public static string property of the resource class is taken as one key,
            // found by reflection.
            var keys = typeof(LocalizedString).Assembly.GetType("Bririfen.SharedLib.Resources.AppResources")
                .GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(p => p.PropertyType == typeof(string))
                .Select(p => p.Name)
                .ToList();

            // The count is pinned, so adding or removing a resource key means changing this
            // number.
            Assert.Equal(288, keys.Count);
            // The key is passed as the failure message, so a blank text names its key.
            Assert.All(keys, key => Assert.False(string.IsNullOrWhiteSpace(LocalizedString.GetString(key)), key));
            Assert.Equal("Ready", LocalizedString.GetString("DeviceErrorStateReady"));
        }

        /// <summary>
        /// The device value is the input times the exponent's factor: Kilo multiplies by 1000 (5.5
        /// gives 5500), Mega by 1000000 and Nothing by 1. The expected text shows the rounding for
        /// each unit: percent keeps one decimal ("25.0 %"), and Celsius keeps none, so 23.456 gives
        /// "23 °C".
        /// </summary>
        [Theory]
        [InlineData("5.5", EExponent.Kilo, EUnit.Voltage, 5500, "5.5 V")]
        [InlineData("-2.5", EExponent.Kilo, EUnit.Voltage, -2500, "-2.5 V")]
        [InlineData("800", EExponent.Kilo, EUnit.MilliAmpere, 800000, "800 mA")]
        [InlineData("25", EExponent.Kilo, EUnit.Percent, 25000, "25.0 %")]
        [InlineData("23.456", EExponent.Kilo, EUnit.Celsius, 23456, "23 °C")]
        [InlineData("2", EExponent.Mega, EUnit.Ampere, 2000000, "2 A")]
        [InlineData("100", EExponent.Nothing, EUnit.Hertz, 100, "100 Hz")]
        public void SignedInt32_SetValueThenGetValue(string input, EExponent exponent, EUnit unit, int deviceValue, string expected)
        {
            var characteristic = new WFGATTCharacteristic { DataType = EDataType.SignedInt32, Exponent = exponent, Unit = unit };

            byte[] data = characteristic.SetValue(input);

            // BitConverter uses the host's byte order.
            Assert.Equal(BitConverter.GetBytes(deviceValue), data);
            Assert.Equal(expected, characteristic.GetValue(data));
            // GetValue also keeps its last text in CurrentValue.
            Assert.Equal(expected, characteristic.CurrentValue);
            // The raw value is compared as a decimal, so "5.5" and "5.500" count as equal.
            Assert.Equal(decimal.Parse(input), decimal.Parse(characteristic.CurrentRawValue));
        }

        /// <summary>
        /// ErrorState codes are mapped to texts, and a code with no text, such as 3, shows as "?".
        /// In the first System case, the bytes after 64 are read high byte first: 0x01 × 256 + 0x02
        /// gives 258.
        /// </summary>
        [Theory]
        [InlineData(EDataType.Byte, EUnit.Percent, new byte[] { 42 }, "42.0 %")]
        [InlineData(EDataType.Bool, EUnit.Nothing, new byte[] { 1 }, "true")]
        [InlineData(EDataType.Bool, EUnit.Nothing, new byte[] { 0 }, "false")]
        [InlineData(EDataType.String, EUnit.Nothing, new byte[] { 0x50, 0x44, 0x33 }, "PD3")]
        [InlineData(EDataType.ErrorState, EUnit.Nothing, new byte[] { 0 }, "Ready")]
        [InlineData(EDataType.ErrorState, EUnit.Nothing, new byte[] { 10 }, "Error 110: solenoid cable break")]
        [InlineData(EDataType.ErrorState, EUnit.Nothing, new byte[] { 3 }, "?")]
        [InlineData(EDataType.SignalType, EUnit.Nothing, new byte[] { 0 }, "Voltage")]
        [InlineData(EDataType.SignalType, EUnit.Nothing, new byte[] { 6 }, "Bus")]
        [InlineData(EDataType.CableBreak, EUnit.Nothing, new byte[] { 0 }, "Off")]
        [InlineData(EDataType.CableBreak, EUnit.Nothing, new byte[] { 1 }, "On")]
        [InlineData(EDataType.DitherEnable, EUnit.Nothing, new byte[] { 1 }, "On")]
        [InlineData(EDataType.DitherEnable, EUnit.Nothing, new byte[] { 0 }, "Off")]
        [InlineData(EDataType.SolenoidType, EUnit.Nothing, new byte[] { 1 }, "Proportional solenoid")]
        [InlineData(EDataType.SolenoidType, EUnit.Nothing, new byte[] { 2 }, "Switching solenoid")]
        [InlineData(EDataType.System, EUnit.Nothing, new byte[] { 64, 0x01, 0x02 }, "258")]
        [InlineData(EDataType.System, EUnit.Nothing, new byte[] { 0x36, 0x30, 0x30 }, "600")]
        public void GetValue_ShowsTheDeviceValueAsText(EDataType dataType, EUnit unit, byte[] data, string expected)
        {
            var characteristic = new WFGATTCharacteristic { DataType = dataType, Unit = unit };

            Assert.Equal(expected, characteristic.GetValue(data));
        }

        /// <summary>
        /// Writable types become one byte, or the string's characters as bytes. Bool cannot be
        /// written, so it gives null.
        /// </summary>
        [Theory]
        [InlineData(EDataType.Byte, "42", new byte[] { 42 })]
        [InlineData(EDataType.String, "PD3", new byte[] { 0x50, 0x44, 0x33 })]
        [InlineData(EDataType.CableBreak, "1", new byte[] { 1 })]
        [InlineData(EDataType.SignalType, "6", new byte[] { 6 })]
        [InlineData(EDataType.SolenoidType, "2", new byte[] { 2 })]
        [InlineData(EDataType.DitherEnable, "0", new byte[] { 0 })]
        [InlineData(EDataType.Bool, "1", null)]
        public void SetValue_EncodesWritableTypes(EDataType dataType, string value, byte[] expected)
        {
            var characteristic = new WFGATTCharacteristic { DataType = dataType };

            Assert.Equal(expected, characteristic.SetValue(value));
        }

        /// <summary>
        /// A System message whose first byte is 128 sets the static bus-update flag and shows a
        /// positive number. The flag is cleared before and after so that no other test sees it set.
        /// </summary>
        [Fact]
        public void SystemMessage128_MarksParameterUpdateViaBus()
        {
            WFApplicationState.ParameterUpdateViaBus = false;
            var characteristic = new WFGATTCharacteristic { DataType = EDataType.System };

            string value = characteristic.GetValue(new byte[] { 128, 0, 0 });

            Assert.True(WFApplicationState.ParameterUpdateViaBus);
            Assert.True(long.Parse(value) > 0);
            WFApplicationState.ParameterUpdateViaBus = false;
        }

        /// <summary>
        /// When limits are given they are shown with the unit. When they are null, the range comes
        /// from the unit, for example -10.0 to 10.0 V. Without HasMinMaxValue both texts are empty,
        /// even when limits are set.
        /// </summary>
        [Theory]
        [InlineData(true, EUnit.MilliAmpere, 100, 1500, "100 mA", "1500 mA")]
        [InlineData(true, EUnit.Voltage, null, null, "-10.0 V", "10.0 V")]
        [InlineData(true, EUnit.Hertz, null, null, "5 Hz", "500 Hz")]
        [InlineData(true, EUnit.MilliSeconds, null, null, "0 ms", "2000 ms")]
        [InlineData(false, EUnit.Percent, 0, 100, "", "")]
        public void DisplayMinMax_FromLimitsOrUnit(bool hasMinMax, EUnit unit, int? min, int? max, string expectedMin, string expectedMax)
        {
            var characteristic = new WFGATTCharacteristic { HasMinMaxValue = hasMinMax, Unit = unit, MinValue = min, MaxValue = max };

            Assert.Equal(expectedMin, characteristic.DisplayMinValue);
            Assert.Equal(expectedMax, characteristic.DisplayMaxValue);
        }
    }
}
