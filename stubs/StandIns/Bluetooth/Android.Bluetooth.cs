// Stand-in for Android's Bluetooth API (Mono.Android: Android.Bluetooth and Java.Util.UUID), the
// members DroidTooth calls. The adapter reaches the simulated sensors of SimulatedSensors.cs; as on
// a phone, every callback arrives on the Bluetooth thread (Radio), never on the caller's.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIns;

namespace Java.Util
{
    public sealed class UUID
    {
        readonly Guid value;
        UUID(Guid value) { this.value = value; }
        /// <summary>
        /// Guid.Parse also accepts forms that Java's UUID.fromString rejects, such as braces or no
        /// dashes, and throws FormatException instead of IllegalArgumentException.
        /// </summary>
        public static UUID FromString(string text) => new UUID(Guid.Parse(text));
        public override bool Equals(object o) => o is UUID u && u.value == value;
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString();
    }
}

namespace Android.Bluetooth
{
    using Java.Util;

    public enum GattStatus { Success = 0, Failure = 257 }
    public enum ProfileState { Disconnected = 0, Connected = 2 }
    public enum State { Off = 10, TurningOn = 11, On = 12, TurningOff = 13 }

    public class BluetoothAdapter
    {
        static readonly BluetoothAdapter adapter = new BluetoothAdapter();

        public static BluetoothAdapter DefaultAdapter => adapter;

        public State State { get; private set; } = State.On;

        public bool IsEnabled => State == State.On;

        /// <summary>Null while Bluetooth is off, as on Android.</summary>
        public LE.BluetoothLeScanner BluetoothLeScanner => IsEnabled ? LE.BluetoothLeScanner.Instance : null;

        /// <summary>
        /// Any string is accepted, while Android throws IllegalArgumentException for an address
        /// that is not a valid MAC.
        /// </summary>
        public BluetoothDevice GetRemoteDevice(string address) => new BluetoothDevice(address);

        /// <summary>Turns the radio off, which takes a moment: scans end and every link drops.</summary>
        public bool Disable()
        {
            if (State == State.Off)
                return true;
            State = State.TurningOff;
            LE.BluetoothLeScanner.Instance.StopAll();
            foreach (var sensor in SimulatedSensors.All)
                sensor.Link?.Drop();
            // The caller is blocked for two seconds, whereas Android's disable returns at once and
            // the state change arrives later as a broadcast.
            System.Threading.Thread.Sleep(2000);
            State = State.Off;
            Terminal.Out.WriteLine("[bluetooth] off");
            return true;
        }

        /// <summary>Turns the radio on, which takes a moment.</summary>
        public bool Enable()
        {
            if (State == State.On)
                return true;
            State = State.TurningOn;
            // The caller is blocked here too, whereas Android's enable returns at once and the
            // state changes later.
            System.Threading.Thread.Sleep(2000);
            State = State.On;
            Terminal.Out.WriteLine("[bluetooth] on");
            return true;
        }
    }

    public class BluetoothDevice
    {
        internal BluetoothDevice(string address) { Address = address; }

        public string Address { get; }

        /// <summary>The link comes up (or fails) later, on the Bluetooth thread.</summary>
        public BluetoothGatt ConnectGatt(Android.Content.Context context, bool autoConnect, BluetoothGattCallback callback)
        {
            // Context and autoConnect are ignored: the attempt fails after two seconds even with
            // autoConnect true, where Android would keep waiting for the device.
            var sensor = SimulatedSensors.All.FirstOrDefault(s => s.Address == Address);
            var gatt = new BluetoothGatt(sensor, callback);
            Radio.Post(gatt.Open, 300);
            return gatt;
        }
    }

    public abstract class BluetoothGattCallback
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState) { }
        public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status) { }
        public virtual void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status) { }
        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) { }
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) { }
    }

    /// <summary>
    /// One link to a sensor. Like Android it takes one write at a time: a write made before the
    /// previous one's OnCharacteristicWrite returns false.
    /// </summary>
    public class BluetoothGatt
    {
        readonly SimulatedSensor sensor;
        readonly BluetoothGattCallback callback;
        List<BluetoothGattService> services = new List<BluetoothGattService>();
        bool connected, closed, writing;

        internal BluetoothGatt(SimulatedSensor sensor, BluetoothGattCallback callback)
        {
            this.sensor = sensor;
            this.callback = callback;
        }

        internal void Open()
        {
            if (closed)
                return;
            if (sensor == null || !sensor.Powered || !BluetoothAdapter.DefaultAdapter.IsEnabled || sensor.Link != null)
            {
                // Android gives up on an unreachable device with an error status.
                Radio.Post(() => { if (!closed) callback.OnConnectionStateChange(this, GattStatus.Failure, ProfileState.Disconnected); }, 2000);
                return;
            }
            connected = true;
            sensor.Link = this;
            callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected);
        }

        public bool DiscoverServices()
        {
            if (!connected)
                return false;
            Radio.Post(() =>
            {
                services = sensor.Services;
                if (connected && !closed)
                    callback.OnServicesDiscovered(this, GattStatus.Success);
            });
            return true;
        }

        public BluetoothGattService GetService(UUID uuid) => services.FirstOrDefault(s => s.Uuid.Equals(uuid));

        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            characteristic.Notifying = enable;
            return true;
        }

        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            if (!connected || writing)
                return false;
            writing = true;
            byte[] value = descriptor.GetValue();
            Radio.Post(() =>
            {
                writing = false;
                descriptor.Stored = value;
                if (connected && !closed)
                    callback.OnDescriptorWrite(this, descriptor, GattStatus.Success);
            });
            return true;
        }

        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if (!connected || writing)
                return false;
            writing = true;
            byte[] value = characteristic.GetValue();
            Radio.Post(() =>
            {
                writing = false;
                if (!connected)
                    return;
                sensor.Receive(characteristic.Uuid, value);
                if (!closed)
                    callback.OnCharacteristicWrite(this, characteristic, GattStatus.Success);
            });
            return true;
        }

        public void Disconnect() => Radio.Post(Drop);

        public void Close() => closed = true;

        /// <summary>The link ends, asked for or lost (sensor off, radio off).</summary>
        internal void Drop()
        {
            if (!connected)
                return;
            connected = false;
            sensor.Link = null;
            Radio.Post(() => { if (!closed) callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected); });
        }

        /// <summary>A notification from the sensor, delivered if the app enabled it.</summary>
        internal void Notify(UUID service, UUID uuid, byte[] value)
        {
            Radio.Post(() =>
            {
                var characteristic = GetService(service)?.GetCharacteristic(uuid);
                if (!connected || closed || characteristic == null || !characteristic.Notifying || !characteristic.Descriptors.Any(d => d.Stored != null && d.Stored[0] != 0))
                    return;
                characteristic.SetValue(value);
                callback.OnCharacteristicChanged(this, characteristic);
            });
        }
    }

    public class BluetoothGattService
    {
        internal BluetoothGattService(UUID uuid, params BluetoothGattCharacteristic[] characteristics)
        {
            Uuid = uuid;
            Characteristics = characteristics;
        }

        public UUID Uuid { get; }
        internal BluetoothGattCharacteristic[] Characteristics;

        public BluetoothGattCharacteristic GetCharacteristic(UUID uuid) => Characteristics.FirstOrDefault(c => c.Uuid.Equals(uuid));
    }

    public class BluetoothGattCharacteristic
    {
        byte[] value;

        internal BluetoothGattCharacteristic(UUID uuid, params BluetoothGattDescriptor[] descriptors)
        {
            Uuid = uuid;
            Descriptors = descriptors;
        }

        public UUID Uuid { get; }
        internal BluetoothGattDescriptor[] Descriptors;
        internal bool Notifying;

        public byte[] GetValue() => value;
        public bool SetValue(byte[] value)
        {
            this.value = value;
            return true;
        }

        public BluetoothGattDescriptor GetDescriptor(UUID uuid) => Descriptors.FirstOrDefault(d => d.Uuid.Equals(uuid));
    }

    public class BluetoothGattDescriptor
    {
        byte[] value;

        public static IList<byte> EnableNotificationValue { get; } = new byte[] { 1, 0 };

        internal BluetoothGattDescriptor(UUID uuid) { Uuid = uuid; }

        public UUID Uuid { get; }
        /// <summary>What the sensor holds after the write.</summary>
        internal byte[] Stored;

        public byte[] GetValue() => value;
        public bool SetValue(byte[] value)
        {
            this.value = value;
            return true;
        }
    }
}
