/*
 * Defines the result codes and frame constants for the serial host protocol, and a check for
 * received frames. A frame starts with SXS_RMT_START_FRM, then carries a big-endian length, the
 * SXS_DEBUG_RMC type byte and a closing XOR checksum. HostWrite builds frames from these values,
 * and HostRead and HostIO check replies against them. Several values are settable statics read at
 * the time of use, so changing one affects only packets built or checked afterwards.
 */
namespace Ralmevik.Host.Contact
{
    /// <summary>
    /// OK is the only success value; HostIO and HostConsole test for it before keeping received
    /// data.
    /// </summary>
    public enum HOST_RESULT
    {
        OK = 0,
        ERROR_INVALID_VALUE,
        ERROR_DEVICE_NOT_OPENED,
        ERROR_FAILED_TO_SEND,
        ERROR_FAILED_TO_RECEIVE,
        ERROR_READ_TIMEOUT,
        ERROR_WRITE_TIMEOUT,
        ERROR_INVALID_RSP
    };

    public class HostContact
    {
        public const byte SXS_HOST_EVENT_PACKET = 0x00;
        public const byte SXS_HOST_WORD_ACCESS = 0x01;
        public const byte SXS_HOST_DWORD_ACCESS = 0x02;
        public const byte SXS_HOST_BLOCK_ACCESS = 0x03;
        public const byte SXS_HOST_BYTE_ACCESS = 0x04;
        public const byte SXS_HOST_WRITE_NOT_READ = 0x80;
        public const uint INT_REG_DBG_HOST_CFG = 0x03;
        public const byte INT_REG_DBG_HOST_CFG_DISABLE_IFC_H = 0x02;
        public const byte INT_REG_DBG_HOST_CFG_DISABLE_UART_H = 0x01;
        public const byte INT_REG_DBG_HOST_CFG_FORCE_PRIO_H = 0x80;
        /// <summary>
        /// This is the chunk size for writes and the most read requests sent per burst. It has a
        /// protected getter, so only derived types read it.
        /// </summary>
        public static uint DUMP_BURST_SIZE { protected get; set; } = 0x80;
        public static byte SXS_RMT_START_FRM { protected get; set; } = 0xAD;
        public static byte SXS_DEBUG_RMC { protected get; set; } = 0xFF;
        public static uint SXS_RMT_BUF_SIZE { protected get; set; } = 0x1000;
        /// <summary>
        /// This is the time in milliseconds that ReadAddressMemory sleeps after sending a burst and
        /// before it reads the replies.
        /// </summary>
        public static int PerPacketWaitForDevice { get; set; } = 5;
        public static int WaitForDevice { get; set; } = 100;
        /// <summary>
        /// These are escape pairs: each escaped value is the original byte XOR 0xFF, so 0x11
        /// becomes 0xEE, 0x13 becomes 0xEC and 0x5C becomes 0xA3.
        /// </summary>
        public const byte RBNOTXON = 0xEE;
        public const byte RBXON = 0x11;
        public const byte RBNOTXOFF = 0xEC;
        public const byte RBXOFF = 0x13;
        public const byte RBBSLASH = 0x5C;
        public const byte RBNOTBSLASH = 0xA3;
        /// <summary>
        /// Returns 0 for a valid frame and -1 on the first mismatch. A frame shorter than its
        /// fields throws IndexOutOfRangeException, which ReadAddressMemory maps to
        /// ERROR_INVALID_RSP.
        /// </summary>
        public static int ValidateRxPacket(byte[] pkt, int len, byte rid)
        {
            if (pkt[0] != HostContact.SXS_RMT_START_FRM)
            {
                return -1;
            }

            // The length counts the bytes from the type byte up to the checksum. A total frame
            // size of 7 therefore needs a length of 3: type, ID and one data byte.
            int length = pkt[1] << 8 | pkt[2];

            if (length + 4 != len)
            {
                return -1;
            }
            if (pkt[3] != HostContact.SXS_DEBUG_RMC)
            {
                return -1;
            }

            if (pkt[4] != rid)
            {
                return -1;
            }

            byte checksum = 0;

            // With length 3, the XOR covers indices 3 to 5 and is compared with the checksum at
            // index 6; the header and length bytes are not included.
            for (int i = 3; i < length + 3; i++)
            {
                checksum ^= pkt[i];
            }

            if (checksum != pkt[length + 3])
            {
                return -1;
            }

            return 0;
        }

        public static string HOST_RESULTConverter(HOST_RESULT host_result)
        {
            switch (host_result)
            {
                case HOST_RESULT.OK: return "OK";
                case HOST_RESULT.ERROR_INVALID_VALUE: return "ERROR_INVALID_VALUE";
                case HOST_RESULT.ERROR_DEVICE_NOT_OPENED: return "ERROR_DEVICE_NOT_OPENED";
                case HOST_RESULT.ERROR_FAILED_TO_SEND: return "ERROR_FAILED_TO_SEND";
                case HOST_RESULT.ERROR_FAILED_TO_RECEIVE: return "ERROR_FAILED_TO_RECEIVE";
                case HOST_RESULT.ERROR_READ_TIMEOUT: return "ERROR_READ_TIMEOUT";
                case HOST_RESULT.ERROR_WRITE_TIMEOUT: return "ERROR_WRITE_TIMEOUT";
                case HOST_RESULT.ERROR_INVALID_RSP: return "ERROR_INVALID_RSP";
                // Values outside the enum, for example from a cast int, map to "error".
                default: return "error";
            }
        }
    }


}
