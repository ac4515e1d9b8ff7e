using System;
using System.IO.Ports;
using System.Threading;

namespace GarvaTo
{
    /// <summary>
    /// Class that handles serial protocol requests with any protocol.
    /// </summary>
    internal class Serial : PrinterConst
    {
        readonly SerialPort serialPort;

        /// <summary>
        /// Constructor
        /// <para>Creates a serialport.</para>
        /// </summary>
        public Serial()
        {
            serialPort = new SerialPort();
        }

        /// <summary>
        /// Open serial port
        /// </summary>
        public void Open()
        {
            if (!serialPort.IsOpen)
                serialPort.Open();
        }

        /// <summary>
        /// Close serial port
        /// </summary>
        public void Close()
        {
            if (serialPort.IsOpen)
                serialPort.Close();
        }
        
        /// <summary>
        /// Method that sets the baudrate, port name and parity used for a serial.
        /// </summary>
        /// <param name="portName">USB/Serial port name of personal computer</param>
        /// <param name="baudRate">Baud rate</param>
        /// <param name="parity">Serial parity</param>
        /// <returns>If port was seted return true</returns>
        public bool Set(string portName, int baudRate, Parity parity)
        {
            // Tries with the given parameters, if it has an exception means something went wrong
            var successfullConfigured = false;
            try
            {
                // Assemble new serial object per baudrate, parity, portname and so on
                serialPort.Close();
                serialPort.PortName = portName;
                serialPort.BaudRate = baudRate;
                serialPort.Parity = parity;
                serialPort.WriteTimeout = 150;
                serialPort.ReadTimeout = 150;

                // Open runs on a separate thread because opening some ports can hang. After 150 ms
                // the thread is aborted, and the port counts as usable only if it is open by then.
                var openThread = new Thread(() =>
                        {
                            try { serialPort.Open(); }
                            catch { serialPort.Close(); }
                        })
                {
                    IsBackground = true
                };
                openThread.Start();
                Thread.Sleep(150);
                openThread.Abort();

                // If the port is open then it was successfully configured
                successfullConfigured = serialPort.IsOpen;

                // Close and apply default times
                serialPort.Close();
                serialPort.WriteTimeout = SerialPort.InfiniteTimeout;
                serialPort.ReadTimeout = SerialPort.InfiniteTimeout;
            }
            catch
            {
                serialPort.Close();
            }
            return successfullConfigured;
        }

        public bool IsOpen => serialPort?.IsOpen == true;

        #region Methods to make requests for each protocol
        /// <summary>
        /// Sends ENQ and waits for a 5 bytes status response
        /// <para>A valid response has STX at position 0 and ETX at position 3</para>
        /// </summary>
        /// <param name="timeout">If the printer is busy, there will be a timeout with no response from the printer.</param>
        /// <returns>response array, binary data (5 bytes)</returns>
        public byte[] Enquire(int timeout = 5000)
        {
            var enq = new byte[] { ENQ };
            var response = new byte[0];

            try
            {
                serialPort.DiscardOutBuffer();
                serialPort.DiscardInBuffer();
                serialPort.Write(enq, 0, enq.Length);

                // the timeout is in the caller; a status split across reads is gathered whole
                for (int i = 0; i < timeout && response.Length < 5; i += 10)
                {
                    Thread.Sleep(10);
                    if (serialPort.BytesToRead > 0)
                    {
                        ReadAvailable(ref response);
                    }
                }
                // Only valid responses.
                return (response.Length == 5 && response[0] == STX && response[3] == ETX)
                        ? response // a success
                        : new byte[0];
            }
            catch
            {
                // suppress all exceptions
                return new byte[0];
            }
        }

        /// <summary>
        /// Make a tax-mode request
        /// </summary>
        /// <param name="request">Strings command</param>
        /// <param name="timeout">If the printer is busy, there will be a timeout with no response from the printer</param>
        /// <returns>response string, printer-data</returns>
        public string RequestInTaxMode(string request, int timeout = 5000)
        {
            var requestTrama = PrinterTaxProtocol.CodeMessage(request);
            var response = "";
            var responseTrama = new byte[0];

            try
            {
                serialPort.DiscardOutBuffer();
                serialPort.DiscardInBuffer();
                serialPort.Write(requestTrama, 0, requestTrama.Length);

                // the timeout is in the caller
                for (int i = 0; i < timeout && string.IsNullOrEmpty(response); i += 10)
                {
                    Thread.Sleep(10);
                    if (serialPort.BytesToRead > 0)
                    {
                        ReadAvailable(ref responseTrama);
                        // The reads are gathered, so a frame split across reads decodes once whole.
                        response = PrinterTaxProtocol.DecodeMessage(responseTrama);
                    }
                }

                return response; // success may be by empty ...
            }
            catch
            {
                // suppress all exceptions
                return "";
            }
        }

        /// <summary>
        /// Make a bootmode request
        /// </summary>
        /// <param name="request">Byte[] request</param>
        /// <param name="timeout">If the printer is busy, there will be a timeout with no response from the printer</param>
        /// <returns>response byte[], printer-data</returns>
        public byte[] RequestInBootMode(byte[] request, int timeout = 5000)
        {
            var requestTrama = PrinterBootProtocol.CodeMessage(request);
            var response = new byte[0];
            var responseTrama = new byte[0];

            try
            {
                serialPort.DiscardOutBuffer();
                serialPort.DiscardInBuffer();
                serialPort.Write(requestTrama, 0, requestTrama.Length);

                // the timeout is in the caller
                for (int i = 0; i < timeout && response.Length == 0; i += 10)
                {
                    Thread.Sleep(10);
                    if (serialPort.BytesToRead > 0)
                    {
                        ReadAvailable(ref responseTrama);
                        response = PrinterBootProtocol.DecodeMessage(responseTrama);
                    }
                }

                return response; // success may be by empty ...
            }
            catch
            {
                // suppress all exceptions
                return new byte[0];
            }
        }

        /// <summary>
        /// Write bytes on serial interface without responses or timeouts.
        /// <para>Used to jump between applications and not wait by timeout responses that will not come</para>
        /// </summary>
        /// <param name="data">Binary array data to write</param>
        public void Write(byte[] data)
        {
            // A separate port object with 500 ms timeouts is used on a thread, so a write that
            // hangs during a mode jump is cut off after 2.5 s. The main port is left closed.
            Close();
            var thread = new Thread(() =>
            {
                using (var timeoutPort = new SerialPort(serialPort.PortName, serialPort.BaudRate, serialPort.Parity))
                {
                    try
                    {
                        timeoutPort.WriteTimeout = 500;
                        timeoutPort.ReadTimeout = 500;
                        timeoutPort.Open();
                        timeoutPort.Write(data, 0, data.Length);
                        timeoutPort.Close();
                    }
                    catch
                    {
                    }
                    finally
                    {
                        timeoutPort.Dispose();
                    }
                }
            })
            {
                IsBackground = true
            };
            thread.Start();
            if (!thread.Join(2500))
                thread.Abort();
        }

        /// <summary>
        /// Appends the bytes waiting on the port to those read before, so a reply split across
        /// reads is gathered whole.
        /// </summary>
        void ReadAvailable(ref byte[] received)
        {
            var read = received.Length;
            Array.Resize(ref received, read + serialPort.BytesToRead);
            serialPort.Read(received, read, received.Length - read);
        }
        #endregion
    }
}
