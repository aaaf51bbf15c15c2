/*
 * Reads which settings took effect from content byte 1: bit 0x01 means creation time, bit 0x02
 * means security.
 */
namespace Devices.Communication.Edge.Protocol.Message
{
    public class SetFileInfoMessage : ProteusMessage
    {
        public bool CreationTimeSet { get { return (this.SafeReturn<byte>(0x01) & 0x01) > 0; } }
        public bool SecuritySet { get { return (this.SafeReturn<byte>(0x01) & 0x02) > 0; } }
    }
}
