using System.Collections.Generic;
using System.Linq;
using System.Management;
using Xunit;

namespace GarvaTo.Tests
{
    public class PortOrderTests
    {
        static ManagementBaseObject Device(string deviceId, string caption)
        {
            return new ManagementBaseObject("Win32_PnPEntity",
                new Dictionary<string, object> { ["DeviceID"] = deviceId, ["Caption"] = caption });
        }

        [Fact]
        public void UsbPortsComeFirstByVendorPriority()
        {
            // Instances is static, so the finally block empties it and later tests don't see these
            // devices.
            ManagementObjectSearcher.Instances.AddRange(new[]
            {
                Device(@"FTDIBUS\VID_0403+PID_6001+A1\0000", "USB Serial Port (COM5)"),
                Device(@"USB\VID_04D8&PID_000A\6&1", "USB Serial Device (COM12)"),
            });
            try
            {
                // COM12 comes before COM5 even though it is listed second. The plain port list
                // follows the preferred ports.
                var expected = new[] { "COM12", "COM5" }.Concat(Printer.GetSerialPorts());

                Assert.Equal(expected, Printer.GetSerialPortsWithPreference());
            }
            finally
            {
                ManagementObjectSearcher.Instances.Clear();
            }
        }
    }
}
