/*
 * Reads and writes device memory over an already open serial port through one shared instance.
 * ReadAddressMemory sends one read request per 4-byte address, in bursts of up to DUMP_BURST_SIZE.
 * It then reads as many replies, validates each one and joins their payloads into ReceiveData.
 * WriteAddressSRAM splits a buffer into DUMP_BURST_SIZE chunks and sends each chunk as one frame
 * at its offset address. Both methods map timeout, IO and invalid-operation exceptions to
 * HOST_RESULT codes and rethrow all others.
 */
using Ralmevik.Host.Contact;
using Ralmevik.Host.HostSerialPort;

using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Ralmevik.Host
{
    public class HostIO : HostContact
    {
        /// <summary>
        /// There is one instance, so ReceiveData is replaced by each successful read; callers copy
        /// it right after the call, as HostConsole does.
        /// </summary>
        public static readonly HostIO Instance = new HostIO();
        public byte[] ReceiveData { get; private set; }
        /// <summary>
        /// Request and reply IDs start here at the start of each burst and wrap from 255 to 1, so 0
        /// is never used.
        /// </summary>
        public const byte ReadIDGen = 0x01;

        private HostIO()
        {
            
        }

        /// <summary>
        /// len counts read requests, one per 4-byte address, not bytes. bufferSize is the unescaped
        /// frame size that HostRead.Read collects for each reply. For len 300 with a burst size of
        /// 128, the bursts are 128, 128 and 44. A negative len ends after one empty pass and
        /// returns OK with an empty ReceiveData.
        /// </summary>
        public HOST_RESULT ReadAddressMemory(SerialPort serialPort, int len, uint addr, byte dataAccessType = SXS_HOST_DWORD_ACCESS, int bufferSize = 10)
        {
            try
            {
                if (serialPort is null || !serialPort.IsOpen)
                {
                    return HOST_RESULT.ERROR_DEVICE_NOT_OPENED;
                }
                if (len == 0)
                {
                    return HOST_RESULT.ERROR_INVALID_VALUE;
                }

                //remove serialPort receive/flush buffer
                serialPort.DiscardInBuffer();
                // Both buffers are cleared so that leftover bytes from an earlier exchange cannot
                // be read as replies to these requests.
                serialPort.DiscardOutBuffer();

                // The single payload byte is reused for every request and carries that request's
                // ID.
                byte[] data = new byte[1];
                var hostWrite = new HostWrite(serialPort);

                int number;
                
                using (MemoryStream memoryStream = new MemoryStream())
                using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
                {
                    do
                    {
                        //Header offset 0 1byte
                        //Length offset 1 2byte
                        //DataType offset 3 1byte
                        //ReadID offset 4 1byte
                        //data offset 5 xbyte
                        //checksum 1byte
                        byte ID = HostIO.ReadIDGen;
                        // inputID numbers the requests sent and ID is the ID expected in the next
                        // reply. Both restart at each burst, so the replies must come back in
                        // request order.
                        byte inputID = ReadIDGen;
                        // This takes up to DUMP_BURST_SIZE requests off the remaining count, so
                        // the do-while ends when len reaches 0.
                        number = len > DUMP_BURST_SIZE ? (int)DUMP_BURST_SIZE : len;
                        len -= number;

                        for (int i = 0; i < number; i++)
                        {
                            data[0] = inputID;
                            var host_result = hostWrite.Write(addr, data, dataAccessType);

                            if (host_result != HOST_RESULT.OK)
                            {
                                return host_result;
                            }

                            //flow control
                            inputID = (byte)(inputID + 1) == 0 ? (byte)1 : (byte)(inputID + 1);

                            //dataAccessType is 4bytes, there add +4 increment address field
                            addr += 4;
                        }

                        // This pause gives the device time to answer the burst before the replies
                        // are read.
                        Thread.Sleep(HostContact.PerPacketWaitForDevice);

                        HostRead hostRead = new HostRead(serialPort);
                        {
                            for (int i = 0; i < number; i++)
                            {
                                // Read blocks until bufferSize bytes have arrived; a port read
                                // timeout surfaces as TimeoutException and becomes
                                // ERROR_READ_TIMEOUT.
                                var host_result = hostRead.Read(bufferSize);

                                if (host_result != HOST_RESULT.OK)
                                {
                                    return host_result;
                                }

                                int receiveDataLen = 0;

                                if (hostRead.ReceiveData != null)
                                {
                                    receiveDataLen = hostRead.ReceiveData.Length;
                                }

                                //discard burst response
                                if (receiveDataLen > 5)
                                {
                                    // A reply with ID 0 does not match any request, so --i makes
                                    // the loop read one more frame in its place. A frame of 5
                                    // bytes or fewer still counts as a reply but adds no data.
                                    if (hostRead.ReceiveData[4] == 0)
                                    {
                                        --i;
                                        continue;
                                    }
                                    else
                                    {
                                        // ValidateRxPacket needs the length field plus 4 to equal
                                        // the frame size. With bufferSize 10, the length is 6:
                                        // type, ID, four data bytes and the checksum.
                                        if(ValidateRxPacket(hostRead.ReceiveData, hostRead.ReceiveData.Length, ID) != 0)
                                        {
                                            return HOST_RESULT.ERROR_INVALID_RSP;
                                        }
                                        else
                                        {
                                            // This copies from index 5 up to, but not including,
                                            // the checksum; with bufferSize 10 that is the four
                                            // data bytes at indices 5 to 8.
                                            for(int j=5; j< receiveDataLen - 1; j++)
                                            {
                                                binaryWriter.Write(hostRead.ReceiveData[j]);
                                            }

                                            //flow control
                                            ID = (byte)(ID + 1) == 0 ? (byte)1 : (byte)(ID + 1);
                                        }
                                    }
                                }                     
                            }
                        }

                    } while (len > 0);
                    // ReceiveData is set only after every burst succeeds; any early return leaves
                    // the previous value in place.
                    ReceiveData = memoryStream.ToArray();
                }
                return HOST_RESULT.OK;
            }
            catch (TimeoutException)
            {
                return HOST_RESULT.ERROR_READ_TIMEOUT;
            }
            catch (IndexOutOfRangeException)
            {
                // A reply too short for the indices read above ends the operation here.
                return HOST_RESULT.ERROR_INVALID_RSP;
            }
            catch (IOException)
            {
                return HOST_RESULT.ERROR_DEVICE_NOT_OPENED;
            }
            catch (InvalidOperationException)
            {
                return HOST_RESULT.ERROR_DEVICE_NOT_OPENED;
            }          
            catch (Exception)
            {
                // Exceptions not matched above, including a null bin, are rethrown unchanged.
                throw;
            }        
        }

        /// <summary>
        /// For a 300-byte bin and a burst size of 128, loop is 2 + 1 = 3, and the chunks of 128,
        /// 128 and 44 bytes go to addr, addr + 128 and addr + 256. An empty bin runs no loop and
        /// returns ERROR_INVALID_VALUE.
        /// </summary>
        public HOST_RESULT WriteAddressSRAM(SerialPort serialPort, byte[] bin, uint addr, byte dataAccessType = SXS_HOST_WRITE_NOT_READ | SXS_HOST_BLOCK_ACCESS)
        {
            try
            {
                // Is serialPort is null or not open
                if (serialPort is null || serialPort.IsOpen == false)
                {
                    return HOST_RESULT.ERROR_DEVICE_NOT_OPENED;
                }

                serialPort.DiscardOutBuffer();
                // This starting value is what is returned when no chunk is sent.
                HOST_RESULT host_result = HOST_RESULT.ERROR_INVALID_VALUE;
                // One writer is reused for every chunk; each Write call overwrites its address,
                // payload and access type.
                HostWrite hostWrite = new HostWrite(serialPort)
                {
                    WRAddress = addr,
                    DataAccessType = dataAccessType
                };

                long binLen = bin.Length;
                //Send 128bytes at a time
                long loop = binLen / DUMP_BURST_SIZE + (binLen % DUMP_BURST_SIZE == 0 ? 0 : 1);

                for (int i = 0; i < loop; i++)
                {
                    // The last chunk copies only the remainder, binLen - 128 * i bytes, which is
                    // 44 in the 300-byte example.
                    if (i == loop - 1)
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
                        {
                            for (int j = 0; j < (binLen - DUMP_BURST_SIZE * i); j++)
                            {
                                binaryWriter.Write(bin[DUMP_BURST_SIZE * i + j]);
                            }
                            host_result = hostWrite.Write((uint)(addr + i * DUMP_BURST_SIZE), memoryStream.ToArray(), dataAccessType);
                        }
                    }
                    else
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
                        {
                            for (int j = 0; j < DUMP_BURST_SIZE; j++)
                            {
                                binaryWriter.Write(bin[DUMP_BURST_SIZE * i + j]);
                            }
                            host_result = hostWrite.Write((uint)(addr + i * DUMP_BURST_SIZE), memoryStream.ToArray(), dataAccessType);
                        }
                    }

                    // The loop stops at the first result that is not OK and returns it; chunks
                    // sent before it are not undone.
                    if (host_result != HOST_RESULT.OK)
                    {
                        break;
                    }                    

                    // This pauses 50 ms after chunks 0, 29, 58 and so on.
                    if (i % 29 == 0)
                    {
                        Thread.Sleep(50);
                    }
                }
                return host_result;
            }
            catch (TimeoutException)
            {
                // A timeout from SerialPort.Write inside HostWrite.Write lands here.
                return HOST_RESULT.ERROR_WRITE_TIMEOUT;
            }
            catch (InvalidOperationException)
            {
                return HOST_RESULT.ERROR_DEVICE_NOT_OPENED;
            }
            catch (IOException)
            {
                return HOST_RESULT.ERROR_DEVICE_NOT_OPENED;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
