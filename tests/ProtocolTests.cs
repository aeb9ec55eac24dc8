/*
 * Checks the protocol pieces that need no port: how HostWrite lays out and escapes a frame, which
 * replies ValidateRxPacket accepts, how HOST_RESULTConverter names codes and how CallWithTimeout
 * ends a call. Each HostWrite frame gets CalCheckSum before ToBytes.
 */
using Ralmevik.Host.Contact;
using Ralmevik.Host.HostSerialPort;

using System;
using System.Threading;
using Xunit;

namespace Ralmevik.Host.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void HostWriteFramesAndEscapesAWrite()
        {
            // A null port is enough here, since the test only builds bytes and never sends them.
            var hostWrite = new HostWrite(null)
            {
                WRAddress = 0x00001113,
                DataAccessType = 0x83,
                DataPay = new byte[] { 0x11, 0x13, 0x5C }
            };

            hostWrite.CalCheckSum();

            // AD, length 00 09, FF, 83, address 13 11 00 00, payload 11 13 5C, checksum 0x20.
            byte[] expected =
            {
                0xAD, 0x00, 0x09, 0xFF, 0x83, 0x5C, 0xEC, 0x5C, 0xEE, 0x00, 0x00,
                0x5C, 0xEE, 0x5C, 0xEC, 0x5C, 0xA3, 0x20
            };
            // Address 0x1113 goes out little-endian as 13 11, and each 0x11, 0x13 or 0x5C becomes
            // 0x5C then the byte XOR 0xFF, while the length counts the 9 unescaped body bytes.
            Assert.Equal(expected, hostWrite.ToBytes());

            // A frame that carries no payload: length 6, checksum FF ^ 83 ^ 13 ^ 11 = 0x7E.
            hostWrite.DataPay = null;
            // The payload change needs a fresh CalCheckSum before ToBytes.
            hostWrite.CalCheckSum();
            Assert.Equal(new byte[] { 0xAD, 0x00, 0x06, 0xFF, 0x83, 0x5C, 0xEC, 0x5C, 0xEE, 0x00, 0x00, 0x7E }, hostWrite.ToBytes());
        }

        [Fact]
        public void ValidateRxPacketAcceptsOnlyAWellFormedReply()
        {
            byte[] good = { 0xAD, 0x00, 0x06, 0xFF, 0x07, 0x01, 0x02, 0x03, 0x04, 0xFF ^ 0x07 ^ 0x01 ^ 0x02 ^ 0x03 ^ 0x04 };
            Assert.Equal(0, HostContact.ValidateRxPacket(good, good.Length, 0x07));

            // Start byte, length field, type byte and checksum, each broken in turn.
            foreach (int index in new[] { 0, 2, 3, 9 })
            {
                byte[] bad = (byte[])good.Clone();
                // Flipping the low bit turns the length 6 into 7 and the type 0xFF into 0xFE, and
                // breaks the start byte and checksum.
                bad[index] ^= 0x01;
                Assert.Equal(-1, HostContact.ValidateRxPacket(bad, bad.Length, 0x07));
            }
            // The frame carries ID 0x07 in byte 4, so asking for 0x08 fails as well.
            Assert.Equal(-1, HostContact.ValidateRxPacket(good, good.Length, 0x08));
        }

        [Fact]
        public void HostResultConverterNamesKnownCodesOnly()
        {
            Assert.Equal("ERROR_READ_TIMEOUT", HostContact.HOST_RESULTConverter(HOST_RESULT.ERROR_READ_TIMEOUT));
            Assert.Equal("error", HostContact.HOST_RESULTConverter((HOST_RESULT)99));
        }

        [Fact]
        public void CallWithTimeoutReturnsInTimeAndThrowsOtherwise()
        {
            Assert.Equal(42, HostPort.CallWithTimeout(() => 42, 1000));
            Assert.Throws<TimeoutException>(() => HostPort.CallWithTimeout(() =>
            {
                // Sleeping 5000 ms against a 100 ms limit leaves the call unfinished, so
                // TimeoutException is thrown.
                Thread.Sleep(5000);
                return 0;
            }, 100));
            // An exception raised inside the call reaches the caller with its own type.
            Assert.Throws<InvalidOperationException>(() => HostPort.CallWithTimeout(() => throw new InvalidOperationException(), 1000));
        }
    }
}
