using System;
using HidLibrary;
using System.Threading;
using System.Timers;
using System.Linq;

namespace GarvaTo
{
    /// <summary>
    /// Comunications over Hid
    /// </summary>
    class Hid
    {
        HidDevice device;
        const int vendorId = 1240;
        const int productId = 60;
        readonly System.Timers.Timer timer;
        readonly AutoResetEvent onReportEvent; // a thread event synchronizer
        byte[] buffer;
        byte[] received = new byte[0]; // reports of the response so far

        /// <summary>
        /// Constructor that opens HID interface, if present.
        /// </summary>
        public Hid()
        {
            // WaitOne in Request blocks on this event until OnReport sets it from the reader
            // thread.
            onReportEvent = new AutoResetEvent(false);

            // Create a timer for plug_and_play support
            timer = new System.Timers.Timer(100);
            timer.Elapsed += OnTimerElapsed;

            device = HidDevices
                    .Enumerate(vendorId, productId)
                    .FirstOrDefault();

            if (device != null)
            {
                device.Inserted += OnDeviceInserted;
                device.Removed += OnDeviceRemoved;
                // Monitoring is switched on only for a device found at construction time.
                // Otherwise the 100 ms timer polls until the device appears.
                device.MonitorDeviceEvents = true;
            }
            else
                timer.Start(); // start poller on the HID interface
        }

        /// <summary>
        /// Makes a request-response command on the Hid channel 
        /// </summary>
        /// <param name="data"></param>
        /// <param name="delay">Max time out</param>
        /// <returns>Data response, if empty there was no response</returns>
        public byte[] Request(byte[] data, int delay = 5000)
        {
            try
            {
                if (device == null || !device.IsConnected)
                    return new byte[0];

                if (!device.IsOpen)
                    device.OpenDevice();

                // a report from an earlier request or an insertion is no answer to this one
                onReportEvent.Reset();
                received = new byte[0];

                // hid frames always 64 bytes long per packet
                var tx = PrinterBootProtocol.CodeMessage(data).ToList();
                // The encoded frame is split into 64-byte reports. For example, a 150-byte frame
                // goes out as 64, 64 and 22 bytes.
                while (tx.Count > 0)
                {
                    HidReport report = device.CreateReport();
                    report.ReportId = 0;
                    var size = Math.Min(64, tx.Count);
                    report.Data = tx.Take(size).ToArray();
                    tx = tx.Skip(size).ToList();

                    device.WriteReport(report);
                }

                device.ReadReport(OnReport);  // start aync operation
                if (onReportEvent.WaitOne(delay))
                    return (byte[])buffer.Clone();

                return new byte[0];
            }
            catch
            {
                // suppress all exceptions
                return new byte[0];
            }
        }

        public bool IsConnected => device?.IsConnected == true;

        #region Private methods

        // a different thread
        private void OnReport(HidReport report)
        {
            // device may be unplugged already
            if (device == null || !device.IsConnected)
            {
                buffer = new byte[0];
                onReportEvent.Set();
                return;
            }

            // decode response and return; a frame longer than one report is read on until it decodes
            if (report.Data.Length != 0 && report.ReadStatus == HidDeviceData.ReadStatus.Success)
            {
                received = received.Concat(report.Data).ToArray();
                buffer = PrinterBootProtocol.DecodeMessage(received);
                if (buffer.Length != 0)
                    onReportEvent.Set();
                else
                    device.ReadReport(OnReport);
            }
            else if (report.ReadStatus != HidDeviceData.ReadStatus.NotConnected)
                device.ReadReport(OnReport); // Reread!
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            var found = HidDevices
                .Enumerate(vendorId, productId)
                .FirstOrDefault();
            if (found == null)
                return;
            device = found;
            device.Inserted += OnDeviceInserted;
            device.Removed += OnDeviceRemoved;
            device.MonitorDeviceEvents = true;
            // Polling stops once a device is attached. OnDeviceRemoved starts it again.
            timer.Stop(); // do not monitor 		
        }

        private void OnDeviceInserted()
        {
            // start async operation
            device.ReadReport(OnReport);
        }
        private void OnDeviceRemoved()
        {
            if (device != null)
            {
                device.CloseDevice();
                device.MonitorDeviceEvents = false;
                device.Inserted -= OnDeviceInserted;
                device.Removed -= OnDeviceRemoved;
                device.Dispose();
            }
            timer.Start();
        }
        #endregion
    }
}
