using System.Linq;
using System.Text;
using Xunit;

namespace GarvaTo.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void TaxFrameCodesAndDecodes()
        {
            var frame = PrinterTaxProtocol.CodeMessage("SH");

            // The checksum is the XOR of the data bytes and ETX: 0x53 ^ 0x48 ^ 0x03 = 0x18.
            Assert.Equal(new byte[] { 0x02, 0x53, 0x48, 0x03, 0x18 }, frame);
            Assert.Equal("SH", PrinterTaxProtocol.DecodeMessage(frame));
        }

        [Theory]
        [InlineData("AW")] // checksum NAK
        [InlineData("AA")] // checksum ETX
        [InlineData("A@")] // checksum STX
        public void TaxFrameWhoseChecksumIsAControlByteDecodes(string data)
        {
            // The decoder must not take a trailing checksum equal to NAK, ETX or STX as a
            // delimiter.
            Assert.Equal(data, PrinterTaxProtocol.DecodeMessage(PrinterTaxProtocol.CodeMessage(data)));
        }

        [Theory]
        [InlineData(new byte[] { 0x02, 0x53, 0x15, 0x03, 0x45 })] // holds a NAK
        [InlineData(new byte[] { 0x02, 0x53, 0x48, 0x03, 0x19 })] // wrong checksum
        [InlineData(new byte[] { 0x02, 0x03, 0x03 })]             // too short
        public void TaxFrameThatIsNotWholeDecodesToEmpty(byte[] frame)
        {
            // Bad frames give an empty string, not an exception. The NAK frame's checksum is
            // itself valid (0x53 ^ 0x15 ^ 0x03 = 0x45).
            Assert.Equal("", PrinterTaxProtocol.DecodeMessage(frame));
        }

        [Fact]
        public void BootFrameStuffsDelimitersAndDecodes()
        {
            // SOH, EOT and DLE in the data, and EOT as the low byte of its CRC 0x9504
            var data = new byte[] { 0x01, 0x04, 0x10, 0x65 };
            var frame = PrinterBootProtocol.CodeMessage(data);

            // Each SOH, EOT or DLE is preceded by DLE. The CRC goes low byte first: 0x04 becomes
            // 10 04, then 0x95, then the closing EOT.
            Assert.Equal(new byte[] { 0x01, 0x10, 0x01, 0x10, 0x04, 0x10, 0x10, 0x65, 0x10, 0x04, 0x95, 0x04 }, frame);
            Assert.Equal(data, PrinterBootProtocol.DecodeMessage(frame));
        }

        [Fact]
        public void BootFrameWithWrongCrcOrNoEotDecodesToEmpty()
        {
            var frame = PrinterBootProtocol.CodeMessage(new byte[] { 14 });
            var wrongCrc = (byte[])frame.Clone();
            // Byte 14 needs no stuffing, so index 2 is the CRC's low byte.
            wrongCrc[2] ^= 0xFF;

            Assert.Empty(PrinterBootProtocol.DecodeMessage(wrongCrc));
            // Dropping the final EOT leaves an unterminated frame.
            Assert.Empty(PrinterBootProtocol.DecodeMessage(frame.Take(frame.Length - 1).ToArray()));
        }

        [Fact]
        public void Crc16IsXmodem()
        {
            // 0x31C3 is the standard CRC-16/XMODEM check value: polynomial 0x1021, initial value
            // 0.
            Assert.Equal(0x31C3, Crc16.Calculate(Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
