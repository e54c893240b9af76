/*
 * Describes one device type as GATT services and characteristics for the shared base class. The
 * constructor builds the whole table in order: Service registers each service in the base class's
 * list, and Add attaches localized texts to each characteristic and puts it in its service. Choice
 * and OnOff fill the lists of allowed raw values and their texts. The numbers given for the
 * dashboard, input, ramp and output lists set each entry's position there, and CanSaveAndRestore
 * sets its place in a saved configuration. UpdateLocks, which the base class calls after every
 * value it reads or is notified of, turns the dither and signal-type rules into lock flags.
 */
using System;
using System.Collections.Generic;
using Bririfen.SharedLib.Enums;
using Bririfen.SharedLib.Infrastructure;

namespace Bririfen.SharedLib.Models
{
    public class WAG_PD3_DeviceConfig : WFDeviceConfig
    {
        public WAG_PD3_DeviceConfig()
        {
            // Kept on the base class as AppRequiredFirmwareVersion; the device's own version comes
            // from the Firmware characteristic through GetFirmwareVersionAsync.
            AppRequiredFirmwareVersion = new Version(1, 3, 0);

            // The Bluetooth Generic Access service (0x1800) with its Device Name characteristic
            // (0x2A00), which SetDeviceNameAsync writes as UTF-8 and then reads back.
            WFGATTService access = Service("00001800-0000-1000-8000-00805f9b34fb");
            Add(access, "ChangeDeviceName", new WFGATTCharacteristic { Uuid = new Guid("00002a00-0000-1000-8000-00805f9b34fb"), PropertyName = "DeviceName", DataType = EDataType.String });

            // The Bluetooth Device Information service (0x180A) with Firmware Revision String
            // (0x2A26) and Software Revision String (0x2A28); the base class parses them in
            // GetFirmwareVersionAsync and CheckIfSoftwareOKAsync and copies both into a saved
            // configuration.
            WFGATTService information = Service("0000180a-0000-1000-8000-00805f9b34fb");
            Add(information, "CharFirmware", new WFGATTCharacteristic { Uuid = new Guid("00002a26-0000-1000-8000-00805f9b34fb"), PropertyName = "Firmware", DataType = EDataType.String, ShowInDashBoard = 5 });
            Add(information, "CharSoftware", new WFGATTCharacteristic { Uuid = new Guid("00002a28-0000-1000-8000-00805f9b34fb"), PropertyName = "Software", DataType = EDataType.String, ShowInDashBoard = 6 });

            // Property names must be unique across all services: ByName and GetPropertyValue take
            // the first characteristic with the name. UpdateLocks needs DitherEnable, Frequency,
            // Amplitude and SignalType to exist, because ByName throws when nothing matches and
            // UpdateLocks runs after every read.
            WFGATTService pd3 = Service("2b56a53f-5f0c-4737-a00f-94cb4e57a6c8");
            // Notify marks the characteristics the base class subscribes to in StartNotifications,
            // so status changes reach PropertyChanged without polling.
            Add(pd3, "DeviceState", new WFGATTCharacteristic { Uuid = new Guid("4afef604-a170-4587-8571-a7049f738cff"), PropertyName = "DeviceStatus", DataType = EDataType.DeviceState, Notify = true });
            Add(pd3, "DeviceEnabled", new WFGATTCharacteristic { Uuid = new Guid("6b6a4c51-f84e-49a7-a5ee-134e961aab33"), PropertyName = "DeviceEnableState", DataType = EDataType.EnabledTrigger, Notify = true });

            // dashboard: live values
            Add(pd3, "CharCommand", new WFGATTCharacteristic { Uuid = new Guid("bf0298eb-72ff-4f4b-8862-fda1e83e4d94"), PropertyName = "Command", DataType = EDataType.SignedInt32, Unit = EUnit.Percent, Exponent = EExponent.Kilo, Notify = true, ShowInDashBoard = 0 });
            // ShowInDashBoard orders the dashboard across services: Command 0, AnalogInput 1,
            // Output 2, Temperature 3, State 4, then Firmware 5 and Software 6 from the
            // information service.
            Add(pd3, "CharAnalogInput", new WFGATTCharacteristic { Uuid = new Guid("8e35fffe-bec9-4bfa-9614-5a3156d6e608"), PropertyName = "AnalogInput", DataType = EDataType.SignedInt32, Unit = EUnit.Voltage, Exponent = EExponent.Kilo, Notify = true, ShowInDashBoard = 1 });
            Add(pd3, "CharOutput", new WFGATTCharacteristic { Uuid = new Guid("7ed511de-3be1-4a23-a84d-064c92b0b122"), PropertyName = "Output", DataType = EDataType.SignedInt32, Unit = EUnit.MilliAmpere, Notify = true, ShowInDashBoard = 2 });
            Add(pd3, "CharTemperature", new WFGATTCharacteristic { Uuid = new Guid("7504cb3a-d042-443d-84de-14882857f9fe"), PropertyName = "Temperature", DataType = EDataType.SignedInt32, Unit = EUnit.Celsius, IsLocalized = true, Notify = true, ShowInDashBoard = 3 });
            Add(pd3, "CharStatus", new WFGATTCharacteristic { Uuid = new Guid("8c6b5a84-7e15-45d5-9192-22e4151711d2"), PropertyName = "State", DataType = EDataType.ErrorState, Notify = true, ShowInDashBoard = 4 });

            // input
            Add(pd3, "CharInputScaling", Choice(new WFGATTCharacteristic { Uuid = new Guid("378f36ad-dd6a-4323-b3dc-88391cff27ff"), PropertyName = "SignalType", DataType = EDataType.SignalType, ShowInInput = 0, CanSaveAndRestore = 0 },
                "Voltage", "Electricity", "Digital", "Frequency", "PWM"));
            // SignalType above takes raw values 0 to 4 for its five texts. Its CanSaveAndRestore 0
            // makes it the first entry of a saved configuration, so a restore from it writes the
            // signal type before these interface limits (1, 2).
            Add(pd3, "CharMinInterface", new WFGATTCharacteristic { Uuid = new Guid("08921680-48fb-40b6-b998-65b9e4ba5fa3"), PropertyName = "MinInterface", DataType = EDataType.SignedInt32, Unit = EUnit.Voltage, Exponent = EExponent.Kilo, HasMinMaxValue = true, MinValue = -10, MaxValue = 10, ShowInInput = 1, CanSaveAndRestore = 1 });
            Add(pd3, "CharMaxInterface", new WFGATTCharacteristic { Uuid = new Guid("28fc4620-d79d-4fb8-ae2a-5878b728b07a"), PropertyName = "MaxInterface", DataType = EDataType.SignedInt32, Unit = EUnit.Voltage, Exponent = EExponent.Kilo, HasMinMaxValue = true, MinValue = -10, MaxValue = 10, ShowInInput = 2, CanSaveAndRestore = 2 });
            Add(pd3, "CharDeadband", new WFGATTCharacteristic { Uuid = new Guid("a4962290-5925-4669-a3a3-cf66855b218e"), PropertyName = "Deadband", DataType = EDataType.SignedInt32, Unit = EUnit.Percent, Exponent = EExponent.Kilo, HasMinMaxValue = true, MinValue = 0, MaxValue = 20, ShowInInput = 3, CanSaveAndRestore = 3 });
            // OnOff gives raw "0" for Off and "1" for On; FixedCommandEnable and the solenoid
            // cable break below use the same form.
            Add(pd3, "CharCablebreak", OnOff(new WFGATTCharacteristic { Uuid = new Guid("17979bbf-bbd1-4467-9d3a-2e573ebe0bfa"), PropertyName = "Cablebreak", DataType = EDataType.CableBreak, ShowInInput = 4, CanSaveAndRestore = 4 }));
            Add(pd3, "CharFixedCommandEnable", OnOff(new WFGATTCharacteristic { Uuid = new Guid("0710b698-29ab-428a-9c34-7356ad048005"), PropertyName = "FixedCommandEnable", DataType = EDataType.CableBreak, ShowInInput = 5, CanSaveAndRestore = 5 }));
            Add(pd3, "CharFixedCommandValue", new WFGATTCharacteristic { Uuid = new Guid("e223a8f2-9364-4257-b8e7-25d3d19913af"), PropertyName = "FixedCommandValue", DataType = EDataType.SignedInt32, Unit = EUnit.Percent, Exponent = EExponent.Kilo, HasMinMaxValue = true, MinValue = 0, MaxValue = 100, ShowInInput = 6, CanSaveAndRestore = 6 });

            // functions: ramps, switching solenoid
            Add(pd3, "CharRampUp", new WFGATTCharacteristic { Uuid = new Guid("837e2005-bddd-44c9-a7d4-7b907414c881"), PropertyName = "RampUp", DataType = EDataType.SignedInt32, Unit = EUnit.Seconds, Exponent = EExponent.Kilo, HasMinMaxValue = true, MinValue = 0, MaxValue = 60, ShowInRampGenerator = 0, CanSaveAndRestore = 7 });
            Add(pd3, "CharRampDown", new WFGATTCharacteristic { Uuid = new Guid("0894be06-9eaa-45fb-9ca2-f22f0bf3bd78"), PropertyName = "RampDown", DataType = EDataType.SignedInt32, Unit = EUnit.Seconds, Exponent = EExponent.Kilo, HasMinMaxValue = true, MinValue = 0, MaxValue = 60, ShowInRampGenerator = 1, CanSaveAndRestore = 8 });
            Add(pd3, "CharSwitchingOnThreshold", new WFGATTCharacteristic { Uuid = new Guid("6c359cc2-dc1e-455a-9349-43bad360bcf1"), PropertyName = "SwitchingOnThreshold", DataType = EDataType.SignedInt32, Unit = EUnit.Percent, Exponent = EExponent.Kilo, HasMinMaxValue = true, MinValue = 0, MaxValue = 100, ShowInRampGenerator = 2, CanSaveAndRestore = 9 });
            Add(pd3, "CharSwitchingOffThreshold", new WFGATTCharacteristic { Uuid = new Guid("7388716e-0b72-44f0-a496-f910c4bdd087"), PropertyName = "SwitchingOffThreshold", DataType = EDataType.SignedInt32, Unit = EUnit.Percent, Exponent = EExponent.Kilo, HasMinMaxValue = true, MinValue = 0, MaxValue = 100, ShowInRampGenerator = 3, CanSaveAndRestore = 10 });
            Add(pd3, "CharReductionTime", new WFGATTCharacteristic { Uuid = new Guid("caf8f933-09df-4324-b1f1-c582c300aa5a"), PropertyName = "ReductionTime", DataType = EDataType.SignedInt32, Unit = EUnit.MilliSeconds, HasMinMaxValue = true, MinValue = 0, MaxValue = 2000, ShowInRampGenerator = 4, CanSaveAndRestore = 11 });
            Add(pd3, "CharReductionValue", new WFGATTCharacteristic { Uuid = new Guid("d1293f3c-e9ea-4c42-ae13-b9c040ccf01d"), PropertyName = "ReductionValue", DataType = EDataType.SignedInt32, Unit = EUnit.Percent, Exponent = EExponent.Kilo, HasMinMaxValue = true, MinValue = 0, MaxValue = 100, ShowInRampGenerator = 5, CanSaveAndRestore = 12 });

            // output: solenoid and dither
            Add(pd3, "CharSolenoidType", Choice(new WFGATTCharacteristic { Uuid = new Guid("c501ea5f-7a9a-4a29-a615-25566c4e5438"), PropertyName = "SolenoidType", DataType = EDataType.SolenoidType, ShowInOutput = 0, CanSaveAndRestore = 13 },
                null, "ProportionalSolenoid", "SwitchingSolenoid"));
            // The null first text of SolenoidType above leaves raw 0 out, so its PossibleValues
            // are "1" and "2" with the proportional and switching texts. CanSaveAndRestore 13
            // places it before the current limits (14 and 15) in a saved configuration.
            Add(pd3, "CharSolenoidImin", new WFGATTCharacteristic { Uuid = new Guid("b0177e84-9482-408c-854a-aad482b5bfb3"), PropertyName = "SolenoidImin", DataType = EDataType.SignedInt32, Unit = EUnit.MilliAmpere, HasMinMaxValue = true, MinValue = 0, MaxValue = 2600, ShowInOutput = 1, CanSaveAndRestore = 14 });
            Add(pd3, "CharSolenoidImax", new WFGATTCharacteristic { Uuid = new Guid("4e0a6c74-c9ad-4a7e-9038-d2c798e9b587"), PropertyName = "SolenoidImax", DataType = EDataType.SignedInt32, Unit = EUnit.MilliAmpere, HasMinMaxValue = true, MinValue = 0, MaxValue = 2600, ShowInOutput = 2, CanSaveAndRestore = 15 });
            // DitherEnable (16) comes before Frequency (17) and Amplitude (18) in a saved
            // configuration; reading it as "0" locks both through UpdateLocks, and reading "1"
            // unlocks them.
            Add(pd3, "DitherActivation", OnOff(new WFGATTCharacteristic { Uuid = new Guid("d26ea397-4cfa-4495-b4a4-401cdd7c5fe8"), PropertyName = "DitherEnable", DataType = EDataType.DitherEnable, ShowInOutput = 3, CanSaveAndRestore = 16 }));
            Add(pd3, "CharFrequency", new WFGATTCharacteristic { Uuid = new Guid("d9406199-cbc4-4570-a68b-d1c2280c55bf"), PropertyName = "Frequency", DataType = EDataType.SignedInt32, Unit = EUnit.Hertz, HasMinMaxValue = true, MinValue = 20, MaxValue = 500, ShowInOutput = 4, CanSaveAndRestore = 17 });
            Add(pd3, "CharAmplitude", new WFGATTCharacteristic { Uuid = new Guid("fd56cce7-9eb2-470a-a225-b89f283b59ad"), PropertyName = "Amplitude", DataType = EDataType.SignedInt32, Unit = EUnit.Percent, Exponent = EExponent.Kilo, HasMinMaxValue = true, MinValue = 0, MaxValue = 50, ShowInOutput = 5, CanSaveAndRestore = 18 });
            Add(pd3, "CharSolenoidCablebreak", OnOff(new WFGATTCharacteristic { Uuid = new Guid("ea2257ca-796c-47b9-bf4c-0f1e40b0fbbc"), PropertyName = "SolenoidCablebreak", DataType = EDataType.CableBreak, ShowInOutput = 6, CanSaveAndRestore = 19 }));

            // commands, advertising interval ("System") and password
            WFGATTService command = Service("252459fb-6694-4052-99ba-d3f70aa14a97");
            // System carries the advertising interval, which SetAdvertisingIntervalAsync writes as
            // ASCII decimal digits and GetAdvertisingIntervalAsync reads.
            Add(command, "SettingSetSwitch", new WFGATTCharacteristic { Uuid = new Guid("1baef9a6-0fef-4c83-8069-69b6de0ff6ba"), PropertyName = "System", DataType = EDataType.System, Notify = true });
            Add(command, "AccessProtection", new WFGATTCharacteristic { Uuid = new Guid("d3dee743-97f4-4f2c-a6e1-27638ef48aee"), PropertyName = "PasswordState", DataType = EDataType.Byte, Notify = true });
            // Password has no Notify and no list position: SetPasswordAsync writes it with a
            // leading 1 (login) or 2 (set) byte, then re-reads PasswordState above.
            Add(command, "PasswordEnter", new WFGATTCharacteristic { Uuid = new Guid("7ace8705-2d74-478f-a21a-0bbd70b19075"), PropertyName = "Password", DataType = EDataType.String });
        }

        // dither can only be set while it is on; an IO-Link device takes its command from the bus
        protected override void UpdateLocks()
        {
            // Runs after each single read, so it sees one fresh value and the others as they were
            // last read. Example: DitherEnable read as "0" locks Frequency and Amplitude, and "1"
            // unlocks them.
            bool ditherOff = ByName("DitherEnable").CurrentRawValue == "0";
            ByName("Frequency").IsLocked = ditherOff;
            ByName("Amplitude").IsLocked = ditherOff;
            // Raw 6 is the same test GetStartupValuesAsync uses to set IsBus; it lies outside the
            // five SignalType choices (0 to 4).
            ByName("SignalType").IsBlocked = ByName("SignalType").CurrentRawValue == "6";
        }

        /// <summary>
        /// Services are kept in creation order; GetServiceGuids returns them in that order and
        /// ServiceOf searches them in it.
        /// </summary>
        private WFGATTService Service(string uuid)
        {
            WFGATTService service = new WFGATTService(new Guid(uuid));
            services.Add(service);
            return service;
        }

        /// <summary>
        /// Text keys follow one pattern: "CharRampUp" gives the display name and
        /// "CharRampUpDescription" the description.
        /// </summary>
        private static void Add(WFGATTService service, string textKey, WFGATTCharacteristic characteristic)
        {
            characteristic.DisplayName = LocalizedString.GetString(textKey);
            characteristic.Description = LocalizedString.GetString(textKey + "Description");
            service.GATTCharacteristics.Add(characteristic);
        }

        // raw values 0, 1, 2 … shown with the given texts; a null text skips its value
        private static WFGATTCharacteristic Choice(WFGATTCharacteristic characteristic, params string[] textKeys)
        {
            // Fresh lists on each call, so PossibleValues[i] and PossibleValuesDisplay[i] stay
            // paired one to one.
            characteristic.PossibleValues = new List<string>();
            characteristic.PossibleValuesDisplay = new List<string>();
            for (int i = 0; i < textKeys.Length; i++)
            {
                // A null entry still uses up its index, so later raw values don't shift down.
                if (textKeys[i] != null)
                {
                    characteristic.PossibleValues.Add(i.ToString());
                    characteristic.PossibleValuesDisplay.Add(LocalizedString.GetString(textKeys[i]));
                }
            }
            return characteristic;
        }

        private static WFGATTCharacteristic OnOff(WFGATTCharacteristic characteristic)
        {
            return Choice(characteristic, "Off", "On");
        }
    }
}
