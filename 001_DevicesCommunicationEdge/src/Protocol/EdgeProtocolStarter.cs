/*
 * Creates and attaches an Edge protocol for a device, but only when the observer's Details are
 * SlsDeviceDetails; for any other device Setup returns null. Its collaborators come fresh from the
 * imported DI container, and the MEF export is shared, so one starter instance serves every call.
 */
using System.ComponentModel.Composition;
using System.IO;

using Common.Interfaces;
using Devices.Common.Interfaces.Devices;
using Devices.Common.Interfaces.Protocol;
using Devices.Communication.Edge.Devices;
using Devices.Communication.Protocol;

namespace Devices.Communication.Edge.Protocol
{
    [Export(typeof(IProtocolStarter))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class EdgeProtocolStarter : IProtocolStarter
    {
        [Import]
        private IDI DI { get; set; }

        public IProtocol Setup(
            Stream deviceStream,
            IDeviceObserver deviceObserver,
            IDeviceConfigurator deviceConfigurator)
        {
            IProtocol retVal = null;
            if (deviceObserver.Details is SlsDeviceDetails)
            {
                var coordinator = DI.New<ICommandCoordinator>();
                coordinator.UseCurrentContextForNextOutbound = true;

                // The cast assumes EdgeProtocol derives from ProtocolInstance; attaching happens
                // only after construction, with the coordinator already configured.
                retVal = new EdgeProtocol(
                    DI.New<IMessageCollector>(),
                    DI.New<ICommandStreamWriter>(),
                    coordinator,
                    DI.New<IProtocolSequencer>());

                ((ProtocolInstance)retVal).AttachToDevice(deviceStream, deviceObserver, deviceConfigurator);
            }
            return retVal;
        }
    }
}
