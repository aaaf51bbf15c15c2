/*
 * Supplies the building blocks for Edge file transfers: marshalled layouts for directory entries
 * and raw 64-byte frames, context bags shared between a transfer and its caller, and three
 * generators that yield atomic exchanges. ResponseReader repeats one command and collects replies
 * until the last one has MoreToFollow false. FrameWriter splits FileData into packets built by
 * CommandFactory and checks each acknowledgment's CRCs. EchoedWriter sends 64-byte raw chunks and
 * requires each reply to echo its chunk exactly. The bag's Command, FileData and CommandFactory
 * must be set before a generator is first advanced, and the exchange callbacks mutate the bag as
 * replies arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Devices.Common.Protocol;
using Devices.Common.Protocol.Command;
using Devices.Common.Protocol.Message;
using Devices.Communication.Edge.Devices;
using Devices.Communication.Edge.Exceptions;
using Devices.Communication.Edge.Interfaces;
using Devices.Communication.Edge.Protocol;
using Devices.Communication.Edge.Protocol.Command;
using Devices.Communication.Edge.Protocol.Enums;
using Devices.Communication.Edge.Protocol.Message;
using Devices.Communication.Protocol;

namespace Devices.Communication.Edge.Toolkit
{
    /// <summary>
    /// Explicit 13-byte layout: attribute at 0, raw time at 1, raw date at 3, size at 5 and
    /// security from 9, so time precedes date here, unlike the file-info reply.
    /// </summary>
    [StructLayout(LayoutKind.Explicit,Size = 13)]
    public class FoundFileHeader
    {
        [MarshalAs(UnmanagedType.U1), FieldOffset(0)]
        public byte Attribute;
        [MarshalAs(UnmanagedType.U2), FieldOffset(1)]
        public ushort CreationTimeRaw;
        [MarshalAs(UnmanagedType.U2), FieldOffset(3)]
        public ushort CreationDateRaw;
        [MarshalAs(UnmanagedType.U4), FieldOffset(5)]
        public uint FileSize;
        [MarshalAs(UnmanagedType.Struct), FieldOffset(9)]
        public FileInfoSecurity Security;
    }

    public class FoundFile : FoundFileHeader
    {
        public string Filename { get; set; }

        /// <summary>
        /// Copies every header field so that a marshalled header becomes a named entry; Filename is
        /// assigned separately.
        /// </summary>
        public FoundFile(FoundFileHeader header)
        {
            Attribute = header.Attribute;
            CreationTimeRaw = header.CreationTimeRaw;
            CreationDateRaw = header.CreationDateRaw;
            FileSize = header.FileSize;
            Security = header.Security;
        }

        public bool IsDirectory
        {
            // Bit 0x02 of Attribute marks a directory: 0x12 & 0x02 gives 0x02, so it is one; 0x01
            // gives 0, so it is not.
            get { return (Attribute & 0x02) == 0x02; }
        }
    }

    public class GetVersionResponse
    {
        public string PlatformType { get; set; }
        public string Fpga { get; set; }
        public string Calibration { get; set; }
        public string FirmwareNios { get; set; }
        public string FpgaNios { get; set; }
        public string FirmwareMsp430 { get; set; }
    }

    public static class MiscProtocolExtensions
    {
        /// <summary>
        /// Both casts are explicit, so a protocol that is not a ProtocolInstance, or whose
        /// DirectStream is not an SlsDevice, throws InvalidCastException.
        /// </summary>
        public static void StimulateRead(this IEdgeProtocol protocol)
        {
            ((SlsDevice)((ProtocolInstance)protocol).DirectStream).ScheduleReadAfterWriteCompletes();
        }
    }

    

    /// <summary>
    /// Context for one read: the command, the replies collected in arrival order, the result Inst,
    /// and the TotalLength and BytesRead counters that drive ProgressCallback. Every getter passes
    /// its field through the inherited Throws helper.
    /// </summary>
    class ReadBag<T, RM> : ToolkitResult
        where T : ToolkitResult
        where RM : ProteusMessage
    {
        public ProtocolCommand Command
        {
            get { return Throws(_Command); }
            internal set { _Command = value; }
        }
        private ProtocolCommand _Command;

        public List<RM> Messages
        {
            get { return Throws(_Messages); }
        }
        /// <summary>
        /// Created up front so that the OnExpectedResult callbacks can append without any prior
        /// setup.
        /// </summary>
        private List<RM> _Messages = new List<RM>();

        public T Inst
        {
            get { return Throws(_Inst); }
            internal set { _Inst = value; }
        }
        private T _Inst;

        public uint TotalLength
        {
            get { return Throws(_TotalLength); }
            internal set { _TotalLength = value; }
        }
        private uint _TotalLength;

        public uint BytesRead
        {
            get { return Throws(_BytesRead); }
            internal set { _BytesRead = value; }
        }
        private uint _BytesRead;

        public Action<int> ProgressCallback
        {
            get { return Throws(_ProgressCallback); }
            internal set { _ProgressCallback = value; }
        }
        private Action<int> _ProgressCallback;
    }

    /// <summary>
    /// Adds the bytes to send and a factory that turns a start offset and a packet size into a
    /// packet command; EchoedWriter uses only FileData.
    /// </summary>
    class WriteBag<T, RM> : ReadBag<T, RM>
        where T : ToolkitResult
        where RM : ProteusMessage
    {
        public Byte[] FileData
        {
            get { return Throws(_FileData); }
            internal set { _FileData = value; }
        }
        private Byte[] _FileData;

        public Func<int,int,PacketDataCommand> CommandFactory
        {
            get { return Throws(_CommandFactory); }
            internal set { _CommandFactory = value; }
        }
        private Func<int,int,PacketDataCommand> _CommandFactory;
    }

    /// <summary>
    /// Gives a byte image marshalled by value a fixed 64-byte layout, so that raw bytes can stand
    /// as a command's payload structure.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size=64)]
    struct RawStructure
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=64), FieldOffset(0)]
        public Byte[] EntireImage;

        public static RawStructure Gen(Byte[] image)
        {
            return new RawStructure { EntireImage = image };
        }
    }

    /// <summary>
    /// Used by EchoedWriter to send each file chunk as its own payload.
    /// </summary>
    class RawProteusCommand : ProteusCommand<RawStructure>
    {
        public RawProteusCommand(Byte[] data) : base(0, RawStructure.Gen(data), true) { }
    }

    class ToolkitForTheToolkit
    {
        /// <summary>
        /// Each pass yields a new exchange with a fresh RM prototype and a 10-second timeout. The
        /// loop condition reads the most recently collected message, so every exchange must add
        /// one; with an empty list Last throws InvalidOperationException.
        /// </summary>
        internal static IEnumerator<IAtomicEvent> ResponseReader<T, RM>(ReadBag<T, RM> context)
            where T : ToolkitResult
            where RM : ProteusMessage, new()
        {
            var command = context.Command;
            // Requires the bag's command to be a PlainProteusCommand; its Preamble is compared
            // with the first content byte of every reply.
            var commandByte = ((PlainProteusCommand)command).Preamble;

            do
            {
                var atomicResponseReceiver = new AtomicExchange<RM>(new RM())
                {
                    Command = _ => command,
                    Timeout = TimeSpan.FromSeconds(10),
                    DispositionOverride = (cr, msg) =>
                        {
                            if (msg is ProteusMessage)
                            {
                                var pmsg = msg as ProteusMessage;

                                if (pmsg.RawContent[0] == commandByte)
                                {
                                    // Data replies to the command are let through even when they
                                    // carry an error code; only non-data replies with an error
                                    // abort the read.
                                    if (!pmsg.IsData && pmsg.ErrorCode != ErrorCodes.NoError)
                                    {
                                        throw new ProteusCommandException(pmsg.ErrorCode,
                                            pmsg.ExtendedErrorCode, context.Command);
                                    }
                                }
                                else if (pmsg.RawContent[0] == ((byte)CommandNumbers.READ_FILE_DATA))
                                {
                                    // Progress example: with TotalLength 1000 and BytesRead
                                    // reaching 250, the float division gives 0.25, so 25 is
                                    // reported.
                                    if (context.ProgressCallback != null)
                                    {
                                        var cdm = pmsg as CrcDataMessage;
                                        if (cdm != null)
                                        {
                                            context.BytesRead += (uint)cdm.Data.Count();
                                            var percent = (int)((float)context.BytesRead / context.TotalLength * 100);
                                            context.ProgressCallback.Invoke(percent);
                                        }
                                    }
                                }
                                else {
                                    // A reply whose first byte is neither the command byte nor
                                    // READ_FILE_DATA aborts the read and reports that command
                                    // number.
                                    throw new ProteusCommandException((CommandNumbers)pmsg.RawContent[0], context.Command);
                                }
                            }

                            return cr;
                        },
                    OnExpectedResult = (a, msg) => { context.Messages.Add(msg); }
                };

                yield return atomicResponseReceiver;
            }
            while (context.Messages.Last().MoreToFollow);
        }

        internal static IEnumerator<IAtomicEvent> FrameWriter<T, RM>(WriteBag<T, RM> context)
            where T : ToolkitResult
            where RM : ProteusMessage, new()
        {
            var packetSize = PacketDataCommand.MAX_PAYLOAD;

            // Packet count is the ceiling of length over packet size: with 1000 bytes and a packet
            // size of 256, (1000 + 255) / 256 gives 4 packets. Empty FileData yields no exchanges.
            for (int i = 0; i < (context.FileData.Length + packetSize - 1) / packetSize; ++i)
            {
                // Declared inside the loop so each exchange's lambda captures its own packet. The
                // factory receives the full packet size even for a final partial packet.
                var command = context.CommandFactory(i * packetSize, packetSize);

                if (context.ProgressCallback != null)
                {
                    // Progress is counted when the packet is built, before its exchange is
                    // yielded, so the percentage covers bytes sent out rather than bytes
                    // acknowledged.
                    context.BytesRead += (uint)command.Payload.Data.Count();
                    var percent = (int)((float)context.BytesRead / context.TotalLength * 100);
                    context.ProgressCallback.Invoke(percent);
                }

                var exchange = new AtomicExchange<RM>(new RM())
                {
                    Command = _ => command,
                    Timeout = TimeSpan.FromSeconds(10),
                    DispositionOverride = (a, msg) =>
                    {
                        if (msg is ProteusMessage)
                        {
                            var reply = msg as ProteusMessage;
                            // Any error code on a reply aborts the whole write.
                            if (reply.ErrorCode != ErrorCodes.NoError)
                                throw new ProteusCommunicationException(reply.ErrorCode, reply.ExtendedErrorCode);
                        }

                        if (msg is PacketAckMessage)
                        {
                            var ack = msg as PacketAckMessage;
                            if (command.Payload.ActualCrc != ack.ActualCrc)
                                throw new ProteusCommunicationException("CRC did not match on packet " + command.Payload.PacketNumber);
                            // Only a present, nonzero overall CRC is compared: a null makes the
                            // right side compare the command's CRC with itself, and 0 fails the
                            // first test.
                            if ((ack.OverallCrc ?? 1) != 0 && (command.OverallCrc != (ack.OverallCrc ?? command.OverallCrc)))
                                throw new ProteusCommunicationException("Overall CRC did not match! " + command.OverallCrc + ", " + ack.OverallCrc.Value);
                        }

                        return a;
                    },
                    OnExpectedResult = (a, msg) =>
                    {
                        context.Messages.Add(msg);
                    },
                };

                yield return exchange;
            }
        }
        internal static IEnumerator<IAtomicEvent> EchoedWriter<T, RM>(WriteBag<T, RM> context)
            where T : ToolkitResult
            where RM : ProteusMessage, new()
        {
            // Chunk count is the ceiling of length over 64: 130 bytes gives (130 + 63) / 64 = 3
            // chunks of 64, 64 and 2 bytes.
            for (int i = 0; i < (context.FileData.Length + 0x3F) / 0x40; ++i)
            {
                // Declared inside the loop so each exchange's lambdas capture their own chunk.
                var thisChunk = context.FileData.Skip(i * 0x40).Take(0x40).ToArray();

                var exchange = new AtomicExchange<RM>(new RM())
                {
                    Command = _ => new RawProteusCommand(thisChunk),
                    Timeout = TimeSpan.FromSeconds(10),
                    DispositionOverride = (a, msg) =>
                    {
                        if (msg is ProteusMessage)
                        {
                            var echo = (ProteusMessage)msg;
                            // SequenceEqual also compares lengths, so a reply that is shorter or
                            // longer than the chunk fails just like one with differing bytes.
                            if (! echo.RawContent.SequenceEqual(thisChunk))
                                throw new ProteusCommunicationException(ErrorCodes.CommandSpecific, ErrorCodes.FlashWriteError);
                        }

                        return a;
                    },
                    OnExpectedResult = (a, msg) =>
                    {
                        context.Messages.Add(msg);
                    },
                };

                yield return exchange;
            }
        }
    }
}
