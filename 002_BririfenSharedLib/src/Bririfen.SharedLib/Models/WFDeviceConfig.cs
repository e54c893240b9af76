/*
 * Holds a device's GATT table and moves its values over Bluetooth LE through the shared
 * BTLEDeviceService. Derived classes fill the protected service list and supply UpdateLocks. Every
 * read, notification or read-back ends in OnValue, which decodes the bytes into the
 * characteristic, reapplies the locks and raises PropertyChanged with the property name. Each
 * public write first looks up the characteristic by its service and UUID, and afterwards reads
 * back the written value or a related one. Notification subscriptions are kept in a locked list,
 * so StopNotifications, Dispose and a failing subscription can each remove them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.BluetoothLE;
using Bririfen.SharedLib.Entities;
using Bririfen.SharedLib.Interfaces;
using Bririfen.SharedLib.Services;

namespace Bririfen.SharedLib.Models
{
    public abstract class WFDeviceConfig : IWFDeviceConfig
    {
        /// <summary>
        /// Bus is pinned to 4; Off to DigitalInputInverted take 0 to 3 in order.
        /// </summary>
        public enum EDeviceEnableState
        {
            Off,
            On,
            DigitalInput,
            DigitalInputInverted,
            Bus = 4
        }

        public enum EDeviceStatus
        {
            Init,
            Disabled,
            Hold,
            Active
        }

        /// <summary>
        /// Filled by the derived constructor. The order of services, and of their characteristics,
        /// decides which entry the First and FirstOrDefault lookups below find.
        /// </summary>
        protected readonly List<WFGATTService> services = new List<WFGATTService>();

        /// <summary>
        /// Guarded by its own lock, because the error callback of a subscription can remove entries
        /// while other calls add or clear them.
        /// </summary>
        private readonly List<IDisposable> notifications = new List<IDisposable>();

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties

        public Version AppRequiredFirmwareVersion { get; set; }

        public WFDevice Device { get; set; }

        public bool IsBus { get; set; }

        /// <summary>
        /// These return the decoded CurrentValue, not the raw value; each is null when no
        /// characteristic has that name.
        /// </summary>
        public string DeviceStatus => GetPropertyValue("DeviceStatus");

        public string DeviceEnableState => GetPropertyValue("DeviceEnableState");

        public string ErrorState => GetPropertyValue("State");

        public string SignalType => GetPropertyValue("SignalType");

        public string SolenoidType => GetPropertyValue("SolenoidType");

        public string DitherEnable => GetPropertyValue("DitherEnable");

        /// <summary>
        /// Rebuilt on each enumeration, flattening all services in order.
        /// </summary>
        protected IEnumerable<WFGATTCharacteristic> Characteristics => services.SelectMany(s => s.GATTCharacteristics);

        #endregion

        #region Definitions

        public string GetPropertyValue(string propertyName)
        {
            return Characteristics.FirstOrDefault(c => c.PropertyName == propertyName)?.CurrentValue;
        }

        public WFGATTCharacteristic GetGATTDefinition(String gattUuid)
        {
            Guid uuid;
            // Text that doesn't parse gives null; parsed GUIDs compare by value, so a saved UUID
            // in a different letter case still matches.
            return Guid.TryParse(gattUuid, out uuid) ? Characteristics.FirstOrDefault(c => c.Uuid == uuid) : null;
        }

        public List<Guid> GetServiceGuids()
        {
            return services.Select(s => s.Uuid).ToList();
        }

        public List<WFGATTCharacteristic> GetDashBoardCharacteristics()
        {
            // A negative position keeps a characteristic off the list; ties keep table order,
            // because OrderBy is stable.
            return Characteristics.Where(c => c.ShowInDashBoard >= 0).OrderBy(c => c.ShowInDashBoard).ToList();
        }

        public List<WFGATTCharacteristic> GetInputCharacteristics()
        {
            return Characteristics.Where(c => c.ShowInInput >= 0).OrderBy(c => c.ShowInInput).ToList();
        }

        public List<WFGATTCharacteristic> GetRampGeneratorCharacteristics()
        {
            return Characteristics.Where(c => c.ShowInRampGenerator >= 0).OrderBy(c => c.ShowInRampGenerator).ToList();
        }

        public List<WFGATTCharacteristic> GetOutputCharacteristics()
        {
            return Characteristics.Where(c => c.ShowInOutput >= 0).OrderBy(c => c.ShowInOutput).ToList();
        }

        /// <summary>
        /// Unlike GetPropertyValue, this throws InvalidOperationException when no characteristic
        /// has the name.
        /// </summary>
        protected WFGATTCharacteristic ByName(string propertyName)
        {
            return Characteristics.First(c => c.PropertyName == propertyName);
        }

        // the device's rules for which values can be edited, after one of them was read
        protected abstract void UpdateLocks();

        #endregion

        #region Reading

        public async Task<Version> GetFirmwareVersionAsync()
        {
            WFGATTCharacteristic firmware = ByName("Firmware");
            Version version;
            // Null when the read fails or the firmware text isn't a version.
            return await ReadAsync(firmware) && Version.TryParse(firmware.CurrentValue, out version) ? version : null;
        }

        // the software reads x.y.z, or 0.0.0 when it is missing, followed by "/" and the last version the device ran when it knows it
        public async Task<(bool, Version)> CheckIfSoftwareOKAsync()
        {
            WFGATTCharacteristic software = ByName("Software");
            if (!await ReadAsync(software))
            {
                return (false, null);
            }
            // Examples: "1.4.2" gives (true, 1.4.2); "0.0.0/1.3.1" gives (false, 1.3.1); "0.0.0",
            // or text that isn't a version, gives (false, null) unless the part after "/" parses.
            string[] parts = software.CurrentValue.Split('/');
            Version version;
            if (Version.TryParse(parts[0], out version) && version > new Version(0, 0, 0))
            {
                return (true, version);
            }
            return (false, parts.Length > 1 && Version.TryParse(parts[1], out version) ? version : null);
        }

        public async Task<bool> GetStartupValuesAsync()
        {
            bool result = await ReadAllAsync(new[] { "DeviceStatus", "DeviceEnableState", "State", "SignalType", "SolenoidType", "DitherEnable", "PasswordState" }.Select(ByName));
            // Set even when some reads failed, from whatever raw SignalType value is held; raw 6
            // means bus.
            IsBus = ByName("SignalType").CurrentRawValue == "6";
            return result;
        }

        public Task<bool> InitDashboardAsync()
        {
            return ReadAllAsync(GetDashBoardCharacteristics());
        }

        public Task<bool> InitInputAsync()
        {
            return ReadAllAsync(GetInputCharacteristics());
        }

        public Task<bool> InitRampAsync()
        {
            return ReadAllAsync(GetRampGeneratorCharacteristics());
        }

        public Task<bool> InitOutputAsync()
        {
            return ReadAllAsync(GetOutputCharacteristics());
        }

        public Task<bool> GetCurrentConfigValuesAsync()
        {
            return ReadAllAsync(Characteristics.Where(c => c.CanSaveAndRestore >= 0));
        }

        public async Task RefreshParameters()
        {
            await ReadAllAsync(Characteristics);
        }

        public async Task GetAdvertisingIntervalAsync()
        {
            await ReadAsync(ByName("System"));
        }

        public async Task GetPasswordStateAsync()
        {
            await ReadAsync(ByName("PasswordState"));
        }

        protected async Task<bool> ReadAllAsync(IEnumerable<WFGATTCharacteristic> definitions)
        {
            bool result = true;
            foreach (WFGATTCharacteristic definition in definitions.ToList())
            {
                // The read comes first, so a failure doesn't skip the remaining characteristics;
                // with result first, && would stop reading after the first failure.
                result = await ReadAsync(definition) && result;
            }
            return result;
        }

        protected async Task<bool> ReadAsync(WFGATTCharacteristic definition)
        {
            try
            {
                // Any exception from the lookup or the read counts, like a null result, as a
                // failed read and leaves the stored value unchanged.
                IGattCharacteristic characteristic = await BTLEDeviceService.GetKnownCharacteristicAsync(ServiceOf(definition), definition.Uuid);
                CharacteristicGattResult result = await BTLEDeviceService.ReadCharacteristicAsync(characteristic);
                if (result == null)
                {
                    return false;
                }
                OnValue(definition, result.Data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void OnValue(WFGATTCharacteristic definition, byte[] data)
        {
            // Decode, then locks, then the event: listeners see the new value with lock flags that
            // already fit it.
            definition.GetValue(data);
            UpdateLocks();
            OnPropertyChanged(definition.PropertyName);
        }

        #endregion

        #region Notifications

        public async Task<bool> StartNotifications()
        {
            try
            {
                foreach (WFGATTCharacteristic definition in Characteristics.Where(c => c.Notify).ToList())
                {
                    IGattCharacteristic characteristic = await BTLEDeviceService.GetKnownCharacteristicAsync(ServiceOf(definition), definition.Uuid);
                    // Declared before the call so that the error handler's closure compares
                    // against the subscription once it is assigned, and removes and disposes only
                    // that one.
                    IDisposable subscription = null;
                    subscription = BTLEDeviceService.RegisterAndNotify(characteristic, result => OnValue(definition, result.Data), ex => Unsubscribe(n => n == subscription));
                    // The method still returns true when some subscriptions come back null; an
                    // exception ends the loop and returns false, keeping the subscriptions already
                    // added.
                    if (subscription != null)
                    {
                        lock (notifications)
                        {
                            notifications.Add(subscription);
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> StopNotifications()
        {
            // Subscriptions are dropped before the device is told to stop, so their handlers are
            // detached before notifications are disabled.
            Unsubscribe(n => true);
            try
            {
                foreach (WFGATTCharacteristic definition in Characteristics.Where(c => c.Notify).ToList())
                {
                    IGattCharacteristic characteristic = await BTLEDeviceService.GetKnownCharacteristicAsync(ServiceOf(definition), definition.Uuid);
                    await BTLEDeviceService.DisableNotificationsAsync(characteristic);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Unsubscribe(Predicate<IDisposable> match)
        {
            List<IDisposable> ended;
            lock (notifications)
            {
                // Found and removed under the lock, disposed after it, so no subscription teardown
                // runs while the list is locked.
                ended = notifications.FindAll(match);
                notifications.RemoveAll(match);
            }
            ended.ForEach(n => n.Dispose());
        }

        public void Dispose()
        {
            Unsubscribe(n => true);
        }

        #endregion

        #region Writing

        public async Task<bool> WriteValueAsync(WFGATTCharacteristic wFGATTCharacteristic, string currentValue)
        {
            byte[] bytes;
            try
            {
                // SetValue turns the text into the bytes to send; text it can't convert gives
                // false without any Bluetooth traffic.
                bytes = wFGATTCharacteristic.SetValue(currentValue);
            }
            catch (Exception)
            {
                return false;
            }
            // The read-back runs only after a successful write, and it makes CurrentValue show
            // what the device kept.
            return await WriteAsync(wFGATTCharacteristic, bytes) && await ReadAsync(wFGATTCharacteristic);
        }

        public async Task SetDeviceEnabledStateAsync(byte value)
        {
            if (await WriteAsync(ByName("DeviceEnableState"), new byte[] { value }))
            {
                // DeviceStatus is re-read along with the enable state it may change; nothing is
                // returned, so the caller doesn't see failures.
                await ReadAllAsync(new[] { ByName("DeviceEnableState"), ByName("DeviceStatus") });
            }
        }

        public async Task<bool> SetDeviceNameAsync(string deviceName)
        {
            return await WriteAsync(ByName("DeviceName"), Encoding.UTF8.GetBytes(deviceName)) && await ReadAsync(ByName("DeviceName"));
        }

        public async Task<bool> SetAdvertisingIntervalAsync(Int16 newInterval)
        {
            // Example: 250 is sent as the three ASCII bytes "250", and -5 as "-5".
            return await WriteAsync(ByName("System"), Encoding.ASCII.GetBytes(newInterval.ToString(CultureInfo.InvariantCulture))) && await ReadAsync(ByName("System"));
        }

        // a login sends 1 and the password; setting one sends 2 and the new password, or 2 alone to remove the protection
        public async Task<bool> SetPasswordAsync(string password, Boolean isLogin = false)
        {
            byte[] text = Encoding.UTF8.GetBytes(password ?? string.Empty);
            // Example: a login with "ab" sends {1, 'a', 'b'}, and SetPasswordAsync(null) sends {2}
            // alone. PasswordState is re-read whatever the write gave, and the write's own result
            // is returned.
            byte[] bytes = new byte[text.Length + 1];
            bytes[0] = (byte)(isLogin ? 1 : 2);
            text.CopyTo(bytes, 1);
            bool result = await WriteAsync(ByName("Password"), bytes);
            await GetPasswordStateAsync();
            return result;
        }

        public async Task<bool> RestoreFactorySettingsAsync()
        {
            if (!await BTLEDeviceService.RestoreFactorySettingsAsync())
            {
                return false;
            }
            // Re-reads every characteristic so cached values match the factory state; read
            // failures don't change the true result.
            await RefreshParameters();
            return true;
        }

        public string SaveDeviceConfig(String configName, String deviceType, String deviceVariant, String appVersion)
        {
            // Ordered by CanSaveAndRestore, so the saved list also sets the write order of
            // RestoreDeviceConfigAsync.
            List<WFGATTSavedConfig> savedConfig = Characteristics.Where(c => c.CanSaveAndRestore >= 0).OrderBy(c => c.CanSaveAndRestore)
                .Select(c => new WFGATTSavedConfig { Uuid = c.Uuid.ToString(), CurrentRawValue = c.CurrentRawValue, CurrentUnit = c.Unit, CurrentExponent = c.Exponent })
                .ToList();

            // Config holds the list serialized separately, so it sits in the outer JSON as one
            // string; the time stamp is local time.
            return JsonConvert.SerializeObject(new DeviceConfig
            {
                ConfigName = configName,
                TimeStamp = DateTime.Now,
                DeviceType = deviceType,
                DeviceVariant = deviceVariant,
                SoftwareVersion = GetPropertyValue("Software"),
                FirmwareVersion = GetPropertyValue("Firmware"),
                AppVersion = appVersion,
                Config = JsonConvert.SerializeObject(savedConfig)
            });
        }

        public async Task<bool> RestoreDeviceConfigAsync(List<WFGATTSavedConfig> savedConfig)
        {
            bool result = true;
            foreach (WFGATTSavedConfig saved in savedConfig)
            {
                WFGATTCharacteristic definition = GetGATTDefinition(saved.Uuid);
                // An unknown UUID, or one not marked restorable, skips its write and makes the
                // result false; result comes last, so later entries are still written after any
                // failure.
                result = definition != null && definition.CanSaveAndRestore >= 0 && await WriteValueAsync(definition, saved.CurrentRawValue) && result;
            }
            return result;
        }

        protected async Task<bool> WriteAsync(WFGATTCharacteristic definition, byte[] bytes)
        {
            try
            {
                IGattCharacteristic characteristic = await BTLEDeviceService.GetKnownCharacteristicAsync(ServiceOf(definition), definition.Uuid);
                // Null bytes count as a failure, and so does a null answer from the write.
                return bytes != null && await BTLEDeviceService.WriteCharacteristicAsync(bytes, characteristic) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        private Guid ServiceOf(WFGATTCharacteristic definition)
        {
            // Throws InvalidOperationException for a characteristic that belongs to no service of
            // this table.
            return services.First(s => s.GATTCharacteristics.Contains(definition)).Uuid;
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
