/*
 * Contract for a device configuration that exposes its GATT characteristics in dashboard, input,
 * ramp generator and output lists, each list paired with an async Init method. Implementations
 * raise property-change notifications and must be disposed. Besides writing single
 * characteristics, an implementation checks the firmware against AppRequiredFirmwareVersion, saves
 * the current values as a string and restores them from a WFGATTSavedConfig list. It also handles
 * the device name, the advertising interval, the password and a factory reset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Bririfen.SharedLib.Models;

namespace Bririfen.SharedLib.Interfaces
{
    public interface IWFDeviceConfig : INotifyPropertyChanged, IDisposable
    {
        Version AppRequiredFirmwareVersion { get; set; }

        WFDevice Device { get; set; }

        string GetPropertyValue(string propertyName);

        WFGATTCharacteristic GetGATTDefinition(String gattUuid);

        List<Guid> GetServiceGuids();

        Task<Version> GetFirmwareVersionAsync();

        /// <summary>
        /// The result is a tuple that returns a Version together with the bool outcome.
        /// </summary>
        Task<(bool, Version)> CheckIfSoftwareOKAsync();

        Task<bool> GetStartupValuesAsync();

        List<WFGATTCharacteristic> GetDashBoardCharacteristics();

        Task<bool> InitDashboardAsync();

        Task<bool> StartNotifications();

        Task<bool> StopNotifications();

        string DeviceStatus { get; }

        string DeviceEnableState { get; }

        Task SetDeviceEnabledStateAsync(byte value);

        string ErrorState { get; }

        string SignalType { get; }

        bool IsBus { get; set; }

        List<WFGATTCharacteristic> GetInputCharacteristics();

        Task<bool> InitInputAsync();

        List<WFGATTCharacteristic> GetRampGeneratorCharacteristics();

        Task<bool> InitRampAsync();

        string SolenoidType { get; }

        string DitherEnable { get; }

        List<WFGATTCharacteristic> GetOutputCharacteristics();

        Task<bool> InitOutputAsync();

        Task<bool> GetCurrentConfigValuesAsync();

        /// <summary>
        /// Unlike the other configuration operations this one is synchronous, and it returns the
        /// saved configuration as a string.
        /// </summary>
        string SaveDeviceConfig(String configName, String deviceType, String deviceVariant, String appVersion);

        Task<bool> RestoreDeviceConfigAsync(List<WFGATTSavedConfig> savedConfig);

        Task<bool> SetDeviceNameAsync(string deviceName);
        
        /// <summary>
        /// The new interval is passed as a signed 16-bit value.
        /// </summary>
        Task<bool> SetAdvertisingIntervalAsync(Int16 newInterval);

        Task GetAdvertisingIntervalAsync();

        Task<bool> RestoreFactorySettingsAsync();

        Task RefreshParameters();

        Task<bool> SetPasswordAsync(string password, Boolean isLogin = false);

        Task GetPasswordStateAsync();

        Task<bool> WriteValueAsync(WFGATTCharacteristic wFGATTCharacteristic, string currentValue);
    }
}
