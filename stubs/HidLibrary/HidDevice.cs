// Replacement for HidLibrary, which NuGet does not serve: only the members that Hid.cs calls,
// handing the real work on to HidSharp. On the wire the report id goes first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HidSharp;

namespace HidLibrary
{
    public static class HidDevices
    {
        public static IEnumerable<HidDevice> Enumerate(int vendorId, int productId)
        {
            return DeviceList.Local.GetHidDevices(vendorId, productId).Select(device => new HidDevice(device));
        }
    }

    public class HidDeviceData
    {
        public enum ReadStatus
        {
            Success,
            ReadError,
            NotConnected
        }
    }

    public class HidReport
    {
        public byte ReportId { get; set; }
        /// <summary>
        /// The report without its id
        /// </summary>
        public byte[] Data { get; set; } = new byte[0];
        public HidDeviceData.ReadStatus ReadStatus { get; set; }
    }

    public class HidDevice : IDisposable
    {
        readonly HidSharp.HidDevice device;
        HidStream stream;
        bool monitorDeviceEvents;
        bool wasConnected;

        public event Action Inserted;
        public event Action Removed;

        internal HidDevice(HidSharp.HidDevice device)
        {
            this.device = device;
        }

        public bool IsConnected => DeviceList.Local.GetHidDevices().Any(x => x.DevicePath == device.DevicePath);

        public bool IsOpen => stream != null;

        /// <summary>
        /// Raises Inserted and Removed as the device comes and goes
        /// </summary>
        public bool MonitorDeviceEvents
        {
            get => monitorDeviceEvents;
            set
            {
                if (value == monitorDeviceEvents)
                    return;
                monitorDeviceEvents = value;
                wasConnected = IsConnected;
                if (value)
                    DeviceList.Local.Changed += OnDeviceListChanged;
                else
                    DeviceList.Local.Changed -= OnDeviceListChanged;
            }
        }

        public void OpenDevice()
        {
            if (device.TryOpen(out var opened))
                stream = opened;
        }

        public void CloseDevice()
        {
            stream?.Dispose();
            stream = null;
        }

        public HidReport CreateReport()
        {
            return new HidReport();
        }

        /// <summary>
        /// Writes the report id and data, padded to the device's output report length
        /// </summary>
        public void WriteReport(HidReport report)
        {
            var buffer = new byte[Math.Max(device.GetMaxOutputReportLength(), report.Data.Length + 1)];
            buffer[0] = report.ReportId;
            report.Data.CopyTo(buffer, 1);
            stream.Write(buffer);
        }

        /// <summary>
        /// Reads one report on another thread and hands it to the callback
        /// </summary>
        public void ReadReport(Action<HidReport> callback)
        {
            if (!IsOpen)
                OpenDevice();
            var reading = stream;
            new Thread(() =>
            {
                var report = new HidReport();
                try
                {
                    var data = reading.Read();
                    report.ReportId = data[0];
                    report.Data = data.Skip(1).ToArray();
                    report.ReadStatus = HidDeviceData.ReadStatus.Success;
                }
                catch
                {
                    // a device that could not be opened counts as not connected, so it is not read again
                    report.ReadStatus = reading != null && IsConnected
                        ? HidDeviceData.ReadStatus.ReadError
                        : HidDeviceData.ReadStatus.NotConnected;
                }
                callback(report);
            })
            {
                IsBackground = true
            }.Start();
        }

        public void Dispose()
        {
            MonitorDeviceEvents = false;
            CloseDevice();
        }

        void OnDeviceListChanged(object sender, DeviceListChangedEventArgs e)
        {
            var connected = IsConnected;
            if (connected == wasConnected)
                return;
            wasConnected = connected;
            if (connected)
                Inserted?.Invoke();
            else
                Removed?.Invoke();
        }
    }
}
