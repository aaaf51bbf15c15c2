using System;
using System.IO;
using System.Threading;

namespace Devices.Communication.Edge.Devices
{
    /// <summary>
    /// The stream to an SLS device. A reply frame is read from the device only once a write has
    /// completed that asks for it: each write asks for one.
    /// </summary>
    public class SlsDevice : Stream
    {
        private readonly Stream device;
        private readonly SemaphoreSlim repliesDue = new SemaphoreSlim(0);
        private int readsScheduled;
        private byte[] frame = new byte[0];
        private int framePosition;

        public SlsDevice(Stream device)
        {
            this.device = device;
        }

        /// <summary>
        /// The next write to complete asks for one more reply than its own.
        /// </summary>
        public void ScheduleReadAfterWriteCompletes()
        {
            Interlocked.Increment(ref this.readsScheduled);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            this.device.Write(buffer, offset, count);
            this.device.Flush();
            this.repliesDue.Release(1 + Interlocked.Exchange(ref this.readsScheduled, 0));
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (this.framePosition == this.frame.Length)
            {
                this.repliesDue.Wait();
                var length = this.ReadFromDevice(2);
                this.frame = length.Length < 2 ? length : Combine(length, this.ReadFromDevice(length[0] | length[1] << 8));
                this.framePosition = 0;
            }
            var n = Math.Min(count, this.frame.Length - this.framePosition);
            Array.Copy(this.frame, this.framePosition, buffer, offset, n);
            this.framePosition += n;
            return n;
        }

        /// <summary>
        /// Fewer bytes than asked for only where the device's stream ends.
        /// </summary>
        private byte[] ReadFromDevice(int count)
        {
            var bytes = new byte[count];
            int read = 0;
            for (int n = 1; read < count && n > 0; read += n)
                n = this.device.Read(bytes, read, count - read);
            Array.Resize(ref bytes, read);
            return bytes;
        }

        private static byte[] Combine(byte[] first, byte[] second)
        {
            var bytes = new byte[first.Length + second.Length];
            first.CopyTo(bytes, 0);
            second.CopyTo(bytes, first.Length);
            return bytes;
        }

        #region Stream

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        #endregion
    }
}
