namespace Devices.Communication.Edge.Protocol.Message
{
    public class PacketAckMessage : ProteusMessage
    {
        /// <summary>
        /// The CRC the device computed over the packet's data.
        /// </summary>
        public uint ActualCrc { get { return this.SafeReturn<uint>(4); } }

        /// <summary>
        /// The CRC over all the data, or 0 where the device does not report it.
        /// </summary>
        public uint? OverallCrc { get { return this.SafeReturn<uint>(8); } }
    }
}
