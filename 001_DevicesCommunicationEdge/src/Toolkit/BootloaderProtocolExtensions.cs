/*
 * Extension methods on IProtocol that drive the device bootloader, each sending a command and
 * waiting up to ten seconds for a typed reply. The version query sends one request per
 * VersionOfWhat value and fills a single response object from the replies. Displaying a message
 * and loading an app follow the same order. A header command announces the payload length, then
 * the payload is streamed in packets through the shared frame writer. Loading checks the device's
 * reported capacity before any packet goes out.
 */
using Common;
using Devices.Common.Interfaces.Protocol;
using Devices.Communication.Edge.Protocol.Command;
using Devices.Communication.Edge.Protocol.Enums;
using Devices.Communication.Edge.Protocol.Message;
using Devices.Communication.Protocol;
using System;
using System.Text;
using System.Threading.Tasks;

namespace Devices.Communication.Edge.Toolkit
{
    public static class BootloaderProtocolExtensions
    {
        public static async Task<GetVersionResponse> GetDeviceVersions(this IProtocol protocol)
        {
            GetVersionResponse versions = new GetVersionResponse();

            // One round trip per enum value, in enum order, so adding a value adds a request.
            foreach (GetVersionMessage.VersionOfWhat nextVersion in Enum.GetValues(typeof(GetVersionMessage.VersionOfWhat)))
            {
                var msg = await protocol.SendAndReceive<GetVersionMessage>(new GetVersionCommand(nextVersion), TimeSpan.FromSeconds(10));
                // The reply's own OfWhat picks the property by name; a kind with no matching
                // property on GetVersionResponse is skipped.
                var prop = typeof(GetVersionResponse).GetProperty(msg.OfWhat.ToString());

                if (prop != null)
                {
                    prop.SetValue(versions, msg.Version);
                }
            }

            return versions;
        }

        public static async Task<String> GetSerialNumber(this IProtocol protocol)
        {
            GetSerialMessage serialMessage = await protocol.SendAndReceive<GetSerialMessage>(new PlainProteusCommand(ProteusProtocol.DeviceCommands.GetSerialN),
                    TimeSpan.FromSeconds(10));
            return serialMessage.Serial;
        }

        public static async Task<ProteusMessage> DisplayMessage(this IProtocol protocol, string message, string threadName)
        {
            // The announced length counts the UTF-8 bytes that the packets carry.
            var displayResponse = await protocol.SendAndReceive<ProteusMessage>(new DisplayMessageCommand(threadName, (ushort)Encoding.UTF8.GetByteCount(message)), TimeSpan.FromSeconds(10));
            // Captured by the factory below; ++packetNumber numbers packets 1, 2, 3… in the order
            // the writer asks for them.
            int packetNumber = 0;
            byte[] messageData = Encoding.UTF8.GetBytes(message);

            // One CRC32 over the whole payload, stamped unchanged on every packet so the device
            // can check the reassembled data.
            uint crc = CRCStream.CRC32(messageData, 0, messageData.Length);

            WriteBag<ToolkitResult, PacketAckMessage> bag = new WriteBag<ToolkitResult, PacketAckMessage>
            {
                FileData = messageData,
                CommandFactory = (offset, len) => new PacketDataCommand((CommandNumbers)ProteusProtocol.DeviceCommands.DisplayMessage, ++packetNumber, messageData, offset, crc)
            };

            // Completes only after all packets are written; the header reply from before the
            // transfer is what gets returned.
            await protocol.RunCommandList(ToolkitForTheToolkit.FrameWriter<ToolkitResult, PacketAckMessage>, bag);

            return displayResponse;
        }

        public static async Task<LoadAppMessage> LoadApp(this IProtocol protocol, string appTitle, byte[] fileData)
        {
            // The header announces the full byte count, and the reply reports how much the device
            // can hold.
            var loadAppResponse = await protocol.SendAndReceive<LoadAppMessage>(new LoadAppCommand(appTitle, (ulong)fileData.Length), TimeSpan.FromSeconds(10));

            // For example, a MaxAppSize of 4096 with a 5000-byte file throws before any data is
            // sent, while equal sizes proceed.
            if (loadAppResponse.MaxAppSize < (ulong)fileData.Length)
                throw new InvalidOperationException("Load app cannot proceed, due to size");

            int packetNumber = 0;
            // As with display, the CRC covers the whole file rather than each packet.
            uint crc = CRCStream.CRC32(fileData, 0, fileData.Length);

            WriteBag<ToolkitResult, PacketAckMessage> bag = new WriteBag<ToolkitResult, PacketAckMessage>
            {
                FileData = fileData,
                CommandFactory = (offset, len) => new PacketDataCommand((CommandNumbers)ProteusProtocol.DeviceCommands.LoadApp, ++packetNumber, fileData, offset, crc)
            };

            await protocol.RunCommandList(ToolkitForTheToolkit.FrameWriter<ToolkitResult, PacketAckMessage>, bag);

            return loadAppResponse;
        }

        public static async Task ExecApp(this IProtocol protocol, string appTitle)
        {
            await protocol.SendAndReceive<ProteusMessage>(new ExecAppCommand(appTitle),
                    TimeSpan.FromSeconds(10));
        }

        public static async Task StopApp(this IProtocol protocol)
        {
            await protocol.SendAndReceive<ProteusMessage>(new PlainProteusCommand(ProteusProtocol.DeviceCommands.StopApp),
                    TimeSpan.FromSeconds(10));
        }
    }
}
