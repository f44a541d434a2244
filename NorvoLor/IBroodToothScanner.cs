using System;

namespace NorvoLor
{
    /// <summary>
    /// The platform's Bluetooth LE scanner. Nothing awaits the commands: replies arrive as
    /// BLEMessage ("B42_Connecting", "B42_Ready", "B42_Disconnected") and BLEDataPacket events.
    /// </summary>
    public interface IBroodToothScanner
    {
        event EventHandler<BroodToothDeviceDiscoveredEventArgs> DeviceDiscovered;
        event EventHandler<string> BLEMessage;
        event EventHandler<byte[]> BLEDataPacket;

        void ScanForDevices(bool scan);
        void StopScan();
        bool checkBLE();
        void connectNorvoLorDevice(BroodToothDevice device, bool connect);
        void disconnectNorvoLorDevice();
        void readStatus();
        void readCal();
        void readData(int start, int length, int format);
        void setSamplingDuration(int seconds);
        void setAdvertisingRate(int rate);
        void OTAErase1();
        void turnOffT2();
        void resetBLE();
    }
}
