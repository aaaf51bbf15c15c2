/*
 * Builds a command's wire bytes: the Preamble byte first, then whatever payload GetPayloadBytes
 * returns, which is empty unless a subclass overrides it.
 */
using Devices.Common.Protocol.Command;

namespace Devices.Communication.Edge.Protocol.Command
{
    /// <summary>
    /// A command with no payload: [0] is the command number.
    /// </summary>
    public class PlainProteusCommand : ProtocolCommand
    {
        public byte Preamble { get; private set; }

        /// <summary>
        /// Whether the replies carry data.
        /// </summary>
        public bool ExpectsData { get; private set; }

        public PlainProteusCommand(byte preamble, bool expectsData = false)
        {
            this.Preamble = preamble;
            this.ExpectsData = expectsData;
        }

        public override byte[] GetBytes()
        {
            var payload = this.GetPayloadBytes();
            // One byte more than the payload holds, so an empty payload gives a one-byte command
            // that is just the Preamble.
            var bytes = new byte[payload.Length + 1];
            bytes[0] = this.Preamble;
            payload.CopyTo(bytes, 1);
            return bytes;
        }

        /// <summary>
        /// GetBytes calls this on each call and places its result after the Preamble.
        /// </summary>
        protected virtual byte[] GetPayloadBytes()
        {
            return new byte[0];
        }
    }
}
