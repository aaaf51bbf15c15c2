using System.Collections.Generic;
using System.Linq;

namespace Devices.Communication.Edge.Protocol.Message
{
    /// <summary>
    /// Body: the data's length at 4, the data from 6, then its CRC-32.
    /// </summary>
    public class CrcDataMessage : ProteusMessage
    {
        public IEnumerable<byte> Data { get { return this.RawContent.Skip(6).Take(this.SafeReturn<ushort>(4)); } }
    }
}
