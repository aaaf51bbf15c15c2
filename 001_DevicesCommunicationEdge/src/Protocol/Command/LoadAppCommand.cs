/*
 * Sends LoadApp with the app title and a 64-bit size, packed together in a NamedSizeStructure.
 */
using Devices.Communication.Edge.Protocol.Enums;

namespace Devices.Communication.Edge.Protocol.Command
{
    public class LoadAppCommand : ProteusCommand<NamedSizeStructure>
    {
        public LoadAppCommand(string appTitle, ulong size) : base(ProteusProtocol.DeviceCommands.LoadApp, NamedSizeStructure.Gen(appTitle, size)) { }
    }
}
