/*
 * A WriteFile reply that adds nothing to ProteusMessage.
 */
namespace Devices.Communication.Edge.Protocol.Message
{
    public class WriteFileMessage : ProteusMessage
    {
    }
}
