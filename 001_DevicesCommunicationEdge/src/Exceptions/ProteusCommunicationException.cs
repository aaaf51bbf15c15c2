/*
 * An exception for failed device communication. It is made either from a message with an optional
 * inner exception, or from the device's main and extended error codes, which become its message
 * text.
 */
using Devices.Communication.Edge.Protocol.Enums;

namespace Devices.Communication.Edge.Exceptions
{
    public class ProteusCommunicationException : System.Exception
    {
        #region Constructors

        public ProteusCommunicationException(string message, System.Exception innerException = null)
            : base(message, innerException)
        {
        }

        public ProteusCommunicationException(ErrorCodes errorCode, ErrorCodes extendedErrorCode)
            : base(FormMessageFrom(errorCode, extendedErrorCode))
        {
        }

        #endregion
        #region Message Forming

        protected static string FormMessageFrom(ErrorCodes errorCode, ErrorCodes extendedErrorCode)
        {
            // Each code prints by its enum name, or as its number when that value has no name.
            return string.Format("Device error: {0}, extended: {1}", errorCode, extendedErrorCode);
        }

        #endregion
    }
}
