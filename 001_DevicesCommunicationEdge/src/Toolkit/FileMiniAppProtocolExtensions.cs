/*
 * Extension methods for reading, writing, deleting and describing files and directories on an edge
 * device through a file-access mini-app running on it. Each public method first calls
 * LoadProteusMiniApp, which switches the device to the file mini-app only when the device details
 * record a different one. Most methods then call ChangeToDirectoryFileIsIn to move the device into
 * the folder holding the target. After that they either send one command and wait up to 10
 * seconds, or hand a bag to the toolkit's command-list runner for multi-message transfers. The
 * device's current directory is shared state between calls, so a bare name acts in whatever
 * directory an earlier call left current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Common;
using Devices.Common.Interfaces.Protocol;
using Devices.Common.Protocol.Message;
using Devices.Common.Utility;
using Devices.Communication.Edge.Devices;
using Devices.Communication.Edge.Exceptions;
using Devices.Communication.Edge.Interfaces;
using Devices.Communication.Edge.Protocol;
using Devices.Communication.Edge.Protocol.Command;
using Devices.Communication.Edge.Protocol.Enums;
using Devices.Communication.Edge.Protocol.Message;
using Devices.Communication.Edge.Toolkit;
using Devices.Communication.Protocol;

namespace Devices.Communication.Edge.Toolkit
{
    public static class FileMiniappProtocolExtensions
    {
        /// <summary>
        /// A relative path, so File.Exists and ReadAllBytes look for it in the host process's
        /// current working directory.
        /// </summary>
        private static readonly string FileMiniAppPath = "MiniApp_FileAccess.elf.bin";

        /// <summary>
        /// Looks up the file size first and passes it as TotalLength in the bag, together with the
        /// progress callback. The response reader then collects the CrcDataMessage frames, and the
        /// whole file is returned as one in-memory array.
        /// </summary>
        public static async Task<byte[]> ReadFile(this IEdgeProtocol protocol, string filename, Action<int> progressCallback = null)
        {
            await LoadProteusMiniApp(protocol, SlsDeviceDetails.MiniApp.File);
            await ChangeToDirectoryFileIsIn(protocol, filename);

            string fileOnly = Path.GetFileName(filename);
            // The bare name, since the directory is already current, so the file size comes from
            // the same file that is then read.
            GetFileInfoMessage fileInfo = await protocol.GetFileInfo(fileOnly);

            var bag = new ReadBag<ToolkitResult, CrcDataMessage>
            {
                Command = new ReadFileCommand(fileOnly),
                TotalLength = fileInfo.FileSize,
                BytesRead = 0,
                ProgressCallback = progressCallback,
            };
            var readResponse = await protocol.RunCommandList<ReadBag<ToolkitResult, CrcDataMessage>>(ToolkitForTheToolkit.ResponseReader<ToolkitResult, CrcDataMessage>, bag);
            CrcDataMessage readResponseMessage = readResponse.Messages.First();
            // Only the first frame is checked, so an error reply raises an exception carrying its
            // error code name instead of returning empty data.
            if (!readResponseMessage.IsData)
                throw new ProteusCommunicationException("IsData was false in response to ReadFile: " + readResponseMessage.ErrorCodeName);

            // Frame payloads are joined in arrival order; for example, frames of 512 and 100 bytes
            // give a 612-byte result.
            return readResponse.Messages.SelectMany(msg => msg.Data).ToArray();
        }

        /// <summary>
        /// Announces the name and length, requires NoError before any data is sent, then lets
        /// FrameWriter push PacketDataCommands built by the factory. It returns the announcement
        /// reply, not the packet acknowledgements.
        /// </summary>
        public static async Task<WriteFileMessage> WriteFile(this IEdgeProtocol protocol, string filename, byte[] fileData, Action<int> progressCallback = null)
        {
            await LoadProteusMiniApp(protocol, SlsDeviceDetails.MiniApp.File);
            await ChangeToDirectoryFileIsIn(protocol, filename);

            WriteFileMessage writeFileResponse = await protocol.SendAndReceive<WriteFileMessage>(new WriteFileCommand(Path.GetFileName(filename), (uint)fileData.Length), TimeSpan.FromSeconds(10));
            if (writeFileResponse.ErrorCode != ErrorCodes.NoError)
                throw new InvalidOperationException($"Write file failed: {writeFileResponse}");

            // Captured by the closure and pre-incremented, so the first packet is numbered 1 and
            // numbers follow the order in which FrameWriter calls the factory.
            int packetNumber = 0;

            Func<int, int, PacketDataCommand> commandFactory = (offset, len) =>
            {
                return new PacketDataCommand(CommandNumbers.PacketData,
                    ++packetNumber, fileData, offset,
                    CRCStream.CRC32(fileData, offset, Math.Min(len, fileData.Length - offset)));
            };

            var packetAckBag = new WriteBag<ToolkitResult, PacketAckMessage>
            {
                FileData = fileData,
                TotalLength = (uint)fileData.Length,
                BytesRead = 0,
                ProgressCallback = progressCallback,
                CommandFactory = commandFactory
            };
            await protocol.RunCommandList(ToolkitForTheToolkit.FrameWriter<ToolkitResult, PacketAckMessage>, packetAckBag);
            return writeFileResponse;
        }

        /// <summary>
        /// The reply is awaited but its error code is not checked, so a failed delete on the device
        /// does not throw here.
        /// </summary>
        public static async Task DeleteFile(this IEdgeProtocol protocol, string filename)
        {
            await LoadProteusMiniApp(protocol, SlsDeviceDetails.MiniApp.File);
            await ChangeToDirectoryFileIsIn(protocol, filename);

            string fileOnly = Path.GetFileName(filename);

            await protocol.SendAndReceive<ProteusMessage>(new DeleteFileCommand(fileOnly), TimeSpan.FromSeconds(10));
        }

        public static async Task<GetFileInfoMessage> GetFileInfo(this IEdgeProtocol protocol, string filename)
        {
            await LoadProteusMiniApp(protocol, SlsDeviceDetails.MiniApp.File);
            await ChangeToDirectoryFileIsIn(protocol, filename);

            string filePath = Path.GetFileName(filename);

            // The reply is returned as received, without an error-code check.
            GetFileInfoMessage response = await protocol.SendAndReceive<GetFileInfoMessage>(new GetFileInfoCommand(filePath), TimeSpan.FromSeconds(10));
            return response;
        }

        public static async Task<SetFileInfoMessage> SetFileInfo(this IEdgeProtocol protocol, string filename, DateTime? creation, FileInfoSecurity? security)
        {
            await LoadProteusMiniApp(protocol, SlsDeviceDetails.MiniApp.File);
            await ChangeToDirectoryFileIsIn(protocol, filename);

            string filePath = Path.GetFileName(filename);

            // Creation time and security are passed through as given, and the reply is returned
            // without an error-code check.
            SetFileInfoMessage response = await protocol.SendAndReceive<SetFileInfoMessage>(new SetFileInfoCommand(filePath, creation, security), TimeSpan.FromSeconds(10));
            return response;
        }

        /// <summary>
        /// Does not change directory; it reports whatever ChangeDirectory or an earlier file call
        /// left current.
        /// </summary>
        public static async Task<string> GetCurrentDirectory(this IEdgeProtocol protocol)
        {
            await LoadProteusMiniApp(protocol, SlsDeviceDetails.MiniApp.File);

            // The current directory comes back as raw bytes spread over one or more messages.
            var bag = new ReadBag<ToolkitResult, CrcDataMessage>
            {
                Command = new PlainProteusCommand((byte)CommandNumbers.GetCurrentDirectory, true),
            };
            var response = await protocol.RunCommandList<ReadBag<ToolkitResult, CrcDataMessage>>(ToolkitForTheToolkit.ResponseReader<ToolkitResult, CrcDataMessage>, bag);

            var currentDir = response.Messages.SelectMany(msg => msg.Data).ToArray();
            // Every NUL byte is removed, wherever it appears, so zero padding after the path does
            // not reach the caller.
            return Encoding.UTF8.GetString(currentDir).Replace("\0", "");
        }

        /// <summary>
        /// Returns null, not an empty list, when the first message reports no files. Each record is
        /// a FoundFileHeader followed by a NUL-terminated UTF-8 name, and the name may continue
        /// into later messages.
        /// </summary>
        public static async Task<IEnumerable<FoundFile>> ListDirectory(this IEdgeProtocol protocol, string fileMask)
        {
            await LoadProteusMiniApp(protocol, SlsDeviceDetails.MiniApp.File);

            var bag = new ReadBag<ToolkitResult, ListDirectoryMessage>
            {
                Command = new ListDirectoryCommand(fileMask)
            };

            var files = await protocol.RunCommandList<ReadBag<ToolkitResult, ListDirectoryMessage>>(ToolkitForTheToolkit.ResponseReader<ToolkitResult, ListDirectoryMessage>, bag);

            List<FoundFile> ret = null;
            if (!files.Messages[0].NoFilesFound)
            {
                ret = new List<FoundFile>();
                var messagesData = files.Messages.Select(msg => msg.Data.ToArray());
                FoundFile currFile = null;
                foreach (var data in messagesData)
                {
                    int dataIndex = 0;
                    // A header is parsed only at the start of a record, so it is read from a
                    // single message starting at offset 0.
                    if (currFile == null)
                    {
                        currFile = new FoundFile(MarshallingHelper.Inflate<FoundFileHeader>(data, 0));
                        currFile.Filename = "";//this is a little nast
                        dataIndex += Marshal.SizeOf(typeof(FoundFileHeader));
                    }
                    // The terminator search starts just past the header, or at 0 when this message
                    // continues a name.
                    int nullChar = Array.FindIndex(data, dataIndex, b => b == 0);
                    // No terminator yet, so the rest of the message is appended and currFile
                    // carries over to the next message. For example, header plus "rep" followed by
                    // a message holding "ort.txt" and a NUL gives "report.txt".
                    if (nullChar == -1)
                        currFile.Filename += Encoding.UTF8.GetString(data, dataIndex, data.Length - dataIndex);
                    else
                    {
                        // Any bytes after the terminator in this message are not read; the next
                        // message starts a fresh record.
                        currFile.Filename += Encoding.UTF8.GetString(data, dataIndex, nullChar - dataIndex);
                        ret.Add(currFile);
                        currFile = null;
                    }
                }
            }
            // A record whose name never reaches a NUL is not added.
            return ret;
        }

        /// <summary>
        /// Sends the path unchanged, without the leading-slash rewrite done by
        /// ChangeToDirectoryFileIsIn, and moves the current directory that later bare-name calls
        /// rely on.
        /// </summary>
        public static async Task ChangeDirectory(this IEdgeProtocol protocol, string directory)
        {
            await LoadProteusMiniApp(protocol, SlsDeviceDetails.MiniApp.File);

            ProteusMessage cdResponse = await protocol.SendAndReceive<ProteusMessage>(new ChangeDirectoryCommand(directory), TimeSpan.FromSeconds(10));
            if (cdResponse.ErrorCode != ErrorCodes.NoError)
                throw new ProteusCommunicationException(cdResponse.ErrorCode, cdResponse.ExtendedErrorCode);
        }

        public static async Task CreateDirectory(this IEdgeProtocol protocol, string directory)
        {
            await LoadProteusMiniApp(protocol, SlsDeviceDetails.MiniApp.File);
            //the miniapp only has the ability to create directories
            //within the current directory.
            string phonyFilePath = Path.Combine(directory,"../asdf.txt").Replace("\\","/");
            // Backslashes are turned into slashes so the leading-slash handling applies, and the
            // directory change goes to the target followed by "..", its parent, where the final
            // name is created.
            await ChangeToDirectoryFileIsIn(protocol, phonyFilePath);
            //now strip off the trailing bit and just use the directory name
            while (directory.EndsWith("/"))
                directory = directory.Substring(0, directory.Length - 1);

            // Trimming trailing slashes matters because GetFileName would return an empty string
            // for "/data/new/"; after trimming it gives "new".
            var mdToPath = Path.GetFileName(directory);

            ProteusMessage mdResponse = await protocol.SendAndReceive<ProteusMessage>(new CreateDirectoryCommand(mdToPath), TimeSpan.FromSeconds(10));
            if (mdResponse.ErrorCode != ErrorCodes.NoError)
                throw new ProteusCommunicationException(mdResponse.ErrorCode, mdResponse.ExtendedErrorCode);
        }

        /// <summary>
        /// Mirrors CreateDirectory: it moves to the parent through the same dummy file path, then
        /// sends only the last path segment.
        /// </summary>
        public static async Task RemoveDirectory(this IEdgeProtocol protocol, string directory)
        {
            await LoadProteusMiniApp(protocol, SlsDeviceDetails.MiniApp.File);
            //necessary to get path to the directory you want.
            string phonyFilePath = Path.Combine(directory,"../asdf.txt").Replace("\\","/");
            await ChangeToDirectoryFileIsIn(protocol, phonyFilePath);
            //now strip off the trailing bit and just use the directory name
            while (directory.EndsWith("/"))
                directory = directory.Substring(0, directory.Length - 1);

            var rdToPath = Path.GetFileName(directory);

            ProteusMessage rdResponse = await protocol.SendAndReceive<ProteusMessage>(new RemoveDirectoryCommand(rdToPath), TimeSpan.FromSeconds(10));
            if (rdResponse.ErrorCode != ErrorCodes.NoError)
                throw new ProteusCommunicationException(rdResponse.ErrorCode, rdResponse.ExtendedErrorCode);
        }

        /// <summary>
        /// Acts only when DeviceDetails.LoadedMiniApp differs from the requested type, so repeated
        /// file calls reuse the loaded app.
        /// </summary>
        private static async Task LoadProteusMiniApp(IEdgeProtocol protocol, SlsDeviceDetails.MiniApp type)
        {
            if (protocol.DeviceDetails.LoadedMiniApp != type)
            {
                // Flash is accepted here, but GetMiniApp returns bytes only for File, so a Flash
                // request stops the app and records Flash without loading anything.
                if (type == SlsDeviceDetails.MiniApp.File || type == SlsDeviceDetails.MiniApp.Flash)
                {
                    var miniApp = GetMiniApp(type, protocol.DeviceDetails);
                    await protocol.StopApp();
                    // When the helper binary is not found, the running app is still stopped and
                    // the helper is still recorded as loaded, although nothing new was started.
                    if (miniApp != null)
                    {
                        await protocol.LoadApp(type.ToString(), miniApp);
                        await protocol.ExecApp(type.ToString());
                    }
                    // Recorded only after StopApp, LoadApp and ExecApp succeed, so if any of them
                    // throws, the old value stays and the next call tries again.
                    protocol.DeviceDetails.LoadedMiniApp = type;
                }
                else
                    throw new InvalidOperationException("Cannot load miniapp of type " + type);
            }
        }

        /// <summary>
        /// A bare name leaves the device's directory as an earlier call left it; a relative path
        /// moves into its directory from there. For a path starting with "/" the leading slashes
        /// are stripped and the rest rebuilt from the root with a backslash, e.g. "/logs/a.bin"
        /// becomes "\logs".
        /// </summary>
        private static async Task ChangeToDirectoryFileIsIn(IEdgeProtocol protocol, string filename)
        {
            if (filename.StartsWith("/") || !string.IsNullOrEmpty(Path.GetDirectoryName(filename)))
            {
                //move to directory:
                string root = filename.StartsWith("/") ? "\\" : "";
                while (filename.StartsWith("/"))
                    filename = filename.Substring(1);
                // A root file such as "/a.bin" yields just "\", because the directory part of
                // "a.bin" is empty.
                string cdToPath = root + Path.GetDirectoryName(filename);
                ProteusMessage cdResponse = await protocol.SendAndReceive<ProteusMessage>(new ChangeDirectoryCommand(cdToPath), TimeSpan.FromSeconds(10));
                if (cdResponse.ErrorCode != ErrorCodes.NoError)
                    throw new ProteusCommunicationException(cdResponse.ErrorCode, cdResponse.ExtendedErrorCode);
            }
        }

        /// <summary>
        /// Reads the binary from disk on every load and returns null for any type other than File,
        /// or when the file is absent.
        /// </summary>
        private static byte[] GetMiniApp(SlsDeviceDetails.MiniApp appType, SlsDeviceDetails deviceInfo)
        {
            if (appType == SlsDeviceDetails.MiniApp.File)
            {
                if (File.Exists(FileMiniAppPath))
                    return File.ReadAllBytes(FileMiniAppPath);
            }
            return null;
        }
    }
}
