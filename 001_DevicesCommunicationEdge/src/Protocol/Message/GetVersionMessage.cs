/*
 * Reads a GetVersion reply. The byte at offset 4 names the version, and everything from offset 5
 * is UTF-8 text with trailing NULs removed.
 */
using System.Linq;
using System.Text;

namespace Devices.Communication.Edge.Protocol.Message
{
    /// <summary>
    /// Body: which version at 4, the version text from 5.
    /// </summary>
    public class GetVersionMessage : ProteusMessage
    {
        public enum VersionOfWhat : byte
        {
            PlatformType,
            Fpga,
            Calibration,
            FirmwareNios,
            FpgaNios,
            FirmwareMsp430
        }

        /// <summary>
        /// The byte is cast straight to the enum, so an unknown value comes through as a bare
        /// number.
        /// </summary>
        public VersionOfWhat OfWhat { get { return (VersionOfWhat)this.SafeReturn<byte>(4); } }

        public string Version { get { return Encoding.UTF8.GetString(this.RawContent.Skip(5).ToArray()).TrimEnd('\0'); } }
    }
}
