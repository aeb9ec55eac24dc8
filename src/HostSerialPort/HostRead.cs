/*
 * Collects one reply frame from the port a byte at a time. It skips bytes until a start byte
 * arrives and undoes backslash escaping. It restarts when the fourth byte is not the debug type,
 * and stops after a fixed count of unescaped bytes, storing them in ReceiveData.
 */
using Ralmevik.Host.Contact;

using System.IO;
using System.IO.Ports;

namespace Ralmevik.Host.HostSerialPort
{
    /// <summary>
    /// Host read
    /// </summary>
    public class HostRead : HostPacket
    {
        public byte[] ReceiveData { get; private set; }
        public SerialPort SerialPort { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serialPort"></param>
        public HostRead(SerialPort serialPort)
        {
            this.SerialPort = serialPort;
        }
        
        /// <summary>
        /// Read data from serial port
        /// </summary>
        /// <param name="bufSize"></param>
        /// <returns></returns>
        public HOST_RESULT Read(int bufSize = 10)
        {
            // firstPkt records whether a start byte has been seen; needEscapeBack is set when the
            // previous byte was the escape marker.
            byte data;
            byte firstPkt = 0;
            int buf = 0;
            bool needEscapeBack = false;

            MemoryStream memoryStream = new MemoryStream();
            BinaryWriter binaryWriter = new BinaryWriter(memoryStream);

            // Exactly bufSize unescaped bytes are kept, start byte included; the frame's length
            // field is not used to find the end.
            while (buf < bufSize)
            {
                data = (byte)SerialPort.ReadByte();

                // Bytes that arrive before a start byte are thrown away.
                if (firstPkt != HostContact.SXS_RMT_START_FRM)
                {
                    if (data != HostContact.SXS_RMT_START_FRM)
                    {
                        continue;
                    }
                    else
                    {
                        firstPkt = HostContact.SXS_RMT_START_FRM;
                    }
                }

                // The escape marker is dropped and the next byte is XORed with 0xFF, so the pair
                // 0x5C 0xEE yields 0x11.
                if (needEscapeBack == false && data == HostContact.RBBSLASH)
                {
                    needEscapeBack = true;
                    continue;
                }

                if (needEscapeBack == true)
                {
                    needEscapeBack = false;
                    data ^= 0xFF;
                }

                // 1 bytes
                binaryWriter.Write(data);
                buf++;

                // A frame whose type byte is wrong is dropped and collection starts again at the
                // next start byte.
                if (buf == 4 && data != HostContact.SXS_DEBUG_RMC)
                {
                    buf = 0;
                    firstPkt = 0;
                    binaryWriter.Dispose();
                    memoryStream.Dispose();
                    memoryStream = new MemoryStream();
                    binaryWriter = new BinaryWriter(memoryStream);
                    continue;
                }
            }
            // This returns OK whenever the loop completes; a timeout or closed port shows up as an
            // exception from ReadByte.
            ReceiveData = memoryStream.ToArray();
            binaryWriter.Dispose();
            memoryStream.Dispose();
            return HOST_RESULT.OK;
        }
    }
}
