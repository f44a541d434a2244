/*
 * Event data holding one text message, stored unchecked by the constructor and settable afterward.
 */
using System;

namespace NorvoLor
{
    public class BroodToothDeviceMessageEventArgs : EventArgs
    {
        public string Message { get; set; }

        public BroodToothDeviceMessageEventArgs(string message)
        {
            this.Message = message;
        }
    }
}
