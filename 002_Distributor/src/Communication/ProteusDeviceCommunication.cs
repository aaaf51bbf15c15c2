/*
 * Talks to a connected device through an edge protocol. Activate must succeed first, because every
 * other method uses the Protocol it stores. GetDeviceInfo interrogates the device and scans its
 * top-level 17-character folders for .epq and stock files. GetStockFile and WriteLevels move
 * tuning files between a VIN folder and local disk, stripping or adding a fixed header, and
 * WriteLevels also rebuilds LevelNames.xml. CloneImage mirrors a local folder tree onto the device
 * by recursion and relies on the protocol's current directory as shared state.
 */
using Devices.Common.Interfaces.Protocol;
using Devices.Communication.Edge.Devices;
using Devices.Communication.Edge.Interfaces;
using Devices.Communication.Edge.Protocol.Message;
using Devices.Communication.Edge.Toolkit;
using Distributor.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Distributor.Communication
{
    /// <summary>
    /// Shared creation means one instance per MEF container, so the Protocol stored by Activate is
    /// seen by every importer of IDeviceCommunication.
    /// </summary>
    [Export(typeof(IDeviceCommunication))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class ProteusDeviceCommunication : IDeviceCommunication
    {
        /// <summary>
        /// Null until Activate accepts a protocol; the other methods dereference it without a
        /// check.
        /// </summary>
        public IEdgeProtocol Protocol { get; set; }

        /// <summary>
        /// Format slot {0} takes the level index and {1} the escaped name, used for both longname
        /// and description; for example, index 2 with "Eco" gives id="2" longname="Eco"
        /// description="Eco".
        /// </summary>
        protected const string LEVELLINESOURCE = "\t\t<level id=\"{0}\" shortname=\"\" longname=\"{1}\" description=\"{1}\" hot=\"0\" />\r\n";

        /// <summary>
        /// Twenty-three bytes, prepended to .epq data by WriteLevels and stripped by GetStockFile
        /// when a stock file starts with 0x01, 0x02, 0x14. For example, a 1,023-byte stock file
        /// becomes 1,000 bytes.
        /// </summary>
        protected readonly byte[] PECHEADER = new byte[] { 0x01, 0x02, 0x14, 0x38, 0x36, 0x31, 0x30, 0x30, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
            0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20 };

        /// <summary>
        /// Read from each VIN folder and also used as a listing pattern to test whether that folder
        /// holds a stock file.
        /// </summary>
        protected const string STOCK_FILE = "stock.pec";

        [ImportingConstructor]
        public ProteusDeviceCommunication() { }

        /// <summary>
        /// The regex is unanchored, so a PrettyName containing "CS" or "CTS" anywhere is accepted.
        /// A non-matching name returns false and leaves Protocol unchanged. A matching protocol
        /// that is not an IEdgeProtocol makes the cast throw.
        /// </summary>
        public bool Activate(IProtocol protocol)
        {
            var isCm = new Regex("CS|CTS");
            if (isCm.IsMatch(protocol.DeviceDetails.PrettyName))
            {
                Protocol = (IEdgeProtocol)protocol;
                Protocol.ModeHint = 16384L;
                return true;
            }
            return false;
        }

        public async Task<DeviceInfo> GetDeviceInfo()
        {
            // Fills Protocol.DeviceDetails, including the serial number read on the next line.
            await Interrogate();

            var serial = Protocol.DeviceDetails.SerialNumber;

            var versions = await Protocol.GetDeviceVersions();
            var firmwareVersion = versions.FirmwareNios;

            // Starts true and becomes false as soon as any VIN folder holds an .epq file. The scan
            // stops there, so Vins then holds only the folders checked before it.
            bool upToDate = true;

            var vins = new List<string>();

            await Protocol.ChangeDirectory("/");
            var files = (await Protocol.ListDirectory("*.")).ToList();
            if(files.Count > 0)
            {
                foreach (var file in files)
                {
                    // VINs are 17 chars exactly
                    if(file.IsDirectory && file.Filename.Length == 17)
                    {
                        // The path is absolute, so the loop does not need to return to the root
                        // between folders.
                        await Protocol.ChangeDirectory($"/{file.Filename}");
                        var pecs = await Protocol.ListDirectory("*.epq");
                        // A folder counts as a VIN only when it has no .epq file and does contain
                        // the stock file.
                        if (pecs != null && pecs.Count() > 0)
                        {
                            upToDate = false;
                            break;
                        }
                        else
                        {
                            var stock = await Protocol.ListDirectory(STOCK_FILE);
                            if (stock != null && stock.Count() > 0)
                            {
                                vins.Add(file.Filename);
                            }
                        }
                    }
                }
            }

            // Leaves the working directory at /UIResources; later methods set their own directory
            // before they use it.
            await Protocol.ChangeDirectory("/UIResources");
            // 8,x,7,0 devices (and only these) will have a config.php file in /UIResources
            var is87x00Device = false;
            var configs = await Protocol.ListDirectory("config.php");
            // A null listing is treated like an empty one, so the device is not flagged.
            if(configs != null)
            {
                is87x00Device = configs.ToList().Count > 0;
            }
            
            return new DeviceInfo
            {
                SerialNumber = serial,
                FirmwareVersion = firmwareVersion,
                FirmwareUpToDate = upToDate,
                Is87x00Device = is87x00Device,
                Vins = vins
            };
        }
        /// <summary>
        /// attemptsLeft is tested before it is decremented, so the values 3, 2, 1 and 0 all pass
        /// and the body runs up to four times. Only TimeoutException is retried; any other
        /// exception propagates. If every attempt times out, the method returns without throwing.
        /// </summary>
        protected async Task Interrogate()
        {
            var attemptsLeft = 3;
            while(attemptsLeft-- >= 0)
            {
                try
                {
                    await Protocol.StopApp();

                    Protocol.DeviceDetails.SerialNumber = await Protocol.GetSerialNumber();

                    var versions = await Protocol.GetDeviceVersions();
                    // Copies each public property of the versions object onto DeviceDetails by
                    // name. DeviceDetails needs a settable property of every such name; otherwise
                    // GetProperty returns null, and the resulting exception escapes the retry
                    // loop.
                    foreach (PropertyInfo prop in versions.GetType().GetProperties())
                    {
                        Protocol.DeviceDetails.GetType().GetProperty(prop.Name).SetValue(Protocol.DeviceDetails, prop.GetValue(versions));
                    }

                    // Interrogation succeeded.
                    break;
                } 
                catch(TimeoutException)
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// Reads the stock file from /vin and saves it to fileName. The first three bytes decide
        /// whether the header is stripped and which extension fileName must carry.
        /// </summary>
        public async Task GetStockFile(string vin, string fileName, Action<string, int> onUpdate = null)
        {
            await DisplayMessage("Updating. Do not disconnect!");

            await Protocol.ChangeDirectory($"/{vin}");

            var state = "Reading stock";
            onUpdate?.Invoke(state, 0);
            // Each percent reported by ReadFile is forwarded to onUpdate under the current state
            // label.
            byte[] fileData = await Protocol.ReadFile(STOCK_FILE, (percent) => onUpdate?.Invoke(state, percent));
            await DisplayMessage("It is safe to disconnect your device...");

            // A null read saves nothing and raises no error.
            if (fileData != null)
            {
                byte[] saveData = null;
                // Bytes 0x01, 0x02, 0x14 mean the header is present, so the target must be .epq
                // and the 23 header bytes are dropped. Bytes 0x01, anything except 0x02, 0x14 keep
                // the data whole for a .pec target. Any other start leaves saveData null and
                // throws below. The extension test is case-insensitive.
                if (fileData[0] == 0x01)
                {
                    if (fileData[1] == 0x02 && fileData[2] == 0x14)
                    {
                        if (Path.GetExtension(fileName).ToLower().Equals(".epq"))
                        {
                            saveData = new byte[fileData.Length - PECHEADER.Length];
                            Array.Copy(fileData, PECHEADER.Length, saveData, 0, fileData.Length - PECHEADER.Length);
                        }
                        else
                        {
                            throw new ArgumentException("HP Tuner's files must have an epq extension.", nameof(vin));
                        }
                    }
                    else if (fileData[1] != 0x02 && fileData[2] == 0x14)
                    {
                        if (Path.GetExtension(fileName).ToLower().Equals(".pec"))
                        {
                            saveData = fileData;
                        }
                        else
                        {
                            throw new ArgumentException("Non HP Tuner's files must have a pec extension", nameof(vin));
                        }
                    }
                }

                if(saveData == null)
                {
                    throw new ArgumentException("Cannot strip PEC header.", nameof(vin));
                }

                state = "Saving file";
                onUpdate?.Invoke(state, 0);

                // Overwrites any existing local file at fileName.
                File.WriteAllBytes(fileName, saveData);

                onUpdate?.Invoke(state, 100);
            }
        }
        
        /// <summary>
        /// Writes each usable local file to /vin as Level_1.pec, Level_2.pec and so on in
        /// enumeration order, then rewrites LevelNames.xml to list stock level 0 plus each written
        /// level. The finally block shows the disconnect message even when a write fails.
        /// </summary>
        public async Task WriteLevels(string vin, IEnumerable<LevelFile> levelFiles, Action<string, int> onUpdate = null)
        {
            await DisplayMessage("Updating. Do not disconnect!");
            try
            {
                var levelLines = string.Empty;

                var state = string.Empty;
                var levelIndex = 1;
                string fileName;

                // Empty files are skipped without using up an index. A non-empty file in neither
                // format throws, and levels already written stay on the device.
                foreach (LevelFile file in levelFiles)
                {
                    byte[] fileData = File.ReadAllBytes(file.FullPath);
                    if (fileData != null && fileData.Length > 0)
                    {
                        byte[] saveData = null;

                        // An .epq file always gets the header prepended. A .pec file is sent
                        // unchanged only if it starts with 0x01, then a byte other than 0x02, then
                        // 0x14. This is the reverse of GetStockFile's rules.
                        if (Path.GetExtension(file.FullPath).ToLower().Equals(".epq"))
                        {
                            saveData = new byte[fileData.Length + PECHEADER.Length];
                            PECHEADER.CopyTo(saveData, 0);
                            Array.Copy(fileData, 0, saveData, PECHEADER.Length, fileData.Length);
                        }
                        else if (fileData[0] == 0x01 && fileData[1] != 0x02 && fileData[2] == 0x14 && Path.GetExtension(file.FullPath).ToLower().Equals(".pec"))
                        {
                            saveData = fileData;
                        }

                        if (saveData != null)
                        {
                            await Protocol.ChangeDirectory($"/{vin}");

                            state = $"Writing {file.Name}";
                            onUpdate?.Invoke(state, 0);

                            // The device name ignores the source name; the third file written
                            // becomes Level_3.pec whatever it was called.
                            fileName = $"Level_{levelIndex}.pec";

                            // Any existing file of that name in the current directory is deleted
                            // before the write.
                            await CheckAndDeleteFile(fileName);
                            {
                                await Protocol.WriteFile(fileName, saveData, (percent) => onUpdate?.Invoke(state, percent));
                            }

                            // Escaping keeps characters such as &, < and quotes from breaking the
                            // XML attribute. For example, "My Tune.epq" at index 1 gives
                            // longname="My Tune".
                            levelLines += string.Format(LEVELLINESOURCE, levelIndex, System.Security.SecurityElement.Escape(Path.GetFileNameWithoutExtension(file.Name)));
                            levelIndex++;
                        }
                        else
                        {
                            throw new Exception("Cannot read level file data.");
                        }
                    }
                }

                // Level 0 "Stock" is always present, so with no usable files the XML lists only
                // the stock level.
                var xmlLevelNames = 
$"<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<!--id, longname are the only parameters that are required for each level-->\n<!--stock level is required -->\n<root>\n\t<levels>\n\t\t<level id=\"0\" shortname=\"\" longname=\"Stock\" description=\"This will program your vehicle back to stock.\\n\\nContinue?\" hot=\"0\" />\n{levelLines}\n\t</levels>\n</root>\n";

                await Protocol.ChangeDirectory($"/{vin}");
                fileName = "LevelNames.xml";
                await CheckAndDeleteFile(fileName);
                {
                    state = "Writing config information";
                    await Protocol.WriteFile(fileName, Encoding.UTF8.GetBytes(xmlLevelNames), (percent) => onUpdate?.Invoke(state, percent));
                }
            }
            finally
            {
                await DisplayMessage("You may now disconnect your device...");
            }
        }

        /// <summary>
        /// totalFilesAndFolders is used only as the denominator in progress text; it is never
        /// checked against the real count.
        /// </summary>
        public async Task CloneImage(string pathToClone, int totalFilesAndFolders, Action<string> progressEmitter)
        {
            var entries = Directory.GetFileSystemEntries(pathToClone);

            await Protocol.ChangeDirectory("/");

            // Starts with an empty device-relative root and a running count of zero, matching the
            // root directory set above.
            await CloneOneFolderLevel("", pathToClone, entries, totalFilesAndFolders, 0, progressEmitter);

            progressEmitter("Done.");
        }

        /// <summary>
        /// Returns the number of folders and files handled at this level, nested ones included.
        /// copied is the count before this call, so the n in "n/total" keeps rising across levels.
        /// For example, folder A holding two files with copied 0 shows A as 1, the files as 2 and
        /// 3, and returns 3.
        /// </summary>
        protected async Task<int> CloneOneFolderLevel(string deviceRoot, string enumRoot, string[] entries, int total, int copied, Action<string> progressEmitter)
        {
            var copiedInThisScope = 0;
            foreach (string entry in entries)
            {
                // The prefix and the entry are both taken with backslashes, the prefix escaped so it
                // is matched literally; the regex then strips it and any backslashes after it to get
                // the device-relative name.
                var enumRootWithSeparator = Regex.Escape(Path.Combine(enumRoot, deviceRoot).Replace("/", "\\"));
                // For example, with enumRoot C:\img, deviceRoot "A" and entry C:\img\A\b.bin, the
                // prefix C:\img\A and the backslash after it are removed, leaving "b.bin".
                var relativePart = Regex.Replace(entry.Replace("/", "\\"), $@"{enumRootWithSeparator}\\*", string.Empty);

                // Anything that is not an existing directory is handled as a file.
                if (Directory.Exists(entry))
                {
                    progressEmitter($@"{copied + copiedInThisScope + 1}/{total}: Creating folder '{relativePart}'");

                    // A failure to create the folder is ignored, so cloning continues as long as
                    // the following ChangeDirectory into it succeeds.
                    try
                    {
                        await Protocol.CreateDirectory(relativePart);
                    }
                    catch (Exception)
                    {
                    }
                    // The relative name works because the device's current directory is the parent
                    // folder. The ".." after the recursive call restores it for the next sibling,
                    // so these steps must stay in this order.
                    await Protocol.ChangeDirectory(relativePart);

                    copiedInThisScope++;

                    // Passing copied plus the local count keeps the nested progress numbering
                    // continuous.
                    copiedInThisScope += await CloneOneFolderLevel(Path.Combine(deviceRoot, relativePart), enumRoot, Directory.GetFileSystemEntries(entry), total, copied + copiedInThisScope, progressEmitter);

                    await Protocol.ChangeDirectory("..");
                }
                else
                {
                    var fileProgBanner = $@"{copied + copiedInThisScope + 1}/{total}: Copying file '{relativePart}'";
                    progressEmitter(fileProgBanner + "...");

                    // Reads the whole file into memory before sending it.
                    byte[] data = File.ReadAllBytes(entry);

                    try
                    {
                        // Deletion errors are ignored, so a file that is missing on the device
                        // does not stop the copy.
                        await Protocol.DeleteFile(relativePart);
                    }
                    catch (Exception)
                    {
                    }
                    await Protocol.WriteFile(relativePart, data, (x) => progressEmitter($@"{fileProgBanner} {x}%"));
                    copiedInThisScope++;
                }
            }
            return copiedInThisScope;
        }

        /// <summary>
        /// Works in the protocol's current directory and deletes only when GetFileInfo returns info
        /// for the name.
        /// </summary>
        protected async Task CheckAndDeleteFile(string fileName)
        {
            GetFileInfoMessage info = await Protocol.GetFileInfo(fileName);
            if (info != null)
            {
                await Protocol.DeleteFile(fileName);
            }
        }
        /// <summary>
        /// Shows the text in the device's "messagewindow", and callers await it before sending
        /// their next command.
        /// </summary>
        protected async Task DisplayMessage(string message)
        {
            await Protocol.DisplayMessage(message, "messagewindow");
            await Task.Delay(250); // Each command requires a small delay to work correctly
        }
    }
}
