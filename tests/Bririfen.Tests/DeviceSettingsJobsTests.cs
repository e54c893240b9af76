using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bririfen.SharedLib.Entities;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using Newtonsoft.Json;
using Phone;
using Plugin.BluetoothLE;
using Xunit;

namespace Bririfen.Tests
{
    // Jobs 10-14 and 17: the Settings tab of a connected PD3 on the phone host, as the user does them.
    [Collection("App")]
    public class DeviceSettingsJobsTests : IDisposable
    {
        private const string Imax = "4e0a6c74-c9ad-4a7e-9038-d2c798e9b587";

        private static readonly string Home = Environment.GetEnvironmentVariable("HOME");

        private readonly List<string> added = new List<string>();

        public void Dispose()
        {
            added.ForEach(name => BleSimulation.Remove(name));
            // the lost connection returns to the scan list, whose scan starts 50 ms later: let it, before the next Start closes it
            PhoneHost.Run("screen");
        }

        [Fact]
        public void ChangePasswordRefusesBadOnesProtectsTheDeviceAndAsksForLogin()
        {
            OpenSettings("SN8010");
            Run("tap " + S("SettingChangePassword"));
            string screen = Run("check wfchangepasswordactivity_password_switch on");
            Assert.Contains("-- dialog: " + S("PasswordChange"), screen);
            foreach (string bad in new[] { "abc", "abc def" })
            {
                Run("dialog-type " + bad);
                screen = Run("dialog " + S("Apply"));
                Assert.Contains("-- toast: \"" + S("PasswordRequirementsNotOK"), screen);
                Assert.Contains("switch \"" + S("PasswordProtectionSwitch") + "\" off", screen);
                Run("check wfchangepasswordactivity_password_switch on");
            }
            Run("dialog-type secret1");
            Assert.Contains(S("SavePasswordOK"), Run("dialog " + S("Apply")));
            Run("tap wfchangepasswordactivity_changePasswordButton");
            Run("dialog-type secret2");
            Assert.Contains(S("SavePasswordOK"), Run("dialog " + S("Apply")));

            Reconnect("SN8010");
            Assert.Contains("-- dialog: " + S("AccessProtection"), Run("tap " + S("SettingChangePassword")));
            Run("dialog-type secret1");
            Assert.Contains(S("LoginFailed"), Run("dialog " + S("Apply")));
            Run("tap " + S("SettingChangePassword"));
            Run("dialog-type secret2");
            Assert.Contains(S("AccessGranted"), Run("dialog " + S("Apply")));
            Run("tap " + S("SettingChangePassword"));
            Assert.Contains(S("AccessProtectionRemoved"), Run("check wfchangepasswordactivity_password_switch off"));
            Assert.Equal("0", BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue("PasswordState"));
        }

        [Fact]
        public void ChangeDeviceNameCutsItTo17BytesAndTheDeviceAdvertisesIt()
        {
            SimulatedPD3 device = OpenSettings("SN8011");
            Assert.Contains("[saveButton] button \"" + S("SaveDeviceName") + "\" (disabled)", Run("tap " + S("ChangeDeviceName")));
            Assert.StartsWith("! ", PhoneHost.Run("tap saveButton"));

            string screen = Run("type newDeviceNameEdit Presse-Öl-Straße-7");
            Assert.Contains("-- toast: \"" + S("DeviceNameMaxLength"), screen);
            Assert.Contains("edit \"Presse-Öl-Straß\"", screen);
            screen = Run("tap saveButton");
            Assert.Contains(S("SaveDeviceNameOK"), screen);
            Assert.Contains("[deviceName] \"PD3 | Presse-Öl-Straß\"", screen);

            Assert.Equal("WAG_PD3_Presse-Öl-Straß", device.Name);
            Run("back");
            Run("back");
            Run("wait-for \"PD3 | Presse-Öl-Straß\" 5");
        }

        [Fact]
        public void SaveConfigurationWritesTheValuesToTheChosenFileAndSharesIt()
        {
            string path = Path.Combine(Home, "press8012.txt");
            OpenSettings("SN8012", "variant=iolink");
            GrantStorage(Run("tap " + S("SettingSaveDeviceConfig")));
            Assert.Contains(S("SaveDeviceConfigValuesRead"), Run("tap read_button"));
            Run("type config_name_edit press8012");
            Assert.Contains("save press8012.txt", Run("tap save_button"));
            Assert.Contains(S("SaveDeviceConfigOK"), Run("pick " + path));

            DeviceConfig saved = JsonConvert.DeserializeObject<DeviceConfig>(StringConverter.Base64DecodeFromByteArray(File.ReadAllBytes(path)));
            Assert.Equal(("press8012", "pd3", "I"), (saved.ConfigName, saved.DeviceType, saved.DeviceVariant));
            List<WFGATTSavedConfig> values = JsonConvert.DeserializeObject<List<WFGATTSavedConfig>>(saved.Config);
            Assert.Equal("6", values.Single(v => v.Uuid == "378f36ad-dd6a-4323-b3dc-88391cff27ff").CurrentRawValue);
            Assert.Equal("1500", values.Single(v => v.Uuid == Imax).CurrentRawValue);

            string shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "press8012.txt");
            Assert.Contains("share sheet: " + shared, Run("tap share_button"));
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(shared));
        }

        [Fact]
        public void RestoreConfigurationRefusesOtherDevicesAndWritesAGoodFile()
        {
            OpenSettings("SN8013");
            GrantStorage(Run("tap " + S("SettingRestoreDeviceConfig")));
            foreach ((string type, string variant, string toast) in new[] { ("pd2", "A", "RestoreDeviceConfigInvalidDeviceType"), ("pd3", "I", "RestoreDeviceConfigInvalidDeviceVariant") })
            {
                Run("tap step_initial_button1");
                Assert.Contains(S("RestoreDeviceConfigSelectedFile") + ": " + type + variant + ".txt", Run("pick " + ConfigFile(type, variant, "2000")));
                string refused = Run("tap step1_button1");
                Assert.Contains("-- toast: \"" + S(toast), refused);
                Assert.Contains(S("RestoreDeviceConfigNOK"), refused);
                Run("back");
                Run("tap " + S("SettingRestoreDeviceConfig"));
            }
            Run("tap step_initial_button1");
            Run("pick " + ConfigFile("pd3", "A", "2000"));
            Assert.Contains(S("RestoreDeviceConfigOK"), Run("tap step1_button1"));

            Run("back");
            Run("menu " + S("NavParameter"));
            Run("tap buttonOutput");
            Assert.Equal("2000", BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition(Imax).CurrentRawValue);
        }

        [Fact]
        public void SetSwitchShowsAndSavesTheDevicesAdvertisingInterval()
        {
            OpenSettings("SN8014");
            Assert.Contains("(o) 0:" + S("SwitchIsOff"), Run("tap " + S("SettingSetSwitch")));
            Run("select spinner 11");
            Assert.Contains(S("SettingsSavedOK"), Run("tap btn_save"));

            Reconnect("SN8014");
            Assert.Contains("(o) 11:10 " + S("Minutes"), Run("tap " + S("SettingSetSwitch")));
            Assert.Equal("600", BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue("System"));
        }

        [Fact]
        public async Task FactorySettingsBringBackTheDevicesDefaults()
        {
            OpenSettings("SN8017");
            Assert.True(await BTLEDeviceService.CurrentDeviceConfig.WriteValueAsync(BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition(Imax), "2000"));
            Run("tap " + S("FactorySettings"));
            Assert.Contains(S("FactorySettingsInfo"), Run("tap factorysettingbutton"));
            Run("dialog " + S("OK"));

            Assert.Contains("[device_status] \"" + S("DeviceStateActive") + "\"", Run("back"));
            Assert.Equal("1500", BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition(Imax).CurrentRawValue);
            Assert.Contains("[deviceEnabled] \"" + S("DeviceEnabledConditionOn") + "\"", Run("menu " + S("NavParameter")));
        }

        // a PD3 is switched on, the user connects to it, disables it (settings can be changed only then) and opens the Settings tab
        private SimulatedPD3 OpenSettings(string serial, params string[] settings)
        {
            PhoneHost.Start(Home);
            if (PhoneHost.Screen.Contains("-- dialog: " + S("AboutPrivacy")))
            {
                Run("dialog " + S("AboutPrivacyButtonPos"));
            }
            SimulatedPD3 device = BleSimulation.Add("WAG_PD3_" + serial, settings);
            added.Add("WAG_PD3_" + serial);
            if (Run("menu " + S("NavDeviceConfig")).Contains(S("AndroidRightsExplanation")))
            {
                Run("dialog " + S("OK"));
                Run("allow");
            }
            Connect(serial);
            Run("menu " + S("NavParameter"));
            Run("tap deviceEnabledContainer");
            Run("dialog " + S("DeviceEnabledConditionOff"));
            Assert.Contains("[device_status] \"" + S("DeviceStateDisabled") + "\"", Run("menu " + S("NavSettings")));
            return device;
        }

        // back to the scan list (disconnects) and connect again
        private static void Reconnect(string serial)
        {
            Run("back");
            Run("back");
            Connect(serial);
            Run("menu " + S("NavSettings"));
        }

        private static void Connect(string serial)
        {
            Run("wait-for " + serial + " 5");
            Run("tap " + serial);
            Run("wait-for WFTabActivity 10");
        }

        private static void GrantStorage(string screen)
        {
            if (screen.Contains(S("AndroidRightsExplanationStorage")))
            {
                Run("dialog " + S("OK"));
                Run("allow");
            }
        }

        // a saved configuration file as WFSaveConfigurationActivity writes it, with the solenoid's Imax only
        private static string ConfigFile(string type, string variant, string imax)
        {
            string path = Path.Combine(Home, type + variant + ".txt");
            string config = JsonConvert.SerializeObject(new List<WFGATTSavedConfig> { new WFGATTSavedConfig { Uuid = Imax, CurrentRawValue = imax } });
            File.WriteAllBytes(path, StringConverter.Base64EncodeAsByteArray(JsonConvert.SerializeObject(new DeviceConfig { DeviceType = type, DeviceVariant = variant, Config = config })));
            return path;
        }

        private static string Run(string command)
        {
            string screen = PhoneHost.Run(command);
            Assert.Null(PhoneHost.Crash);
            Assert.False(screen.StartsWith("! ", StringComparison.Ordinal), command + ": " + screen);
            return screen;
        }

        private static string S(string key)
        {
            return LocalizedString.GetString(key);
        }
    }
}
