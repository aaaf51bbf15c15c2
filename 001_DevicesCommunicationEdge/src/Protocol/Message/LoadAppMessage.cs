/*
 * A LoadApp reply whose maximum app size is the ulong at offset 4.
 */
namespace Devices.Communication.Edge.Protocol.Message
{
    public class LoadAppMessage : ProteusMessage
    {
        public ulong MaxAppSize { get { return this.SafeReturn<ulong>(4); } }
    }
}
