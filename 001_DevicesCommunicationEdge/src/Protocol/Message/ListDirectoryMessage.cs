/*
 * Treats a command-specific error whose extended code has low byte 0x05 as an empty listing:
 * NoFilesFound reports it, while ErrorCode hides it as NoError so generic error checks pass.
 */
using Devices.Communication.Edge.Protocol.Enums;

namespace Devices.Communication.Edge.Protocol.Message
{
    public class ListDirectoryMessage : CrcDataMessage
    {
        public bool NoFilesFound
        {
            get
            {
                return base.ErrorCode == Enums.ErrorCodes.CommandSpecific
                    && (byte)base.ExtendedErrorCode == 0x05;
            }
        }

        public override ErrorCodes ErrorCode
        {
            get
            {
                return (base.ErrorCode == Enums.ErrorCodes.CommandSpecific
                    && (byte)base.ExtendedErrorCode == 0x05)
                    ? Enums.ErrorCodes.NoError
                    : base.ErrorCode;
            }
        }
    }
}
