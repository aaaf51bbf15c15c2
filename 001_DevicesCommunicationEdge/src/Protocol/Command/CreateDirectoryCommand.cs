/*
 * Asks the device to create a directory, with the name carried in a NameStructure and cut to 255
 * bytes.
 */
using Devices.Communication.Edge.Protocol.Enums;

namespace Devices.Communication.Edge.Protocol.Command
{
    public class CreateDirectoryCommand : ProteusCommand<NameStructure>
    {
        public CreateDirectoryCommand(string directory) : base((byte)CommandNumbers.CreateDirectory, NameStructure.Gen(directory)) { }
    }
}
