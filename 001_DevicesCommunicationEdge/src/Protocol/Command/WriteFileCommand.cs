/*
 * Starts writing a file with its name and a 32-bit size, widened into the 64-bit size field.
 */
using Devices.Communication.Edge.Protocol.Enums;

namespace Devices.Communication.Edge.Protocol.Command
{
    public class WriteFileCommand : ProteusCommand<NamedSizeStructure>
    {
        public WriteFileCommand(string filename, uint size) : base((byte)CommandNumbers.WriteFile, NamedSizeStructure.Gen(filename, size)) { }
    }
}
