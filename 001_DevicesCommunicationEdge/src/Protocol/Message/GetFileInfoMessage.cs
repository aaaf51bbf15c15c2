/*
 * Exposes a file-info reply as typed fields read at fixed content offsets: raw date at 8, raw time
 * at 10, size at 12 and the security structure at 16.
 */
using Devices.Communication.Edge.Utility;
using System;

namespace Devices.Communication.Edge.Protocol.Message
{
    public class GetFileInfoMessage : ProteusMessage
    {
        public ushort CreationDateRaw { get { return this.SafeReturn<ushort>(8); } }
        public ushort CreationTimeRaw { get { return this.SafeReturn<ushort>(10); } }

        public DateTime Creation
        {
            get
            {
                var dt = DateConversion.DateTimeFromRaw(CreationDateRaw, CreationTimeRaw);
                // A date/time pair that does not convert yields DateTime.MinValue rather than
                // null.
                return dt.HasValue ? dt.Value : DateTime.MinValue;
            }
        }

        public uint FileSize { get { return this.SafeReturn<uint>(12); } }

        public FileInfoSecurity Security { get { return this.SafeReturnStruct<FileInfoSecurity>(16); } }
    }
}
