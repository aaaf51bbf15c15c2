/*
 * Requests one version string. The payload is a single byte, the VersionOfWhat value; for example,
 * 1 asks for Fpga.
 */
using Devices.Communication.Edge.Protocol.Enums;
using Devices.Communication.Edge.Protocol.Message;

namespace Devices.Communication.Edge.Protocol.Command
{
    public class GetVersionCommand : ProteusCommand<byte>
    {
        public GetVersionCommand(GetVersionMessage.VersionOfWhat ofWhat) : base(ProteusProtocol.DeviceCommands.GetVersion, (byte)ofWhat) { }
    }
}
