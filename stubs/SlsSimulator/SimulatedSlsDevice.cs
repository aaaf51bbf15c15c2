// Stand-in for an SLS device: its bootloader and file helper app, answering the wire format with
// their own parsing. Its storage is a folder on the PC; file times are the files' write times and
// security bit 0 is the read-only attribute.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Common;
using Devices.Common.Interfaces.Devices;
using Devices.Communication.Edge.Devices;

namespace SlsSimulator
{
    public class SimulatedSlsDevice : Stream, IDeviceObserver
    {
        private const byte NoError = 0x00, UnknownCommand = 0x01, NotFound = 0x02, Refused = 0x03, CommandSpecific = 0x0F, NoFilesFound = 0x05;
        private const byte IsData = 0x40, MoreToFollow = 0x80;
        private const byte GetSerialN = 0x01, GetVersion = 0x02, DisplayMessage = 0x03, LoadApp = 0x04, ExecApp = 0x05, StopApp = 0x06;
        private const byte ChangeDirectory = 0x20, ListDirectory = 0x21, GetCurrentDirectory = 34, CreateDirectory = 0x23, RemoveDirectory = 0x24,
            ReadFile = 0x25, WriteFile = 0x26, DeleteFile = 0x27, GetFileInfo = 0x28, SetFileInfo = 0x29, PacketData = 0x2C, ReadFileData = 0x2D;
        private const int NameSize = 256, PacketSize = 256, PartSize = 128;

        private readonly List<byte> incoming = new List<byte>();
        private readonly BlockingCollection<byte[]> outgoing = new BlockingCollection<byte[]>();
        private byte[] sending = new byte[0];
        private int sent;

        private List<string> current = new List<string>();
        private byte[] partsCommand;
        private Queue<byte[]> parts = new Queue<byte[]>();
        private byte uploadCommand;
        private ulong uploadLength;
        private MemoryStream upload;
        private Action<byte[]> uploaded;

        public SimulatedSlsDevice(string folder, string prettyName = "CTS3")
        {
            this.Folder = folder;
            this.Details = new SlsDeviceDetails { PrettyName = prettyName };
        }

        public string Folder { get; private set; }
        public IDeviceDetails Details { get; private set; }
        public string Serial { get; set; } = "SLS0000001";
        /// <summary>
        /// By version number: platform, FPGA, calibration, firmware, FPGA firmware, MSP430 firmware.
        /// </summary>
        public string[] Versions { get; set; } = { "SLS", "1.0", "1.0", "1.0", "1.0", "1.0" };
        public ulong MaxAppSize { get; set; } = 0x10000;
        public Dictionary<string, byte[]> Apps { get; } = new Dictionary<string, byte[]>();
        public string RunningApp { get; private set; }
        /// <summary>
        /// The text on the device's screen; also written to the console.
        /// </summary>
        public string Screen { get; private set; }

        #region Commands

        private byte[] Answer(byte[] command)
        {
            var number = command[0];
            if (number != ListDirectory && number != ReadFile && number != GetCurrentDirectory)
                this.parts.Clear();
            if (this.upload != null && number == this.uploadCommand)
                return this.Packet(command);
            this.upload = null;

            switch (number)
            {
                case GetSerialN:
                    return Reply(number, 0, NoError, Pad(Encoding.UTF8.GetBytes(this.Serial), 56));
                case GetVersion:
                    return Reply(number, 0, NoError, new[] { command[1] }.Concat(Encoding.UTF8.GetBytes(this.Versions[command[1]])).ToArray());
                case DisplayMessage:
                    return this.StartUpload(number, Size(command), data => Console.WriteLine("[device screen] " + (this.Screen = Encoding.UTF8.GetString(data))));
                case LoadApp:
                    var title = Name(command);
                    var reply = Size(command) > this.MaxAppSize ? Reply(number, 0, Refused, new byte[8]) : this.StartUpload(number, Size(command), data => this.Apps[title] = data);
                    BitConverter.GetBytes(this.MaxAppSize).CopyTo(reply, 4);
                    return reply;
                case ExecApp:
                    if (!this.Apps.ContainsKey(Name(command)))
                        return Reply(number, 0, NotFound);
                    this.RunningApp = Name(command);
                    return Reply(number, 0, NoError);
                case StopApp:
                    this.RunningApp = null;
                    return Reply(number, 0, NoError);
                case ChangeDirectory:
                    var directory = this.Resolve(Name(command));
                    if (!Directory.Exists(this.HostPath(directory)))
                        return Reply(number, 0, NotFound);
                    this.current = directory;
                    return Reply(number, 0, NoError);
                case ListDirectory:
                case ReadFile:
                case GetCurrentDirectory:
                    return this.NextPart(command);
                case CreateDirectory:
                    var created = this.Target(command);
                    if (Directory.Exists(created) || File.Exists(created))
                        return Reply(number, 0, Refused);
                    Directory.CreateDirectory(created);
                    return Reply(number, 0, NoError);
                case RemoveDirectory:
                    Directory.Delete(this.Target(command));
                    return Reply(number, 0, NoError);
                case WriteFile:
                    var written = this.Target(command);
                    if (!Directory.Exists(Path.GetDirectoryName(written)))
                        return Reply(number, 0, NotFound);
                    return this.StartUpload(PacketData, Size(command), data => File.WriteAllBytes(written, data), number);
                case DeleteFile:
                    var deleted = this.Target(command);
                    if (!File.Exists(deleted))
                        return Reply(number, 0, NotFound);
                    File.Delete(deleted);
                    return Reply(number, 0, NoError);
                case GetFileInfo:
                    var info = new FileInfo(this.Target(command));
                    if (!info.Exists)
                        return Reply(number, 0, NotFound);
                    var entry = Entry(info);
                    // Date at 8, time at 10, size at 12, security at 16.
                    return Reply(number, 0, NoError, new byte[4].Concat(entry.Skip(3).Take(2)).Concat(entry.Skip(1).Take(2)).Concat(entry.Skip(5)).ToArray());
                case SetFileInfo:
                    return this.SetInfo(command);
                default:
                    return Reply(number, 0, UnknownCommand);
            }
        }

        private byte[] SetInfo(byte[] command)
        {
            var file = new FileInfo(this.Target(command));
            if (!file.Exists)
                return Reply(command[0], 0, NotFound);
            int date = BitConverter.ToUInt16(command, 1 + NameSize), time = BitConverter.ToUInt16(command, 3 + NameSize);
            var set = command[9 + NameSize];
            if ((set & 0x01) != 0)
                file.LastWriteTime = new DateTime((date >> 9) + 1980, (date >> 5) & 0x0F, date & 0x1F, time >> 11, (time >> 5) & 0x3F, (time & 0x1F) * 2);
            if ((set & 0x02) != 0)
                file.IsReadOnly = (command[5 + NameSize] & 0x01) != 0;
            return Reply(command[0], set, NoError);
        }

        /// <summary>
        /// A repeat of the same read, list or current-directory command gets the next part.
        /// </summary>
        private byte[] NextPart(byte[] command)
        {
            if (this.parts.Count == 0 || !command.SequenceEqual(this.partsCommand))
            {
                this.partsCommand = command;
                var number = command[0];
                if (number == GetCurrentDirectory)
                    this.Split(number, Encoding.UTF8.GetBytes("/" + string.Join("/", this.current)));
                else if (number == ReadFile)
                {
                    var file = this.Target(command);
                    if (!File.Exists(file))
                        return Reply(number, 0, NotFound);
                    this.Split(ReadFileData, File.ReadAllBytes(file));
                }
                else
                {
                    var dosMask = Name(command);
                    var mask = "^" + Regex.Escape(dosMask.TrimEnd('.')).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
                    var found = new DirectoryInfo(this.HostPath(this.current)).GetFileSystemInfos()
                        .Where(e => Regex.IsMatch(e.Name, mask, RegexOptions.IgnoreCase) && !(dosMask.EndsWith(".") && e.Name.Contains(".")));
                    foreach (var entry in found)
                        this.Split(number, Entry(entry).Concat(Encoding.UTF8.GetBytes(entry.Name)).Concat(new byte[1]).ToArray());
                    if (this.parts.Count == 0)
                        return Reply(number, 0, CommandSpecific, new byte[0], NoFilesFound);
                }
            }
            var part = this.parts.Dequeue();
            if (this.parts.Count > 0)
                part[1] |= MoreToFollow;
            return part;
        }

        /// <summary>
        /// Data replies of at most PartSize bytes each: length, data, CRC-32 of the data.
        /// </summary>
        private void Split(byte number, byte[] data)
        {
            for (int offset = 0; offset == 0 || offset < data.Length; offset += PartSize)
            {
                var length = Math.Min(PartSize, data.Length - offset);
                var body = BitConverter.GetBytes((ushort)length).Concat(data.Skip(offset).Take(length))
                    .Concat(BitConverter.GetBytes(CRCStream.CRC32(data, offset, length)));
                this.parts.Enqueue(Reply(number, IsData, NoError, body.ToArray()));
            }
        }

        /// <summary>
        /// The 13-byte header of a listing: attribute (0x02 directory), time, date, size, security.
        /// </summary>
        private static byte[] Entry(FileSystemInfo entry)
        {
            var t = entry.LastWriteTime;
            var file = entry as FileInfo;
            return new[] { (byte)(file == null ? 0x02 : 0x00) }
                .Concat(BitConverter.GetBytes((ushort)(t.Hour << 11 | t.Minute << 5 | t.Second / 2)))
                .Concat(BitConverter.GetBytes((ushort)((t.Year - 1980) << 9 | t.Month << 5 | t.Day)))
                .Concat(BitConverter.GetBytes((uint)(file == null ? 0 : file.Length)))
                .Concat(BitConverter.GetBytes(file != null && file.IsReadOnly ? 1u : 0u)).ToArray();
        }

        private byte[] StartUpload(byte packetCommand, ulong length, Action<byte[]> done, byte answered = 0)
        {
            this.uploadCommand = packetCommand;
            this.uploadLength = length;
            this.upload = length == 0 ? null : new MemoryStream();
            this.uploaded = done;
            if (length == 0)
                done(new byte[0]);
            return Reply(answered == 0 ? packetCommand : answered, 0, NoError, new byte[8]);
        }

        /// <summary>
        /// Acks with the CRC of the packet's data, and once all has come, but for a file's, the CRC
        /// of all of it.
        /// </summary>
        private byte[] Packet(byte[] command)
        {
            int length = BitConverter.ToUInt16(command, 3);
            if (length > PacketSize || (ulong)(this.upload.Length + length) > this.uploadLength)
                return Reply(command[0], 0, Refused);
            this.upload.Write(command, 5, length);
            uint overall = 0;
            if ((ulong)this.upload.Length == this.uploadLength)
            {
                var all = this.upload.ToArray();
                this.upload = null;
                this.uploaded(all);
                if (this.uploadCommand != PacketData)
                    overall = CRCStream.CRC32(all, 0, all.Length);
            }
            return Reply(command[0], 0, NoError, BitConverter.GetBytes(CRCStream.CRC32(command, 5, length)).Concat(BitConverter.GetBytes(overall)).ToArray());
        }

        private static byte[] Reply(byte number, byte flags, byte error, byte[] body = null, byte extendedError = 0)
        {
            return new[] { number, flags, error, extendedError }.Concat(body ?? new byte[0]).ToArray();
        }

        private static string Name(byte[] command)
        {
            var name = command.Skip(1).Take(NameSize).TakeWhile(b => b != 0).ToArray();
            return Encoding.UTF8.GetString(name);
        }

        private static ulong Size(byte[] command)
        {
            return BitConverter.ToUInt64(command, 1 + NameSize);
        }

        private static byte[] Pad(byte[] bytes, int size)
        {
            Array.Resize(ref bytes, size);
            return bytes;
        }

        /// <summary>
        /// '/' or '\' separate; a leading one starts from the root; '..' goes up, never above it.
        /// </summary>
        private List<string> Resolve(string path)
        {
            var resolved = path.StartsWith("/") || path.StartsWith("\\") ? new List<string>() : new List<string>(this.current);
            foreach (var part in path.Split('/', '\\').Where(p => p != "" && p != "."))
            {
                if (part != "..")
                    resolved.Add(part);
                else if (resolved.Count > 0)
                    resolved.RemoveAt(resolved.Count - 1);
            }
            return resolved;
        }

        /// <summary>
        /// Where on the PC the name a command carries lies.
        /// </summary>
        private string Target(byte[] command)
        {
            return this.HostPath(this.Resolve(Name(command)));
        }

        private string HostPath(List<string> parts)
        {
            return Path.Combine(new[] { this.Folder }.Concat(parts).ToArray());
        }

        #endregion

        #region Stream

        /// <summary>
        /// Takes frames (2-byte little-endian length, then the command) and queues a reply to each.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            this.incoming.AddRange(buffer.Skip(offset).Take(count));
            int length;
            while (this.incoming.Count >= 2 && this.incoming.Count >= 2 + (length = this.incoming[0] | this.incoming[1] << 8))
            {
                var command = this.incoming.Skip(2).Take(length).ToArray();
                this.incoming.RemoveRange(0, 2 + length);
                byte[] reply;
                try
                {
                    reply = command.Length == 0 ? Reply(0, 0, UnknownCommand) : this.Answer(command);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    reply = Reply(command[0], 0, Refused);
                }
                this.outgoing.Add(BitConverter.GetBytes((ushort)reply.Length).Concat(reply).ToArray());
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (this.sent == this.sending.Length)
            {
                if (!this.outgoing.TryTake(out this.sending, -1))
                    return 0;
                this.sent = 0;
            }
            var n = Math.Min(count, this.sending.Length - this.sent);
            Array.Copy(this.sending, this.sent, buffer, offset, n);
            this.sent += n;
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            this.outgoing.CompleteAdding();
            base.Dispose(disposing);
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        #endregion
    }
}
