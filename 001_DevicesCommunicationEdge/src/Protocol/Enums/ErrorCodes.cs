namespace Devices.Communication.Edge.Protocol.Enums
{
    /// <summary>
    /// Byte 2 (error) and byte 3 (extended error) of a reply.
    /// </summary>
    public enum ErrorCodes : byte
    {
        NoError = 0x00,
        CommandSpecific = 0x0F,
        FlashWriteError = 0x10
    }
}
