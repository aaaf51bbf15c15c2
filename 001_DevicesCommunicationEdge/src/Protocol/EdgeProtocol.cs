#if WIN
using System.ComponentModel.Composition;
#endif
using Devices.Common.Interfaces.Protocol;
using Devices.Communication.Edge.Devices;
using Devices.Communication.Edge.Interfaces;
using Devices.Communication.Protocol;

namespace Devices.Communication.Edge.Protocol
{
#if WIN
	[Export(typeof(IEdgeProtocol))]
#endif
	class EdgeProtocol : ProtocolInstance, IEdgeProtocol
    {
        #region IEdgeProtocol Members

        SlsDeviceDetails IEdgeProtocol.DeviceDetails
        {
            get { return (SlsDeviceDetails)DeviceDetails; }
        }

        #endregion

        //-------------------------------------------------------
        #region Constructors

#if WIN
	    [ImportingConstructor]
#endif
	    public EdgeProtocol(IMessageCollector collector, ICommandStreamWriter writer, ICommandCoordinator coordinator, IProtocolSequencer sequencer) : base(collector, writer, coordinator, sequencer)
	    {

	    }

        #endregion

    }
}
