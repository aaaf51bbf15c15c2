/*
 * Marshals a command's struct payload into bytes. Subclasses only choose T, the command number and
 * whether data is expected.
 */
using System.Runtime.InteropServices;

namespace Devices.Communication.Edge.Protocol.Command
{
    /// <summary>
    /// A command whose payload is the struct T as marshalled.
    /// </summary>
    public class ProteusCommand<T> : PlainProteusCommand where T : struct
    {
        public T Payload { get; private set; }

        public ProteusCommand(byte preamble, T payload, bool expectsData = false) : base(preamble, expectsData)
        {
            this.Payload = payload;
        }

        protected override byte[] GetPayloadBytes()
        {
            var bytes = new byte[Marshal.SizeOf(typeof(T))];
            // The array is pinned so it cannot move while StructureToPtr writes to its address.
            // The finally block frees the pin even if marshalling throws.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(this.Payload, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            return bytes;
        }
    }
}
