// Stand-in for Plugin.BluetoothLE's adapter (CrossBleAdapter) over the simulated PD3 devices, and the control of that simulation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Plugin.BluetoothLE
{
    public static class CrossBleAdapter
    {
        public static Adapter Current { get; } = new Adapter();

        public static class AndroidConfiguration
        {
            // whether a connection discovers the services again instead of using those found before (the simulation always answers afresh)
            public static bool RefreshServices { get; set; } = true;
        }
    }

    public class Adapter
    {
        private static readonly TimeSpan AdvertisingPeriod = TimeSpan.FromMilliseconds(100);

        private readonly BehaviorSubject<AdapterStatus> status = new BehaviorSubject<AdapterStatus>(AdapterStatus.PoweredOn);
        private readonly List<SimulatedPD3> devices = new List<SimulatedPD3>();

        internal Adapter()
        {
        }

        public AdapterStatus Status => status.Value;

        public IObservable<AdapterStatus> WhenStatusChanged()
        {
            return status.DistinctUntilChanged();
        }

        public IObservable<IScanResult> Scan(ScanConfig config = null)
        {
            return Observable.Timer(TimeSpan.Zero, AdvertisingPeriod).SelectMany(tick => Advertisements());
        }

        public bool CanOpenSettings()
        {
            return BleSimulation.HasSettingsScreen;
        }

        public void OpenSettings()
        {
            BleSimulation.OnSettingsRequested();
        }

        internal List<SimulatedPD3> Devices => devices;

        internal void SetStatus(AdapterStatus newStatus)
        {
            status.OnNext(newStatus);
        }

        private IEnumerable<IScanResult> Advertisements()
        {
            if (Status != AdapterStatus.PoweredOn)
            {
                return Enumerable.Empty<IScanResult>();
            }
            List<IScanResult> results = new List<IScanResult>();
            lock (devices)
            {
                foreach (SimulatedPD3 device in devices)
                {
                    string name = device.Advertisement();
                    if (name != null)
                    {
                        results.Add(new ScanResult(device.Handle, name));
                    }
                }
            }
            return results;
        }

        private class ScanResult : IScanResult, IAdvertisementData
        {
            public ScanResult(IDevice device, string localName)
            {
                Device = device;
                LocalName = localName;
            }

            public IDevice Device { get; }

            public IAdvertisementData AdvertisementData => this;

            public string LocalName { get; }
        }
    }

    // What the phone host's `ble` commands and the tests do with the simulated radio world.
    public static class BleSimulation
    {
        // The app asked to open the phone's Bluetooth settings (the host shows it; `ble power on` answers it).
        public static event Action SettingsRequested;

        // Switches a PD3 on near the phone, advertising `name`; settings "key=value": firmware=x.y.z, software=x.y.z|none, lastsoftware=x.y.z, variant=analog|iolink, password=text.
        public static SimulatedPD3 Add(string name, params string[] settings)
        {
            lock (CrossBleAdapter.Current.Devices)
            {
                if (Find(name) != null)
                {
                    throw new ArgumentException("A device named " + name + " is already switched on");
                }
                SimulatedPD3 device = new SimulatedPD3(name, settings);
                CrossBleAdapter.Current.Devices.Add(device);
                return device;
            }
        }

        // Switches off the device advertising `name` (or added under it); its connection drops. False if there is none.
        public static bool Remove(string name)
        {
            SimulatedPD3 device;
            lock (CrossBleAdapter.Current.Devices)
            {
                device = Find(name);
                if (device == null)
                {
                    return false;
                }
                CrossBleAdapter.Current.Devices.Remove(device);
            }
            device.SwitchOff();
            return true;
        }

        // Switches the phone's Bluetooth on or off; off drops every connection.
        public static void SetPower(bool on)
        {
            CrossBleAdapter.Current.SetStatus(on ? AdapterStatus.PoweredOn : AdapterStatus.PoweredOff);
            if (!on)
            {
                List<SimulatedPD3> devices;
                lock (CrossBleAdapter.Current.Devices)
                {
                    devices = CrossBleAdapter.Current.Devices.ToList();
                }
                devices.ForEach(d => d.Handle.CancelConnection());
            }
        }

        internal static bool HasSettingsScreen => SettingsRequested != null;

        internal static void OnSettingsRequested()
        {
            SettingsRequested?.Invoke();
        }

        private static SimulatedPD3 Find(string name)
        {
            return CrossBleAdapter.Current.Devices.FirstOrDefault(d => d.Name == name || d.AddedName == name);
        }
    }
}
