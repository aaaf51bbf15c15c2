/*
 * Exception that records which protocol command failed and builds its message from error codes,
 * from a command number, or from caller text. The constructor chosen decides both the message and
 * whether FailedCommand is set.
 */
using Devices.Common.Protocol.Command;
using Devices.Communication.Edge.Protocol.Enums;

namespace Devices.Communication.Edge.Exceptions
{
    public class ProteusCommandException : ProteusCommunicationException
    {
        #region Properties

        /// <summary>
        /// Only the constructors assign this. It stays null when the message-only constructor is
        /// used.
        /// </summary>
        public ProtocolCommand FailedCommand { get; private set; }

        #endregion

        #region Constructors

        public ProteusCommandException(ErrorCodes errorCode,
            ErrorCodes extendedErrorCode,
            ProtocolCommand failedCommand,
            System.Exception innerException = null)
            : base(FormMessageFrom(errorCode, extendedErrorCode), innerException)
        {
            this.FailedCommand = failedCommand;
        }

        /// <summary>
        /// Reports a failure named by a single command number instead of an error-code pair.
        /// </summary>
        public ProteusCommandException(CommandNumbers commandError,
            ProtocolCommand failedCommand,
            System.Exception innerException = null)
            : base(FormMessageFrom(commandError), innerException)
        {
            this.FailedCommand = failedCommand;
        }

        /// <summary>
        /// Leaves FailedCommand null, so handlers must check it before use.
        /// </summary>
        public ProteusCommandException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }

        #endregion
        #region Message Forming

        protected static string FormMessageFrom(CommandNumbers commandError)
        {
            // Enum ToString gives the member name, so a member named X yields "Command error: X".
            // An undefined value prints as its number.
            return string.Format("Command error: {0}", commandError.ToString());

        }

        #endregion
    }
}
