/*
 * Asks the device to change its current directory, with the name sent as a 256-byte NameStructure.
 */
using Devices.Communication.Edge.Protocol.Enums;

namespace Devices.Communication.Edge.Protocol.Command
{
    public class ChangeDirectoryCommand : ProteusCommand<NameStructure>
    {
        public ChangeDirectoryCommand(string directory) : base((byte)CommandNumbers.ChangeDirectory, NameStructure.Gen(directory)) { }
    }
}
