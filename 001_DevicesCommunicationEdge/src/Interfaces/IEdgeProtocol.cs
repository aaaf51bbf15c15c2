/*
 * Narrows the protocol's device details to SlsDeviceDetails, hiding the base member with new.
 */
using Devices.Common.Interfaces.Protocol;
using Devices.Communication.Edge.Devices;

namespace Devices.Communication.Edge.Interfaces
{
    public interface IEdgeProtocol : IProtocol
    {
        new SlsDeviceDetails DeviceDetails { get; }
    }
}
