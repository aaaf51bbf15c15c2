/*
 * Builds one packet of a data transfer: up to 256 bytes from the given offset, zero-padded into a
 * fixed buffer along with their length and CRC-32. The whole transfer's CRC is stored on the
 * command but is not marshalled.
 */
using System;
using Common;
using Devices.Communication.Edge.Protocol.Enums;

namespace Devices.Communication.Edge.Protocol.Command
{
    /// <summary>
    /// Carries up to MAX_PAYLOAD bytes of data from offset on, with their CRC.
    /// </summary>
    public class PacketDataCommand : ProteusCommand<PacketData>
    {
        public const int MAX_PAYLOAD = 256;

        public uint OverallCrc { get; private set; }

        public PacketDataCommand(CommandNumbers command, int packetNumber, byte[] data, int offset, uint overallCrc)
            : base((byte)command, Gen(packetNumber, data, offset))
        {
            this.OverallCrc = overallCrc;
        }

        private static PacketData Gen(int packetNumber, byte[] data, int offset)
        {
            // The last packet may be short: 600 bytes at offset 512 gives a length of 88.
            var length = Math.Min(MAX_PAYLOAD, data.Length - offset);
            var bytes = new byte[MAX_PAYLOAD];
            Array.Copy(data, offset, bytes, 0, length);
            return new PacketData
            {
                PacketNumber = (ushort)packetNumber,
                Length = (ushort)length,
                Bytes = bytes,
                ActualCrc = CRCStream.CRC32(data, offset, length)
            };
        }
    }
}
