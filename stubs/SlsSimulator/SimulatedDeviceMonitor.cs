// Stand-in for the maker's device monitor: plugs in the simulated SLS device whose storage is the
// folder that the setting SLS_DEVICE_FOLDER names, once that folder exists.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Threading.Tasks;
using Devices.Common.Interfaces.Devices;
using Devices.Common.Interfaces.Protocol;
using Devices.Communication.Edge.Devices;

namespace SlsSimulator
{
    [Export(typeof(IDeviceMonitor))]
    public class SimulatedDeviceMonitor : IDeviceMonitor
    {
        [ImportMany]
        public IEnumerable<IProtocolStarter> Starters { get; set; }

        public event Action<IProtocol> ProtocolAttached;

        public void Start()
        {
            var folder = Environment.GetEnvironmentVariable("SLS_DEVICE_FOLDER");
            if (string.IsNullOrEmpty(folder))
                return;
            Task.Run(async () =>
            {
                while (!Directory.Exists(folder))
                    await Task.Delay(1000);
                var device = new SimulatedSlsDevice(folder);
                foreach (var starter in this.Starters)
                {
                    var protocol = starter.Setup(new SlsDevice(device), device, null);
                    if (protocol != null)
                    {
                        this.ProtocolAttached?.Invoke(protocol);
                        return;
                    }
                }
            });
        }
    }
}
