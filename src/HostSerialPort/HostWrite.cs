/*
 * Builds and sends one request frame. Write stores the address, payload and access type, then
 * calls CalCheckSum, which XORs them with the type byte into CRCNum. ToBytes serializes the frame
 * and escapes the flow-control and backslash bytes. CalCheckSum must run before ToBytes, because
 * ToBytes writes CRCNum as it stands.
 */
using Ralmevik.Host.Contact;

using System;
using System.IO;
using System.IO.Ports;

namespace Ralmevik.Host.HostSerialPort
{
    /// <summary>
    /// Host write
    /// </summary>
    public class HostWrite : HostPacket
    {
        /// <summary>
        /// This keeps its earlier value when ToBytes runs with a null DataPay.
        /// </summary>
        public int DataPayLen { get; private set; }

        public byte[] DataPay { protected get; set; }

        public SerialPort SerialPort { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serialPort"></param>
        public HostWrite(SerialPort serialPort)
        {
            this.SerialPort = serialPort;
        }

        /// <summary>
        /// Convert data to byte array
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytes()
        {
            // The Length set next is 6 (type, access type and four address bytes) plus the
            // payload, so a one-byte payload gives 7. This matches the span that ValidateRxPacket
            // expects.
            if (DataPay != null)
            {
                DataPayLen = DataPay.Length;
            }

            //set length;
            Length = (ushort)(6 + (DataPay?.Length ?? 0));
            byte[] wr_byte_array;

            using (MemoryStream memoryStream = new MemoryStream())
            using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
            {
                // On a little-endian host, tmp[0] is the low byte, so writing tmp[1] first sends
                // the length big-endian, as ValidateRxPacket reads it.
                byte[] tmp = BitConverter.GetBytes(Length);

                binaryWriter.Write(Header);
                binaryWriter.Write(tmp[1]);
                binaryWriter.Write(tmp[0]);
                binaryWriter.Write(DataType);
                binaryWriter.Write(DataAccessType);
                // BinaryWriter writes the address little-endian, unlike the length.
                binaryWriter.Write(WRAddress);

                if (DataPay != null)
                {
                    binaryWriter.Write(DataPay);
                }

                binaryWriter.Write(CRCNum);

                wr_byte_array = memoryStream.ToArray();
                ushort outputUshort = 0;

                using (MemoryStream escapedMemoryStream = new MemoryStream())
                using (BinaryWriter escapedBinaryWriter = new BinaryWriter(escapedMemoryStream))
                {
                    // Every byte is checked, header and checksum included.
                    foreach (var b in wr_byte_array)
                    {
                        switch (b)
                        {
                            case HostContact.RBXON://dec 17
                                // BinaryWriter writes a ushort low byte first, so 0xEE5C goes out
                                // as 0x5C then 0xEE, which HostRead turns back into 0x11.
                                outputUshort = HostContact.RBNOTXON << 8 | HostContact.RBBSLASH;
                                break;

                            case HostContact.RBXOFF://dec 19
                                outputUshort = HostContact.RBNOTXOFF << 8 | HostContact.RBBSLASH;
                                break;

                            case HostContact.RBBSLASH://dec 92
                                outputUshort = HostContact.RBNOTBSLASH << 8 | HostContact.RBBSLASH;
                                break;

                            default:
                                outputUshort = 0;
                                break;
                        }

                        // No escape pair is 0, so 0 serves as the flag for copying the byte
                        // unchanged.
                        if (outputUshort != 0)
                        {
                            escapedBinaryWriter.Write(outputUshort);
                        }
                        else
                        {
                            escapedBinaryWriter.Write(b);
                        }

                    }
                    wr_byte_array = escapedMemoryStream.ToArray();
                }

                return wr_byte_array;
            }
        }

        /// <summary>
        /// Calculate check sum
        /// </summary>
        public void CalCheckSum()
        {
            var addrArray = BitConverter.GetBytes(this.WRAddress);
            // The checksum covers the type, access type, address and payload but not the header or
            // length, the same span that ValidateRxPacket XORs.
            int checksum = DataType ^ DataAccessType ^ addrArray[0] ^ addrArray[1] ^ addrArray[2] ^ addrArray[3];

            if (DataPay != null)
            {
                for (int i = 0; i < DataPay.Length; i++)
                {
                    checksum ^= DataPay[i];
                }
            }

            CRCNum = (byte)checksum;
        }

        /// <summary>
        /// Write data to port
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="dataPay"></param>
        /// <param name="dataAccessType"></param>
        /// <returns></returns>
        public HOST_RESULT Write(uint addr, byte[] dataPay, byte dataAccessType)
        {
            // These fields are overwritten on each call, which lets one instance send many frames.
            this.WRAddress = addr;
            this.DataPay = dataPay;
            this.DataAccessType = dataAccessType;

            CalCheckSum();
            byte[] wr_byte_array = ToBytes();
            // Timeouts and port errors from this write propagate as exceptions; otherwise the
            // result is always OK.
            SerialPort.Write(wr_byte_array, 0, wr_byte_array.Length);

            return HOST_RESULT.OK;
        }
    }
}
