/*
 * Drives the phone app's Settings tab end to end by sending text commands to PhoneHost, with each
 * PD3 created in BleSimulation under its own serial so tests don't share a device. Every test
 * first calls OpenSettings, which starts the host, adds the device, connects, disables it and
 * opens Settings; assertions then search the returned screen text for localized strings. Some
 * tests also check the result outside the screen: BTLEDeviceService.CurrentDeviceConfig, the
 * SimulatedPD3's name, or files under HOME and MyDocuments. Devices are recorded in `added` so
 * Dispose can remove them, and Dispose also lets the scan list restart before the next test's
 * Start.
 */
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
using static Bririfen.Tests.DeviceJobsTests;

namespace Bririfen.Tests
{
    // Jobs 10-14 and 17: the Settings tab of a connected PD3 on the phone host, as the user does them.
    [Collection("App")]
    public class DeviceSettingsJobsTests : IDisposable
    {
        /// <summary>
        /// UUID of the characteristic that ConfigFile's comment calls the solenoid's Imax; a fresh
        /// device reports raw value "1500" for it, which the save and factory-reset tests rely on.
        /// </summary>
        private const string Imax = "4e0a6c74-c9ad-4a7e-9038-d2c798e9b587";

        /// <summary>
        /// Config files are written and picked directly in this folder; if HOME is unset this is
        /// null, and every Path.Combine with it throws.
        /// </summary>
        private static readonly string Home = Environment.GetEnvironmentVariable("HOME");

        /// <summary>
        /// Names of the simulated devices this test instance added, so Dispose removes only those.
        /// </summary>
        private readonly List<string> added = new List<string>();

        public void Dispose()
        {
            // Removing the device drops its connection, which is why the host then falls back to
            // the scan list.
            added.ForEach(name => BleSimulation.Remove(name));
            // the lost connection returns to the scan list, whose scan starts 50 ms later: let it, before the next Start closes it
            PhoneHost.Run("screen");
        }

        [Fact]
        public void ChangePasswordRefusesBadOnesProtectsTheDeviceAndAsksForLogin()
        {
            // Turning the switch on opens the password dialog; each refused password shows the
            // requirements toast and turns the switch back off, so it is turned on again before
            // the next try.
            OpenSettings("SN8010");
            Do("tap " + Text("SettingChangePassword"));
            string screen = Do("check wfchangepasswordactivity_password_switch on");
            Assert.Contains("-- dialog: " + Text("PasswordChange"), screen);
            foreach (string bad in new[] { "abc", "abc def" })
            {
                Do("dialog-type " + bad);
                screen = Do("dialog " + Text("Apply"));
                Assert.Contains("-- toast: \"" + Text("PasswordRequirementsNotOK"), screen);
                Assert.Contains("switch \"" + Text("PasswordProtectionSwitch") + "\" off", screen);
                Do("check wfchangepasswordactivity_password_switch on");
            }
            Do("dialog-type secret1");
            Assert.Contains(Text("SavePasswordOK"), Do("dialog " + Text("Apply")));
            // With a password already set, this button replaces it, so secret2 becomes the valid
            // password and secret1 must fail after the reconnect.
            Do("tap wfchangepasswordactivity_changePasswordButton");
            Do("dialog-type secret2");
            Assert.Contains(Text("SavePasswordOK"), Do("dialog " + Text("Apply")));

            // A new connection isn't logged in, so the password setting first asks for access.
            Reconnect("SN8010");
            Assert.Contains("-- dialog: " + Text("AccessProtection"), Do("tap " + Text("SettingChangePassword")));
            Do("dialog-type secret1");
            Assert.Contains(Text("LoginFailed"), Do("dialog " + Text("Apply")));
            Do("tap " + Text("SettingChangePassword"));
            Do("dialog-type secret2");
            Assert.Contains(Text("AccessGranted"), Do("dialog " + Text("Apply")));
            Do("tap " + Text("SettingChangePassword"));
            // Switching protection off while logged in removes it on the device, and PasswordState
            // reads "0", the same value an unprotected device reports in DeviceTests.
            Assert.Contains(Text("AccessProtectionRemoved"), Do("check wfchangepasswordactivity_password_switch off"));
            Assert.Equal("0", BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue("PasswordState"));
        }

        [Fact]
        public void ChangeDeviceNameCutsItTo17BytesAndTheDeviceAdvertisesIt()
        {
            SimulatedPD3 device = OpenSettings("SN8011");
            // The save button stays disabled until a name is typed; Run is used so that a refused
            // tap, answered with a line starting "! ", can be asserted.
            Assert.Contains("[saveButton] button \"" + Text("SaveDeviceName") + "\" (disabled)", Do("tap " + Text("ChangeDeviceName")));
            Assert.StartsWith("! ", PhoneHost.Run("tap saveButton"));

            // The name is cut to 17 UTF-8 bytes: "Presse-" (7) + "Ö" (2) + "l-" (2) + "Stra" (4) +
            // "ß" (2) = 17, so the following "e" no longer fits and the toast shows.
            string screen = Do("type newDeviceNameEdit Presse-Öl-Straße-7");
            Assert.Contains("-- toast: \"" + Text("DeviceNameMaxLength"), screen);
            Assert.Contains("edit \"Presse-Öl-Straß\"", screen);
            screen = Do("tap saveButton");
            Assert.Contains(Text("SaveDeviceNameOK"), screen);
            Assert.Contains("[deviceName] \"PD3 | Presse-Öl-Straß\"", screen);

            // The device takes the name with the "WAG_PD3_" prefix, while the app shows it as "PD3
            // | " plus the part after the prefix.
            Assert.Equal("WAG_PD3_Presse-Öl-Straß", device.Name);
            // Two backs return to the scan list, which must pick up the renamed advertisement.
            Do("back");
            Do("back");
            Do("wait-for \"PD3 | Presse-Öl-Straß\" 5");
        }

        [Fact]
        public void SaveConfigurationWritesTheValuesToTheChosenFileAndSharesIt()
        {
            string path = Path.Combine(Home, "press8012.txt");
            // "variant=iolink" makes the saved file record the variant as "I".
            OpenSettings("SN8012", "variant=iolink");
            GrantStorage(Do("tap " + Text("SettingSaveDeviceConfig")));
            Assert.Contains(Text("SaveDeviceConfigValuesRead"), Do("tap read_button"));
            Do("type config_name_edit press8012");
            // Saving asks the host for a target file named after the typed name plus ".txt";
            // picking the path then writes it.
            Assert.Contains("save press8012.txt", Do("tap save_button"));
            Assert.Contains(Text("SaveDeviceConfigOK"), Do("pick " + path));

            // The file holds Base64 of a JSON DeviceConfig, whose Config field is itself a JSON
            // list of WFGATTSavedConfig entries.
            DeviceConfig saved = JsonConvert.DeserializeObject<DeviceConfig>(StringConverter.Base64DecodeFromByteArray(File.ReadAllBytes(path)));
            Assert.Equal(("press8012", "pd3", "I"), (saved.ConfigName, saved.DeviceType, saved.DeviceVariant));
            List<WFGATTSavedConfig> values = JsonConvert.DeserializeObject<List<WFGATTSavedConfig>>(saved.Config);
            Assert.Equal("6", values.Single(v => v.Uuid == "378f36ad-dd6a-4323-b3dc-88391cff27ff").CurrentRawValue);
            // Imax is still at the fresh device's 1500, since nothing was written before saving.
            Assert.Equal("1500", values.Single(v => v.Uuid == Imax).CurrentRawValue);

            string shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "press8012.txt");
            // Sharing puts a copy of the same bytes in MyDocuments under the same name.
            Assert.Contains("share sheet: " + shared, Do("tap share_button"));
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(shared));
        }

        [Fact]
        public void RestoreConfigurationRefusesOtherDevicesAndWritesAGoodFile()
        {
            OpenSettings("SN8013");
            GrantStorage(Do("tap " + Text("SettingRestoreDeviceConfig")));
            // The device is the default analog PD3 (variant "A"), so a pd2 file fails the type
            // check and a pd3 "I" file fails the variant check.
            foreach ((string type, string variant, string toast) in new[] { ("pd2", "A", "RestoreDeviceConfigInvalidDeviceType"), ("pd3", "I", "RestoreDeviceConfigInvalidDeviceVariant") })
            {
                Do("tap step_initial_button1");
                Assert.Contains(Text("RestoreDeviceConfigSelectedFile") + ": " + type + variant + ".txt", Do("pick " + ConfigFile(type, variant, "2000")));
                string refused = Do("tap step1_button1");
                Assert.Contains("-- toast: \"" + Text(toast), refused);
                Assert.Contains(Text("RestoreDeviceConfigNOK"), refused);
                // After a refusal the restore screen is left and reopened so the next file starts
                // from the first step.
                Do("back");
                Do("tap " + Text("SettingRestoreDeviceConfig"));
            }
            Do("tap step_initial_button1");
            Do("pick " + ConfigFile("pd3", "A", "2000"));
            Assert.Contains(Text("RestoreDeviceConfigOK"), Do("tap step1_button1"));

            Do("back");
            Do("menu " + Text("NavParameter"));
            Do("tap buttonOutput");
            // The restored 2000 is checked on the current config only after the output page has
            // been opened.
            Assert.Equal("2000", BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition(Imax).CurrentRawValue);
        }

        [Fact]
        public void SetSwitchShowsAndSavesTheDevicesAdvertisingInterval()
        {
            OpenSettings("SN8014");
            // A fresh device shows option 0, switched off.
            Assert.Contains("(o) 0:" + Text("SwitchIsOff"), Do("tap " + Text("SettingSetSwitch")));
            Do("select spinner 11");
            Assert.Contains(Text("SettingsSavedOK"), Do("tap btn_save"));

            Reconnect("SN8014");
            Assert.Contains("(o) 11:10 " + Text("Minutes"), Do("tap " + Text("SettingSetSwitch")));
            // Option 11 is labelled 10 minutes and is stored as "600", i.e. 10 × 60, the same
            // value DeviceTests writes with SetAdvertisingIntervalAsync.
            Assert.Equal("600", BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue("System"));
        }

        [Fact]
        public async Task FactorySettingsBringBackTheDevicesDefaults()
        {
            OpenSettings("SN8017");
            // Imax is changed through the config, not the UI, so the reset has a non-default value
            // to undo.
            Assert.True(await BTLEDeviceService.CurrentDeviceConfig.WriteValueAsync(BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition(Imax), "2000"));
            Do("tap " + Text("FactorySettings"));
            Assert.Contains(Text("FactorySettingsInfo"), Do("tap factorysettingbutton"));
            Do("dialog " + Text("OK"));

            // OpenSettings disabled the device; after the reset it reports Active again, with Imax
            // back at 1500 and the enable setting On.
            Assert.Contains("[device_status] \"" + Text("DeviceStateActive") + "\"", Do("back"));
            Assert.Equal("1500", BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition(Imax).CurrentRawValue);
            Assert.Contains("[deviceEnabled] \"" + Text("DeviceEnabledConditionOn") + "\"", Do("menu " + Text("NavParameter")));
        }

        [Fact]
        public void SoftwareUpdateInstallsTheNewestAndAsksForTheAccessCodeOfOneThatNeedsIt()
        {
            OpenSettings("SN8015", "software=1.3.0");
            Do("tap " + Text("SettingSoftwareUpdate"));
            // The device reports software 1.3.0, so 1.4.0 is offered without any access code.
            Assert.Contains("\"" + Text("UpdatesFound") + " (" + Text("Version") + " 1.4.0)\"", Do("wait-for " + Text("InstallUpdate") + " 5"));
            Assert.Contains("[wfsoftwareupdateactivity_noktext] \"" + Text("UpdateError") + "\"", InstallWithTheDownloadUnwritable("1_4_0_GESO_A.bin"));
            // The second try can write the file; the install ends with the connection lost, after
            // which connecting again shows 1.4.0.
            Assert.Contains(Text("DeviceConnectionLost"), Do("tap " + Text("InstallUpdate")));
            Assert.Equal("1.4.0", Value(Connect("SN8015"), Text("CharSoftware")));

            // 1.5.0 needs an access code: a wrong one finds nothing, the right one offers the update
            foreach (string code in new[] { "PD3-1234", "PD3-1500" })
            {
                Do("menu " + Text("NavSettings"));
                Do("tap " + Text("SettingSoftwareUpdate"));
                Assert.Contains(Text("NoUpdatesFound"), Do("wait-for " + Text("AccessCodeValidate") + " 5"));
                Do("type wfsoftwareupdateactivity_accesscodeedit " + code);
                Do("tap " + Text("AccessCodeValidate"));
                // For the wrong code the results still say no updates; for the right one the 1.5.0
                // offer replaces that text, and in both cases the code field is gone.
                string screen = Do("wait 1.5");
                Assert.DoesNotContain(Text("AccessCodeValidate"), screen);
                Assert.Equal(code == "PD3-1500", screen.Contains(" (" + Text("Version") + " 1.5.0)\""));
                Assert.NotEqual(code == "PD3-1500", screen.Contains(Text("NoUpdatesFound")));
                // A wrong code leaves with back; the right one installs, which drops the
                // connection until the Connect below.
                Do(code == "PD3-1500" ? "tap " + Text("InstallUpdate") : "back");
            }
            Assert.Equal("1.5.0", Value(Connect("SN8015"), Text("CharSoftware")));

            Do("menu " + Text("NavSettings"));
            Do("tap " + Text("SettingSoftwareUpdate"));
            // At 1.5.0 nothing is offered and no access code field is shown.
            Assert.DoesNotContain(Text("AccessCodeValidate"), Do("wait-for " + Text("NoUpdatesFound") + " 5"));
        }

        [Fact]
        public void FirmwareUpdatePutsTheDeviceInOTAModeAndUploadsTheNewFirmware()
        {
            OpenSettings("SN8016");
            Do("tap " + Text("SettingFirmwareUpdate"));
            Assert.Contains("\"" + Text("UpdatesFound") + " (" + Text("Version") + " 1.3.1)\"", Do("wait-for " + Text("InstallUpdate") + " 5"));
            Assert.Contains("[nokText] \"" + Text("UpdateError") + "\"", InstallWithTheDownloadUnwritable("1_3_1_application.gbl"));
            // Before the upload the screen shows the device's current firmware, 1.3.0.
            Assert.Contains("\"Update ! PD3 | 1.3.0\"", Do("tap " + Text("InstallUpdate")));
            // the apploader's upload with its progress, the reconnect to the device in OTA mode, the application's upload, then OK
            foreach (string shown in new[] { "80.0 %", Text("InstallingUpdates") + "\" 1%", "80.0 %", "✓ OK" })
            {
                Do("wait-for " + shown + " 15");
            }
            // After OK the device needs a short pause before it can be connected again and report
            // 1.3.1.
            Do("wait 2.5");
            Assert.Equal("1.3.1", Value(Connect("SN8016"), Text("CharFirmware")));

            Do("menu " + Text("NavSettings"));
            Do("tap " + Text("SettingFirmwareUpdate"));
            Do("wait-for " + Text("NoUpdatesFound") + " 5");
        }

        // a PD3 is switched on, the user connects to it, disables it (settings can be changed only then) and opens the Settings tab
        private SimulatedPD3 OpenSettings(string serial, params string[] settings)
        {
            PhoneHost.Start(Home);
            if (PhoneHost.Screen.Contains("-- dialog: " + Text("AboutPrivacy")))
            {
                Do("dialog " + Text("AboutPrivacyButtonPos"));
            }
            SimulatedPD3 device = BleSimulation.Add("WAG_PD3_" + serial, settings);
            added.Add("WAG_PD3_" + serial);
            if (Do("menu " + Text("NavDeviceConfig")).Contains(Text("AndroidRightsExplanation")))
            {
                Do("dialog " + Text("OK"));
                Do("allow");
            }
            Connect(serial);
            Do("menu " + Text("NavParameter"));
            Do("tap deviceEnabledContainer");
            Do("dialog " + Text("DeviceEnabledConditionOff"));
            Assert.Contains("[device_status] \"" + Text("DeviceStateDisabled") + "\"", Do("menu " + Text("NavSettings")));
            return device;
        }

        // back to the scan list (disconnects) and connect again
        private static void Reconnect(string serial)
        {
            Do("back");
            Do("back");
            Connect(serial);
            Do("menu " + Text("NavSettings"));
        }

        // the update's file can't be stored (a folder stands in its place): the error shows and the button stays for another try
        private static string InstallWithTheDownloadUnwritable(string fileName)
        {
            string blocked = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "updates", fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(blocked));
            File.Delete(blocked);
            Directory.CreateDirectory(blocked);
            string screen = Do("tap " + Text("InstallUpdate"));
            Directory.Delete(blocked);
            Assert.Contains("-- toast: \"" + Text("UpdateError"), screen);
            Assert.Contains("button \"" + Text("InstallUpdate") + "\"", screen);
            return screen;
        }

        /// <summary>
        /// The storage rights explanation appears only while that permission isn't granted; then it
        /// is confirmed and allowed.
        /// </summary>
        private static void GrantStorage(string screen)
        {
            if (screen.Contains(Text("AndroidRightsExplanationStorage")))
            {
                Do("dialog " + Text("OK"));
                Do("allow");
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

    }
}
