/*
 * Asks for the directory entries that match a file mask. The command is created with expectsData
 * set to true.
 */
using Devices.Communication.Edge.Protocol.Enums;

namespace Devices.Communication.Edge.Protocol.Command
{
    public class ListDirectoryCommand : ProteusCommand<NameStructure>
    {
        public ListDirectoryCommand(string fileMask) : base((byte)CommandNumbers.ListDirectory, NameStructure.Gen(fileMask), true) { }
    }
}
