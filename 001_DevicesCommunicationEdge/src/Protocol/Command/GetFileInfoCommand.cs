/*
 * Asks the device for one file's information, with the file named in a NameStructure payload.
 */
using Devices.Communication.Edge.Protocol.Enums;

namespace Devices.Communication.Edge.Protocol.Command
{
    public class GetFileInfoCommand : ProteusCommand<NameStructure>
    {
        public GetFileInfoCommand(string filename) : base((byte)CommandNumbers.GetFileInfo, NameStructure.Gen(filename)) { }
    }
}
