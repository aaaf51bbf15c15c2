// Does the host's part for the Edge plug-in: composes it with MEF as the programs do, sets it up on
// the simulated SLS device whose storage is the folder given, and prints what is on the device.
using System;
using System.Linq;
using Common;
using Devices.Common.Interfaces.Protocol;
using Devices.Communication.Edge.Devices;
using Devices.Communication.Edge.Interfaces;
using Devices.Communication.Edge.Toolkit;
using SlsSimulator;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: EdgeExample <device folder>");
    return 2;
}

MefDI.IncludeEntryAssembly = true;
var di = (MefDI)MefDI.AssemblyAndEmbeddedCatalogContainer(AppContext.BaseDirectory);
var device = new SimulatedSlsDevice(args[0]);
var protocol = (IEdgeProtocol)di.New<IProtocolStarter>().Setup(new SlsDevice(device), device, null);

Console.WriteLine($"Serial: {await protocol.GetSerialNumber()}");
var versions = await protocol.GetDeviceVersions();
foreach (var version in versions.GetType().GetProperties())
    Console.WriteLine($"{version.Name}: {version.GetValue(versions)}");

await protocol.ChangeDirectory("/");
Console.WriteLine("Root of the device:");
foreach (var file in await protocol.ListDirectory("*") ?? Enumerable.Empty<FoundFile>())
    Console.WriteLine(file.IsDirectory ? $"  {file.Filename}/" : $"  {file.Filename} ({file.FileSize} bytes)");
return 0;
