using System;

namespace GarvaTo
{
    /// <summary>
    /// The user must unplug and plug the USB cable again
    /// </summary>
    class UsbCableException : Exception
    {
        public UsbCableException(string message) : base(message)
        {
        }
    }
}
