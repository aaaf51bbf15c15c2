/*
 * Returns content bytes 4 to 59 as UTF-8 text with every NUL character removed, embedded ones
 * included.
 */
using System;
using System.Linq;
using System.Text;

namespace Devices.Communication.Edge.Protocol.Message
{
    public class GetSerialMessage : ProteusMessage
    {
        public string Serial { 
            get 
            {
                return Encoding.UTF8.GetString(this.RawContent.Skip(4).Take(56).ToArray()).Replace("\0","");
            } 
        }
    }
}
