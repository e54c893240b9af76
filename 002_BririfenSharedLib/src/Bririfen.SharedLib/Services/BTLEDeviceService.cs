/*
 * Keeps one current Bluetooth LE device in static state and wraps the device library's observables
 * for connecting, disconnecting, GATT lookups, reads, writes, notifications and firmware update
 * sequences. Service and characteristic lookups first search the device's cached GATTServices and
 * GATTCharacteristics lists and only query the device on a miss, with a deadline set from the
 * timeout fields. The update flows share the static chunks list: InitChunks or InitSoftwareChunks
 * fill it, then OTAUploadAsync, WriteChunkAsync or MCUUpdate send it in order. Most operations
 * first check that CurrentDevice and its Device are set and connected, and do nothing or return
 * null or false otherwise. ClearDevice releases the device and its config and is called on several
 * failure paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

using Plugin.BluetoothLE;

using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Interfaces;

namespace Bririfen.SharedLib.Services
{
    /// <summary>
    /// All state is static, so only one device and one update can be tracked at a time, and every
    /// caller sees the same CurrentDevice.
    /// </summary>
    public static class BTLEDeviceService
    {
        /// <summary>
        /// Also used as the deadline for the MTU request in InitMTUAsync.
        /// </summary>
        private static int connect_to_device_timeout_in_seconds = 10;
        /// <summary>
        /// Deadline for service discovery and for service and characteristic lookups that go to the
        /// device.
        /// </summary>
        private static int discovery_timeout_in_seconds = 10;
        /// <summary>
        /// Deadline for awaited reads and writes; the callback-based WriteCharacteristic has no
        /// deadline.
        /// </summary>
        private static int read_write_timeout_in_seconds = 5;

        /// <summary>
        /// Position of the next chunk for WriteChunkAsync; both chunk builders reset it to 0.
        /// </summary>
        private static int chunkIndex = 0;
        /// <summary>
        /// Stays null until InitChunks or InitSoftwareChunks runs, so the senders must only be
        /// called after one of them.
        /// </summary>
        private static List<byte[]> chunks = null;

        /// <summary>
        /// While false, DiscoverServices reports completion at once and asks the device nothing.
        /// </summary>
        private static bool discoverServices = false;

        /// <summary>
        /// Chooses the file format in InitSoftwareChunks (length-prefixed binary packets when true,
        /// text lines when false) and the second byte of the 0xF2 command in MCUUpdate (0x00 when
        /// true, 0x01 when false).
        /// </summary>
        public static bool UseBin4SWUpdate = true;

        public static WFDevice CurrentDevice { get; set; }
        public static IWFDeviceConfig CurrentDeviceConfig { get; set; }

        /// <summary>
        /// When already connected, onNext runs at once with the existing device; with no device,
        /// onError gets a localized message. Otherwise a one-shot timer races the WhenConnected
        /// subscription, and whichever runs first disposes the other, so only one of onNext or
        /// onError is called.
        /// </summary>
        public static void ConnectToDevice(Action<IDevice> onNext, Action<Exception> onError)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null)
            {
                if (!CurrentDevice.Device.IsConnected())
                {
                    // Declared before the lambdas that capture it, so each callback can end the
                    // subscription and the other callback sees it as null.
                    IDisposable disposable = null;

                    Timer timer = null;
                    // The timer is assigned before the callback can refer to it; with 10 seconds
                    // configured it fires once after 10000 ms and never repeats.
                    timer = new Timer(state =>
                    {
                        if (disposable != null)
                        {
                            disposable.Dispose();
                            disposable = null;
                        }

                        timer.Dispose();
                        timer = null;

                        // The device may have been cleared while waiting, hence the recheck before
                        // cancelling.
                        if (CurrentDevice is not null && CurrentDevice.Device is not null)
                        {
                            CurrentDevice.Device.CancelConnection();
                        }

                        // The timeout is reported as a localized message, not as an exception from
                        // the library.
                        onError(new Exception(LocalizedString.GetString("DeviceConnectionTimeout")));
                    }, null, 1000 * connect_to_device_timeout_in_seconds, Timeout.Infinite);

                    // The connection is started first and only then is WhenConnected subscribed
                    // to.
                    CurrentDevice.Device.Connect(new ConnectionConfig() { AutoConnect = false, AndroidConnectionPriority = ConnectionPriority.LowPower });

                    // On connection the subscription disposes itself and the timer, so the timeout
                    // can no longer cancel the new connection.
                    disposable = CurrentDevice.Device.WhenConnected().Subscribe(obj =>
                    {
                        if (disposable != null)
                        {
                            disposable.Dispose();
                            disposable = null;
                        }

                        if (timer != null)
                        {
                            timer.Dispose();
                            timer = null;
                        }

                        onNext(obj);
                    }, ex =>
                    {
                        if (disposable != null)
                        {
                            disposable.Dispose();
                            disposable = null;
                        }

                        timer.Dispose();
                        timer = null;

                        // A failed connection is cancelled and replaced by a localized message;
                        // the original exception is not passed on.
                        CurrentDevice.Device.CancelConnection();

                        onError(new Exception(LocalizedString.GetString("DeviceConnectionError")));
                    });
                }
                else
                {
                    onNext(CurrentDevice.Device);
                }
            }
            else
            {
                onError?.Invoke(new Exception(LocalizedString.GetString("NoCurrentDevice")));
            }
        }

        /// <summary>
        /// CurrentDevice and its Device must be set before this call; the caller owns the returned
        /// subscription and must dispose it.
        /// </summary>
        public static IDisposable MonitorDeviceNameChange(Action<string> onNext, Action<Exception> onError)
        {
            return CurrentDevice.Device.WhenNameUpdated().Subscribe(onNext, onError);
        }

        /// <summary>
        /// Acts only when the device is connected or still connecting: it cancels the connection
        /// and returns the WhenDisconnected subscription. Returns null in every other case, and
        /// then neither callback runs.
        /// </summary>
        public static IDisposable Disconnect(Action<IDevice> onNext, Action<Exception> onError)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null)
            {
                if (CurrentDevice.Device.IsConnected() || CurrentDevice.Device.Status == ConnectionStatus.Connecting)
                {
                    CurrentDevice.Device.CancelConnection();

                    if (CurrentDevice is not null && CurrentDevice.Device is not null)
                    {
                        return CurrentDevice.Device.WhenDisconnected().Subscribe(onNext, onError);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Does nothing if there is no current device. When connected or connecting, notifications
        /// are turned off and the state is cleared from the disconnect callbacks, so CurrentDevice
        /// can still be set right after this returns; otherwise it is cleared at once.
        /// </summary>
        public static void ClearDevice()
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null)
            {
                if (CurrentDevice.Device.IsConnected() || CurrentDevice.Device.Status == ConnectionStatus.Connecting)
                {
                    // disable every notification currently running
                    CurrentDevice.GATTCharacteristics.ForEach(characteristic =>
                    {
                        if (characteristic.IsNotifying)
                        {
                            characteristic.DisableNotifications();
                        }
                    });

                    IDisposable disposable = null;

                    // Both callbacks clear the same state, so a failed disconnect still releases
                    // the device and config. If a callback runs before Disconnect returns,
                    // disposable is still null and the dispose step is skipped.
                    disposable = Disconnect((obj) =>
                    {
                        if (disposable is not null)
                        {
                            disposable.Dispose();
                            disposable = null;
                        }

                        if (CurrentDevice is not null && CurrentDevice.Device is not null)
                        {
                            // The Device reference is cleared on the model object before the model
                            // itself is dropped.
                            CurrentDevice.Device = null;
                        }

                        CurrentDevice = null;

                        // The config is disposed as well as cleared, so anyone still holding it
                        // must not use it after this.
                        if (CurrentDeviceConfig is not null)
                        {
                            CurrentDeviceConfig.Dispose();
                            CurrentDeviceConfig = null;
                        }
                    }, (ex) =>
                    {
                        if (disposable is not null)
                        {
                            disposable.Dispose();
                            disposable = null;
                        }

                        if (CurrentDevice is not null && CurrentDevice.Device is not null)
                        {
                            CurrentDevice.Device = null;
                        }

                        CurrentDevice = null;

                        if (CurrentDeviceConfig is not null)
                        {
                            CurrentDeviceConfig.Dispose();
                            CurrentDeviceConfig = null;
                        }
                    });
                }
                else
                {
                    // Nothing to disconnect, so the state is released at once.
                    if (CurrentDevice is not null && CurrentDevice.Device is not null)
                    {
                        CurrentDevice.Device = null;
                    }

                    CurrentDevice = null;

                    if (CurrentDeviceConfig is not null)
                    {
                        CurrentDeviceConfig.Dispose();
                        CurrentDeviceConfig = null;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing, calling neither callback, when there is no connected device. Each
        /// discovered service is appended without a duplicate check, and any failure clears the
        /// device before onError runs.
        /// </summary>
        public static void DiscoverServices(Action onComplete, Action<Exception> onError)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null && CurrentDevice.Device.IsConnected())
            {
                try
                {
                    // no service needs to be requested only to verify a fast integration on the devices that doesn't help further communications
                    if (!discoverServices)
                    {
                        onComplete?.Invoke();
                        return;
                    }

                    // The Timeout argument is an absolute deadline, 10 seconds after this line
                    // runs, for the whole discovery rather than for each service.
                    CurrentDevice.Device.DiscoverServices().Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(discovery_timeout_in_seconds))).Subscribe(
                        (service) =>
                        {
                            CurrentDevice.GATTServices.Add(service);
                        },
                        (ex) => {
                            ClearDevice();
                            onError?.Invoke(ex);
                        },
                        () => {
                            onComplete?.Invoke();
                        });
                }
                catch (Exception e)
                {
                    ClearDevice();
                    onError?.Invoke(e);
                }
            }
        }

        /// <summary>
        /// Requires CurrentDeviceConfig to be set, because its service GUIDs are read outside the
        /// try. A service that fails to load is skipped quietly, since GetKnownServiceAsync returns
        /// null on failure.
        /// </summary>
        public static async Task DiscoverServicesAsync(Action onComplete, Action<Exception> onError)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null && CurrentDevice.Device.IsConnected())
            {
                List<Guid> deviceServicesGuids = CurrentDeviceConfig.GetServiceGuids();
                try
                {
                    foreach (Guid serviceUUID in deviceServicesGuids)
                    {
                        IGattService service = await GetKnownServiceAsync(serviceUUID);
                        // GetKnownServiceAsync already adds a fetched service to the cache, so
                        // this Contains check keeps it from being listed twice.
                        if (service is not null && !CurrentDevice.GATTServices.Contains(service))
                        {
                            CurrentDevice.GATTServices.Add(service);
                        }
                    }

                    onComplete?.Invoke();
                }
                catch (Exception e)
                {
                    ClearDevice();
                    onError?.Invoke(e);
                }
            }
        }

        /// <summary>
        /// Has no deadline and no error handler; each characteristic received is appended to the
        /// cache without a duplicate check, and onComplete runs when the sequence completes.
        /// </summary>
        public static void GetKnownCharacteristics(Guid serviceGuid, Guid[] characteristicGuids, Action onComplete)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null && CurrentDevice.Device.IsConnected())
            {
                CurrentDevice.Device.GetKnownCharacteristics(serviceGuid, characteristicGuids).Subscribe(
                (characteristic) =>
                {
                    CurrentDevice.GATTCharacteristics.Add(characteristic);
                },
                () =>
                {
                    onComplete?.Invoke();
                });
            }
        }

        /// <summary>
        /// On a cache hit onNext runs synchronously and null is returned, so a null return does not
        /// mean failure. A service fetched here is not added to the cache, unlike in
        /// GetKnownServiceAsync.
        /// </summary>
        public static IDisposable GetKnownService(Guid serviceUuid, Action<IGattService> onNext, Action<Exception> onError)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null && CurrentDevice.Device.IsConnected())
            {
                // already have this service?
                IGattService service = CurrentDevice.GATTServices.FirstOrDefault(s => s.Uuid == serviceUuid);
                if (service is not null)
                {
                    onNext?.Invoke(service);
                    return null;
                }

                return CurrentDevice.Device.GetKnownService(serviceUuid).Subscribe(onNext, onError);
            }

            return null;
        }

        /// <summary>
        /// Returns the cached service, or fetches it within the discovery deadline and caches it.
        /// Any failure, including a timeout, yields null instead of an exception.
        /// </summary>
        public static async Task<IGattService> GetKnownServiceAsync(Guid serviceUuid)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null && CurrentDevice.Device.IsConnected())
            {
                // already have this service?
                IGattService cachedService = CurrentDevice.GATTServices.FirstOrDefault(s => s.Uuid == serviceUuid);
                if (cachedService is not null)
                {
                    return cachedService;
                }
                // not found, search after reading from device
                try
                {
                    // Awaiting the observable gives its last element, which is the requested
                    // service.
                    IGattService service = await CurrentDevice.Device.GetKnownService(serviceUuid).Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(discovery_timeout_in_seconds)));
                    CurrentDevice.GATTServices.Add(service);
                    return service;
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// The cache is used only when onNext is given; otherwise the device is queried. A
        /// characteristic fetched here is not added to the cache.
        /// </summary>
        public static IDisposable GetKnownCharacteristic(Guid serviceUuid, Guid characteristicUuid, Action<IGattCharacteristic> onNext, Action<Exception> onError)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null && CurrentDevice.Device.IsConnected())
            {
                // already have this characteristic?
                IGattCharacteristic cachedChara = CurrentDevice.GATTCharacteristics.FirstOrDefault(c => c.Uuid == characteristicUuid);
                if (cachedChara is not null && onNext is not null)
                {
                    onNext(cachedChara);
                    return null;
                }

                return CurrentDevice.Device.GetKnownCharacteristics(serviceUuid, new[] { characteristicUuid }).Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(discovery_timeout_in_seconds))).Subscribe(onNext, onError);
            }

            return null;
        }

        /// <summary>
        /// Unlike GetKnownServiceAsync there is no catch, so a timeout or lookup error reaches the
        /// caller. The update methods below rely on this and do not guard their lookups.
        /// </summary>
        public static async Task<IGattCharacteristic> GetKnownCharacteristicAsync(Guid serviceUuid, Guid characteristicUuid)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null && CurrentDevice.Device.IsConnected())
            {
                // already have this characteristic?
                IGattCharacteristic cachedChara = CurrentDevice.GATTCharacteristics.FirstOrDefault(c => c.Uuid == characteristicUuid);
                if (cachedChara is not null)
                {
                    return cachedChara;
                }

                // Only one UUID is requested, so the last element awaited is that characteristic.
                IGattCharacteristic chara = await CurrentDevice.Device.GetKnownCharacteristics(serviceUuid, new[] { characteristicUuid }).Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(discovery_timeout_in_seconds)));
                CurrentDevice.GATTCharacteristics.Add(chara);

                return chara;
            }
            return null;
        }

        /// <summary>
        /// Returns null, without calling either callback, when the device is not connected, the
        /// characteristic cannot notify, or it is already notifying.
        /// </summary>
        public static IDisposable RegisterAndNotify(IGattCharacteristic gattCharacteristic, Action<CharacteristicGattResult> onNext, Action<Exception> onError)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null && CurrentDevice.Device.IsConnected())
            {
                if (gattCharacteristic.CanNotify() && !gattCharacteristic.IsNotifying)
                {
                    return gattCharacteristic.RegisterAndNotify(false, true).Subscribe(onNext, onError);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when there is nothing to disable or no connected device.
        /// </summary>
        public static async Task<CharacteristicGattResult> DisableNotificationsAsync(IGattCharacteristic gattCharacteristic)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null && CurrentDevice.Device.IsConnected())
            {
                if (gattCharacteristic.IsNotifying)
                {
                    return await gattCharacteristic.DisableNotifications();
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when the characteristic is null or cannot be read.
        /// </summary>
        public static IDisposable ReadCharacteristic(IGattCharacteristic gattCharacteristic, Action<CharacteristicGattResult> onNext, Action<Exception> onError)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null && CurrentDevice.Device.IsConnected())
            {
                if (gattCharacteristic is not null && gattCharacteristic.CanRead())
                {
                    return gattCharacteristic.Read().Subscribe(onNext, onError);
                }
            }

            return null;
        }

        /// <summary>
        /// Any read error or timeout is swallowed, so null can mean not connected, not readable, or
        /// failed.
        /// </summary>
        public static async Task<CharacteristicGattResult> ReadCharacteristicAsync(IGattCharacteristic gattCharacteristic)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null && CurrentDevice.Device.IsConnected())
            {
                if (gattCharacteristic is not null && gattCharacteristic.CanRead())
                {
                    try
                    {
                        return await gattCharacteristic.Read().Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(read_write_timeout_in_seconds)));
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when the characteristic is not writable; the write itself has no deadline.
        /// </summary>
        public static IDisposable WriteCharacteristic(byte[] bytes, IGattCharacteristic gattCharacteristic, Action<CharacteristicGattResult> onNext, Action<Exception> onError)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null && CurrentDevice.Device.IsConnected())
            {
                if (gattCharacteristic.CanWrite())
                {
                    return gattCharacteristic.Write(bytes).Subscribe(onNext, onError);
                }
            }

            return null;
        }

        /// <summary>
        /// Awaits the write within the read/write deadline; a timeout or write error reaches the
        /// caller.
        /// </summary>
        public static async Task<CharacteristicGattResult> WriteCharacteristicAsync(byte[] bytes, IGattCharacteristic gattCharacteristic)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null && CurrentDevice.Device.IsConnected())
            {
                if (gattCharacteristic.CanWrite())
                {
                    return await gattCharacteristic.Write(bytes).Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(read_write_timeout_in_seconds)));
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null unless the characteristic supports write without response.
        /// </summary>
        public static IDisposable WriteWithoutResponseCharacteristic(byte[] bytes, IGattCharacteristic gattCharacteristic, Action<CharacteristicGattResult> onNext, Action<Exception> onError)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null && CurrentDevice.Device.IsConnected())
            {
                if (gattCharacteristic.CanWriteWithoutResponse())
                {
                    return gattCharacteristic.WriteWithoutResponse(bytes).Subscribe(onNext, onError);
                }
            }

            return null;
        }

        /// <summary>
        /// Only the connection is checked, so the characteristic must not be null.
        /// </summary>
        public static IDisposable DiscoverDescriptors(IGattCharacteristic gattCharacteristic, Action<IGattDescriptor> onNext, Action<Exception> onError)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null && CurrentDevice.Device.IsConnected())
            {
                return gattCharacteristic.DiscoverDescriptors().Subscribe(onNext, onError);
            }

            return null;
        }

        /// <summary>
        /// Only the connection is checked, so the descriptor must not be null.
        /// </summary>
        public static IDisposable ReadDescriptor(IGattDescriptor gattDescriptor, Action<DescriptorGattResult> onNext, Action<Exception> onError)
        {
            if (CurrentDevice is not null && CurrentDevice.Device is not null && CurrentDevice.Device.IsConnected())
            {
                return gattDescriptor.Read().Subscribe(onNext, onError);
            }

            return null;
        }

        /// <summary>
        /// Stores both files and the device UUID in the shared application state for the update. A
        /// retry skips the prepare command and returns true. Only an exception resets the four
        /// fields; a false result from InitDFUModeAsync leaves them set.
        /// </summary>
        public static async Task<bool> InitDeviceUpdateAsync(byte[] appLoaderFile, byte[] applicationFile, bool otaUpdateRetry)
        {
            try
            {
                if (CurrentDevice is null || CurrentDevice.Device is null)
                {
                    return false;
                }

                WFApplicationState.OTAUpdateInProgress = true;
                WFApplicationState.ApploaderFile = appLoaderFile;
                WFApplicationState.ApplicationFile = applicationFile;
                WFApplicationState.OTADeviceUuid = CurrentDevice.Device.Uuid;

                if (otaUpdateRetry)
                {
                    return true;
                }

                return await InitDFUModeAsync();
            }
            catch
            {
                WFApplicationState.OTAUpdateInProgress = false;
                WFApplicationState.ApploaderFile = null;
                WFApplicationState.ApplicationFile = null;
                WFApplicationState.OTADeviceUuid = Guid.Empty;

                return false;
            }

        }

        /// <summary>
        /// The service lookup runs first so the service is in the cache. If the characteristic
        /// lookup throws, the exception leaves this method; only the write is guarded and turns
        /// into false.
        /// </summary>
        public static async Task<bool> InitDFUModeAsync()
        {
            const byte commandPrepare = 0xF0;

            IGattService gattService = await GetKnownServiceAsync(new Guid("252459fb-6694-4052-99ba-d3f70aa14a97"));

            IGattCharacteristic gattChara = await GetKnownCharacteristicAsync(new Guid("252459fb-6694-4052-99ba-d3f70aa14a97"), new Guid("8a28f30d-2a18-4118-a65c-928612252235"));

            // write 1 byte to the command characteristic
            try
            {
                await gattChara.Write(new byte[] { commandPrepare }).Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(read_write_timeout_in_seconds)));

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes commandBegin to the control characteristic of the second service; only the write
        /// is guarded.
        /// </summary>
        public static async Task<bool> OTABeginAsync()
        {
            const byte commandBegin = 0x00;

            IGattService gattService = await GetKnownServiceAsync(new Guid("1D14D6EE-FD63-4FA1-BFA4-8F47B42119F0"));

            IGattCharacteristic gattChara = await GetKnownCharacteristicAsync(new Guid("1D14D6EE-FD63-4FA1-BFA4-8F47B42119F0"), new Guid("F7BF3564-FB6D-4E53-88A4-5E37E0326063"));

            // write 1 byte to the command characteristic                
            try
            {
                await gattChara.Write(new byte[] { commandBegin }).Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(read_write_timeout_in_seconds)));
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the current MTU when it equals the 512 limit, and also when it is above. Below
        /// 512 it asks for 512 where the platform allows it, and the device may grant less. Any
        /// error, including a missing current device, returns -1.
        /// </summary>
        public static async Task<int> InitMTUAsync()
        {
            const int cMTUsdkLimit = 512;

            try
            {
                int MTU = CurrentDevice.Device.MtuSize;

                if (MTU == cMTUsdkLimit)
                {
                    return MTU;
                }
                else if (MTU < cMTUsdkLimit)
                {
                    // Android mtu can be requested 
                    if (CurrentDevice.Device.IsMtuRequestAvailable())
                    {
                        MTU = await CurrentDevice.Device.RequestMtu(cMTUsdkLimit).Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(connect_to_device_timeout_in_seconds)));
                    }
                }
                return MTU;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Fills chunks from the apploader file when it is set, otherwise from the application
        /// file. Returns false, leaving chunks empty, only when both are null; an empty file gives
        /// no chunks and true.
        /// </summary>
        public static bool InitChunks(int chunkSize)
        {
            int offset = 0;

            chunkIndex = 0;
            chunks = new List<byte[]>();

            if (WFApplicationState.ApplicationFile is null && WFApplicationState.ApploaderFile is null)
            {
                return false;
            }

            //Apploader must be Updated first
            byte[] fileContent = WFApplicationState.ApploaderFile is null ? WFApplicationState.ApplicationFile : WFApplicationState.ApploaderFile;

            // Each pass takes at most chunkSize bytes; e.g. 10 bytes with chunkSize 4 gives two
            // 4-byte chunks and a 2-byte remainder.
            while (offset < fileContent.Length)
            {
                int dataLength = Math.Min(chunkSize, fileContent.Length - offset);

                // Only a short final piece is padded; full chunks keep chunkSize bytes, so their
                // length is a multiple of 4 only when chunkSize is.
                if (dataLength < chunkSize)
                {
                    // we need the padding
                    int padding = 0;
                    int totalChunkSize = dataLength;
                    // Finds the smallest length of at least dataLength that is a multiple of 4: a
                    // 2-byte piece goes 2, 3, 4 and stops at 4, and a 5-byte piece grows to 8.
                    do
                    {
                        totalChunkSize = dataLength + padding;
                        padding++;
                    } while (totalChunkSize % 4 != 0);

                    byte[] dataChunk = new byte[totalChunkSize];

                    Buffer.BlockCopy(fileContent, offset, dataChunk, 0, dataLength);

                    offset += dataLength;

                    // The padding bytes are set to 0xFF rather than left at 0.
                    for (int i = dataLength; i < totalChunkSize; i++)
                    {
                        dataChunk[i] = 0xFF;
                    }

                    chunks.Add(dataChunk);
                }
                else
                { 
                    byte[] dataChunk = new byte[dataLength];

                    Buffer.BlockCopy(fileContent, offset, dataChunk, 0, dataLength);

                    offset += dataLength;

                    chunks.Add(dataChunk);
                }
            }

            return true;
        }

        /// <summary>
        /// Sends every chunk in order, waiting for each write within the read/write deadline.
        /// Progress is reported every tenth chunk as i divided by the count, so 25 chunks report 0,
        /// 0.4 and 0.8 and the loop never reports 1.0.
        /// </summary>
        public static async Task<bool> OTAUploadAsync(IReportProgress reportProgress)
        {
            IGattService gattService = await GetKnownServiceAsync(new Guid("1D14D6EE-FD63-4FA1-BFA4-8F47B42119F0"));
            IGattCharacteristic gattChara = await GetKnownCharacteristicAsync(new Guid("1D14D6EE-FD63-4FA1-BFA4-8F47B42119F0"), new Guid("984227F3-34FC-4045-A5D0-2C581F81A153"));

            for (int i = 0; i < chunks.Count; i++)
            {
                try
                {
                    await gattChara.Write(chunks.ElementAt(i)).Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(read_write_timeout_in_seconds)));
                    if ((i % 10) == 0)
                    {
                        reportProgress.ReportProgress(i * (1.0f / chunks.Count));
                    }
                }
                catch (Exception)
                {
                    // -1 tells the progress receiver that the upload failed.
                    reportProgress.ReportProgress(-1);

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes commandEndUpgrade to the same control characteristic used by OTABeginAsync.
        /// </summary>
        public static async Task<bool> OTAEndAsync()
        {
            const byte commandEndUpgrade = 0x03;

            IGattService gattService = await GetKnownServiceAsync(new Guid("1D14D6EE-FD63-4FA1-BFA4-8F47B42119F0"));

            IGattCharacteristic gattChara = await GetKnownCharacteristicAsync(new Guid("1D14D6EE-FD63-4FA1-BFA4-8F47B42119F0"), new Guid("F7BF3564-FB6D-4E53-88A4-5E37E0326063"));

            try
            {
                await gattChara.Write(new byte[] { commandEndUpgrade }).Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(read_write_timeout_in_seconds)));
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends one chunk, and the success callback starts the next call, so the chunks go out one
        /// at a time, ending with WriteCommitAsync. Being async void, it cannot be awaited, and the
        /// result is seen only through reportProgress. The writes have no deadline.
        /// </summary>
        public static async void WriteChunkAsync(IReportProgress reportProgress)
        {
            IGattService gattService = await GetKnownServiceAsync(new Guid("1D14D6EE-FD63-4FA1-BFA4-8F47B42119F0"));
            IGattCharacteristic gattChara = await GetKnownCharacteristicAsync(new Guid("1D14D6EE-FD63-4FA1-BFA4-8F47B42119F0"), new Guid("984227F3-34FC-4045-A5D0-2C581F81A153"));

            WriteCharacteristic(chunks.ElementAt(chunkIndex), gattChara,
                (CharacteristicGattResult result) =>
                {
                    chunkIndex++;

                    // Progress is counted after the increment, so the last chunk reports 1.0; e.g.
                    // the 3rd of 4 chunks reports 0.75.
                    reportProgress.ReportProgress(chunkIndex * (1.0f / chunks.Count));
                    if (chunkIndex < chunks.Count)
                    {
                        // send next chunk
                        WriteChunkAsync(reportProgress);
                    }
                    else
                    {
                        // OTA finish, commit
                        WriteCommitAsync(reportProgress);
                    }
                },
                (Exception ex) =>
                {
                    // A failed chunk drops the device, so a new upload needs a new connection.
                    ClearDevice();
                    reportProgress.ReportProgress(-1);
                });
        }

        // OTA upload completed, commit it
        public static async void WriteCommitAsync(IReportProgress reportProgress)
        {
            // The same byte as commandEndUpgrade in OTAEndAsync, written to the same
            // characteristic.
            const byte commandEnd = 0x03;

            IGattService gattService = await GetKnownServiceAsync(new Guid("1D14D6EE-FD63-4FA1-BFA4-8F47B42119F0"));
            IGattCharacteristic gattChara = await GetKnownCharacteristicAsync(new Guid("1D14D6EE-FD63-4FA1-BFA4-8F47B42119F0"), new Guid("F7BF3564-FB6D-4E53-88A4-5E37E0326063"));

            WriteCharacteristic(new byte[] { commandEnd }, gattChara,
                (CharacteristicGattResult result) =>
                {
                    // OTA upload completed
                    // disconnect
                    ClearDevice();

                    // Success is reported as 100, while the chunk writes report fractions from 0
                    // to 1.
                    reportProgress.ReportProgress(100);
                },
                (Exception ex) =>
                {
                    ClearDevice();
                    reportProgress.ReportProgress(-1);
                });
        }

        /// <summary>
        /// Runs the whole sequence on one command characteristic: commandErase, then 0xF2 with the
        /// format byte, then each chunk prefixed with 0xF3, then 0xF5. Each write waits within the
        /// read/write deadline. Any failed step reports -1 and returns MCU_UPDATE_FAILED without
        /// sending the rest.
        /// </summary>
        public static async Task<int> MCUUpdate(string fileName, IReportProgress reportProgress)
        {
            const byte commandErase = 0xF1;

            const int MCU_UPDATE_SUCCESS = 0;
            const int MCU_UPDATE_FAILED = -1;

            IGattService gattService = await GetKnownServiceAsync(new Guid("252459fb-6694-4052-99ba-d3f70aa14a97"));

            IGattCharacteristic gattChara = await GetKnownCharacteristicAsync(new Guid("252459fb-6694-4052-99ba-d3f70aa14a97"), new Guid("8a28f30d-2a18-4118-a65c-928612252235"));

            // write 1 byte to the command characteristic
            try
            {
                await gattChara.Write(new byte[] { commandErase }).Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(read_write_timeout_in_seconds)));
            }
            catch (Exception)
            {
                reportProgress.ReportProgress(-1);
                return MCU_UPDATE_FAILED;
            }

            // tell the MCU which update format follows
            try
            {
                if (UseBin4SWUpdate)
                {
                    await gattChara.Write(new byte[] { 0xF2, 0x00 } ).Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(read_write_timeout_in_seconds)));
                }
                else
                {
                    await gattChara.Write(new byte[] { 0xF2, 0x01 } ).Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(read_write_timeout_in_seconds)));
                }
            }
            catch (Exception)
            {
                reportProgress.ReportProgress(-1);
                return MCU_UPDATE_FAILED;
            }

            // get the MTU value
            int MTU = await InitMTUAsync();
            try
            {
                // The size passed is MTU minus 4 below 247 and 243 from 247 up; e.g. MTU 185 gives
                // 181 and MTU 512 gives 243.
                InitSoftwareChunks(fileName, MTU < 247 ? MTU - 4 : 243);
            }
            catch (Exception)
            {
                reportProgress.ReportProgress(-1);
                return MCU_UPDATE_FAILED;
            }

            // program the MCU with data package 

            try
            {
                for (int i = 0; i < chunks.Count; i++)
                {
                    // Each write is one byte longer than its chunk; e.g. a 10-byte chunk is sent
                    // as 11 bytes starting with 0xF3.
                    byte[] chunkWithCommunicationHeader = new byte[chunks.ElementAt(i).Length + 1];

                    // copy the data
                    chunks.ElementAt(i).CopyTo(chunkWithCommunicationHeader, 1);
                    // then add prefix
                    chunkWithCommunicationHeader[0] = 0xF3;

                    await gattChara.Write(chunkWithCommunicationHeader).Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(read_write_timeout_in_seconds)));

                    // Progress is reported after each write as i divided by the count, so the last
                    // chunk of 4 reports 0.75.
                    reportProgress.ReportProgress(i * (1.0f / chunks.Count));
                }
            }
            catch (Exception)
            {
                reportProgress.ReportProgress(-1);
                return MCU_UPDATE_FAILED;
            }

            // commit / close connection
            try
            {
                await gattChara.Write(new byte[] { 0xF5 }).Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(read_write_timeout_in_seconds)));
            }
            catch (Exception)
            {
                reportProgress.ReportProgress(-1);
                return MCU_UPDATE_FAILED;
            }

            return MCU_UPDATE_SUCCESS;
        }

        /// <summary>
        /// Resets chunks, then fills them from the named file in the format chosen by
        /// UseBin4SWUpdate. Errors are thrown to the caller, and MCUUpdate turns them into
        /// MCU_UPDATE_FAILED.
        /// </summary>
        public static void InitSoftwareChunks(string fileName, int chunkSize)
        {
            UpdateService updater = new UpdateService();

            chunkIndex = 0;
            chunks = new List<byte[]>();

            if (UseBin4SWUpdate)
            {
                // The file is read as a run of packets, each starting with a 2-byte length; the
                // chunk keeps those 2 bytes, so it is packetLength + 2 long.
                byte[] fileContent = updater.GetFileAsByteArray(fileName);

                int binOffset = 0;
                while (binOffset < fileContent.Length)
                {
                    // The length is big-endian: bytes 0x01 0x02 give 258, so that chunk is 260
                    // bytes. A last packet cut short makes the copy throw.
                    int packetLength = fileContent[binOffset] << 8 | fileContent[binOffset + 1];

                    byte[] data = new byte[packetLength + 2];

                    Buffer.BlockCopy(fileContent, binOffset, data, 0, packetLength + 2);

                    binOffset += packetLength + 2;

                    chunks.Add(data);
                }
            }
            else
            { 
                // A null or empty line array throws, which stops the update before anything is
                // sent.
                string[] lines = updater.GetFileAsStringArray(fileName);
                if (lines is null || lines.Count() == 0)
                {
                    throw new Exception();
                }
                lines.ToList().ForEach(line =>
                {
                    // Each line loses all whitespace and gets a newline, so " a b\t" is sent as
                    // the UTF-8 bytes of "ab\n", one line per chunk.
                    line = RemoveWhitespaces(line) + "\n";

                    chunks.Add(System.Text.Encoding.UTF8.GetBytes(line));
                });
            }

        }

        /// <summary>
        /// Copies each non-whitespace character forward within a second copy of the string and
        /// returns the first index characters; e.g. "a b" turns dst into a, b, b with index 2,
        /// giving "ab".
        /// </summary>
        private static string RemoveWhitespaces(string input)
        {
            int len = input.Length, index = 0, i = 0;
            char[] src = input.ToCharArray();
            char[] dst = input.ToCharArray();

            while (i < len)
            {
                char ch = src[i];

                if (!Char.IsWhiteSpace(ch))
                {
                    dst[index] = ch;
                    index++;
                }

                i++;
            }

            return new string(dst, 0, index);
        }

        /// <summary>
        /// Writes commandRestore to the same command characteristic as InitDFUModeAsync and
        /// MCUUpdate. Only the write is guarded; a failed characteristic lookup throws to the
        /// caller.
        /// </summary>
        public static async Task<bool> RestoreFactorySettingsAsync()
        {
            const byte commandRestore = 0x03;

            IGattService gattService = await GetKnownServiceAsync(new Guid("252459fb-6694-4052-99ba-d3f70aa14a97"));

            IGattCharacteristic gattChara = await GetKnownCharacteristicAsync(new Guid("252459fb-6694-4052-99ba-d3f70aa14a97"), new Guid("8a28f30d-2a18-4118-a65c-928612252235"));

            // write 1 byte to the command characteristic
            try
            {
                await gattChara.Write(new byte[] { commandRestore }).Timeout(new DateTimeOffset(DateTime.UtcNow.AddSeconds(read_write_timeout_in_seconds)));
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
