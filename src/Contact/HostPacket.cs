/*
 * Holds the frame fields shared by HostRead and HostWrite, copying the start and type bytes from
 * HostContact when each instance is built.
 */
namespace Ralmevik.Host.Contact
{
    public class HostPacket:HostContact
    {
        public byte Header { get; private set; } = SXS_RMT_START_FRM;
        public byte DataType { get; set; } = SXS_DEBUG_RMC;
        public byte DataAccessType { get; set; } = SXS_HOST_DWORD_ACCESS;
        public ushort Length { get; set; }
        public uint WRAddress { protected get; set; }
        public byte CRCNum { get; set; }
    }

}
