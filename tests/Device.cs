using System;
using System.IO;
using Common;
using Devices.Common.Interfaces.Protocol;
using Devices.Communication.Edge.Devices;
using Devices.Communication.Edge.Interfaces;
using SlsSimulator;

namespace Tests
{
    /// <summary>
    /// The container as the programs build it, and a simulated device on a new folder.
    /// </summary>
    static class Device
    {
        public static readonly MefDI Di = (MefDI)MefDI.AssemblyAndEmbeddedCatalogContainer(AppContext.BaseDirectory);

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static IEdgeProtocol Attach(SimulatedSlsDevice device)
        {
            return (IEdgeProtocol)Di.New<IProtocolStarter>().Setup(new SlsDevice(device), device, null);
        }
    }
}
