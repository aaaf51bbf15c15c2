namespace Devices.Communication.Edge.Protocol.Enums
{
    /// <summary>
    /// Commands of the file helper app. READ_FILE_DATA marks the replies that carry a file's data.
    /// </summary>
    public enum CommandNumbers : byte
    {
        ChangeDirectory = 0x20,
        ListDirectory = 0x21,
        GetCurrentDirectory = 0x22,
        CreateDirectory = 0x23,
        RemoveDirectory = 0x24,
        ReadFile = 0x25,
        WriteFile = 0x26,
        DeleteFile = 0x27,
        GetFileInfo = 0x28,
        SetFileInfo = 0x29,
        PacketData = 0x2C,
        READ_FILE_DATA = 0x2D
    }
}
