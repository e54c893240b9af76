/*
 * Tests the shared library's device layer without the UI: ScanAsync waits for a WFScanViewModel to
 * list the named device, ConnectAsync makes it BTLEDeviceService's current device and connects,
 * and OpenAsync adds the startup reads and notifications that come before the device tabs open.
 * Tests then read, write and observe characteristics through IWFDeviceConfig and check what a
 * later scan or connection sees. BTLEDeviceService and WFApplicationState are static, so Dispose
 * clears the current device, removes the devices this test added, turns Bluetooth power back on
 * and resets the OTA fields, keeping one test's state from reaching the next in the "App"
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Bririfen.SharedLib.Entities;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Interfaces;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using Bririfen.SharedLib.ViewModels;
using Newtonsoft.Json;
using Plugin.BluetoothLE;
using Xunit;

namespace Bririfen.Tests
{
    // The PD3 as the app joins it: WFScanViewModel scan, BTLEDeviceService connection, WAG_PD3_DeviceConfig, over the simulated device.
    [Collection("App")]
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// UUID of the Imax characteristic; a fresh device reports "1500" for it and refuses
        /// "3000".
        /// </summary>
        private const string Imax = "4e0a6c74-c9ad-4a7e-9038-d2c798e9b587";

        /// <summary>
        /// Devices this test instance added, removed again in Dispose.
        /// </summary>
        private readonly List<string> added = new List<string>();

        public void Dispose()
        {
            // The current device is cleared before its simulated device is removed.
            BTLEDeviceService.ClearDevice();
            added.ForEach(name => BleSimulation.Remove(name));
            BleSimulation.SetPower(true);
            // Resets what InitDeviceUpdateAsync and the OTA passes set, so a later scan doesn't
            // treat a device as being in OTA mode.
            WFApplicationState.OTAUpdateInProgress = false;
            WFApplicationState.ApploaderFile = null;
            WFApplicationState.ApplicationFile = null;
        }

        [Theory]
        [InlineData("analog", "Voltage", false)]
        [InlineData("iolink", "Bus", true)]
        public async Task ConnectingReadsWhatTheAppShows(string variant, string signalTypeKey, bool isBus)
        {
            // The variant setting decides the signal type and whether the device counts as bus;
            // the display name is "PD3 | " plus the serial.
            Add("WAG_PD3_SN1001", "variant=" + variant);
            IWFDeviceConfig config = await ScanAsync("WAG_PD3_SN1001");
            Assert.Equal("PD3", config.Device.DeviceType);
            Assert.Equal("PD3 | SN1001", config.Device.DisplayName);

            await ConnectAsync(config);
            Assert.Equal(new Version(1, 3, 0), await config.GetFirmwareVersionAsync());
            Assert.Equal((true, new Version(1, 4, 0)), await config.CheckIfSoftwareOKAsync());
            Assert.True(await config.GetStartupValuesAsync());
            Assert.Equal(((int)WFDeviceConfig.EDeviceStatus.Active).ToString(), config.DeviceStatus);
            Assert.Equal(((int)WFDeviceConfig.EDeviceEnableState.On).ToString(), config.DeviceEnableState);
            Assert.Equal(LocalizedString.GetString("DeviceErrorStateReady"), config.ErrorState);
            Assert.Equal(LocalizedString.GetString(signalTypeKey), config.SignalType);
            Assert.Equal(isBus, config.IsBus);
            Assert.Equal("0", config.GetPropertyValue("PasswordState"));

            Assert.True(await config.InitDashboardAsync());
            // The dashboard lists exactly these properties, in this order.
            Assert.Equal(new[] { "Command", "AnalogInput", "Output", "Temperature", "State", "Firmware", "Software" }, config.GetDashBoardCharacteristics().Select(c => c.PropertyName));
            Assert.EndsWith(LocalizedString.GetString("UnitMilliAmpere"), config.GetPropertyValue("Output"));
            Assert.Equal("1.3.0", config.GetPropertyValue("Firmware"));

            Assert.True(await config.InitInputAsync() && await config.InitRampAsync() && await config.InitOutputAsync());
            Assert.Equal("1500 " + LocalizedString.GetString("UnitMilliAmpere"), config.GetGATTDefinition(Imax).CurrentValue);
            // On the bus variant the first input characteristic is blocked.
            Assert.Equal(isBus, config.GetInputCharacteristics()[0].IsBlocked);
            // Each characteristic must either show a current value among its displayed options (or
            // be blocked) or, without options, have both a minimum and a maximum.
            Assert.All(config.GetInputCharacteristics().Concat(config.GetRampGeneratorCharacteristics()).Concat(config.GetOutputCharacteristics()),
                c => Assert.True(c.PossibleValues != null ? c.PossibleValuesDisplay.Contains(c.CurrentValue) || c.IsBlocked : c.MinValue.HasValue && c.MaxValue.HasValue));

            // the device notifies its live values
            Assert.True(await config.StartNotifications());
            // The value is taken before waiting, so the next notification must bring a different
            // one.
            string input = config.GetPropertyValue("AnalogInput");
            Assert.NotEqual(input, await ChangeOf(config, "AnalogInput"));
        }

        [Theory]
        [InlineData(new[] { "software=1.4.0" }, true, "1.4.0")]
        [InlineData(new[] { "software=none", "lastsoftware=1.4.0" }, false, "1.4.0")]
        [InlineData(new[] { "software=none" }, false, null)]
        public async Task SoftwareCheckTellsMissingSoftwareAndTheLastVersion(string[] settings, bool ok, string version)
        {
            Add("WAG_PD3_SN1002", settings);
            IWFDeviceConfig config = await ConnectAsync(await ScanAsync("WAG_PD3_SN1002"));
            Assert.Equal((ok, version == null ? null : new Version(version)), await config.CheckIfSoftwareOKAsync());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task SwitchingTheDeviceOrBluetoothOffDropsTheConnection(bool deviceOff)
        {
            Add("WAG_PD3_SN1003");
            await OpenAsync("WAG_PD3_SN1003");
            using (WFConfigViewModel viewModel = new WFConfigViewModel())
            {
                viewModel.SubscribeToAdapterStatusChanges();
                viewModel.SubscribeToConnectionStatusChanges();
                Assert.Equal(ConnectionStatus.Connected, viewModel.ConnectionStatus);

                if (deviceOff)
                {
                    // Removing the device drops the connection but leaves the adapter on; powering
                    // off drops both.
                    BleSimulation.Remove("WAG_PD3_SN1003");
                }
                else
                {
                    BleSimulation.SetPower(false);
                }

                Assert.Equal(ConnectionStatus.Disconnected, viewModel.ConnectionStatus);
                Assert.Equal(deviceOff ? AdapterStatus.PoweredOn : AdapterStatus.PoweredOff, viewModel.AdapterStatus);
            }
        }

        [Fact]
        public async Task WrittenValuesAreReadBackWithinTheDevicesLimits()
        {
            Add("WAG_PD3_SN1004");
            IWFDeviceConfig config = await OpenAsync("WAG_PD3_SN1004");
            Assert.True(await config.InitRampAsync() && await config.InitOutputAsync());

            // Values are changed only on a disabled device, so the test disables it first and
            // checks that status.
            await config.SetDeviceEnabledStateAsync((byte)WFDeviceConfig.EDeviceEnableState.Off);
            Assert.Equal(((int)WFDeviceConfig.EDeviceStatus.Disabled).ToString(), config.DeviceStatus);

            WFGATTCharacteristic imax = config.GetGATTDefinition(Imax);
            Assert.True(await config.WriteValueAsync(imax, "1800"));
            Assert.Equal("1800", imax.CurrentRawValue);
            // 3000 is refused and the raw value keeps the last accepted 1800.
            Assert.False(await config.WriteValueAsync(imax, "3000"));
            Assert.Equal("1800", imax.CurrentRawValue);

            WFGATTCharacteristic rampUp = config.GetRampGeneratorCharacteristics().First(c => c.PropertyName == "RampUp");
            // The number is formatted with the current culture and read back as "2.5" with the
            // seconds unit.
            Assert.True(await config.WriteValueAsync(rampUp, 2.5m.ToString()));
            Assert.Equal("2.5 " + LocalizedString.GetString("UnitSeconds"), rampUp.CurrentValue);

            WFGATTCharacteristic dither = config.GetOutputCharacteristics().First(c => c.PropertyName == "DitherEnable");
            // The first possible value switches dither off, which locks Amplitude.
            Assert.True(await config.WriteValueAsync(dither, dither.PossibleValues[0]));
            Assert.Equal(LocalizedString.GetString("Off"), config.DitherEnable);
            Assert.True(config.GetOutputCharacteristics().First(c => c.PropertyName == "Amplitude").IsLocked);
        }

        [Fact]
        public async Task PasswordProtectsTheDeviceUntilLogin()
        {
            Add("WAG_PD3_SN1005");
            IWFDeviceConfig config = await OpenAsync("WAG_PD3_SN1005");
            // Setting a password logs this session in: state "2".
            Assert.True(await config.SetPasswordAsync("secret1"));
            Assert.Equal("2", config.GetPropertyValue("PasswordState"));

            BTLEDeviceService.ClearDevice();
            config = await OpenAsync("WAG_PD3_SN1005");
            // A new connection to a protected device starts at "1", where writes fail.
            Assert.Equal("1", config.GetPropertyValue("PasswordState"));
            Assert.False(await config.WriteValueAsync(config.GetGATTDefinition(Imax), "1000"));
            // With true, the call logs in rather than sets a password; a wrong one is refused and
            // the state stays "1".
            Assert.False(await config.SetPasswordAsync("other", true));
            Assert.Equal("1", config.GetPropertyValue("PasswordState"));

            Assert.True(await config.SetPasswordAsync("secret1", true));
            Assert.Equal("2", config.GetPropertyValue("PasswordState"));
            Assert.True(await config.WriteValueAsync(config.GetGATTDefinition(Imax), "1000"));

            // A null password removes protection: state "0".
            Assert.True(await config.SetPasswordAsync(null));
            Assert.Equal("0", config.GetPropertyValue("PasswordState"));
        }

        [Fact]
        public async Task RenamedDeviceAdvertisesItsNewName()
        {
            Add("WAG_PD3_SN1006");
            IWFDeviceConfig config = await OpenAsync("WAG_PD3_SN1006");
            string updated = null;
            // Both callbacks write into `updated`, so a failure's message would make the final
            // assertion fail instead of being lost.
            using (BTLEDeviceService.MonitorDeviceNameChange(name => updated = name, ex => updated = ex.Message))
            {
                // 18 characters after the prefix are one more than the 17 bytes a name may have,
                // so the device refuses it.
                Assert.False(await config.SetDeviceNameAsync("WAG_PD3_" + new string('x', 18)));
                Assert.True(await config.SetDeviceNameAsync("WAG_PD3_Press7"));
            }
            Assert.Equal("WAG_PD3_Press7", updated);

            BTLEDeviceService.ClearDevice();
            // A new scan finds the device under its new advertised name.
            Assert.Equal("PD3 | Press7", (await ScanAsync("WAG_PD3_Press7")).Device.DisplayName);
        }

        [Fact]
        public async Task AdvertisingIntervalIsWrittenAndReadBack()
        {
            Add("WAG_PD3_SN1007");
            IWFDeviceConfig config = await OpenAsync("WAG_PD3_SN1007");
            // The watcher is attached before the write so the change notification can't be missed.
            Task<string> system = ChangeOf(config, "System");
            Assert.True(await config.SetAdvertisingIntervalAsync(600));
            Assert.Equal("600", await system);

            BTLEDeviceService.ClearDevice();
            config = await OpenAsync("WAG_PD3_SN1007");
            // After reconnecting, the interval is read again from the device into the "System"
            // property.
            await config.GetAdvertisingIntervalAsync();
            Assert.Equal(600, short.Parse(config.GetPropertyValue("System")));
        }

        [Fact]
        public async Task SavedConfigurationIsRestoredAfterFactoryReset()
        {
            Add("WAG_PD3_SN1008");
            IWFDeviceConfig config = await OpenAsync("WAG_PD3_SN1008");
            WFGATTCharacteristic imax = config.GetGATTDefinition(Imax);
            Assert.True(await config.WriteValueAsync(imax, "2000"));
            // Writing "2" to the first output characteristic changes the solenoid type, which the
            // restore later brings back.
            Assert.True(await config.WriteValueAsync(config.GetOutputCharacteristics()[0], "2"));

            Assert.True(await config.GetCurrentConfigValuesAsync());
            // Type and variant are passed the way the save screen writes them: lowercase type, "I"
            // for bus and "A" otherwise; firmware and software versions come from the device.
            string json = config.SaveDeviceConfig("press", config.Device.DeviceType.ToLower(), config.IsBus ? "I" : "A", "1.0");
            DeviceConfig saved = JsonConvert.DeserializeObject<DeviceConfig>(json);
            Assert.Equal(("pd3", "A", "1.3.0", "1.4.0"), (saved.DeviceType, saved.DeviceVariant, saved.FirmwareVersion, saved.SoftwareVersion));
            List<WFGATTSavedConfig> values = JsonConvert.DeserializeObject<List<WFGATTSavedConfig>>(saved.Config);
            Assert.Equal(20, values.Count);

            // The reset returns Imax to 1500 and the solenoid type to proportional.
            Assert.True(await config.RestoreFactorySettingsAsync());
            Assert.Equal("1500", imax.CurrentRawValue);
            Assert.Equal(LocalizedString.GetString("ProportionalSolenoid"), config.SolenoidType);

            Assert.True(await config.RestoreDeviceConfigAsync(values));
            Assert.Equal("2000", imax.CurrentRawValue);
            Assert.Equal(LocalizedString.GetString("SwitchingSolenoid"), config.SolenoidType);
        }

        [Fact]
        public async Task FirmwareUpdateUploadsApploaderThenApplication()
        {
            Add("WAG_PD3_SN1009", "firmware=1.2.0");
            IWFDeviceConfig config = await ConnectAsync(await ScanAsync("WAG_PD3_SN1009"));
            // The device's 1.2.0 is below the firmware the app requires.
            Assert.True(UpdateService.CompareVersions(await config.GetFirmwareVersionAsync(), config.AppRequiredFirmwareVersion, 4) < 0);

            byte[] apploader = Image("apploader VERSION=1.3.0", 1000);
            byte[] application = Image("application VERSION=1.3.0", 3001);
            // Preparing the update leaves the device advertising as "OTA_PD3_1.2.0" with the UUID
            // stored in WFApplicationState.
            Assert.True(await BTLEDeviceService.InitDeviceUpdateAsync(apploader, application, false));
            BTLEDeviceService.ClearDevice();

            // as WFScanFragment finds the device in OTA mode: apploader first, then (ApploaderFile cleared) the application
            for (int pass = 0; pass < 2; pass++)
            {
                config = await ConnectAsync(await ScanAsync("OTA_PD3_1.2.0"));
                Assert.Equal(WFApplicationState.OTADeviceUuid, config.Device.Uuid);
                int mtu = await BTLEDeviceService.InitMTUAsync();
                // Chunks are at most 488 bytes and otherwise the MTU minus the 3-byte ATT header
                // of a write, e.g. an MTU of 247 gives 244.
                Assert.True(BTLEDeviceService.InitChunks(mtu >= 488 ? 488 : mtu - 3));
                Progress progress = new Progress();
                Assert.True(await BTLEDeviceService.OTABeginAsync());
                Assert.True(await BTLEDeviceService.OTAUploadAsync(progress));
                Assert.True(await BTLEDeviceService.OTAEndAsync());
                // The reported progress must never be -1.
                Assert.DoesNotContain(-1f, progress.Values);
                BTLEDeviceService.ClearDevice();
                WFApplicationState.ApploaderFile = null;
            }

            config = await ConnectAsync(await ScanAsync("WAG_PD3_SN1009"));
            // After both uploads the device advertises under its old name again and reports 1.3.0.
            Assert.Equal(new Version(1, 3, 0), await config.GetFirmwareVersionAsync());
        }

        [Theory]
        [InlineData("VERSION=1.5.0", 0, true, "1.5.0")]
        [InlineData("no version", -1, false, "1.4.0")]
        public async Task McuUpdateInstallsTheSoftwareOfTheFile(string text, int result, bool ok, string version)
        {
            Add("WAG_PD3_SN1010", "software=none", "lastsoftware=1.4.0");
            await ConnectAsync(await ScanAsync("WAG_PD3_SN1010"));

            // packets [length high, length low, data]: the second one carries the version
            List<byte> file = new List<byte>();
            foreach (byte[] data in new[] { new byte[200], Encoding.ASCII.GetBytes("GESO " + text), new byte[300] })
            {
                file.Add((byte)(data.Length >> 8));
                file.Add((byte)data.Length);
                file.AddRange(data);
            }
            UpdateService updateService = new UpdateService();
            updateService.CreateRootFolder();
            // The root folder is created first so the file can be written where MCUUpdate reads
            // it.
            Assert.True(updateService.WriteFile("1_5_0_GESO_A.bin", file.ToArray()));

            // 0 means the file's version was installed; without a version text the update returns
            // -1 and the device keeps no software, still reporting its last version 1.4.0.
            Assert.Equal(result, await BTLEDeviceService.MCUUpdate("1_5_0_GESO_A.bin", new Progress()));
            BTLEDeviceService.ClearDevice();

            IWFDeviceConfig config = await ConnectAsync(await ScanAsync("WAG_PD3_SN1010"));
            Assert.Equal((ok, new Version(version)), await config.CheckIfSoftwareOKAsync());
        }

        private void Add(string name, params string[] settings)
        {
            BleSimulation.Add(name, settings);
            added.Add(name);
        }

        // WFScanFragment: the scan view model lists the device
        private static async Task<IWFDeviceConfig> ScanAsync(string name)
        {
            TaskCompletionSource<IWFDeviceConfig> found = new TaskCompletionSource<IWFDeviceConfig>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (WFScanViewModel viewModel = new WFScanViewModel())
            {
                viewModel.PropertyChanged += (sender, e) =>
                {
                    IWFDeviceConfig last = viewModel.DeviceList.LastOrDefault();
                    if (e.PropertyName == "DeviceList" && last != null && last.Device.Name == name)
                    {
                        found.TrySetResult(last);
                    }
                };
                viewModel.SubscribeToAdapterStatusChanges();
                viewModel.SubscribeToScanResults();
                // WaitAsync throws a TimeoutException if the device isn't listed within 5 seconds.
                return await found.Task.WaitAsync(TimeSpan.FromSeconds(5));
            }
        }

        // WFScanFragment.Navigate: the tapped device becomes the current one and is connected
        private static async Task<IWFDeviceConfig> ConnectAsync(IWFDeviceConfig config)
        {
            BTLEDeviceService.CurrentDevice = config.Device;
            BTLEDeviceService.CurrentDeviceConfig = config;
            TaskCompletionSource<IDevice> connected = new TaskCompletionSource<IDevice>(TaskCreationOptions.RunContinuationsAsynchronously);
            BTLEDeviceService.ConnectToDevice(device => connected.TrySetResult(device), ex => connected.TrySetException(ex));
            await connected.Task.WaitAsync(TimeSpan.FromSeconds(5));
            return config;
        }

        // the rest of WFScanFragment's connection sequence before the device tabs open
        private static async Task<IWFDeviceConfig> OpenAsync(string name)
        {
            // Each startup step must succeed, and any device opened this way must have software
            // that checks out OK.
            IWFDeviceConfig config = await ConnectAsync(await ScanAsync(name));
            Assert.NotNull(await config.GetFirmwareVersionAsync());
            Assert.True((await config.CheckIfSoftwareOKAsync()).Item1);
            Assert.True(await config.GetStartupValuesAsync());
            Assert.True(await config.InitDashboardAsync());
            Assert.True(await config.StartNotifications());
            return config;
        }

        private static Task<string> ChangeOf(IWFDeviceConfig config, string propertyName)
        {
            // The handler is never detached; TrySetResult ignores later changes, so the task holds
            // the value read at the first change of the property, or times out after 5 seconds.
            TaskCompletionSource<string> changed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            config.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == propertyName)
                {
                    changed.TrySetResult(config.GetPropertyValue(propertyName));
                }
            };
            return changed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }

        // a .gbl image: arbitrary bytes with the version text in the middle
        private static byte[] Image(string text, int length)
        {
            byte[] image = new byte[length];
            new Random(length).NextBytes(image);
            Encoding.ASCII.GetBytes(text).CopyTo(image, length / 2);
            return image;
        }

        /// <summary>
        /// Records every reported value so a test can check that none signals failure.
        /// </summary>
        private class Progress : IReportProgress
        {
            public List<float> Values { get; } = new List<float>();

            public void ReportProgress(float progress)
            {
                Values.Add(progress);
            }
        }
    }
}
