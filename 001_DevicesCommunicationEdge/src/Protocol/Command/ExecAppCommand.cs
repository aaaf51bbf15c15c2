/*
 * Sends ExecApp with the app title as its 256-byte NameStructure payload.
 */
using Devices.Communication.Edge.Protocol.Enums;

namespace Devices.Communication.Edge.Protocol.Command
{
    public class ExecAppCommand : ProteusCommand<NameStructure>
    {
        public ExecAppCommand(string appTitle) : base(ProteusProtocol.DeviceCommands.ExecApp, NameStructure.Gen(appTitle)) { }
    }
}
