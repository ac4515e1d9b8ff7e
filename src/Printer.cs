using System;
using System.Linq;
using System.IO.Ports;
using NLog;
using System.Text.RegularExpressions;

namespace GarvaTo
{
    /// <summary>
    /// Management of communications with printer, usb, serial, etc.
    /// </summary>
    internal class Printer
    {
        private readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public PrinterMode PrinterMode { get; private set; }

        readonly SerialPort serialPort;
        readonly Serial serial;
        readonly Hid hid;

        string sh = "";
        string sv = "";

        public delegate bool RequestCheck(byte[] request, byte[] response);

        /// <summary>
        /// Constructor, Management of communications with printer.
        /// </summary>
        /// <param name="serialPort">Serial port passed by user(has portName, baudRate and parity)</param> 
        public Printer(SerialPort serialPort)
        {
            // A port that is still open in the caller's object is closed here so that the internal
            // Serial instance can open the same port name later without a conflict.
            if (serialPort.IsOpen)
                serialPort.Close();

            this.serialPort = serialPort;
            this.serial = new Serial();
            this.hid = new Hid();
        }

        /// <summary>
        /// Close serial port
        /// </summary>
        public void Close()
        {
            serial.Close();
        }

        /// <summary>
        /// Generic request using serial or hid port
        /// <para>Wrappers of data protocols, serial or Hid, reinterpret and format</para>
        /// </summary>
        /// <param name="response">Variable that stores the response packet</param>
        /// <param name="request">Byte array with data request</param>
        /// <param name="requestCheck">Boolean function, verify if the envelope request is consistent with the request.</param>
        /// <param name="retries">Number of retries</param>
        /// <param name="delay">Delay in milliseconds, printer needs more delay in some commands</param>
        /// <returns>If success response packet in response</returns>
        public bool Request(out byte[] response, byte[] request,
            RequestCheck requestCheck = null, int retries = 3, int delay = 0)
        {
            // Request only ever talks to a printer that is in bootloader mode; in Tax or Unknow
            // mode every try yields an empty response, so the call returns false unless the custom
            // check accepts an empty response.
            var success = false;
            response = new byte[0];
            if (retries <= 0)
                retries = 1;

            // min required for slower commands
            delay = Math.Max(2000, delay);

            // default check _not_ empty
            var checkIfNotEmpty = new RequestCheck(
                    delegate (byte[] req, byte[] res) { return res.Length != 0; });

            // The loop ends at the first try that passes the check. A retries value of zero or
            // less still gives one try.
            for (var i = 0; i < retries && !success; i++)
            {
                switch (PrinterMode)
                {
                    case PrinterMode.BootloaderOverCDC:
                        response = serial.RequestInBootMode(request, delay);
                        break;

                    case PrinterMode.BootloaderOverHID:
                        response = hid.Request(request, delay);
                        break;

                    default:
                        response = new byte[0];
                        break;
                }

                // A custom check replaces the non-empty test entirely; it is not run in addition
                // to it.
                success = requestCheck != null
                    ? requestCheck(request, response)
                    : checkIfNotEmpty(request, response);

                Logger.Trace($"Request: Try = {i + 1} / Successfull {success}");
                Logger.Trace("TX: " + BitConverter.ToString(request));
                Logger.Trace("RX: " + BitConverter.ToString(response));
            }

            return success;
        }

        /// <summary>
        /// Runs tests to find out if the printer is responding to protocol packets with a user-specified serial port
        /// </summary>
        /// <returns>Printer mode detect</returns>
        public PrinterMode TestUserConfig()
        {
            return TestSerialPort(
                    serialPort.PortName,
                    serialPort.BaudRate,
                    serialPort.Parity);
        }

        /// <summary>
        /// Runs test to find out if the printer is responding to protocol packets or hid
        /// <para>Test communications in different channels/doorways (COM1, COM2, ...), baudrates (614400, 9600, ...) and parity (EVEN, NONE).</para>
        /// </summary>
        /// <returns></returns>
        public PrinterMode Find()
        {
            // Ports of USB devices first, by preference
            var ports = GetSerialPortsWithPreference();

            var baudrates = new int[] {
                614400, 9600 , 19200 , 38400 , 115200
            };
            Parity[] parities = {
                Parity.Even, Parity.None
            };

            foreach (var port in ports)
            {
                foreach (var baudrate in baudrates)
                {
                    foreach (var parity in parities)
                    {
                        // The search stops at the first port, speed and parity combination that
                        // answers. The order of the three arrays therefore decides which
                        // combination wins, with 614400 baud and even parity tried first on every
                        // port.
                        if (TestSerialPort(port, baudrate, parity) != PrinterMode.Unknow)
                            return PrinterMode;
                    }
                }
            }

            // When nothing answers, this is the Unknow mode left behind by the last TestSerialPort
            // call.
            return PrinterMode;
        }

        /// <summary>
        /// Get printer model getted from test
        /// </summary>
        /// <returns>Printer model string</returns>
        public string GetModel()
        {
            // SH is preferred. SV is only used when SH was rejected or never parsed, which also
            // covers the hard-coded PANTUM case, where SH is always cleared.
            return sh != "" ? sh : sv;
        }

        /// <summary>
        /// Return if printer responded to the SH command.
        /// </summary>
        /// <returns></returns>
        public bool RespondsToShCommand()
        {
            return sh != "";
        }

        #region Bootloader

        /// <summary>
        /// Runs all operations to put a printer in bootloader-mode ready to receive firmware updates.
        /// </summary>
        public void JumpToBootLoader()
        {
            if (PrinterMode == PrinterMode.BootloaderOverHID)
            {
                Logger.Debug("Printer is already in bootloader mode over HID");
                return;
            }
            if (PrinterMode == PrinterMode.BootloaderOverCDC)
            {
                Logger.Debug("Printer is already in bootloader mode over USB CDC");
                // is on bootloader yet, open the port...
                serial.Open();
                return;
            }

            Logger.Debug($"Trying to jump to boot...");
            // The jump command is sent in the fiscal (tax) framing because the printer is still
            // running the fiscal application at this point.
            var jump = PrinterTaxProtocol.CodeMessage("g");
            serial.Write(jump);
            // The printer needs time to restart and enumerate again before any port is probed.
            System.Threading.Thread.Sleep(3000);

            // on Windows 7 or below, user must cycle usb cable
            if (Bootloader.IsWindowsSevenOrBellow())
                throw new UsbCableException(Properties.Error.UsbCableUnplugAndPlug);

            // the bootloader port may be preconfigured to 614400, Parity.NONE			
            serialPort.BaudRate = 614400;
            // These values are written to the caller's port object, so TestUserConfig probes the
            // bootloader settings first. Find is a fallback that scans every port.
            serialPort.Parity = Parity.None;
            if (TestUserConfig() == PrinterMode.Unknow)
                Find();

            if (PrinterMode == PrinterMode.Unknow)
            {
                serial.Close();
                throw new PrinterException(Properties.Error.PrinterNotReady);
            }
            // If the printer still answers in fiscal mode after the jump command, it did not enter
            // the bootloader.
            if (PrinterMode == PrinterMode.Tax)
            {
                serial.Close();
                throw new PrinterException(Properties.Error.PrinterPutJumper);
            }
            // TestSerialPort leaves the port closed, so it has to be reopened before firmware
            // requests are sent.
            if (PrinterMode == PrinterMode.BootloaderOverCDC)
            {
                serial.Open();
            }
        }

        /// <summary>
        /// Jumps to App
        /// </summary>
        public void JumpToApp()
        {
            Logger.Debug($"Printer is asked to jump to App");
            switch (PrinterMode)
            {
                // The printer is already running the application, so nothing is sent.
                case PrinterMode.Tax:
                    break;
                case PrinterMode.BootloaderOverHID:
                    // The byte 5 is the jump command in the bootloader framing. The response is
                    // not checked.
                    hid.Request(new byte[] { 5 }, delay: 5000);
                    System.Threading.Thread.Sleep(500);
                    break;
                case PrinterMode.BootloaderOverCDC:
                    var jump = PrinterBootProtocol.CodeMessage(new byte[] { 5 });
                    serial.Write(jump);
                    System.Threading.Thread.Sleep(500);
                    break;
            }
        }

        #endregion

        #region Private methods


        private PrinterMode TestSerialPort(string portName, int baudRate, Parity parity)
        {
            // The mode is reset first, so a probe that cannot even configure the port reports
            // Unknow rather than a stale mode.
            PrinterMode = PrinterMode.Unknow;

            // When a HID device is connected, it takes priority over the serial port. The port
            // arguments are then ignored and the mode is BootloaderOverHID even when the SH
            // request gets no answer.
            if (hid.IsConnected)
            {
                var hexShResponse = hid.Request(new byte[] { 14 }, delay: 5000);
                ParseSH(System.Text.Encoding.ASCII.GetString(hexShResponse));

                PrinterMode = PrinterMode.BootloaderOverHID;
                return PrinterMode;
            }

            // Test serial port
            bool configured = serial.Set(portName, baudRate, parity);
            if (configured)
            {
                string message = $"{portName} at {baudRate} with {parity} Parity";
                serial.Open();

                // Fiscal mode is probed before bootloader mode. A fiscal-mode printer sends no
                // valid ENQ answer to a bootloader frame, so the order only decides which probe's
                // timeout is spent first.
                if (IsInFiscalMode())
                {
                    PrinterMode = PrinterMode.Tax;
                    Logger.Debug("Printer found in fiscal mode on " + message);
                }
                else if (IsInBootloaderMode())
                {
                    PrinterMode = PrinterMode.BootloaderOverCDC;
                    Logger.Debug("Printer found in bootloader mode over USB CDC on " + message);
                }
                else
                {
                    PrinterMode = PrinterMode.Unknow;
                    Logger.Debug("Printer not found on " + message);
                }

                // free port to test on other port configuration
                serial.Close();
            }

            return PrinterMode;
        }

        /// <summary>
        /// ENQ outside a command is a basic printer tax-mode protocol response
        /// </summary>
        /// <returns>Was there a response?</returns>
        private bool IsInFiscalMode()
        {
            var response = serial.Enquire(2500);
            Logger.Trace("ENQ: " + BitConverter.ToString(response));
            // SH and SV are only queried once ENQ has confirmed that the printer is in fiscal
            // mode. Their failure does not change the result. SV is parsed first, so that the
            // model that ParseSH hard-codes for PANTUM is not overwritten.
            if (response.Length != 0)
            {
                ParseSV(serial.RequestInTaxMode("SV", 2500));
                ParseSH(serial.RequestInTaxMode("SH", 2500));
                return true;
            }
            return false;
        }

        /// <summary>
        /// SH command over the new bootloader protocol in order to get
        /// the fiscal info
        /// </summary>
        /// <returns>Was there a response?</returns>
        private bool IsInBootloaderMode()
        {

            byte[] response = serial.RequestInBootMode(new byte[] { 14 }, 2500);
            string strResponse = System.Text.Encoding.ASCII.GetString(response);
            if (strResponse != "")
            {
                ParseSH(strResponse);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses and stores bootloader protocol sh-command response
        /// <para>We need sh response in two protocols</para>
        /// </summary>
        /// <param name="raw">Raw printer sh response</param>
        void ParseSH(string raw)
        {
            try
            {
                // hard-code model for PANTUM
                if (raw.Contains("PANTUM"))
                {
                    sh = "";
                    sv = "ZYA";
                    Logger.Trace("SH: PANTUM was found");
                    return;
                }

                // Some responses to the SH command hold invalid data
                var list = raw.ToUpper().Split('\n');
                // An "ND" line, or a line that is all zeros ("000", "000-0" or "00"), marks the SH
                // data as unusable. In that case sv is left as it was.
                if (list.Any(s => s.Equals("ND")) || list.Any(s => { return s.Equals("000") || s.Equals("000-0") || s.Equals("00"); }))
                {
                    sh = "";
                    Logger.Debug("SH getted but it's wrong - " + raw);
                }
                else
                {
                    // Concat part 1,2,3 and 4
                    sh = $"{list[1]}{list[2]}{list[3]}{list[4]}";
                    Logger.Debug("SH getted: " + sh);
                }
                Logger.Trace("SH: " + raw.Replace("\n", " "));
            }
            catch
            {
                sh = "";
                Logger.Trace("SH not getted.");
            }
        }

        void ParseSV(string raw)
        {
            try
            {
                // Only the second line is kept. A response with no newline throws and clears sv.
                sv = raw.ToUpper().Split('\n')[1];
                Logger.Trace("SV: " + raw.Replace("\n", " "));
            }
            catch
            {
                sv = "";
                Logger.Trace("SV not getted.");
            }
        }
        #endregion

        #region Find serial port names
        /// <summary>
        /// Gets serial ports names ordered by name
        /// </summary>
        /// <returns>Array of serial ports names ordered by name</returns>
        public static string[] GetSerialPorts()
        {
            // Every port name must contain a number of one to three digits. A name without digits
            // makes Convert.ToInt32 throw on an empty match, which fails the whole call.
            Regex numberRegex = new Regex(@"\d{1,3}");
            return SerialPort
                .GetPortNames()
                .Distinct()
                .Select(port => new
                {
                    name = port,
                    number = Convert.ToInt32(numberRegex.Match(port).ToString())
                })
                .OrderBy(x => x.number)
                .Select(x => x.name)
                .ToArray();
        }

        /// <summary>
        /// Gets serial ports names ordered by name, with ports of USB devices first
        /// <para>USB devices are ordered by the priority of their vendor id.</para>
        /// </summary>
        /// <returns>Array of serial ports names ordered by name with ports of USB devices first</returns>
        public static string[] GetSerialPortsWithPreference()
        {
            Regex serialPortRegex = new Regex(@"\(COM\d{1,3}\)");
            Regex comRegex = new Regex(@"COM\d{1,3}");

            // Only USB devices whose caption contains "(COMn)" are kept. Higher priority comes
            // first, and the numeric order of port names is not used here.
            var preferredPorts =
                UsbDeviceInfo.GetUsbDevices()
                .Where(usbDevice => serialPortRegex.IsMatch(usbDevice.Caption))
                .Select(x => new
                {
                    port = comRegex.Match(x.Caption).Value,
                    prior = Priority(x.DeviceID)
                })
                .OrderByDescending(x => x.prior)
                .Select(x => x.port);

            // Union removes duplicates while keeping the first occurrence, so a USB port keeps its
            // preferred position and is not tested twice.
            return preferredPorts.Union(GetSerialPorts()).ToArray();
        }

        /// <summary>
        /// The vendor id is matched as a substring of the device id. An unknown vendor gets 0,
        /// which still places it before any non-USB port.
        /// </summary>
        static byte Priority(string value)
        {
            var vid_pantum = "VID_04D8"; // 1240
            var vid_branevio = "VID_28E9"; // 10473
            var vid_hki = "VID_067B";
            var vid_cytavia = "VID_0403";

            if (value.Contains(vid_pantum))
                return 4;

            if (value.Contains(vid_branevio))
                return 3;

            if (value.Contains(vid_hki))
                return 2;

            if (value.Contains(vid_cytavia))
                return 1;

            return 0;
        }
        #endregion
    }
}
