using Devices.Common.Protocol.Message;
using Devices.Common.Utility;
using Devices.Communication.Edge.Protocol.Enums;
using System.Runtime.InteropServices;

namespace Devices.Communication.Edge.Protocol.Message
{
    /// <summary>
    /// A reply: [0] the command answered, [1] flags, [2] error, [3] extended error, then the body.
    /// </summary>
    public class ProteusMessage : ProtocolMessage
    {
        public virtual ErrorCodes ErrorCode { get { return (ErrorCodes)this.SafeReturn<byte>(2); } }
        public ErrorCodes ExtendedErrorCode { get { return (ErrorCodes)this.SafeReturn<byte>(3); } }
        public string ErrorCodeName { get { return this.ErrorCode.ToString(); } }

        public bool IsData { get { return (this.SafeReturn<byte>(1) & 0x40) > 0; } }
        public bool MoreToFollow { get { return (this.SafeReturn<byte>(1) & 0x80) > 0; } }

        protected T SafeReturn<T>(int offset) where T : struct
        {
            return this.SafeReturnStruct<T>(offset);
        }

        /// <summary>
        /// The default of T where the content is too short to hold it.
        /// </summary>
        protected T SafeReturnStruct<T>(int offset) where T : struct
        {
            if (this.RawContent == null || this.RawContent.Length < offset + Marshal.SizeOf(typeof(T)))
                return default(T);
            return MarshallingHelper.Inflate<T>(this.RawContent, offset);
        }
    }
}
