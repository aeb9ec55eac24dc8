using Ralmevik.Host.Contact;
using Ralmevik.Host.HostSerialPort;

using System.IO.Ports;

namespace Ralmevik.Host
{
    public class HostConsole
    {
        public byte[] ReceiveData { get; private set; }

        public HostConsole()
        {

        }

        /// <summary>
        /// The default access type is 0x83, the write flag 0x80 combined with block access 0x03.
        /// Returns the result of the write.
        /// </summary>
        public HOST_RESULT WriteData(string comName, byte[] bin, uint addr, byte dataAccessType = HostContact.SXS_HOST_WRITE_NOT_READ | HostContact.SXS_HOST_BLOCK_ACCESS)
        {
            // Each call builds a new port from the HostPort settings and passes it to the shared
            // HostIO instance. ReceiveData is replaced only when the operation returns OK;
            // otherwise it keeps the previous result, and the result is returned either way.
            using (SerialPort serialPort = new SerialPort())
            {
                serialPort.BaudRate = HostPort.BaudRate;
                serialPort.Parity = HostPort.Parity;               
                serialPort.DataBits = HostPort.DataBits;
                serialPort.StopBits = HostPort.StopBits;
                serialPort.ReadTimeout = HostPort.WaitMiniSecs;
                serialPort.WriteTimeout = HostPort.WaitMiniSecs;
                serialPort.PortName = comName;
                serialPort.Handshake = HostPort.Handshake;
                serialPort.Open();

                HOST_RESULT host_result = HostIO.Instance.WriteAddressSRAM(serialPort,
                    bin,
                    addr,
                    dataAccessType);

                if (host_result == HOST_RESULT.OK)
                {
                    this.ReceiveData = HostIO.Instance.ReceiveData;
                }

                serialPort.Close();
                return host_result;
            }
        }

        /// <summary>
        /// The default is DWORD access, which matches the 4-byte address step that
        /// ReadAddressMemory takes for each request. Returns the result of the read.
        /// </summary>
        public HOST_RESULT ReadData(string comName, int len, uint addr, byte dataAccessType = HostContact.SXS_HOST_DWORD_ACCESS)
        {
            using (SerialPort serialPort = new SerialPort())
            {
                serialPort.BaudRate = HostPort.BaudRate;
                serialPort.Parity = HostPort.Parity;
                serialPort.DataBits = HostPort.DataBits;
                serialPort.StopBits = HostPort.StopBits;
                serialPort.ReadTimeout = HostPort.WaitMiniSecs;
                serialPort.WriteTimeout = HostPort.WaitMiniSecs;
                serialPort.PortName = comName;
                serialPort.Handshake = HostPort.Handshake;
                serialPort.Open();

                HOST_RESULT host_result = HostIO.Instance.ReadAddressMemory(serialPort, len, addr, dataAccessType);

                if (host_result == HOST_RESULT.OK)
                {
                    this.ReceiveData = HostIO.Instance.ReceiveData;
                }

                serialPort.Close();
                return host_result;
            }
        }
    }
}
