/*
 * Payload structs that are marshalled byte for byte into commands. Pack = 1 lays the fields back
 * to back, and every name is a fixed 256-byte array. NameStructure.Text is where all of them turn
 * a string into that array, so they share one encoding and one length limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Devices.Communication.Edge.Protocol.Message;

namespace Devices.Communication.Edge.Protocol.Command
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NameStructure
    {
        public const int NAME_SIZE = 256;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NAME_SIZE)]
        public Byte[] Name;

        public static NameStructure Gen(string name)
        {
            return new NameStructure { Name = Text(name) };
        }

        /// <summary>
        /// UTF-8, NUL-padded to NAME_SIZE.
        /// </summary>
        public static Byte[] Text(string text)
        {
            var bytes = new Byte[NAME_SIZE];
            // Copies at most 255 bytes, so the last byte always stays 0. For example, a 300-byte
            // name is cut to 255. A null text throws.
            Encoding.UTF8.GetBytes(text).Take(NAME_SIZE - 1).ToArray().CopyTo(bytes, 0);
            return bytes;
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NamedSizeStructure
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NameStructure.NAME_SIZE)]
        public Byte[] Name;
        /// <summary>
        /// Size sits right after the 256-byte name, at offset 256, because Pack = 1 adds no
        /// padding.
        /// </summary>
        public ulong Size;

        public static NamedSizeStructure Gen(string name, ulong size)
        {
            return new NamedSizeStructure { Name = NameStructure.Text(name), Size = size };
        }
    }

    /// <summary>
    /// Set bit 0x01 when the creation time is to be set, 0x02 when the security is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FileInfoStructure
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NameStructure.NAME_SIZE)]
        public Byte[] Name;
        /// <summary>
        /// These are raw 16-bit values. SetFileInfoCommand leaves both at 0 when no creation time
        /// is given.
        /// </summary>
        public ushort CreationDateRaw;
        public ushort CreationTimeRaw;
        public FileInfoSecurity Security;
        public byte Set;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketData
    {
        public ushort PacketNumber;
        public ushort Length;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = PacketDataCommand.MAX_PAYLOAD)]
        public Byte[] Bytes;
        public uint ActualCrc;

        /// <summary>
        /// Only the first Length bytes are data. The rest of the fixed array is filler.
        /// </summary>
        public IEnumerable<byte> Data { get { return this.Bytes.Take(this.Length); } }
    }
}
