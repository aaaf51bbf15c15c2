/*
 * Asks to read a named file. Like the listing command, it is set up with expectsData set to true.
 */
using Devices.Communication.Edge.Protocol.Enums;

namespace Devices.Communication.Edge.Protocol.Command
{
    public class ReadFileCommand : ProteusCommand<NameStructure>
    {
        public ReadFileCommand(string filename) : base((byte)CommandNumbers.ReadFile, NameStructure.Gen(filename), true) { }
    }
}
