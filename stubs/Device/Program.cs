// Stand-in for the device, not its firmware: it plays the far end of the debug interface on a
// virtual serial cable, keeps a memory that writes fill (bytes never written read as 0) and
// answers each read with the dword at the requested address.
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Ralmevik.Host.Stubs
{
    public static class Device
    {
        private const byte StartFrame = 0xAD;
        private const byte Escape = 0x5C;
        private const byte WriteFlag = 0x80;

        /// <summary>
        /// Serves frames on the port named by the first argument until the process is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            var memory = new Dictionary<uint, byte>();

            using (SerialPort port = new SerialPort(args[0]) { Handshake = Handshake.XOnXOff })
            {
                port.Open();
                Console.WriteLine("serving " + args[0]);

                while (true)
                {
                    while (port.ReadByte() != StartFrame)
                    {
                    }

                    int length = Next(port) << 8 | Next(port);
                    byte[] body = new byte[length];
                    byte checksum = 0;

                    for (int i = 0; i < length; i++)
                    {
                        body[i] = Next(port);
                        checksum ^= body[i];
                    }

                    if (Next(port) != checksum)
                    {
                        continue;
                    }

                    // Body: type, access type, little-endian address, payload.
                    uint addr = BitConverter.ToUInt32(body, 2);

                    if ((body[1] & WriteFlag) != 0)
                    {
                        for (int i = 6; i < length; i++)
                        {
                            memory[addr + (uint)(i - 6)] = body[i];
                        }
                        continue;
                    }

                    byte[] reply = { 0x00, 0x06, 0xFF, body[6], 0, 0, 0, 0, 0 };

                    for (int i = 0; i < 4; i++)
                    {
                        memory.TryGetValue(addr + (uint)i, out reply[4 + i]);
                    }
                    for (int i = 2; i < 8; i++)
                    {
                        reply[8] ^= reply[i];
                    }

                    var frame = new List<byte> { StartFrame };

                    foreach (byte b in reply)
                    {
                        if (b == 0x11 || b == 0x13 || b == Escape)
                        {
                            frame.Add(Escape);
                            frame.Add((byte)(b ^ 0xFF));
                        }
                        else
                        {
                            frame.Add(b);
                        }
                    }
                    port.Write(frame.ToArray(), 0, frame.Count);
                }
            }
        }

        /// <summary>
        /// Reads one frame byte, undoing the escape: 0x5C means the next byte XOR 0xFF.
        /// </summary>
        private static byte Next(SerialPort port)
        {
            int b = port.ReadByte();
            return (byte)(b == Escape ? port.ReadByte() ^ 0xFF : b);
        }
    }
}
