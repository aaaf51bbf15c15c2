/*
 * Defines the operations a device backend offers: Activate takes a protocol and reports whether it
 * was accepted, then the backend can read device details, fetch a VIN's stock file, write level
 * files and copy a local folder tree to the device, reporting progress through optional callbacks.
 */
using Devices.Common.Interfaces.Protocol;
using System;
using System.Threading.Tasks;
using Distributor.Models;
using System.Collections.Generic;

namespace Distributor.Communication
{
    public interface IDeviceCommunication
    {
        bool Activate(IProtocol protocol);
        Task<DeviceInfo> GetDeviceInfo();
        Task GetStockFile(string vin, string fileName, Action<string, int> onUpdate = null);
        Task WriteLevels(string vin, IEnumerable<LevelFile> levelFiles, Action<string, int> onUpdate = null);
        Task CloneImage(string pathToClone, int totalFilesAndFolders, Action<string> progressEmitter);
    }
}
