// Stand-in for Android's Bluetooth LE scanning API (Mono.Android: Android.Bluetooth.LE), the
// members DroidTooth calls. While a scan runs, every powered simulated sensor advertises about once
// a second and each advertisement reaches the callback as one ScanResult on the Bluetooth thread.
using System.Collections.Generic;
using System.Text;
using System.Threading;
using StandIns;

namespace Android.Bluetooth.LE
{
    public enum ScanCallbackType { AllMatches = 1 }

    public abstract class ScanCallback
    {
        public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result) { }
    }

    public class ScanResult
    {
        internal ScanResult(BluetoothDevice device, int rssi, ScanRecord record)
        {
            Device = device;
            Rssi = rssi;
            ScanRecord = record;
        }

        public BluetoothDevice Device { get; }
        public int Rssi { get; }
        public ScanRecord ScanRecord { get; }
    }

    /// <summary>The advertisement and scan response bytes; the name read from their AD structures.</summary>
    public class ScanRecord
    {
        readonly byte[] bytes;

        internal ScanRecord(byte[] bytes) { this.bytes = bytes; }

        public byte[] GetBytes() => bytes;

        public string DeviceName
        {
            get
            {
                // Only the complete local name (0x09) is read; Android also takes a shortened name
                // (0x08).
                for (int i = 0; i + 1 < bytes.Length && bytes[i] > 0; i += bytes[i] + 1)
                    if (bytes[i + 1] == 0x09)
                        return Encoding.UTF8.GetString(bytes, i + 2, bytes[i] - 1);
                return null;
            }
        }
    }

    public class BluetoothLeScanner
    {
        internal static readonly BluetoothLeScanner Instance = new BluetoothLeScanner();
        readonly List<ScanCallback> scans = new List<ScanCallback>();
        Timer air;

        public void StartScan(ScanCallback callback)
        {
            lock (scans)
            {
                // A callback that is already scanning is kept once without an error, while Android
                // reports SCAN_FAILED_ALREADY_STARTED through OnScanFailed.
                if (!scans.Contains(callback))
                    scans.Add(callback);
                air ??= new Timer(_ => Radio.Post(Advertise), null, 200, 1000);
            }
        }

        public void StopScan(ScanCallback callback)
        {
            lock (scans)
            {
                scans.Remove(callback);
                if (scans.Count == 0)
                {
                    air?.Dispose();
                    air = null;
                }
            }
        }

        internal void StopAll()
        {
            lock (scans)
            {
                foreach (var callback in scans.ToArray())
                    StopScan(callback);
            }
        }

        void Advertise()
        {
            ScanCallback[] listening;
            lock (scans)
                listening = scans.ToArray();
            foreach (var sensor in SimulatedSensors.All)
                if (sensor.Powered)
                    foreach (var callback in listening)
                        callback.OnScanResult(ScanCallbackType.AllMatches,
                            new ScanResult(new BluetoothDevice(sensor.Address), sensor.Rssi, new ScanRecord(sensor.Advertisement())));
        }
    }
}
