using System;
using System.IO.Ports;
using System.Linq;

namespace GarvaTo
{
    /// <summary>
    /// GarvaTo [PORT BAUDRATE PARITY] [boot [HEX...] | app]
    /// </summary>
    static class Program
    {
        internal static int Main(string[] args)
        {
            Console.WriteLine("Ports: " + string.Join(" ", Printer.GetSerialPortsWithPreference()));

            // Without a port every port is searched
            var userPort = args.Length >= 3 && args[0] != "boot" && args[0] != "app";
            // Three leading arguments set the port only if the first is not a mode word. Otherwise
            // a port with no name is passed and Find searches every port.
            var printer = new Printer(userPort
                ? new SerialPort(args[0], int.Parse(args[1]), (Parity)Enum.Parse(typeof(Parity), args[2], true))
                : new SerialPort());
            // What follows the port settings: empty, "app", or "boot" with optional hex bytes.
            var jump = args.Skip(userPort ? 3 : 0).ToArray();
            try
            {
                Console.WriteLine("Mode: " + (userPort ? printer.TestUserConfig() : printer.Find()));
                Console.WriteLine("Model: " + printer.GetModel());
                Console.WriteLine("Responds to SH: " + printer.RespondsToShCommand());

                if (jump.FirstOrDefault() == "boot")
                {
                    printer.JumpToBootLoader();
                    Console.WriteLine("Mode: " + printer.PrinterMode);
                    if (jump.Length > 1)
                    {
                        // A non-hex argument throws FormatException, which the catch below does
                        // not take, so it leaves Main.
                        var request = jump.Skip(1).Select(hex => Convert.ToByte(hex, 16)).ToArray();
                        Console.WriteLine(printer.Request(out var response, request)
                            ? "Response: " + BitConverter.ToString(response)
                            : "No response");
                    }
                }
                else if (jump.FirstOrDefault() == "app")
                    printer.JumpToApp();
                return 0;
            }
            catch (Exception e) when (e is PrinterException || e is UsbCableException)
            {
                // Only printer and cable failures become exit code 1.
                Console.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                // Runs on every path, including an uncaught parse error, so the port is released
                // for the next run.
                printer.Close();
            }
        }
    }
}
