// Stand-in for the WAG PD3 valve amplifier hardware: its GATT table as bytes, its advertising, and what it does with reads, writes and commands.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.BluetoothLE
{
    /// <summary>
    /// Simulates one device's GATT behaviour, keeping every characteristic value as bytes in a
    /// dictionary guarded by one lock. Reads and writes first check that a connection is up and
    /// that the current table (the normal one, or the OTA table after a reboot into OTA mode)
    /// allows the operation. Changed values, renames and scheduled reboots are queued in a pending
    /// list that Flush runs outside the lock; Write flushes even when it throws. A timer fires
    /// every 500 ms, except when switched off or in OTA mode, advancing simulated time and
    /// recomputing status, input, setpoint, current and temperature through Update. The constructor
    /// clears the queue so the initial values are not notified.
    /// </summary>
    public class SimulatedPD3
    {
        internal const int MaxMtu = 247;
        private const int LivePeriodMilliseconds = 500;
        private const int RebootMilliseconds = 200;
        private const int MaxNameBytes = 25;

        private const CharacteristicProperties R = CharacteristicProperties.Read;
        private const CharacteristicProperties W = CharacteristicProperties.Write;
        private const CharacteristicProperties RW = R | W;
        private const CharacteristicProperties RN = R | CharacteristicProperties.Notify;
        private const CharacteristicProperties RWN = RW | CharacteristicProperties.Notify;

        private static readonly Guid GenericAccess = Sig("1800"), DeviceInformation = Sig("180a"), Pd3Service = new Guid("2b56a53f-5f0c-4737-a00f-94cb4e57a6c8"),
            CommandService = new Guid("252459fb-6694-4052-99ba-d3f70aa14a97"), OtaService = new Guid("1d14d6ee-fd63-4fa1-bfa4-8f47b42119f0");

        private static readonly Guid DeviceName = Sig("2a00"), Firmware = Sig("2a26"), Software = Sig("2a28"),
            DeviceStatus = new Guid("4afef604-a170-4587-8571-a7049f738cff"), EnableState = new Guid("6b6a4c51-f84e-49a7-a5ee-134e961aab33"),
            ErrorState = new Guid("8c6b5a84-7e15-45d5-9192-22e4151711d2"), Setpoint = new Guid("bf0298eb-72ff-4f4b-8862-fda1e83e4d94"),
            AnalogInput = new Guid("8e35fffe-bec9-4bfa-9614-5a3156d6e608"), Output = new Guid("7ed511de-3be1-4a23-a84d-064c92b0b122"),
            Temperature = new Guid("7504cb3a-d042-443d-84de-14882857f9fe"), SignalType = new Guid("378f36ad-dd6a-4323-b3dc-88391cff27ff"),
            MinInterface = new Guid("08921680-48fb-40b6-b998-65b9e4ba5fa3"), MaxInterface = new Guid("28fc4620-d79d-4fb8-ae2a-5878b728b07a"),
            Deadband = new Guid("a4962290-5925-4669-a3a3-cf66855b218e"), Cablebreak = new Guid("17979bbf-bbd1-4467-9d3a-2e573ebe0bfa"),
            FixedCommandEnable = new Guid("0710b698-29ab-428a-9c34-7356ad048005"), FixedCommandValue = new Guid("e223a8f2-9364-4257-b8e7-25d3d19913af"),
            RampUp = new Guid("837e2005-bddd-44c9-a7d4-7b907414c881"), RampDown = new Guid("0894be06-9eaa-45fb-9ca2-f22f0bf3bd78"),
            SwitchingOn = new Guid("6c359cc2-dc1e-455a-9349-43bad360bcf1"), SwitchingOff = new Guid("7388716e-0b72-44f0-a496-f910c4bdd087"),
            ReductionTime = new Guid("caf8f933-09df-4324-b1f1-c582c300aa5a"), ReductionValue = new Guid("d1293f3c-e9ea-4c42-ae13-b9c040ccf01d"),
            SolenoidType = new Guid("c501ea5f-7a9a-4a29-a615-25566c4e5438"), Imin = new Guid("b0177e84-9482-408c-854a-aad482b5bfb3"),
            Imax = new Guid("4e0a6c74-c9ad-4a7e-9038-d2c798e9b587"), DitherEnable = new Guid("d26ea397-4cfa-4495-b4a4-401cdd7c5fe8"),
            Frequency = new Guid("d9406199-cbc4-4570-a68b-d1c2280c55bf"), Amplitude = new Guid("fd56cce7-9eb2-470a-a225-b89f283b59ad"),
            SolenoidCablebreak = new Guid("ea2257ca-796c-47b9-bf4c-0f1e40b0fbbc"), CommandPoint = new Guid("8a28f30d-2a18-4118-a65c-928612252235"),
            SystemPoint = new Guid("1baef9a6-0fef-4c83-8069-69b6de0ff6ba"), PasswordState = new Guid("d3dee743-97f4-4f2c-a6e1-27638ef48aee"),
            Password = new Guid("7ace8705-2d74-478f-a21a-0bbd70b19075"), OtaControl = new Guid("f7bf3564-fb6d-4e53-88a4-5e37e0326063"),
            OtaData = new Guid("984227f3-34fc-4045-a5d0-2c581f81a153");

        // parameters as the PD3 stores them: size in bytes, factory default and limits of the raw (little-endian) value
        private static readonly (Guid Uuid, int Size, int Default, int Min, int Max)[] parameters =
        {
            (EnableState, 1, 1, 0, 4), (SignalType, 1, 0, 0, 4), (MinInterface, 4, 0, -10000, 10000), (MaxInterface, 4, 10000, -10000, 10000),
            (Deadband, 4, 0, 0, 20000), (Cablebreak, 1, 0, 0, 1), (FixedCommandEnable, 1, 0, 0, 1), (FixedCommandValue, 4, 0, 0, 100000),
            (RampUp, 4, 0, 0, 60000), (RampDown, 4, 0, 0, 60000), (SwitchingOn, 4, 60000, 0, 100000), (SwitchingOff, 4, 40000, 0, 100000),
            (ReductionTime, 4, 500, 0, 2000), (ReductionValue, 4, 70000, 0, 100000), (SolenoidType, 1, 1, 1, 2), (Imin, 4, 200, 0, 2600),
            (Imax, 4, 1500, 0, 2600), (DitherEnable, 1, 1, 0, 1), (Frequency, 4, 100, 20, 500), (Amplitude, 4, 10000, 0, 50000),
            (SolenoidCablebreak, 1, 1, 0, 1)
        };

        private static readonly (Guid Service, Guid Uuid, CharacteristicProperties Properties)[] table = new[]
        {
            (GenericAccess, DeviceName, RW), (DeviceInformation, Firmware, R), (DeviceInformation, Software, R),
            (Pd3Service, DeviceStatus, RN), (Pd3Service, ErrorState, RN), (Pd3Service, Setpoint, RN), (Pd3Service, AnalogInput, RN),
            (Pd3Service, Output, RN), (Pd3Service, Temperature, RN), (CommandService, CommandPoint, W), (CommandService, SystemPoint, RWN),
            (CommandService, PasswordState, RN), (CommandService, Password, W)
        }.Concat(parameters.Select(p => (Pd3Service, p.Uuid, p.Uuid == EnableState ? RWN : RW))).ToArray();

        private static readonly (Guid Service, Guid Uuid, CharacteristicProperties Properties)[] otaTable =
        {
            (OtaService, OtaControl, W), (OtaService, OtaData, W | CharacteristicProperties.WriteWithoutResponse)
        };

        private readonly object gate = new object();
        private readonly Dictionary<Guid, byte[]> values = new Dictionary<Guid, byte[]>();
        private readonly List<Action> pending = new List<Action>();
        private readonly Timer timer;
        private readonly bool ioLink;

        private string name;
        private string firmware = "1.3.0";
        private string software = "1.4.0";
        private string lastSoftware;
        private string password;
        private bool powered = true;
        private bool rebooting;
        private bool connected;
        private bool loggedIn;
        private bool ota;
        private bool otaApplicationNext;
        private List<byte> otaImage;
        private int mcuFormat = -1;
        private List<byte> mcuData;
        private double seconds;
        private int setpoint;
        private bool switchedOn;
        private double switchedOnAt;

        internal SimulatedPD3(string name, string[] settings)
        {
            AddedName = this.name = name;
            Uuid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name)));
            Handle = new Device(this);
            foreach (string setting in settings)
            {
                string[] pair = setting.Split('=', 2);
                string value = pair.Length == 2 ? pair[1] : throw new ArgumentException("Setting without value: " + setting);
                switch (pair[0])
                {
                    case "firmware":
                        firmware = Version.Parse(value).ToString();
                        break;
                    case "software":
                        software = value == "none" ? null : Version.Parse(value).ToString();
                        break;
                    case "lastsoftware":
                        lastSoftware = Version.Parse(value).ToString();
                        break;
                    case "variant":
                        ioLink = value == "iolink" ? true : value == "analog" ? false : throw new ArgumentException("Variant is analog or iolink: " + value);
                        break;
                    case "password":
                        password = value.Length == 0 ? null : value;
                        break;
                    default:
                        throw new ArgumentException("Unknown setting: " + pair[0]);
                }
            }
            FactoryReset();
            Update(false);
            pending.Clear();
            timer = new Timer(Tick, null, LivePeriodMilliseconds, LivePeriodMilliseconds);
        }

        public Guid Uuid { get; }

        // the name it advertises: WAG_PD3_<serial>, or OTA_PD3_<firmware> in OTA mode
        public string Name
        {
            get
            {
                lock (gate)
                {
                    return ota ? "OTA_PD3_" + firmware : name;
                }
            }
        }

        internal string AddedName { get; }

        internal Device Handle { get; }

        internal string Advertisement()
        {
            lock (gate)
            {
                return powered && !rebooting && !connected ? Name : null;
            }
        }

        internal bool Accept()
        {
            lock (gate)
            {
                if (!powered || rebooting || connected)
                {
                    return false;
                }
                connected = true;
                loggedIn = false;
                SetPasswordState();
                return true;
            }
        }

        internal void Release()
        {
            lock (gate)
            {
                connected = false;
                loggedIn = false;
            }
        }

        internal void SwitchOff()
        {
            lock (gate)
            {
                powered = false;
                connected = false;
                timer.Dispose();
            }
            Handle.OnDropped();
        }

        internal List<Guid> Services()
        {
            lock (gate)
            {
                return Table().Select(c => c.Service).Distinct().ToList();
            }
        }

        internal List<(Guid Uuid, CharacteristicProperties Properties)> Characteristics(Guid service)
        {
            lock (gate)
            {
                return Table().Where(c => c.Service == service).Select(c => (c.Uuid, c.Properties)).ToList();
            }
        }

        internal byte[] Read(Guid uuid)
        {
            lock (gate)
            {
                Require(uuid, R);
                if (uuid == DeviceName)
                {
                    return Encoding.UTF8.GetBytes(name);
                }
                if (uuid == Firmware)
                {
                    return Encoding.ASCII.GetBytes(firmware);
                }
                if (uuid == Software)
                {
                    // missing MCU software reads as 0.0.0, followed by the last version it ran when known
                    return Encoding.ASCII.GetBytes(software ?? "0.0.0" + (lastSoftware == null ? "" : "/" + lastSoftware));
                }
                return (byte[])values[uuid].Clone();
            }
        }

        internal void Write(Guid uuid, byte[] data)
        {
            try
            {
                lock (gate)
                {
                    Require(uuid, W);
                    if (uuid == OtaControl || uuid == OtaData)
                    {
                        WriteOta(uuid, data);
                        return;
                    }
                    if (uuid == Password)
                    {
                        WritePassword(data);
                        return;
                    }
                    if (password != null && !loggedIn)
                    {
                        throw new InvalidOperationException("Password protected: login first");
                    }
                    if (uuid == DeviceName)
                    {
                        Rename(data);
                    }
                    else if (uuid == CommandPoint)
                    {
                        RunCommand(data);
                    }
                    else if (uuid == SystemPoint)
                    {
                        short interval = short.Parse(Encoding.ASCII.GetString(data), NumberStyles.None, CultureInfo.InvariantCulture);
                        Set(SystemPoint, interval <= 1800 ? Encoding.ASCII.GetBytes(interval.ToString(CultureInfo.InvariantCulture)) : throw new InvalidOperationException("Advertising interval out of range"));
                    }
                    else
                    {
                        var parameter = parameters.First(p => p.Uuid == uuid);
                        int value = data.Length != parameter.Size ? throw new InvalidOperationException("Wrong value length")
                            : parameter.Size == 1 ? data[0] : BinaryPrimitives.ReadInt32LittleEndian(data);
                        if (value < parameter.Min || value > parameter.Max || !Allowed(uuid, value))
                        {
                            throw new InvalidOperationException("Value out of range");
                        }
                        Set(uuid, data);
                    }
                    Update(false);
                }
            }
            finally
            {
                Flush();
            }
        }

        private IEnumerable<(Guid Service, Guid Uuid, CharacteristicProperties Properties)> Table()
        {
            return ota ? otaTable : table;
        }

        private void Require(Guid uuid, CharacteristicProperties property)
        {
            if (!connected)
            {
                throw new InvalidOperationException("Not connected");
            }
            if (!Table().Any(c => c.Uuid == uuid && c.Properties.HasFlag(property)))
            {
                throw new InvalidOperationException("Characteristic " + uuid + " does not allow " + property);
            }
        }

        private bool Allowed(Guid uuid, int value)
        {
            if (uuid == SignalType)
            {
                return ioLink ? value == 6 : value <= 4;
            }
            if (uuid == EnableState)
            {
                return ioLink ? value <= 1 || value == 4 : value <= 3;
            }
            return true;
        }

        private void Rename(byte[] data)
        {
            string newName = Encoding.UTF8.GetString(data);
            if (!newName.StartsWith("WAG_PD3_", StringComparison.Ordinal) || newName.Length == 8 || data.Length > MaxNameBytes)
            {
                throw new InvalidOperationException("Name must be WAG_PD3_ and 1 to 17 bytes");
            }
            name = newName;
            pending.Add(() => Handle.OnRenamed(newName));
        }

        private void RunCommand(byte[] data)
        {
            switch (data.Length == 0 ? -1 : data[0])
            {
                case 0xF0:
                    // DFU: reboot into OTA mode, waiting for the apploader
                    otaApplicationNext = false;
                    RebootLater(true);
                    break;
                case 0xF1:
                    lastSoftware = software ?? lastSoftware;
                    software = null;
                    mcuData = new List<byte>();
                    mcuFormat = -1;
                    break;
                case 0xF2:
                    mcuFormat = mcuData != null && data.Length == 2 && data[1] <= 1 ? data[1] : throw new InvalidOperationException("Erase first; format 0 (bin) or 1 (mhx)");
                    break;
                case 0xF3:
                    if (mcuFormat < 0 || (mcuFormat == 0 && (data.Length < 3 || (data[1] << 8 | data[2]) != data.Length - 3)))
                    {
                        throw new InvalidOperationException("No format set or wrong packet length");
                    }
                    mcuData.AddRange(data.Skip(mcuFormat == 0 ? 3 : 1));
                    break;
                case 0xF5:
                    software = mcuFormat >= 0 ? VersionIn(mcuData) : throw new InvalidOperationException("Nothing uploaded");
                    mcuData = null;
                    mcuFormat = -1;
                    break;
                case 0x03:
                    FactoryReset();
                    break;
                default:
                    throw new InvalidOperationException("Unknown command");
            }
        }

        private void WriteOta(Guid uuid, byte[] data)
        {
            if (uuid == OtaData)
            {
                (otaImage ?? throw new InvalidOperationException("OTA not begun")).AddRange(data);
            }
            else if (data.Length == 1 && data[0] == 0x00)
            {
                otaImage = new List<byte>();
            }
            else if (data.Length == 1 && data[0] == 0x03 && otaImage != null)
            {
                string version = VersionIn(otaImage);
                otaImage = null;
                if (otaApplicationNext)
                {
                    firmware = version;
                }
                otaApplicationNext = !otaApplicationNext;
                RebootLater(otaApplicationNext);
            }
            else
            {
                throw new InvalidOperationException("Unknown OTA control");
            }
        }

        private void WritePassword(byte[] data)
        {
            string text = data.Length > 1 ? Encoding.UTF8.GetString(data, 1, data.Length - 1) : "";
            if (data.Length > 0 && data[0] == 1)
            {
                // login
                if (password != null && text != password)
                {
                    throw new InvalidOperationException("Wrong password");
                }
                loggedIn = password != null;
            }
            else if (data.Length > 0 && data[0] == 2 && (password == null || loggedIn) && text.Length <= 32)
            {
                // set a new password, or remove it with an empty one
                password = text.Length == 0 ? null : text;
                loggedIn = password != null;
            }
            else
            {
                throw new InvalidOperationException("Password not changed");
            }
            SetPasswordState();
        }

        private void SetPasswordState()
        {
            Set(PasswordState, new byte[] { (byte)(password == null ? 0 : loggedIn ? 2 : 1) });
        }

        private void FactoryReset()
        {
            foreach (var parameter in parameters)
            {
                int value = parameter.Uuid == SignalType && ioLink ? 6 : parameter.Default;
                Set(parameter.Uuid, parameter.Size == 1 ? new[] { (byte)value } : Int(value));
            }
            Set(SystemPoint, Encoding.ASCII.GetBytes("0"));
        }

        // from now on it neither advertises nor accepts a connection; the write's answer goes out before the connection drops
        private void RebootLater(bool intoOta)
        {
            rebooting = true;
            pending.Add(() => Task.Run(async () =>
            {
                await Task.Delay(20);
                lock (gate)
                {
                    connected = false;
                    ota = intoOta;
                }
                Handle.OnDropped();
                await Task.Delay(RebootMilliseconds);
                lock (gate)
                {
                    rebooting = false;
                }
            }));
        }

        private void Tick(object state)
        {
            lock (gate)
            {
                if (!powered || ota)
                {
                    return;
                }
                seconds += LivePeriodMilliseconds / 1000.0;
                Update(true);
            }
            Flush();
        }

        // the amplifier: enable condition, input signal (a 0..10 V source that swings every 20 s), ramps, solenoid current, temperature
        private void Update(bool tick)
        {
            int enable = Number(EnableState);
            int signal = Number(SignalType);
            int error = signal == 1 && Number(Cablebreak) == 1 ? 8 : 0;
            int input = signal == 1 ? 0 : (int)(5000 + 5000 * Math.Sin(seconds * 2 * Math.PI / 20));
            int status = enable == 0 ? 1 : enable == 1 || enable == 3 ? 3 : 2;

            int target = 0;
            if (Number(FixedCommandEnable) == 1)
            {
                target = Number(FixedCommandValue);
            }
            else if (Number(MaxInterface) != Number(MinInterface))
            {
                target = (int)Math.Clamp(100000L * (input - Number(MinInterface)) / (Number(MaxInterface) - Number(MinInterface)), 0, 100000);
                target = target < Number(Deadband) ? 0 : target;
            }
            if (status != 3 || error != 0)
            {
                target = 0;
            }
            if (tick)
            {
                int ramp = Number(target > setpoint ? RampUp : RampDown);
                int step = ramp > 0 ? (int)(100000L * LivePeriodMilliseconds / ramp) : 100000;
                setpoint += Math.Clamp(target - setpoint, -step, step);
            }

            int current;
            if (Number(SolenoidType) == 1)
            {
                current = setpoint > 0 ? Number(Imin) + (int)((long)(Number(Imax) - Number(Imin)) * setpoint / 100000) : 0;
            }
            else
            {
                if (!switchedOn && setpoint >= Number(SwitchingOn) && setpoint > 0)
                {
                    switchedOn = true;
                    switchedOnAt = seconds;
                }
                else if (setpoint <= Number(SwitchingOff))
                {
                    switchedOn = false;
                }
                current = !switchedOn ? 0 : (seconds - switchedOnAt) * 1000 < Number(ReductionTime) ? Number(Imax) : (int)((long)Number(Imax) * Number(ReductionValue) / 100000);
            }

            Set(DeviceStatus, new[] { (byte)status });
            Set(ErrorState, new[] { (byte)error });
            Set(AnalogInput, Int(input));
            Set(Setpoint, Int(setpoint));
            Set(Output, Int(current));
            Set(Temperature, Int(35 + (int)Math.Round(3 * Math.Sin(seconds * 2 * Math.PI / 60)) + current / 500));
        }

        private int Number(Guid uuid)
        {
            byte[] value = values[uuid];
            return value.Length == 1 ? value[0] : BinaryPrimitives.ReadInt32LittleEndian(value);
        }

        // stores a value; a changed one is notified to the phone (which passes it on if it listens)
        private void Set(Guid uuid, byte[] value)
        {
            if (values.TryGetValue(uuid, out byte[] old) && old.SequenceEqual(value))
            {
                return;
            }
            values[uuid] = (byte[])value.Clone();
            byte[] copy = (byte[])value.Clone();
            pending.Add(() => Handle.OnNotification(uuid, copy));
        }

        private void Flush()
        {
            List<Action> actions;
            lock (gate)
            {
                actions = pending.ToList();
                pending.Clear();
            }
            actions.ForEach(a => a());
        }

        private static string VersionIn(List<byte> data)
        {
            Match match = Regex.Match(Encoding.Latin1.GetString(data.ToArray()), @"VERSION=(\d+\.\d+\.\d+)");
            return match.Success ? match.Groups[1].Value : throw new InvalidOperationException("No VERSION=x.y.z in the upload");
        }

        private static byte[] Int(int value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
            return bytes;
        }

        private static Guid Sig(string shortUuid)
        {
            return new Guid("0000" + shortUuid + "-0000-1000-8000-00805f9b34fb");
        }
    }
}
