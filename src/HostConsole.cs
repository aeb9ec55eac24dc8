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
        /// </summary>
        public void WriteData(string comName, byte[] bin, uint addr, byte dataAccessType = (byte)(HostContact.SXS_HOST_WRITE_NOT_READ | HostContact.SXS_HOST_BLOCK_ACCESS))
        {
            // Each call builds a new port from the HostPort settings and passes it to the shared
            // HostIO instance. ReceiveData is replaced only when the operation returns OK;
            // otherwise it keeps the previous result.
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

                if (HostIO.Instance.WriteAddressSRAM(serialPort,
                    bin,
                    addr,
                    dataAccessType) == HOST_RESULT.OK)
                {
                    this.ReceiveData = HostIO.Instance.ReceiveData;
                }

                serialPort.Close();
            }
        }

        /// <summary>
        /// The default is DWORD access, which matches the 4-byte address step that
        /// ReadAddressMemory takes for each request.
        /// </summary>
        public void ReadData(string comName, int len, uint addr, byte dataAccessType = HostContact.SXS_HOST_DWORD_ACCESS)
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

                if (HostIO.Instance.ReadAddressMemory(serialPort, len, addr, dataAccessType) == HOST_RESULT.OK)
                {
                    this.ReceiveData = HostIO.Instance.ReceiveData;
                }

                serialPort.Close();
            }
        }
    }
}
