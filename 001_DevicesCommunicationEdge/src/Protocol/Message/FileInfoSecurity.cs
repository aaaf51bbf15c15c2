using System.Runtime.InteropServices;

namespace Devices.Communication.Edge.Protocol.Message
{
    /// <summary>
    /// A file's security flags; bit 0 marks it read-only.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FileInfoSecurity
    {
        public uint Flags;
    }
}
