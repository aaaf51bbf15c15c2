/*
 * Builds a SetFileInfo payload in which only the given values count. A missing creation time
 * leaves the raw date and time at 0, and missing security sends its default; the Set bits tell
 * which fields are meant.
 */
using System;
using Devices.Communication.Edge.Protocol.Enums;
using Devices.Communication.Edge.Protocol.Message;
using Devices.Communication.Edge.Utility;

namespace Devices.Communication.Edge.Protocol.Command
{
    /// <summary>
    /// Only the values given are set.
    /// </summary>
    public class SetFileInfoCommand : ProteusCommand<FileInfoStructure>
    {
        public SetFileInfoCommand(string filename, DateTime? creation, FileInfoSecurity? security)
            : base((byte)CommandNumbers.SetFileInfo, Gen(filename, creation, security)) { }

        private static FileInfoStructure Gen(string filename, DateTime? creation, FileInfoSecurity? security)
        {
            ushort dateRaw = 0, timeRaw = 0;
            if (creation.HasValue)
                DateConversion.DateTimeToRaw(creation.Value, out dateRaw, out timeRaw);
            // For example, a creation time with null security gives Set = 0x01, and giving both
            // gives 0x03.
            return new FileInfoStructure
            {
                Name = NameStructure.Text(filename),
                CreationDateRaw = dateRaw,
                CreationTimeRaw = timeRaw,
                Security = security ?? default(FileInfoSecurity),
                Set = (byte)((creation.HasValue ? 0x01 : 0) | (security.HasValue ? 0x02 : 0))
            };
        }
    }
}
