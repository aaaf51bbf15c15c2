/*
 * Sends DisplayMessage with a thread name and a length in a NamedSizeStructure. The command itself
 * carries no message text.
 */
using Devices.Communication.Edge.Protocol.Enums;

namespace Devices.Communication.Edge.Protocol.Command
{
    public class DisplayMessageCommand : ProteusCommand<NamedSizeStructure>
    {
        public DisplayMessageCommand(string threadName, ushort length) : base(ProteusProtocol.DeviceCommands.DisplayMessage, NamedSizeStructure.Gen(threadName, length)) { }
    }
}
