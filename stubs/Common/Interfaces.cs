// Stand-in for the maker's shared interfaces (Common.Interfaces, Devices.Common.Interfaces.*).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Devices.Common.Interfaces.Devices;
using Devices.Common.Protocol;
using Devices.Common.Protocol.Command;
using Devices.Common.Protocol.Message;
using Devices.Communication.Protocol;

namespace Common.Interfaces
{
    public interface IDI
    {
        /// <summary>
        /// A new export of T.
        /// </summary>
        T New<T>();
    }
}

namespace Devices.Common.Interfaces.Devices
{
    public interface IDeviceDetails
    {
        string PrettyName { get; }
    }

    public interface IDeviceObserver
    {
        IDeviceDetails Details { get; }
    }

    public interface IDeviceConfigurator
    {
    }

    public interface IDeviceMonitor
    {
        /// <summary>
        /// Raised with the protocol of each device that is attached.
        /// </summary>
        event Action<Interfaces.Protocol.IProtocol> ProtocolAttached;

        void Start();
    }
}

namespace Devices.Common.Interfaces.Protocol
{
    public interface IProtocol
    {
        IDeviceDetails DeviceDetails { get; }
        long ModeHint { get; set; }

        Task<T> SendAndReceive<T>(ProtocolCommand command, TimeSpan timeout) where T : ProtocolMessage, new();

        /// <summary>
        /// Runs each step of the list in turn; a step that throws fails the run.
        /// </summary>
        Task<T> RunCommandList<T>(Func<T, IEnumerator<IAtomicEvent>> commandList, T context) where T : ToolkitResult;
    }

    public interface IProtocolStarter
    {
        IProtocol Setup(Stream deviceStream, IDeviceObserver deviceObserver, IDeviceConfigurator deviceConfigurator);
    }

    /// <summary>
    /// Collects the reply frames that arrive on a device's stream.
    /// </summary>
    public interface IMessageCollector
    {
        void Collect(Stream stream);
        byte[] Next(TimeSpan timeout);
        void DiscardCollected();
    }

    public interface ICommandStreamWriter
    {
        void Write(Stream stream, ProtocolCommand command);
    }

    /// <summary>
    /// Pairs a command with its reply.
    /// </summary>
    public interface ICommandCoordinator
    {
        bool UseCurrentContextForNextOutbound { get; set; }
        Task<byte[]> Exchange(Action send, IMessageCollector collector, TimeSpan timeout);
    }

    /// <summary>
    /// Lets one exchange or command list at a time reach the device.
    /// </summary>
    public interface IProtocolSequencer
    {
        Task<T> Run<T>(Func<Task<T>> work);
    }
}

namespace Devices.Common.Protocol
{
    public interface IAtomicEvent
    {
        Task Run(Func<ProtocolCommand, TimeSpan, Task<byte[]>> exchange);
    }
}

namespace Devices.Common.Protocol.Command
{
    public abstract class ProtocolCommand
    {
        public abstract byte[] GetBytes();
    }
}

namespace Devices.Common.Protocol.Message
{
    public class ProtocolMessage
    {
        public byte[] RawContent { get; set; }
    }
}
