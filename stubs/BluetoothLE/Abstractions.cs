// Stand-in for Plugin.BluetoothLE (not served): the interfaces, results, statuses and extension methods that Bririfen calls.
using System;

namespace Plugin.BluetoothLE
{
    public enum AdapterStatus
    {
        Unknown,
        Unauthorized,
        PoweredOff,
        PoweredOn
    }

    public enum ConnectionStatus
    {
        Disconnected,
        Disconnecting,
        Connected,
        Connecting
    }

    public enum ConnectionPriority
    {
        Normal,
        LowPower
    }

    /// <summary>
    /// The values follow the Bluetooth characteristic property bits. This stub leaves out the other
    /// bits, such as Indicate (32), so no characteristic here can report indications.
    /// </summary>
    [Flags]
    public enum CharacteristicProperties
    {
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16
    }

    public class ConnectionConfig
    {
        // true: wait until the device can be reached; false: fail when it cannot be reached now
        public bool AutoConnect { get; set; } = true;

        public ConnectionPriority AndroidConnectionPriority { get; set; }
    }

    public class ScanConfig
    {
    }

    public interface IAdvertisementData
    {
        string LocalName { get; }
    }

    public interface IScanResult
    {
        IDevice Device { get; }

        IAdvertisementData AdvertisementData { get; }
    }

    public interface IDevice
    {
        Guid Uuid { get; }

        string Name { get; }

        ConnectionStatus Status { get; }

        int MtuSize { get; }

        void Connect(ConnectionConfig config = null);

        void CancelConnection();

        IObservable<ConnectionStatus> WhenStatusChanged();

        IObservable<IDevice> WhenConnected();

        IObservable<IDevice> WhenDisconnected();

        IObservable<string> WhenNameUpdated();

        IObservable<IGattService> DiscoverServices();

        IObservable<IGattService> GetKnownService(Guid serviceUuid);

        IObservable<IGattCharacteristic> GetKnownCharacteristics(Guid serviceUuid, params Guid[] characteristicUuids);

        bool IsMtuRequestAvailable();

        IObservable<int> RequestMtu(int size);
    }

    public interface IGattService
    {
        Guid Uuid { get; }
    }

    public interface IGattCharacteristic
    {
        Guid Uuid { get; }

        CharacteristicProperties Properties { get; }

        bool IsNotifying { get; }

        IObservable<CharacteristicGattResult> Read();

        IObservable<CharacteristicGattResult> Write(byte[] value);

        IObservable<CharacteristicGattResult> WriteWithoutResponse(byte[] value);

        IObservable<CharacteristicGattResult> RegisterAndNotify(bool useIndicationsIfAvailable, bool enableOnSubscribe);

        IObservable<CharacteristicGattResult> DisableNotifications();

        IObservable<IGattDescriptor> DiscoverDescriptors();
    }

    public interface IGattDescriptor
    {
        Guid Uuid { get; }

        IObservable<DescriptorGattResult> Read();
    }

    public class CharacteristicGattResult
    {
        public CharacteristicGattResult(IGattCharacteristic characteristic, byte[] data)
        {
            Characteristic = characteristic;
            Data = data;
        }

        public IGattCharacteristic Characteristic { get; }

        public byte[] Data { get; }
    }

    public class DescriptorGattResult
    {
        public DescriptorGattResult(IGattDescriptor descriptor, byte[] data)
        {
            Descriptor = descriptor;
            Data = data;
        }

        public IGattDescriptor Descriptor { get; }

        public byte[] Data { get; }
    }

    public static class BleExtensions
    {
        public static bool IsConnected(this IDevice device)
        {
            return device.Status == ConnectionStatus.Connected;
        }

        public static bool CanRead(this IGattCharacteristic characteristic)
        {
            return characteristic.Properties.HasFlag(CharacteristicProperties.Read);
        }

        public static bool CanWrite(this IGattCharacteristic characteristic)
        {
            return characteristic.Properties.HasFlag(CharacteristicProperties.Write);
        }

        public static bool CanWriteWithoutResponse(this IGattCharacteristic characteristic)
        {
            return characteristic.Properties.HasFlag(CharacteristicProperties.WriteWithoutResponse);
        }

        public static bool CanNotify(this IGattCharacteristic characteristic)
        {
            return characteristic.Properties.HasFlag(CharacteristicProperties.Notify);
        }
    }
}
