using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace GarvaTo
{
    /// <summary>
    /// A device that Windows lists with a serial port, "(COMn)" in its caption
    /// </summary>
    class UsbDeviceInfo
    {
        public string DeviceID { get; private set; }
        public string Caption { get; private set; }

        /// <summary>
        /// Asks WMI for the devices whose caption holds a serial port. FTDI ids start with
        /// FTDIBUS, not USB, so they are selected by caption.
        /// </summary>
        public static List<UsbDeviceInfo> GetUsbDevices()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT DeviceID, Caption FROM Win32_PnPEntity"))
            {
                return searcher.Get()
                    .Cast<ManagementBaseObject>()
                    .Select(device => new UsbDeviceInfo
                    {
                        DeviceID = (string)device["DeviceID"],
                        Caption = (string)device["Caption"]
                    })
                    .Where(device => device.Caption != null && device.Caption.Contains("(COM"))
                    .ToList();
            }
        }
    }
}
