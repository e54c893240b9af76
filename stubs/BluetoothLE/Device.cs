// Stand-in for Plugin.BluetoothLE's device, service, characteristic and descriptor objects: the phone's side of a connection to a simulated PD3.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace Plugin.BluetoothLE
{
    internal class Device : IDevice
    {
        private const int DefaultMtu = 23;
        private const int MaxAttributeLength = 512;

        private readonly object gate = new object();
        private readonly BehaviorSubject<ConnectionStatus> status = new BehaviorSubject<ConnectionStatus>(ConnectionStatus.Disconnected);
        private readonly Subject<string> nameUpdated = new Subject<string>();
        private readonly HashSet<Guid> notifying = new HashSet<Guid>();
        private Subject<(Guid Uuid, byte[] Data)> values = new Subject<(Guid, byte[])>();

        internal Device(SimulatedPD3 peripheral)
        {
            Peripheral = peripheral;
        }

        internal SimulatedPD3 Peripheral { get; }

        public Guid Uuid => Peripheral.Uuid;

        public string Name => Peripheral.Name;

        public ConnectionStatus Status => status.Value;

        public int MtuSize { get; private set; } = DefaultMtu;

        public void Connect(ConnectionConfig config = null)
        {
            bool autoConnect = config?.AutoConnect ?? true;
            lock (gate)
            {
                if (Status != ConnectionStatus.Disconnected)
                {
                    return;
                }
                status.OnNext(ConnectionStatus.Connecting);
            }

            Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(20);
                    lock (gate)
                    {
                        if (Status != ConnectionStatus.Connecting)
                        {
                            return;
                        }
                        if (CrossBleAdapter.Current.Status == AdapterStatus.PoweredOn && Peripheral.Accept())
                        {
                            MtuSize = DefaultMtu;
                            status.OnNext(ConnectionStatus.Connected);
                            return;
                        }
                        if (!autoConnect)
                        {
                            status.OnNext(ConnectionStatus.Disconnected);
                            return;
                        }
                    }
                }
            });
        }

        public void CancelConnection()
        {
            lock (gate)
            {
                if (Status == ConnectionStatus.Connected)
                {
                    Peripheral.Release();
                }
                Drop();
            }
        }

        // the device went away (switched off, rebooting) or the phone's Bluetooth was switched off
        internal void OnDropped()
        {
            lock (gate)
            {
                Drop();
            }
        }

        internal void OnRenamed(string name)
        {
            if (this.IsConnected())
            {
                nameUpdated.OnNext(name);
            }
        }

        internal void OnNotification(Guid uuid, byte[] data)
        {
            lock (gate)
            {
                if (Status == ConnectionStatus.Connected && notifying.Contains(uuid))
                {
                    values.OnNext((uuid, data));
                }
            }
        }

        private void Drop()
        {
            if (Status == ConnectionStatus.Disconnected)
            {
                return;
            }
            notifying.Clear();
            MtuSize = DefaultMtu;
            values.OnCompleted();
            values = new Subject<(Guid, byte[])>();
            status.OnNext(ConnectionStatus.Disconnected);
        }

        public IObservable<ConnectionStatus> WhenStatusChanged()
        {
            return status.DistinctUntilChanged();
        }

        public IObservable<IDevice> WhenConnected()
        {
            return status.Where(s => s == ConnectionStatus.Connected).Take(1).Select(s => (IDevice)this);
        }

        public IObservable<IDevice> WhenDisconnected()
        {
            return status.Where(s => s == ConnectionStatus.Disconnected).Take(1).Select(s => (IDevice)this);
        }

        public IObservable<string> WhenNameUpdated()
        {
            return nameUpdated;
        }

        public IObservable<IGattService> DiscoverServices()
        {
            return Call(() => Peripheral.Services()).SelectMany(uuids => uuids.Select(uuid => (IGattService)new GattService(uuid)));
        }

        public IObservable<IGattService> GetKnownService(Guid serviceUuid)
        {
            return DiscoverServices().Where(s => s.Uuid == serviceUuid);
        }

        public IObservable<IGattCharacteristic> GetKnownCharacteristics(Guid serviceUuid, params Guid[] characteristicUuids)
        {
            return Call(() => Peripheral.Characteristics(serviceUuid))
                .SelectMany(list => list.Where(c => characteristicUuids.Contains(c.Uuid)).Select(c => (IGattCharacteristic)new GattCharacteristic(this, c.Uuid, c.Properties)));
        }

        public bool IsMtuRequestAvailable()
        {
            return this.IsConnected();
        }

        public IObservable<int> RequestMtu(int size)
        {
            return Call(() => MtuSize = Math.Min(size, SimulatedPD3.MaxMtu));
        }

        internal IObservable<byte[]> Read(Guid uuid)
        {
            return Call(() => Peripheral.Read(uuid));
        }

        internal IObservable<byte[]> Write(Guid uuid, byte[] value)
        {
            byte[] copy = (byte[])value.Clone();
            return Call(() =>
            {
                if (copy.Length > MaxAttributeLength)
                {
                    throw new InvalidOperationException("Value longer than " + MaxAttributeLength + " bytes");
                }
                Peripheral.Write(uuid, copy);
                return copy;
            });
        }

        internal bool IsNotifying(Guid uuid)
        {
            lock (gate)
            {
                return notifying.Contains(uuid);
            }
        }

        internal IObservable<(Guid Uuid, byte[] Data)> Values(Guid uuid, bool enable)
        {
            lock (gate)
            {
                if (Status != ConnectionStatus.Connected)
                {
                    return Observable.Throw<(Guid, byte[])>(new InvalidOperationException("Not connected"));
                }
                if (enable)
                {
                    notifying.Add(uuid);
                }
                return values.Where(v => v.Uuid == uuid);
            }
        }

        internal bool DisableNotifications(Guid uuid)
        {
            lock (gate)
            {
                notifying.Remove(uuid);
                return Status == ConnectionStatus.Connected;
            }
        }

        // runs a GATT operation on the connected device, answered asynchronously as the radio would
        private IObservable<T> Call<T>(Func<T> operation)
        {
            return Observable.FromAsync(() => Task.Run(() =>
            {
                if (!this.IsConnected())
                {
                    throw new InvalidOperationException("Not connected");
                }
                return operation();
            }));
        }
    }

    internal class GattService : IGattService
    {
        public GattService(Guid uuid)
        {
            Uuid = uuid;
        }

        public Guid Uuid { get; }
    }

    internal class GattCharacteristic : IGattCharacteristic
    {
        private static readonly Guid ClientConfiguration = new Guid("00002902-0000-1000-8000-00805f9b34fb");

        private readonly Device device;

        public GattCharacteristic(Device device, Guid uuid, CharacteristicProperties properties)
        {
            this.device = device;
            Uuid = uuid;
            Properties = properties;
        }

        public Guid Uuid { get; }

        public CharacteristicProperties Properties { get; }

        public bool IsNotifying => device.IsNotifying(Uuid);

        public IObservable<CharacteristicGattResult> Read()
        {
            return device.Read(Uuid).Select(data => new CharacteristicGattResult(this, data));
        }

        public IObservable<CharacteristicGattResult> Write(byte[] value)
        {
            return device.Write(Uuid, value).Select(data => new CharacteristicGattResult(this, data));
        }

        /// <summary>
        /// Unlike the library, where this sends a GATT write that the peripheral does not
        /// acknowledge, this stub runs the same path as Write. It therefore waits for the same
        /// asynchronous completion, enforces the same 512-byte limit and fails the same way when
        /// the device is not connected.
        /// </summary>
        public IObservable<CharacteristicGattResult> WriteWithoutResponse(byte[] value)
        {
            return Write(value);
        }

        // the PD3 has no indicating characteristic, so notifications are used in any case
        public IObservable<CharacteristicGattResult> RegisterAndNotify(bool useIndicationsIfAvailable, bool enableOnSubscribe)
        {
            return Observable.Defer(() => device.Values(Uuid, enableOnSubscribe)).Select(v => new CharacteristicGattResult(this, (byte[])v.Data.Clone()));
        }

        /// <summary>
        /// The library disables notifications by writing to the characteristic's client
        /// configuration descriptor on the peripheral. This stub writes nothing to the simulated
        /// device: it only stops forwarding this characteristic's values and answers with a fixed
        /// pair of zero bytes.
        /// </summary>
        public IObservable<CharacteristicGattResult> DisableNotifications()
        {
            if (!device.DisableNotifications(Uuid))
            {
                return Observable.Throw<CharacteristicGattResult>(new InvalidOperationException("Not connected"));
            }
            return Observable.Return(new CharacteristicGattResult(this, new byte[] { 0, 0 }));
        }

        public IObservable<IGattDescriptor> DiscoverDescriptors()
        {
            return this.CanNotify() ? Observable.Return<IGattDescriptor>(new GattDescriptor(ClientConfiguration, this)) : Observable.Empty<IGattDescriptor>();
        }

        private class GattDescriptor : IGattDescriptor
        {
            private readonly GattCharacteristic characteristic;

            public GattDescriptor(Guid uuid, GattCharacteristic characteristic)
            {
                Uuid = uuid;
                this.characteristic = characteristic;
            }

            public Guid Uuid { get; }

            public IObservable<DescriptorGattResult> Read()
            {
                return Observable.Return(new DescriptorGattResult(this, new byte[] { (byte)(characteristic.IsNotifying ? 1 : 0), 0 }));
            }
        }
    }
}
