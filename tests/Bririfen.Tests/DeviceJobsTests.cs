/*
 * Drives the app on the phone host inside a simulated Bluetooth world. Each test adds simulated
 * PD3 devices by name with key=value settings, opens the scan screen and steps through screens
 * with Do, which fails the test on a refused command or a crash. Screen text is read back with
 * Shown, Labels and Value, which parse the host's screen lines. Dispose removes the devices the
 * test added and starts the app again with WFApplicationState reset. A second class repeats the
 * firmware update with the server stopped, in a collection of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using Phone;
using Plugin.BluetoothLE;
using Xunit;

namespace Bririfen.Tests
{
    // Jobs 5-9 and 18 as the user does them on the phone host: scan, connect, dashboard, parameters, editing, leaving.
    [Collection("App")]
    public class DeviceJobsTests : IDisposable
    {
        /// <summary>
        /// View ids on the edit screen, addressed by the "type" and "select" commands.
        /// </summary>
        private const string ValueEdit = "wfEditValuesCharacteristicValuesEdit";
        private const string ValueSpinner = "wfEditValuesCharacteristicValuesSpinner";

        /// <summary>
        /// Names given to Add, so that Dispose can switch those devices off again.
        /// </summary>
        private readonly List<string> added = new List<string>();

        // the devices switched off; the app opened again as on a first start, so that no scan runs on into other tests
        public void Dispose()
        {
            // Remove's result is ignored, because a test may already have removed its device with
            // "ble remove".
            added.ForEach(name => BleSimulation.Remove(name));
            if (ActivityThread.AppAssembly != null)
            {
                // Every command waits for the app to go idle, so this lets pending work settle
                // before the state below is reset.
                PhoneHost.Run("screen");
                WFApplicationState.FirstViewIndex = 0;
                WFApplicationState.OTAUpdateInProgress = false;
                WFApplicationState.ApploaderFile = null;
                WFApplicationState.ApplicationFile = null;
                PhoneHost.Start(Environment.GetEnvironmentVariable("HOME"));
            }
        }

        [Fact]
        public void ScanListsTheDevicesNearbyAndStopsAndStartsAgain()
        {
            SimulatedPD3 first = Add("WAG_PD3_SN7101");
            SimulatedPD3 second = Add("WAG_PD3_Press7102");
            Add("OTA_PD3");
            OpenScan();

            // The trailing number of wait-for is its timeout in seconds: this waits up to 5 s for
            // "PD3 | SN7101" to show.
            string screen = Do("wait-for PD3 | SN7101 5");
            // The second device is waited for only if the first wait's screen does not already
            // list it.
            screen = screen.Contains("Press7102") ? screen : Do("wait-for PD3 | Press7102 5");
            // a name without type and serial after its prefix is listed as it is
            Assert.Contains("- \"OTA_PD3\" | \"", Do("wait-for OTA_PD3 5"));
            // The listed address is built from the device's UUID (see Address); "(tap)" marks an
            // item that can be tapped.
            Assert.Contains("- \"PD3 | SN7101\" | \"" + Address(first) + "\" (tap)", screen);
            Assert.Contains("- \"PD3 | Press7102\" | \"" + Address(second) + "\" (tap)", screen);
            Assert.Contains("button \"" + Text("StopScan") + "\"", screen);

            screen = Do("tap " + Text("StopScan"));
            Assert.Contains("button \"" + Text("StartScan") + "\"", screen);
            Assert.Contains("\"PD3 | SN7101\"", screen);
            Assert.Contains("button \"" + Text("StopScan") + "\"", Do("tap " + Text("StartScan")));

            // the location settings open from the menu; coming back starts the stopped scan
            Do("tap " + Text("StopScan"));
            // The menu entry first shows the location explanation dialog.
            Assert.Contains(Text("AndroidLocationServiceDisabled"), Do("menu " + Text("LocationSettings")));
            // OK hands off to the system's location settings screen.
            Assert.StartsWith("== other app: settings android.settings.LOCATION_SOURCE_SETTINGS", Do("dialog " + Text("OK")));
            Assert.Contains("button \"" + Text("StopScan") + "\"", Do("back"));

            // a scan stops by itself 10 s after it started, not after an earlier scan started
            Assert.Contains("button \"" + Text("StopScan") + "\"", Do("wait 8"));
        }

        [Fact]
        public void TappingADeviceConnectsAndOpensTheDashboard()
        {
            Add("WAG_PD3_SN7201");
            OpenScan();
            Do("wait-for PD3 | SN7201 5");

            string tapped = Do("tap PD3 | SN7201");
            string screen = Do("wait-for == WFTabActivity 10");
            // Progress texts may show on either the tap's screen or the waited one, so both are
            // searched together, in order.
            AssertInOrder(tapped + screen, Text("ConnectingToDevice"), Text("AuthenticatingWithDevice"), Text("ReadingValuesFromDevice"));
            Assert.StartsWith("== WFTabActivity", screen);
            // The "*" marks the tab that is selected.
            Assert.Contains("tabs: * " + Text("NavDashboard") + " | " + Text("NavParameter"), screen);
            // The scan name "WAG_PD3_SN7201" is shown as "PD3 | SN7201".
            Assert.Equal("PD3 | SN7201", Shown(screen, "dashboard_device_name"));
        }

        [Fact]
        public void TooOldFirmwareIsUpdatedFromTheServerBeforeTheDeviceConnects()
        {
            // The server offers 1.3.1; the app's own assets give 1.3.0 in the server-stopped test
            // below.
            Assert.Equal("1.3.1", UpdateFirmwareAndConnect(this, "WAG_PD3_SN7301"));
        }

        [Fact]
        public void MissingSoftwareIsInstalledFromTheServerBeforeTheDeviceConnects()
        {
            // A device with no software whose last software was 1.4.0.
            Add("WAG_PD3_SN7401", "software=none", "lastsoftware=1.4.0");
            OpenScan();
            Do("wait-for PD3 | SN7401 5");

            // The install ends on the connection error text, so a second connect below is needed
            // to read the installed version.
            string screens = Do("tap PD3 | SN7401") + Do("wait-for " + Text("DeviceConnectionError") + " 30");
            AssertInOrder(screens, Text("ConnectingToDevice"), Text("SearchForUpdates"), Text("InstallingUpdates"), "✓ OK");

            Assert.Equal("1.4.0", Value(Connect("SN7401"), Text("CharSoftware")));
        }

        [Theory]
        [InlineData("WAG_PD3_SN7402", null)]
        [InlineData("WAG_PD3_SN7403", "1.3.0")]
        public void DeviceWhoseSoftwareTheServerCannotRestoreIsNotConnected(string name, string lastSoftware)
        {
            // Without a last software the app does not search for updates at all; with 1.3.0 it
            // searches but installs nothing.
            Add(name, lastSoftware == null ? new[] { "software=none" } : new[] { "software=none", "lastsoftware=" + lastSoftware });
            OpenScan();
            // Substring(8) strips "WAG_PD3_", as "WAG_PD3_SN7402" gives "SN7402".
            Do("wait-for PD3 | " + name.Substring(8) + " 5");

            string tapped = Do("tap PD3 | " + name.Substring(8));
            string screen = Do("wait-for " + Text("DeviceConnectionError") + " 15");
            Assert.Equal(lastSoftware != null, (tapped + screen).Contains(Text("SearchForUpdates")));
            Assert.DoesNotContain(Text("InstallingUpdates"), tapped + screen);
            Assert.StartsWith("== WFDrawerActivity", screen);
            // After the error no device stays connected.
            Assert.Null(BTLEDeviceService.CurrentDevice);
        }

        [Fact]
        public void DeviceWithFirmwareNewerThanTheAppAsksForAnAppUpdate()
        {
            // Firmware 1.4.0 is newer than this app supports.
            Add("WAG_PD3_SN7404", "firmware=1.4.0");
            OpenScan();
            Do("wait-for PD3 | SN7404 5");
            Do("tap PD3 | SN7404");

            string screen = Do("wait-for " + Text("DeviceConnectionError") + " 10");
            Assert.StartsWith("== WFDrawerActivity", screen);
            Assert.Contains(Text("AppNotCompatibleWithDevice"), screen);
            // OK hands off to the store's page of the app.
            Assert.StartsWith("== other app: store market://details?id=", Do("dialog " + Text("OK")));
        }

        [Fact]
        public void DashboardShowsLiveValuesDeviceStateAndErrorState()
        {
            Add("WAG_PD3_SN7501");
            OpenScan();
            string screen = Connect("SN7501");
            // The dashboard lists its values in the order and with the names of the PD3 config's
            // dashboard characteristics.
            Assert.Equal(new WAG_PD3_DeviceConfig().GetDashBoardCharacteristics().Select(c => c.DisplayName), Labels(screen));
            Assert.Equal(Text("DeviceStateActive"), Shown(screen, "dashboard_device_status"));
            Assert.Equal(Text("DeviceErrorStateReady"), Shown(screen, "dashboard_status_status"));
            Assert.Equal("1.3.0", Value(screen, Text("CharFirmware")));

            // the device notifies its input signal, which swings
            string input = Value(screen, Text("CharAnalogInput"));
            // Polls up to 20 times, at least 0.3 s apart, until the shown input value changes.
            for (int i = 0; i < 20 && Value(screen, Text("CharAnalogInput")) == input; i++)
            {
                screen = Do("wait 0.3");
            }
            Assert.NotEqual(input, Value(screen, Text("CharAnalogInput")));

            // a current input with cable break detection and no current: the device reports the cable break
            SetEnableCondition("DeviceEnabledConditionOff");
            Do("tap " + Text("Input"));
            // Entry 1 of each choice list, applied on its edit screen.
            Choose(Text("CharInputScaling"), 1);
            Choose(Text("CharCablebreak"), 1);
            Do("back");
            screen = Do("menu " + Text("NavDashboard"));
            Assert.Equal(Text("DeviceStateDisabled"), Shown(screen, "dashboard_device_status"));
            // The error state shows the literal "Error", not a localized text.
            Assert.Equal("Error", Shown(screen, "dashboard_status_status"));
            Assert.Equal(Text("PD3DeviceError108"), Value(screen, Text("CharStatus")));
        }

        [Theory]
        [InlineData("analog", new[] { "DeviceEnabledConditionOff", "DeviceEnabledConditionOn", "DeviceEnabledConditionDigitalInput", "DeviceEnabledConditionDigitalInputInverted" }, "DeviceEnabledConditionDigitalInput")]
        [InlineData("iolink", new[] { "DeviceEnabledConditionOff", "DeviceEnabledConditionOn", "DeviceEnabledConditionBus" }, "DeviceEnabledConditionBus")]
        public void ParametersSetTheEnableConditionAndListInputFunctionsAndOutput(string variant, string[] choices, string choice)
        {
            string name = "WAG_PD3_" + variant;
            // The name "WAG_PD3_analog" is listed as "PD3 | analog".
            Add(name, "variant=" + variant);
            OpenScan();
            Connect(name.Substring(8));

            Do("menu " + Text("NavParameter"));
            // The dialog lists the variant's choices in this order as radio entries joined by " |
            // ".
            Assert.Contains(string.Join(" | ", choices.Select(c => "( ) " + Text(c))), Do("tap deviceEnabledContainer"));
            string screen = Do("dialog " + Text(choice));
            Assert.Equal(Text(choice), Shown(screen, "deviceEnabled"));
            // Once an enable condition is chosen, the device state shows Hold.
            Assert.Equal(Text("DeviceStateHold"), Shown(screen, "deviceStatus"));

            WAG_PD3_DeviceConfig config = new WAG_PD3_DeviceConfig();
            foreach ((string button, List<WFGATTCharacteristic> characteristics) in new[] { ("Input", config.GetInputCharacteristics()), ("Functions", config.GetRampGeneratorCharacteristics()), ("Output", config.GetOutputCharacteristics()) })
            {
                screen = Do("tap " + Text(button));
                // Each button opens a list titled with its text in upper case, whose labels match
                // the config's characteristics for that group.
                Assert.StartsWith("== WFGATTCharacteristicActivity: " + Text(button).ToUpperInvariant(), screen);
                Assert.Equal(characteristics.Select(c => c.DisplayName), Labels(screen));
                Do("back");
            }
        }

        [Fact]
        public void EditingWritesTheNewValueAndShowsItReadBack()
        {
            Add("WAG_PD3_SN7701");
            OpenScan();
            Connect("SN7701");
            Do("menu " + Text("NavParameter"));
            Do("tap " + Text("Output"));

            // while the device is active nothing is edited
            string screen = Do("tap " + Text("CharSolenoidImax"));
            Assert.StartsWith("== WFGATTCharacteristicActivity", screen);
            Assert.Contains("-- toast: \"" + Text("EditingInfo") + "\"", screen);

            // The enable condition is switched off from this list screen before any value can be
            // edited.
            Do("tap device_enabled_container");
            Do("dialog " + Text("DeviceEnabledConditionOff"));
            screen = Do("tap " + Text("CharSolenoidImax"));
            // The edit screen shows the device's current value, 1500 mA.
            Assert.Equal(Text("CurrentDeviceValue") + " 1500 mA", Shown(screen, "wfEditValuesCharacteristicValueTextView"));
            Do("type " + ValueEdit + " 1800");
            // Applying returns to the list, which shows the value read back from the device.
            Assert.Equal("1800 mA", Value(Do("tap " + Text("ApplyValue")), Text("CharSolenoidImax")));

            screen = Do("tap " + Text("CharSolenoidType"));
            // The spinner shows each entry's index, with (o) marking the current one.
            Assert.Contains("spinner (o) 0:" + Text("ProportionalSolenoid") + " | ( ) 1:" + Text("SwitchingSolenoid"), screen);
            // Label null: the solenoid type's edit screen is open already.
            Assert.Equal(Text("SwitchingSolenoid"), Value(Choose(null, 1), Text("CharSolenoidType")));
        }

        [Fact]
        public void EditingRefusesValuesOutOfRangeInvalidOrAgainstTheirPartner()
        {
            Add("WAG_PD3_SN7801");
            OpenScan();
            Connect("SN7801");
            SetEnableCondition("DeviceEnabledConditionOff");

            // Imin 200 mA, Imax 1500 mA, switching on at 60 %, off at 40 %
            var refused = new[]
            {
                ("Output", "CharSolenoidImax", "2601", "OutOfRange"),
                ("Output", "CharFrequency", "19", "OutOfRange"),
                ("Output", "CharSolenoidImax", "12a", "InvalidInput"),
                ("Output", "CharSolenoidImax", "200", "SolenoidMaxMin"),
                ("Output", "CharSolenoidImin", "1500", "SolenoidMinMax"),
                ("Functions", "CharSwitchingOffThreshold", "60", "CharSwitchingThresholdOffOnWrong"),
                ("Functions", "CharSwitchingOnThreshold", "40", "CharSwitchingThresholdOnOffWrong")
            };
            // Starts on the Output list; in the loop the list is changed only when an entry's
            // group differs from the list shown. The partner cases type exactly the partner's
            // current value (Imax 200 = Imin, Imin 1500 = Imax, off 60 = on, on 40 = off), so
            // equal values are refused too.
            string list = Do("tap " + Text("Output"));
            foreach ((string group, string characteristic, string typed, string toast) in refused)
            {
                // The list title is the group's text in upper case, which tells which group is
                // open.
                if (!list.StartsWith("== WFGATTCharacteristicActivity: " + Text(group).ToUpperInvariant(), StringComparison.Ordinal))
                {
                    Do("back");
                    list = Do("tap " + Text(group));
                }
                string before = Value(list, Text(characteristic));
                Do("tap " + Text(characteristic));
                Do("type " + ValueEdit + " " + typed);
                string screen = Do("tap " + Text("ApplyValue"));
                // A refused value keeps the edit screen open with its toast.
                Assert.StartsWith("== WFEditValuesActivity", screen);
                Assert.Contains("-- toast: \"" + Text(toast) + "\"", screen);
                list = Do("back");
                // Back on the list, the value is the same as before the refused edit.
                Assert.Equal(before, Value(list, Text(characteristic)));
            }
        }

        [Fact]
        public void ProtectedDeviceAsksForTheLoginBeforeEditing()
        {
            // The device is protected by the password "secret1".
            Add("WAG_PD3_SN7901", "password=secret1");
            OpenScan();
            Connect("SN7901");
            Do("menu " + Text("NavParameter"));

            Assert.Contains("-- dialog: " + Text("AccessProtection"), Do("tap deviceEnabledContainer"));
            Do("dialog-type wrong");
            string screen = Do("dialog " + Text("Apply"));
            Assert.Contains("-- toast: \"" + Text("LoginFailed") + "\"", screen);
            // After the failed login the next tap asks for the login again.
            Assert.Contains("-- dialog: " + Text("AccessProtection"), Do("tap deviceEnabledContainer"));

            Do("dialog-type secret1");
            Assert.Contains("-- toast: \"" + Text("AccessGranted") + "\"", Do("dialog " + Text("Apply")));
            // Once access is granted, the same tap opens the enable info dialog instead of the
            // login.
            Assert.Contains("-- dialog: " + Text("DeviceEnabledInfo"), Do("tap deviceEnabledContainer"));
            Assert.Equal(Text("DeviceEnabledConditionOff"), Shown(Do("dialog " + Text("DeviceEnabledConditionOff")), "deviceEnabled"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LeavingTheDeviceDisconnectsAndReturnsToTheScanList(bool switchedOff)
        {
            // Two serials, one for each case.
            string name = switchedOff ? "WAG_PD3_SN7991" : "WAG_PD3_SN7992";
            Add(name);
            OpenScan();
            Connect(name.Substring(8));

            // Removing the device from the radio world switches it off while connected; otherwise
            // the user leaves with back.
            string screen = Do(switchedOff ? "ble remove " + name : "back");
            Assert.StartsWith("== WFDrawerActivity", screen);
            // The connection lost toast shows only when the device went away, not when the user
            // left.
            Assert.Equal(switchedOff, screen.Contains("-- toast: \"" + Text("DeviceConnectionLost") + "\""));
            Assert.Null(BTLEDeviceService.CurrentDevice);
            if (!switchedOff)
            {
                // no longer connected, the device advertises again
                Do("wait-for PD3 | SN7992 5");
            }
        }

        // job 6: the device gets the firmware, from the scan screen in OTA mode, and then connects with it; returns the firmware it shows
        internal static string UpdateFirmwareAndConnect(DeviceJobsTests test, string name)
        {
            string serial = name.Substring(8);
            test.Add(name, "firmware=1.2.0");
            OpenScan();
            // Up to 15 s for the update entry to show, then up to 40 s for "✓ OK".
            Do("wait-for PD3 | " + serial + " 5");
            Do("tap PD3 | " + serial);
            Do("wait-for Update ! PD3 | 1.2.0 15");
            Do("wait-for ✓ OK 40");
            Do("wait 2.5");
            return Value(Connect(serial), Text("CharFirmware"));
        }

        internal SimulatedPD3 Add(string name, params string[] settings)
        {
            // Recorded before the device is added, so Dispose also tries to remove it if Add
            // throws.
            added.Add(name);
            return BleSimulation.Add(name, settings);
        }

        internal static string Text(string key)
        {
            return LocalizedString.GetString(key);
        }

        // one user action; it must not be refused and the app must not crash
        internal static string Do(string command)
        {
            string screen = PhoneHost.Run(command);
            Assert.Null(PhoneHost.Crash);
            // PhoneHost.Run marks a refused command with a leading "! "; the message carries the
            // command and the screen.
            Assert.False(screen.StartsWith("! ", StringComparison.Ordinal), command + Environment.NewLine + screen);
            return screen;
        }

        // the app from the launcher, on the scan screen, the privacy notice and the permissions answered if asked
        internal static string OpenScan()
        {
            // On a running app this closes its screens and launches the main activity again.
            PhoneHost.Start(Environment.GetEnvironmentVariable("HOME"));
            string screen = PhoneHost.Screen;
            if (screen.Contains(Text("AboutPrivacyText")))
            {
                // The privacy notice shows on a first start and is accepted.
                screen = Do("dialog " + Text("AboutPrivacyButtonPos"));
            }
            if (!screen.Contains(Text("AndroidRightsExplanation")))
            {
                // Without the rights explanation on screen, the scan is opened from the menu.
                screen = Do("menu " + Text("NavDeviceConfig"));
            }
            if (screen.Contains(Text("AndroidRightsExplanation")))
            {
                Do("dialog " + Text("OK"));
                // After the explanation, the permission request is answered with allow.
                screen = Do("allow");
            }
            return screen;
        }

        // taps the listed device (starting the scan again if it stopped before finding it) and waits for the device tabs
        internal static string Connect(string serial)
        {
            // PhoneHost.Run rather than Do, because a "! " here is expected when the scan stopped
            // before it found the device.
            if (PhoneHost.Run("wait-for PD3 | " + serial + " 5").StartsWith("! ", StringComparison.Ordinal))
            {
                Do("tap " + Text("StartScan"));
                Do("wait-for PD3 | " + serial + " 5");
            }
            Do("tap PD3 | " + serial);
            return Do("wait-for == WFTabActivity 10");
        }

        // on the parameters tab: the enable condition chosen in its dialog
        private static void SetEnableCondition(string key)
        {
            Do("menu " + Text("NavParameter"));
            Do("tap deviceEnabledContainer");
            Assert.Equal(Text(key), Shown(Do("dialog " + Text(key)), "deviceEnabled"));
        }

        // on a list of values: the entry of the value's choice list applied (label null: its edit screen is open)
        private static string Choose(string label, int index)
        {
            if (label != null)
            {
                Do("tap " + label);
            }
            Do("select " + ValueSpinner + " " + index);
            return Do("tap " + Text("ApplyValue"));
        }

        private static string Address(SimulatedPD3 device)
        {
            // Format "D" is 8-4-4-4-12, so from index 24 come the last 12 hex digits:
            // "…-0123456789ab" gives "01:23:45:67:89:AB".
            string node = device.Uuid.ToString("D").Substring(24).ToUpperInvariant();
            return string.Join(":", Enumerable.Range(0, 6).Select(i => node.Substring(2 * i, 2)));
        }

        private static void AssertInOrder(string text, params string[] parts)
        {
            int at = 0;
            foreach (string part in parts)
            {
                // Each search starts after the end of the previous match, so the parts must appear
                // in the given order.
                int found = text.IndexOf(part, at, StringComparison.Ordinal);
                Assert.True(found >= 0, "'" + part + "' not after the texts before it in" + Environment.NewLine + text);
                at = found + part.Length;
            }
        }

        private static IEnumerable<string> Lines(string screen)
        {
            // Trim also removes the "\r" left by a "\r\n" line end.
            return screen.Split('\n').Select(l => l.Trim());
        }

        // the text of the view with the id
        private static string Shown(string screen, string id)
        {
            string line = Lines(screen).First(l => l.StartsWith("[" + id + "] \"", StringComparison.Ordinal));
            // The prefix "[" + id + "] \"" is id.Length + 4 characters, and the text runs to the
            // line's last quote: for [x] "ab" it starts at 5, the last quote is at 7, so the
            // length is 7 − 1 − 4 = 2, giving "ab".
            return line.Substring(id.Length + 4, line.LastIndexOf('"') - id.Length - 4);
        }

        // the labels of the list items
        private static IEnumerable<string> Labels(string screen)
        {
            // The label runs from index 3, after the three characters of the prefix, up to the
            // next quote.
            return Lines(screen).Where(l => l.StartsWith("- \"", StringComparison.Ordinal)).Select(l => l.Substring(3, l.IndexOf('"', 3) - 3)).ToList();
        }

        // the value next to the label in a list
        internal static string Value(string screen, string label)
        {
            string start = "- \"" + label + "\" | \"";
            string line = Lines(screen).First(l => l.StartsWith(start, StringComparison.Ordinal));
            // The value runs from the end of the label part up to the next quote.
            return line.Substring(start.Length, line.IndexOf('"', start.Length) - start.Length);
        }
    }

    // The firmware from the app's assets when the server has none to offer: the server is stopped, so no other test may run meanwhile.
    [Collection("ServerStopped")]
    public class DeviceJobsServerStoppedTests
    {
        [Fact]
        public async Task TooOldFirmwareIsUpdatedFromTheAppsAssetsWhenTheServerHasNone()
        {
            await NewsServerStoppedTests.WithServerStoppedAsync(() =>
            {
                // The using lets Dispose switch off the added device and start the app again, even
                // when the assert fails.
                using (DeviceJobsTests test = new DeviceJobsTests())
                {
                    // With the server stopped, the firmware comes from the app's assets, which
                    // hold 1.3.0.
                    Assert.Equal("1.3.0", DeviceJobsTests.UpdateFirmwareAndConnect(test, "WAG_PD3_SN7302"));
                }
                return Task.CompletedTask;
            });
        }
    }
}
