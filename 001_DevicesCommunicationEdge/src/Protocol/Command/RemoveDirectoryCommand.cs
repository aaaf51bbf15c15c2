/*
 * Asks the device to remove a directory, named in a 256-byte NameStructure payload.
 */
using Devices.Communication.Edge.Protocol.Enums;

namespace Devices.Communication.Edge.Protocol.Command
{
    public class RemoveDirectoryCommand : ProteusCommand<NameStructure>
    {
        public RemoveDirectoryCommand(string directory) : base((byte)CommandNumbers.RemoveDirectory, NameStructure.Gen(directory)) { }
    }
}
