using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GarvaTo
{
    /// <summary>
    /// Structural class
    /// </summary>
    class PrinterConst
    {
        protected const Byte STX = 0x02;
        protected const Byte ETX = 0x03;
        protected const Byte ENQ = 0x05;

        protected const Byte NAK = 0x15; // invalid tax-mode response
        protected const Byte SOH = 0x01;
        protected const Byte DLE = 0x10;
        protected const Byte EOT = 0x04;

        protected PrinterConst()
        {
        }
    }
    
        /// <summary>
        /// Tax-mode protocol class
        /// </summary>
        internal class PrinterTaxProtocol : PrinterConst
    {
        /// <summary>
        /// Coding a Data Printer into a Fiscal Printer Protocol (Tax-Mode)
        /// </summary>
        /// <param name="data">Param Input Data (string)</param>
        /// <returns>Returns Protocolized Data (STX, Data, ETX, Checksum)</returns>
        public static byte[] CodeMessage(string data)
        {
            var list = new List<byte>() { STX };
            list.AddRange(Encoding.ASCII.GetBytes(data));
            list.Add(ETX);
            // The checksum is computed over the frame without its last byte. For example, for
            // "SH", 0x53 ^ 0x48 ^ 0x03 = 0x18.
            list.Add(Checksum(list.ToArray()));
            return list.ToArray();
        }

        /// <summary>
        /// Decodes a Fiscal Printer Protocol Into Printer Data (Tax-Mode)
        /// </summary>
        /// <param name="data">Protocolized data (STX, Data, ETX, Checksum)</param>
        /// <returns>Returns Printer Data or Ignores the Malformed Protocol Returning ""</returns>
        public static string DecodeMessage(byte[] data)
        {
            var list = new List<byte>(data);
            // The checksum byte may take any value, so NAK, STX and ETX are looked for before it
            var body = list.Take(list.Count - 1).ToList();
            if (body.Any(x => x == NAK))
                return "";
            if (list.Count < 4)
                return ""; // crap
            // A valid frame is STX, data, ETX, checksum. The data may not contain STX or ETX.
            if (list.FirstOrDefault() != STX || list.ElementAt(list.Count - 2) != ETX)
                return ""; // crap
            if (body.IndexOf(STX) != body.LastIndexOf(STX) || body.IndexOf(ETX) != body.LastIndexOf(ETX))
                return ""; // crap
            // Including the checksum byte in the XOR makes a correct frame yield 0.
            if (Checksum(data) != 0x00)
                return "";
            // return message without STX, ETX and checksum
            list.RemoveAt(list.Count - 1);
            list.Remove(ETX);
            list.Remove(STX);
            return Encoding.ASCII.GetString(list.ToArray());
        }

        /// <summary>
        /// Calculate packet checksum, XOR of all bytes after STX
        /// </summary>
        /// <param name="raw">Tax-Mode Protocoled Raw Data Arrays (STX, Data, ETX, Checksum)</param>
        /// <returns>Returns Calculated Checksum in Protocolized Data</returns>
        private static byte Checksum(byte[] raw)
        {
            var pack = raw.Skip(1).ToArray(); // Skip STX
            byte checksum = 0;
            foreach (var b in pack)
                checksum ^= b;
            return checksum;
        }        
    }

    /// <summary>
    /// Bootloader protocol class
    /// </summary>
    internal class PrinterBootProtocol : PrinterConst 
    {
        /// <summary>
        /// Turn body(data) of a message into Protocolized Data
        /// <para>Coding a Data into a Bootloader(USB or HID) Protocol (Bootloader-Mode)</para>
        /// </summary>
        /// <param name="data"></param>
        /// <returns>Data coded in bootloader protocol</returns>
        public static byte[] CodeMessage(byte[] data)
        {
            var list = new List<byte>();
            var crc = Crc16.Calculate(data);
            List<byte> packToCode = data.ToList();
            // The CRC is appended low byte first. DecodeMessage reads it back in the same order.
            packToCode.Add((byte)crc);
            packToCode.Add((byte)(crc >> 8));

            list.Add(SOH);
            foreach (var b in packToCode)
            {
                switch (b)
                {
                    // SOH, EOT and DLE inside the data or CRC are prefixed with DLE so that they
                    // are not read as frame delimiters. The CRC is computed before this stuffing.
                    case SOH:
                    case EOT:
                    case DLE:
                        list.Add(DLE);
                        break;
                }
                list.Add(b);
            }
            list.Add(EOT);
            return list.ToArray();
        }

        /// <summary>
        /// Read a Bootloder Data After Detecting First SOH-Char
        /// <para>Data passed could be disrupted as a receipt</para>
        /// </summary>
        /// <param name="data">Body(data) output of transmission</param>
        /// <returns>Decodes the Character Stuffing Scheme reformatting the body(data) into Bootloder Protocol(SOH DLE DATA EOT)</returns>
        public static byte[] DecodeMessage(byte[] data)
        {
            var read = false;
            var endOfMessage = false;
            var valid = false;

            var list = new List<byte>();
            foreach (var b in data)
            {
                switch (b)
                {
                    case SOH:
                        if (read == true)
                        {
                            list.Add(b);
                            read = false;
                        }
                        else
                            list.Clear(); // SOH  Read                        
                        break;
                    case EOT:
                        if (read == true)
                        {
                            list.Add(b);
                            read = false;
                        }
                        else
                        {
                            // Fewer than three bytes before EOT cannot hold a payload and a CRC,
                            // so the frame is invalid and an empty array is returned.
                            if (list.Count >= 3) // DataSize 3 is the Minimum in Protocol Bootloader. 1(Byte Sent) + 2(Crc)
                            {
                                ushort crcOut = (ushort)(
                                    (list.ElementAt(list.Count - 1) << 8) |     // Crc Most Significant Byte
                                    (list.ElementAt(list.Count - 2)));          // Crc Less Significant Byte
                                list.RemoveAt(list.Count - 1);                  // Crc - 2 bytes
                                list.RemoveAt(list.Count - 1);
                                valid = (Crc16.Calculate(list) == crcOut);      // Validate Crc in Datagram
                            }
                            endOfMessage = true; // EOT
                        }
                        break;
                    case DLE:
                        if (read == true)
                        {
                            list.Add(b);
                            read = false;
                        }
                        else
                            read = true; // escape: the next byte is data
                        break;
                    default:
                        list.Add(b);
                        read = false;
                        break;
                }
                if (endOfMessage)
                    break; // EOT, there is nothing else inside the stream that is interesting
            }

            // A stream that has no EOT, or that fails the CRC check, decodes to empty. Callers
            // treat an empty result as no response.
            return (valid ? list.ToArray() : new byte[0]);
        }
    }
}
