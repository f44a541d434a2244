/*
 * Event data carrying one discovered BroodToothDevice to handlers; the constructor stores it in
 * Device.
 */
using System;

namespace NorvoLor
{
    public class BroodToothDeviceDiscoveredEventArgs : EventArgs
    {
        public BroodToothDevice Device { get; set; }

        public BroodToothDeviceDiscoveredEventArgs(BroodToothDevice device)
        {
            Device = device;
        }
    }
}
