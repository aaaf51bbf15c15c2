namespace Devices.Communication.Edge.Protocol.Enums
{
    public static class ProteusProtocol
    {
        /// <summary>
        /// Bootloader commands. The packets that follow DisplayMessage and LoadApp carry the same
        /// number.
        /// </summary>
        public static class DeviceCommands
        {
            public const byte GetSerialN = 0x01;
            public const byte GetVersion = 0x02;
            public const byte DisplayMessage = 0x03;
            public const byte LoadApp = 0x04;
            public const byte ExecApp = 0x05;
            public const byte StopApp = 0x06;
        }
    }
}
