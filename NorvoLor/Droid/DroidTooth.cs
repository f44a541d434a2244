/*
 * Drives a Bluetooth LE sensor through Android's API, where every reply arrives on an Android
 * callback rather than as a return value. A link gets ready in steps: connectNorvoLorDevice opens
 * the GATT link, a successful connect starts service discovery, that enables notifications, and
 * the descriptor write's callback sets ready and raises "B42_Ready". The sync lock guards gatt,
 * ready, writing and the command queue, which callers and Android's callbacks share. The Scan and
 * Link callback classes only forward to the owner's methods.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Java.Util;

namespace NorvoLor.Droid
{
    /// <summary>
    /// The app's scanner on Android's Bluetooth LE API. Scan results become DeviceDiscovered, the
    /// GATT link's state becomes BLEMessage, and each command is written to the sensor's command
    /// characteristic as an opcode and little-endian 32-bit arguments; notifications on its data
    /// characteristic come back as BLEDataPacket. Android takes one write at a time, so commands
    /// wait their turn in a queue.
    /// </summary>
    public class DroidTooth : IBroodToothScanner
    {
        static readonly UUID ServiceUuid = UUID.FromString("6e766c00-7f1a-4c3e-9b21-5d0c7a3e1b00");
        static readonly UUID CommandUuid = UUID.FromString("6e766c01-7f1a-4c3e-9b21-5d0c7a3e1b00");
        static readonly UUID DataUuid = UUID.FromString("6e766c02-7f1a-4c3e-9b21-5d0c7a3e1b00");
        static readonly UUID ClientConfigUuid = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");

        const byte ReadStatus = 0x01, ReadCal = 0x02, ReadData = 0x03, SetSamplingDuration = 0x04, SetAdvertisingRate = 0x05, Erase = 0x06, TurnOff = 0x07;

        public event EventHandler<BroodToothDeviceDiscoveredEventArgs> DeviceDiscovered;
        public event EventHandler<string> BLEMessage;
        public event EventHandler<byte[]> BLEDataPacket;

        readonly BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
        readonly Scan scanCallback;
        readonly Link linkCallback;
        readonly object sync = new object();
        /// <summary>
        /// Packed command bytes waiting for the link; cleared on every new connect and disconnect,
        /// so a new link never gets an old link's commands.
        /// </summary>
        readonly Queue<byte[]> commands = new Queue<byte[]>();
        /// <summary>
        /// ready means notifications are on for the current gatt; writing means a write is with
        /// Android and its OnCharacteristicWrite is still due.
        /// </summary>
        bool ready, writing;
        BluetoothGatt gatt;
        BluetoothGattCharacteristic command;
        /// <summary>
        /// The address the current gatt was opened for, compared so that a connect to the same
        /// ready device reuses the link.
        /// </summary>
        string connectedAddress;

        public DroidTooth()
        {
            scanCallback = new Scan(this);
            linkCallback = new Link(this);
        }

        public bool checkBLE() => adapter != null && adapter.IsEnabled;

        /// <summary>Android ignores a second start of the same scan, so repeats are harmless.</summary>
        public void ScanForDevices(bool scan)
        {
            if (checkBLE())
                adapter.BluetoothLeScanner.StartScan(scanCallback);
        }

        public void StopScan() => adapter?.BluetoothLeScanner?.StopScan(scanCallback);

        public void connectNorvoLorDevice(BroodToothDevice device, bool connect)
        {
            lock (sync)
            {
                // The link is reused only when it is ready and goes to the same address; a link
                // still connecting, or another device, is torn down and started over.
                if (gatt != null && ready && connectedAddress == device.FullUUID)
                {
                    // Android answers a connect on a live link with a callback a moment later,
                    // after the caller has marked itself as connecting, not inside the call.
                    Task.Delay(100).ContinueWith(_ => BLEMessage?.Invoke(this, "B42_Ready"));
                    return;
                }
                // Any later state change from the old link is ignored in StateChanged, because
                // gatt then points at the new one.
                gatt?.Disconnect();
                gatt?.Close();
                ready = writing = false;
                commands.Clear();
                connectedAddress = device.FullUUID;
                BLEMessage?.Invoke(this, "B42_Connecting");
                gatt = adapter.GetRemoteDevice(device.FullUUID).ConnectGatt(Xamarin.Forms.Forms.Context, false, linkCallback);
            }
        }

        public void disconnectNorvoLorDevice()
        {
            lock (sync)
                gatt?.Disconnect();
        }

        public void readStatus() => Write(ReadStatus);
        public void readCal() => Write(ReadCal);
        public void readData(int start, int length, int format) => Write(ReadData, start, length, format);
        public void setSamplingDuration(int seconds) => Write(SetSamplingDuration, seconds);
        public void setAdvertisingRate(int rate) => Write(SetAdvertisingRate, rate);
        public void OTAErase1() => Write(Erase);
        public void turnOffT2() => Write(TurnOff);

        /// <summary>
        /// Resets the phone's Bluetooth (Settings' "Reset Android Bluetooth"): the adapter goes off,
        /// which drops any link and ends the scan, comes on again, and scanning resumes.
        /// </summary>
        public void resetBLE() => Task.Run(async () =>
        {
            adapter.Disable();
            while (adapter.State != State.Off)
                await Task.Delay(100);
            adapter.Enable();
            while (!adapter.IsEnabled)
                await Task.Delay(100);
            ScanForDevices(true);
        });

        void Write(byte opcode, params int[] args)
        {
            // Example: readData(10, 20, 1) gives 13 bytes: 03, then 0A 00 00 00, 14 00 00 00, 01
            // 00 00 00.
            var bytes = new byte[1 + 4 * args.Length];
            bytes[0] = opcode;
            for (int i = 0; i < args.Length; i++)
                BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(1 + 4 * i), args[i]);
            lock (sync)
            {
                // Before "B42_Ready", or after a disconnect, a command is dropped, not queued.
                if (!ready)
                    return;
                commands.Enqueue(bytes);
                // While a write is in flight, this command waits; Written sends it once Android
                // reports the previous write done.
                if (!writing)
                    WriteNext();
            }
        }

        void WriteNext()
        {
            // writing is cleared first, so an empty queue, or a write that WriteCharacteristic
            // refuses by returning false, leaves the next Write free to start another.
            writing = false;
            if (commands.Count == 0)
                return;
            command.SetValue(commands.Dequeue());
            writing = gatt.WriteCharacteristic(command);
        }

        /// <summary>Only a NorvoLor's advertisement is passed on; its address's last three bytes are the app's UUID.</summary>
        void Found(ScanResult result)
        {
            byte[] record = result.ScanRecord.GetBytes();
            // Needs both the advertised name and a scan record of at least 31 bytes.
            if (result.ScanRecord.DeviceName != "NorvoLor" || record.Length < 31)
                return;
            string address = result.Device.Address;
            var device = new BroodToothDevice
            {
                FullUUID = address,
                UUID = address.Substring(address.Length - 8),
                RSSI = result.Rssi,
                AdvertisementData = record,
                DeviceName = result.ScanRecord.DeviceName
            };
            DeviceDiscovered?.Invoke(this, new BroodToothDeviceDiscoveredEventArgs(device));
        }

        void StateChanged(BluetoothGatt g, GattStatus status, ProfileState state)
        {
            // Only a successful connect moves on, to service discovery; the chain goes on in
            // ServicesDiscovered.
            if (state == ProfileState.Connected && status == GattStatus.Success)
            {
                g.DiscoverServices();
                return;
            }
            if (state != ProfileState.Disconnected)
                return;
            // Closed before the lock and whatever link it is, so each disconnected GATT object is
            // released.
            g.Close();
            lock (sync)
            {
                // A link that a newer connect replaced neither clears the current state nor
                // reports a disconnect.
                if (g != gatt)
                    return;
                gatt = null;
                ready = writing = false;
                commands.Clear();
            }
            BLEMessage?.Invoke(this, "B42_Disconnected");
        }

        /// <summary>Turns notifications on; the link is ready once the sensor has taken that.</summary>
        void ServicesDiscovered(BluetoothGatt g)
        {
            var service = g.GetService(ServiceUuid);
            var data = service.GetCharacteristic(DataUuid);
            command = service.GetCharacteristic(CommandUuid);
            // Both steps are needed: SetCharacteristicNotification turns on delivery on the phone,
            // and writing the client configuration descriptor asks the sensor to send.
            g.SetCharacteristicNotification(data, true);
            var config = data.GetDescriptor(ClientConfigUuid);
            config.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
            g.WriteDescriptor(config);
        }

        void NotificationsOn(BluetoothGatt g)
        {
            lock (sync)
            {
                // A descriptor write from a replaced link does not make the current link ready.
                if (g != gatt)
                    return;
                ready = true;
            }
            BLEMessage?.Invoke(this, "B42_Ready");
        }

        void Written()
        {
            // Each finished write, whatever its status, sends the next queued command.
            lock (sync)
                WriteNext();
        }

        class Scan : ScanCallback
        {
            readonly DroidTooth owner;
            public Scan(DroidTooth owner) { this.owner = owner; }
            public override void OnScanResult(ScanCallbackType callbackType, ScanResult result) => owner.Found(result);
        }

        class Link : BluetoothGattCallback
        {
            readonly DroidTooth owner;
            public Link(DroidTooth owner) { this.owner = owner; }
            public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState) => owner.StateChanged(gatt, status, newState);
            public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status) => owner.ServicesDiscovered(gatt);
            public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status) => owner.NotificationsOn(gatt);
            public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) => owner.Written();
            /// <summary>
            /// Each notification's value is passed on as raw bytes; its parsing is left to the
            /// event's handlers.
            /// </summary>
            public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) => owner.BLEDataPacket?.Invoke(owner, characteristic.GetValue());
        }
    }
}
