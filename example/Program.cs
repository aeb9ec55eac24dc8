using Ralmevik.Host.Contact;

using System;
using System.IO;

namespace Ralmevik.Host.Example
{
    public static class Program
    {
        /// <summary>
        /// Example PORT ADDRESS FILE: writes the file's bytes at ADDRESS (hex), reads back the
        /// dwords that cover them and prints what was read as hex, or the name of the failure.
        /// </summary>
        public static void Main(string[] args)
        {
            byte[] bin = File.ReadAllBytes(args[2]);
            uint addr = Convert.ToUInt32(args[1], 16);
            var console = new HostConsole();

            HOST_RESULT host_result = console.WriteData(args[0], bin, addr);

            if (host_result == HOST_RESULT.OK)
            {
                host_result = console.ReadData(args[0], (bin.Length + 3) / 4, addr);
            }

            Console.WriteLine(host_result == HOST_RESULT.OK ? BitConverter.ToString(console.ReceiveData) : HostContact.HOST_RESULTConverter(host_result));
        }
    }
}
