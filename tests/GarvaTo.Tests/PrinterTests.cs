using System;
using System.IO;
using System.IO.Ports;
using Xunit;

namespace GarvaTo.Tests
{
    public class PrinterTests
    {
        static Printer AtStandIn()
        {
            return new Printer(new SerialPort(PrinterStandIn.Link, 9600, Parity.Even));
        }

        /// <summary>
        /// The expected model is the SH fields joined when SH answers in full, the SV reply when SH
        /// gives ND, and ZYA for PANTUM.
        /// </summary>
        [Theory]
        [InlineData("PR\n441\nF\n2020", "1.00", "PR441F2020", true, "0")]
        [InlineData("PR\n441\nF\n2020", "1.00", "PR441F2020", true, "50")] // each reply split across reads
        [InlineData("PR\nND\nF\n2020", "PR441", "PR441", false, "0")]
        [InlineData("PANTUM\n1\nF\n2020", "1.00", "ZYA", false, "0")]
        public void FiscalPrinterOnUserPortGivesTaxAndModel(string sh, string sv, string model, bool respondsToSh, string gap)
        {
            using (new PrinterStandIn("--sh", sh, "--sv", sv, "--gap", gap))
            {
                var printer = AtStandIn();

                Assert.Equal(PrinterMode.Tax, printer.TestUserConfig());
                Assert.Equal(model, printer.GetModel());
                Assert.Equal(respondsToSh, printer.RespondsToShCommand());
            }
        }

        [Theory]
        [InlineData("0")]
        [InlineData("50")] // the reply split across reads
        public void PrinterInBootloaderGivesCdcAndModel(string gap)
        {
            // The stub starts already in the bootloader, and the model must still read as
            // PR441F2020.
            using (new PrinterStandIn("--boot", "--gap", gap))
            {
                var printer = AtStandIn();

                Assert.Equal(PrinterMode.BootloaderOverCDC, printer.TestUserConfig());
                Assert.Equal("PR441F2020", printer.GetModel());
            }
        }

        [Fact]
        public void NothingAtUserPortGivesUnknow()
        {
            var printer = new Printer(new SerialPort("/dev/ttyACM98", 9600, Parity.Even));

            Assert.Equal(PrinterMode.Unknow, printer.TestUserConfig());
        }

        [Fact]
        public void FindFindsPrinterOnEveryPort()
        {
            // The port has no name, so Find must reach Link by scanning every port.
            using (new PrinterStandIn())
                Assert.Equal(PrinterMode.Tax, new Printer(new SerialPort()).Find());
        }

        [Fact]
        public void StartJumpsToBootloaderAndBackToApp()
        {
            // Main writes to Console, so its output is captured here and the console is restored
            // in finally even when an assert fails.
            var console = Console.Out;
            var output = new StringWriter();
            using (new PrinterStandIn())
            {
                Console.SetOut(output);
                try
                {
                    Assert.Equal(0, Program.Main(new[] { PrinterStandIn.Link, "9600", "Even", "boot", "01" }));
                    var printed = output.ToString();
                    var tax = printed.IndexOf("Mode: Tax");
                    var boot = printed.IndexOf("Mode: BootloaderOverCDC");
                    // The order matters: Tax before the jump, bootloader after it, then the echo
                    // of the byte 01 sent to the bootloader.
                    Assert.True(tax >= 0 && boot > tax && printed.IndexOf("Response: 01") > boot, printed);

                    Assert.Equal(0, Program.Main(new[] { PrinterStandIn.Link, "9600", "Even", "app" }));
                }
                finally
                {
                    Console.SetOut(console);
                }
                // Main closed its port in finally, so a new Printer can reopen Link and see the
                // app again.
                Assert.Equal(PrinterMode.Tax, AtStandIn().TestUserConfig());
            }
        }

        [Fact]
        public void RequestFailsWhenCheckRefusesOrNotInBootloader()
        {
            using (new PrinterStandIn("--boot"))
            {
                var printer = AtStandIn();
                printer.TestUserConfig();
                printer.JumpToBootLoader();
                var checks = 0;

                // The check rejects every echo, so Request makes three attempts and then returns
                // false.
                Assert.False(printer.Request(out _, new byte[] { 0x21 }, (request, response) =>
                {
                    Assert.Equal(new byte[] { 0x21 }, response);
                    checks++;
                    return false;
                }));
                Assert.Equal(3, checks);
                printer.Close();
            }
            using (new PrinterStandIn())
            {
                var printer = AtStandIn();

                Assert.Equal(PrinterMode.Tax, printer.TestUserConfig());
                // In Tax mode Request fails without any bootloader exchange.
                Assert.False(printer.Request(out _, new byte[] { 0x21 }));
            }
        }

        [Fact]
        public void JumpToBootLoaderWithNoPrinterIsNotReady()
        {
            // Nothing was found or tested first, and no device is present.
            var printer = new Printer(new SerialPort("/dev/ttyACM98", 9600, Parity.Even));

            var error = Assert.Throws<PrinterException>(() => printer.JumpToBootLoader());
            Assert.Equal(Properties.Error.PrinterNotReady, error.Message);
        }
    }
}
