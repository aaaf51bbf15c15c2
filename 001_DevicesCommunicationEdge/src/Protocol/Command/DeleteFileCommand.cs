/*
 * Asks the device to delete one file, named in a 256-byte NameStructure payload.
 */
using Devices.Communication.Edge.Protocol.Enums;

namespace Devices.Communication.Edge.Protocol.Command
{
    public class DeleteFileCommand : ProteusCommand<NameStructure>
    {
        public DeleteFileCommand(string filename) : base((byte)CommandNumbers.DeleteFile, NameStructure.Gen(filename)) { }
    }
}
