// Stand-in for the NorvoLor sensors themselves (their radio and firmware), read from the data file
// that NORVOLOR_SENSORS names (default: the sample stubs/sensors.json, which the build copies beside
// the program). Each sensor advertises its newest reading and answers the commands written to its
// command characteristic with notifications on its data characteristic; every byte comes from the
// file, the sensor's state and the command.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using Java.Util;

namespace StandIns
{
    /// <summary>The phone's Bluetooth thread: callbacks run here one at a time, in order.</summary>
    public static class Radio
    {
        static readonly BlockingCollection<Action> jobs = new BlockingCollection<Action>();

        static Radio()
        {
            new Thread(() => { foreach (var job in jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true, Name = "Bluetooth" }.Start();
        }

        public static void Post(Action job, int delay = 0)
        {
            if (delay == 0)
                jobs.Add(job);
            else
                Task.Delay(delay).ContinueWith(_ => jobs.Add(job));
        }
    }

    public static class SimulatedSensors
    {
        class SensorFile
        {
            public List<SimulatedSensor> Sensors { get; set; }
        }

        static readonly Lazy<List<SimulatedSensor>> all = new Lazy<List<SimulatedSensor>>(Load);

        public static IReadOnlyList<SimulatedSensor> All => all.Value;

        static List<SimulatedSensor> Load()
        {
            string path = Environment.GetEnvironmentVariable("NORVOLOR_SENSORS");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(AppContext.BaseDirectory, "sensors.json");
            var file = JsonSerializer.Deserialize<SensorFile>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var sensor in file.Sensors)
                sensor.Start(now);
            return file.Sensors;
        }
    }

    /// <summary>
    /// One sensor. Readings are [column values] as Columns names them (tempC, humidity, left,
    /// right, left2, right2; weights in the sensor's unit), one each Period seconds, the last one a
    /// period before the file is loaded. The log holds a period and time record (none on old
    /// firmware), then one entry per reading; entry n is sample n, and Elapsed is the newest
    /// sample's number.
    /// </summary>
    public class SimulatedSensor
    {
        // The firmware's command opcodes and GATT layout.
        const byte ReadStatus = 0x01, ReadCal = 0x02, ReadLog = 0x03, SetSampling = 0x04, SetAdvertising = 0x05, EraseLog = 0x06, PowerOff = 0x07;
        static readonly UUID Service = UUID.FromString("6e766c00-7f1a-4c3e-9b21-5d0c7a3e1b00");
        static readonly UUID Command = UUID.FromString("6e766c01-7f1a-4c3e-9b21-5d0c7a3e1b00");
        static readonly UUID Data = UUID.FromString("6e766c02-7f1a-4c3e-9b21-5d0c7a3e1b00");
        static readonly UUID ClientConfig = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");

        public class Cal
        {
            public int LeftB { get; set; }
            public int LeftM { get; set; }
            public int RightB { get; set; }
            public int RightM { get; set; }
            public int Tempco { get; set; }
            public double TempF { get; set; }
        }

        public string Address { get; set; }
        public int Model { get; set; }
        public string Firmware { get; set; }
        public int Rssi { get; set; }
        public int Battery { get; set; }
        public int Period { get; set; }
        public int AdvertisingRate { get; set; }
        public Cal Calibration { get; set; }
        public string[] Columns { get; set; }
        public double[][] Readings { get; set; }

        internal bool Powered = true;
        internal BluetoothGatt Link;
        List<byte[]> log;
        Timer live;

        int Major => int.Parse(Firmware.Split('.')[0]);
        int Minor => int.Parse(Firmware.Split('.')[1]);
        bool FourChannels => Model == 49 || Model == 57 || Model == 58;
        double[] Newest => Readings[Readings.Length - 1];
        int Elapsed => Math.Max(0, log.Count - 1);

        double Value(double[] reading, string column)
        {
            int i = Array.IndexOf(Columns, column);
            return i < 0 ? 0 : reading[i];
        }

        /// <summary>Firmware below 2 outside the 47 family: status in the old layout, log entries without record type or battery.</summary>
        bool Old => Major < 2 && !Family47;

        /// <summary>The 47 family, whose temperatures are hundredths of a degree C plus 50.</summary>
        bool Family47 => Model == 47 || Model == 49 || Model == 52 || Model == 56 || Model == 57 || Model == 58;

        /// <summary>
        /// Hundredths of a degree C plus 50 on the 47 family, 0..65536 = -40..125 C on model 41 and
        /// firmware below 2, the 0..65535 = -49..266 F scale on others.
        /// </summary>
        int Temperature(double[] reading)
        {
            double c = Value(reading, "tempC");
            if (Family47)
                return (int)Math.Round((c + 50) * 100);
            if (Model == 41 || Major < 2)
                return (int)Math.Round((c + 40) * 65536 / 165);
            return (int)Math.Round((c * 9 / 5 + 32 + 49) * 65535 / 315);
        }

        int Weight(double[] reading, string column) => (int)Math.Round(Value(reading, column) * 100) + 32767;

        /// <summary>The load cell's raw count that the sensor's calibration turns into this weight.</summary>
        static int Counts(double weight, int b, int m) => ((int)Math.Round(weight * 10000000 / m) - b) & 0xFFFFFF;

        static void Put(byte[] bytes, int at, int value, int length = 2)
        {
            for (int i = 0; i < length; i++)
                bytes[at + i] = (byte)(value >> (8 * i));
        }

        /// <summary>A new log, at start and after an erase: its period and time records dated start (none on old firmware).</summary>
        void NewLog(int start)
        {
            var first = new byte[16];
            if (Old)
                log = new List<byte[]>();
            else if (FourChannels)
            {
                first[0] = 0xFB;
                BinaryPrimitives.WriteUInt16BigEndian(first.AsSpan(2), (ushort)Period);
                Put(first, 4, start, 4);
                Put(first, 10, AdvertisingRate);
                log = new List<byte[]> { first };
            }
            else
            {
                first[0] = 0xF2;
                Put(first, 1, Period);
                var time = new byte[16];
                time[0] = 0xF1;
                BinaryPrimitives.WriteInt32BigEndian(time.AsSpan(1), start);
                log = new List<byte[]> { first, time };
            }
        }

        internal void Start(long now)
        {
            NewLog((int)(now - (long)Readings.Length * Period));
            string[] channels = Model == 49 ? new[] { "right", "left", "right2", "left2" } : new[] { "left", "right", "left2", "right2" };
            foreach (var reading in Readings)
            {
                var entry = new byte[16];
                entry[0] = (byte)Battery;
                Put(entry, 1, Temperature(reading));
                entry[3] = (byte)Value(reading, "humidity");
                for (int i = 0; i < 4; i++)
                    Put(entry, 4 + 2 * i, Weight(reading, channels[i]));
                log.Add(Old ? entry[1..] : entry);
            }
            live = new Timer(_ => Radio.Post(SendLive), null, 5000, 5000);
        }

        internal List<BluetoothGattService> Services => new List<BluetoothGattService>
        {
            new BluetoothGattService(Service, new BluetoothGattCharacteristic(Command), new BluetoothGattCharacteristic(Data, new BluetoothGattDescriptor(ClientConfig)))
        };

        /// <summary>Flags, manufacturer data with the newest reading at the offsets the app reads, then the name.</summary>
        internal byte[] Advertisement()
        {
            var a = new byte[62];
            var r = Newest;
            int t = Temperature(r);
            a[0] = 2; a[1] = 1; a[2] = 6;
            a[3] = 27; a[4] = 0xFF; a[5] = 0xFF; a[6] = 0xFF;
            for (int i = 0; i < 3; i++)
                a[7 + i] = Convert.ToByte(Address.Split(':')[3 + i], 16);
            a[10] = (byte)Model; a[11] = (byte)Minor; a[12] = (byte)Major;
            a[13] = (byte)t; a[19] = (byte)(t >> 8);
            a[14] = (byte)Battery;
            Put(a, 15, Elapsed);
            Put(a, 17, t);
            Put(a, 20, Weight(r, "left"));
            Put(a, 22, Weight(r, "right"));
            a[24] = (byte)Value(r, "humidity");
            Put(a, 25, Weight(r, "left2"));
            Put(a, 27, Weight(r, "right2"));
            Put(a, 29, (int)Math.Round((Value(r, "left") + Value(r, "right") + Value(r, "left2") + Value(r, "right2")) * 100) + 32767);
            a[31] = 9; a[32] = 0x09;
            Encoding.ASCII.GetBytes("NorvoLor", 0, 8, a, 33);
            return a;
        }

        void Send(byte[] packet) => Link?.Notify(Service, Data, packet);

        internal void Receive(UUID characteristic, byte[] command)
        {
            if (!characteristic.Equals(Command) || command.Length == 0)
                return;
            int Arg(int i) => BinaryPrimitives.ReadInt32LittleEndian(command.AsSpan(1 + 4 * i));
            switch (command[0])
            {
                case ReadStatus:
                    var status = new byte[20];
                    status[0] = 1;
                    Encoding.ASCII.GetBytes($"v{Major}.{Minor:00}".PadRight(6), 0, 6, status, Old ? 3 : 7);
                    Put(status, 14, Elapsed);
                    Put(status, Old ? 17 : 18, Period);
                    Send(status);
                    break;
                case ReadCal:
                    if (Calibration == null)
                        break;
                    var cal = new byte[20];
                    cal[0] = 2;
                    Put(cal, 1, Calibration.LeftB / 10 + 32767);
                    Put(cal, 3, Calibration.LeftM + 32767);
                    Put(cal, 5, Calibration.RightB / 10 + 32767);
                    Put(cal, 7, Calibration.RightM + 32767);
                    Put(cal, 9, Calibration.Tempco + 32767);
                    Put(cal, 11, (int)Math.Round((Calibration.TempF + 49) * 65535 / 315));
                    Send(cal);
                    break;
                case ReadLog:
                    SendLog(Arg(0), Arg(1), Arg(2));
                    break;
                case SetSampling:
                    Period = Arg(0);
                    break;
                case SetAdvertising:
                    AdvertisingRate = Arg(0);
                    break;
                case EraseLog:
                    NewLog((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    break;
                case PowerOff:
                    Powered = false;
                    Link?.Drop();
                    break;
            }
        }

        /// <summary>
        /// Samples start to start + length (length 0: to the newest) in 20-byte packets: type 5, the
        /// first sample's number in three bytes, then 16-byte entries (format 49), 3-byte ones
        /// (format 0) or 8-byte ones. Format 49 sends its last entry as type 6; others end with a
        /// bare type 6.
        /// </summary>
        void SendLog(int start, int length, int format)
        {
            int size = format == 49 ? 16 : format == 0 ? 3 : 8, perPacket = 16 / size;
            int end = length == 0 ? log.Count : Math.Min(log.Count, start + length + 1);
            for (int i = start; i < end; i += perPacket)
            {
                int n = Math.Min(perPacket, end - i);
                var packet = new byte[4 + n * size];
                packet[0] = (byte)(format == 49 && i + n == end ? 6 : 5);
                Put(packet, 1, i, 3);
                for (int k = 0; k < n; k++)
                    Array.Copy(log[i + k], 0, packet, 4 + k * size, size);
                Send(packet);
            }
            if (format != 49 || start >= end)
            {
                var last = new byte[4];
                last[0] = 6;
                Put(last, 1, Math.Max(start, end), 3);
                Send(last);
            }
        }

        /// <summary>While sampling every 5 s and connected: the newest reading as a live packet.</summary>
        void SendLive()
        {
            if (Period != 5 || Link == null)
                return;
            var r = Newest;
            var p = new byte[20];
            p[0] = (byte)(FourChannels ? 7 : 3);
            Put(p, 1, Elapsed);
            Put(p, 4, (int)Math.Round(23548 + Battery * 33.64));
            Put(p, 6, Temperature(r));
            Put(p, 8, (int)Value(r, "humidity"));
            if (Calibration != null)
            {
                Put(p, 10, Counts(Value(r, "left"), Calibration.LeftB, Calibration.LeftM), 3);
                Put(p, 13, Counts(Value(r, "right"), Calibration.RightB, Calibration.RightM), 3);
            }
            else
            {
                Put(p, 10, Weight(r, "left"));
                Put(p, 12, Weight(r, "right"));
                Put(p, 14, Weight(r, "left2"));
                Put(p, 16, Weight(r, "right2"));
            }
            Send(p);
        }
    }
}
