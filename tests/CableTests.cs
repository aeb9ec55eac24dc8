/*
 * Drives the host library end to end over a socat cable. HostConsole and HostIO write a byte
 * pattern through the device program and read it back, and HostIO returns its error codes for a
 * closed port, zero counts, a silent far end and a reply with the wrong ID. HostRead skips to the
 * start byte and undoes escapes. The tests share HostIO.Instance and the static DUMP_BURST_SIZE,
 * so a test that changes the burst size restores it in a finally block.
 */
using Ralmevik.Host.Contact;
using Ralmevik.Host.HostSerialPort;

using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Ralmevik.Host.Tests
{
    public class CableTests
    {
        /// <summary>
        /// The byte cast keeps only the low byte, so the values cycle: index 0 gives 0x11, index
        /// 110 gives 0x13 and index 157 gives 0x5C, all within 300 bytes.
        /// </summary>
        private static byte[] Pattern(int length)
        {
            // Holds 0x11, 0x13 and 0x5C, the bytes that travel escaped.
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + 0x11)).ToArray();
        }

        [Fact]
        public void HostConsoleWritesAndReadsBackThroughTheDevice()
        {
            var console = new HostConsole();
            byte[] bin = Pattern(300);

            using (var cable = new Cable())
            {
                cable.StartDevice();
                Assert.Equal(HOST_RESULT.OK, console.WriteData(cable.Host, bin, 0x1000));
                // 75 dwords cover the 300 bytes written, the same (length + 3) / 4 count the
                // example program uses.
                Assert.Equal(HOST_RESULT.OK, console.ReadData(cable.Host, 75, 0x1000));
                Assert.Equal(bin, console.ReceiveData);
            }

            // No device answers: the failure is returned and ReceiveData keeps the last read.
            using (var idle = new Cable())
            {
                Assert.Equal(HOST_RESULT.ERROR_READ_TIMEOUT, console.ReadData(idle.Host, 1, 0));
                Assert.Equal(bin, console.ReceiveData);
            }
        }

        [Fact]
        public void ReadAddressMemoryWrapsIdsInBurstsOfMoreThan255()
        {
            using (var cable = new Cable())
            using (SerialPort serialPort = Cable.Open(cable.Host))
            {
                cable.StartDevice();
                byte[] bin = Pattern(1200);
                HostContact.DUMP_BURST_SIZE = 0x200;

                try
                {
                    Assert.Equal(HOST_RESULT.OK, HostIO.Instance.WriteAddressSRAM(serialPort, bin, 0x2000));
                    // 300 dwords is more than 255, the most one ID byte can count, and the 1200
                    // bytes must still come back in order.
                    Assert.Equal(HOST_RESULT.OK, HostIO.Instance.ReadAddressMemory(serialPort, 300, 0x2000));
                    Assert.Equal(bin, HostIO.Instance.ReceiveData);
                }
                finally
                {
                    // Restored even when an assertion throws, since the field is static and later
                    // tests read it.
                    HostContact.DUMP_BURST_SIZE = 0x80;
                }
            }
        }

        [Fact]
        public async Task HostIOReportsErrors()
        {
            using (var closed = new SerialPort())
            {
                Assert.Equal(HOST_RESULT.ERROR_DEVICE_NOT_OPENED, HostIO.Instance.WriteAddressSRAM(closed, new byte[] { 1 }, 0));
                Assert.Equal(HOST_RESULT.ERROR_DEVICE_NOT_OPENED, HostIO.Instance.ReadAddressMemory(closed, 1, 0));
            }

            using (var cable = new Cable())
            using (SerialPort host = Cable.Open(cable.Host))
            using (SerialPort device = Cable.Open(cable.Device))
            {
                Assert.Equal(HOST_RESULT.ERROR_INVALID_VALUE, HostIO.Instance.ReadAddressMemory(host, 0, 0));
                Assert.Equal(HOST_RESULT.ERROR_INVALID_VALUE, HostIO.Instance.WriteAddressSRAM(host, new byte[0], 0));

                // Nobody answers on the device end.
                Assert.Equal(HOST_RESULT.ERROR_READ_TIMEOUT, HostIO.Instance.ReadAddressMemory(host, 1, 0));

                // The request carries ID 1; the reply comes back with ID 2.
                device.DiscardInBuffer();
                // Keeping the reference lets Assert.Same show that a failed read leaves
                // ReceiveData as the very same array, not just equal contents.
                byte[] before = HostIO.Instance.ReceiveData;
                Task reply = Task.Run(() =>
                {
                    // Waiting for the first request byte makes the reply arrive after the request
                    // is sent, and the discard above drops the timed-out read's bytes so this byte
                    // belongs to the new request.
                    device.ReadByte();
                    // Start byte, length 6, type 0xFF, ID 2, data 1 2 3 4 and the XOR of the six
                    // body bytes from the type on, so only the ID is wrong.
                    device.Write(new byte[] { 0xAD, 0x00, 0x06, 0xFF, 0x02, 1, 2, 3, 4, 0xFF ^ 0x02 ^ 1 ^ 2 ^ 3 ^ 4 }, 0, 10);
                });

                Assert.Equal(HOST_RESULT.ERROR_INVALID_RSP, HostIO.Instance.ReadAddressMemory(host, 1, 0));
                Assert.Same(before, HostIO.Instance.ReceiveData);
                await reply;
            }
        }

        [Fact]
        public void HostReadSkipsToTheStartByteAndUnescapes()
        {
            using (var cable = new Cable())
            using (SerialPort host = Cable.Open(cable.Host))
            using (SerialPort device = Cable.Open(cable.Device))
            {
                var hostRead = new HostRead(host);
                // A frame whose type byte is 0xFE is dropped up to the next start byte.
                device.Write(new byte[] { 0xAD, 0x00, 0x06, 0xFE, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 }, 0, 10);
                // Three stray bytes precede the real frame, in which 5C EE, 5C EC and 5C A3 decode
                // to 0x11, 0x13 and 0x5C.
                device.Write(new byte[] { 0x01, 0x02, 0x03, 0xAD, 0x00, 0x06, 0xFF, 0x5C, 0xEE, 0x5C, 0xEC, 0x5C, 0xA3, 0x00, 0x00, 0x33 }, 0, 16);

                // The count is of decoded bytes: the 13 wire bytes from the second start byte
                // yield the 10 expected.
                Assert.Equal(HOST_RESULT.OK, hostRead.Read(10));
                Assert.Equal(new byte[] { 0xAD, 0x00, 0x06, 0xFF, 0x11, 0x13, 0x5C, 0x00, 0x00, 0x33 }, hostRead.ReceiveData);
            }
        }
    }
}
