// Stand-in for the maker's protocol engine (Devices.Communication.Protocol): frames on a stream,
// replies paired with commands in turn, command lists run step by step.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Devices.Common.Interfaces.Devices;
using Devices.Common.Interfaces.Protocol;
using Devices.Common.Protocol;
using Devices.Common.Protocol.Command;
using Devices.Common.Protocol.Message;

namespace Devices.Communication.Protocol
{
    public class ProtocolInstance : IProtocol
    {
        private readonly IMessageCollector collector;
        private readonly ICommandStreamWriter writer;
        private readonly ICommandCoordinator coordinator;
        private readonly IProtocolSequencer sequencer;

        public ProtocolInstance(IMessageCollector collector, ICommandStreamWriter writer, ICommandCoordinator coordinator, IProtocolSequencer sequencer)
        {
            this.collector = collector;
            this.writer = writer;
            this.coordinator = coordinator;
            this.sequencer = sequencer;
        }

        public Stream DirectStream { get; private set; }
        public IDeviceDetails DeviceDetails { get; private set; }
        public long ModeHint { get; set; }

        public void AttachToDevice(Stream deviceStream, IDeviceObserver deviceObserver, IDeviceConfigurator deviceConfigurator)
        {
            this.DirectStream = deviceStream;
            this.DeviceDetails = deviceObserver.Details;
            this.collector.Collect(deviceStream);
        }

        public Task<T> SendAndReceive<T>(ProtocolCommand command, TimeSpan timeout) where T : ProtocolMessage, new()
        {
            return this.sequencer.Run(async () => new T { RawContent = await this.Exchange(command, timeout) });
        }

        public Task<T> RunCommandList<T>(Func<T, IEnumerator<IAtomicEvent>> commandList, T context) where T : ToolkitResult
        {
            return this.sequencer.Run(async () =>
            {
                try
                {
                    var steps = commandList(context);
                    while (steps.MoveNext())
                        await steps.Current.Run(this.Exchange);
                }
                catch (Exception e)
                {
                    context.Error = e;
                    throw;
                }
                return context;
            });
        }

        private Task<byte[]> Exchange(ProtocolCommand command, TimeSpan timeout)
        {
            return this.coordinator.Exchange(() => this.writer.Write(this.DirectStream, command), this.collector, timeout);
        }
    }

    /// <summary>
    /// Holds what a command list built; once a step has failed, every getter that goes through
    /// Throws rethrows that failure.
    /// </summary>
    public class ToolkitResult
    {
        public Exception Error { get; set; }

        protected T Throws<T>(T value)
        {
            if (this.Error != null)
                throw this.Error;
            return value;
        }
    }

    /// <summary>
    /// One command and the reply that answers it.
    /// </summary>
    public class AtomicExchange<RM> : IAtomicEvent where RM : ProtocolMessage
    {
        private readonly RM response;

        public AtomicExchange(RM response)
        {
            this.response = response;
        }

        public Func<AtomicExchange<RM>, ProtocolCommand> Command { get; set; }
        public TimeSpan Timeout { get; set; }
        /// <summary>
        /// Given whether the reply is taken as expected, and the reply; returns whether it is.
        /// </summary>
        public Func<bool, RM, bool> DispositionOverride { get; set; }
        public Action<AtomicExchange<RM>, RM> OnExpectedResult { get; set; }

        public async Task Run(Func<ProtocolCommand, TimeSpan, Task<byte[]>> exchange)
        {
            this.response.RawContent = await exchange(this.Command(this), this.Timeout);
            var expected = this.DispositionOverride == null || this.DispositionOverride(true, this.response);
            if (expected)
                this.OnExpectedResult?.Invoke(this, this.response);
        }
    }

    /// <summary>
    /// Reads frames (2-byte little-endian length, then the bytes) from the stream as they come.
    /// </summary>
    [Export(typeof(IMessageCollector))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class MessageCollector : IMessageCollector
    {
        private readonly BlockingCollection<byte[]> frames = new BlockingCollection<byte[]>();

        public void Collect(Stream stream)
        {
            new Thread(() => this.ReadFrames(stream)) { IsBackground = true }.Start();
        }

        private void ReadFrames(Stream stream)
        {
            try
            {
                byte[] length;
                while ((length = ReadExactly(stream, 2)) != null)
                {
                    var frame = ReadExactly(stream, length[0] | length[1] << 8);
                    if (frame == null)
                        break;
                    this.frames.Add(frame);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    return null;
            }
            return buffer;
        }

        public byte[] Next(TimeSpan timeout)
        {
            byte[] frame;
            if (!this.frames.TryTake(out frame, timeout))
                throw new TimeoutException("No reply within " + timeout);
            return frame;
        }

        public void DiscardCollected()
        {
            byte[] stale;
            while (this.frames.TryTake(out stale))
            {
            }
        }
    }

    [Export(typeof(ICommandStreamWriter))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class CommandStreamWriter : ICommandStreamWriter
    {
        public void Write(Stream stream, ProtocolCommand command)
        {
            var bytes = command.GetBytes();
            var frame = new byte[bytes.Length + 2];
            frame[0] = (byte)bytes.Length;
            frame[1] = (byte)(bytes.Length >> 8);
            bytes.CopyTo(frame, 2);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }
    }

    /// <summary>
    /// One command is out at a time, so the next reply answers it; replies left over from a command
    /// that timed out are dropped before the next is sent.
    /// </summary>
    [Export(typeof(ICommandCoordinator))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class CommandCoordinator : ICommandCoordinator
    {
        public bool UseCurrentContextForNextOutbound { get; set; }

        public async Task<byte[]> Exchange(Action send, IMessageCollector collector, TimeSpan timeout)
        {
            collector.DiscardCollected();
            send();
            return await Task.Run(() => collector.Next(timeout)).ConfigureAwait(this.UseCurrentContextForNextOutbound);
        }
    }

    [Export(typeof(IProtocolSequencer))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ProtocolSequencer : IProtocolSequencer
    {
        private readonly SemaphoreSlim turn = new SemaphoreSlim(1);

        public async Task<T> Run<T>(Func<Task<T>> work)
        {
            await this.turn.WaitAsync();
            try
            {
                return await work();
            }
            finally
            {
                this.turn.Release();
            }
        }
    }
}
