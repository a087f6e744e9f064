/*
 * A read-only stream that passes reads through to another stream and counts the bytes, so a
 * body streamed without a buffer still stops at the same byte limit that Fetch applies.
 */
using System;
using System.IO;

namespace PrivoVex
{
    sealed class LimitedStream : Stream
    {
        readonly Stream inner;
        readonly int limit;
        long count;

        public LimitedStream(Stream inner, int limit)
        {
            this.inner = inner;
            this.limit = limit;
        }

        public override int Read(byte[] buffer, int offset, int size)
        {
            int read = inner.Read(buffer, offset, size);
            // A body of exactly limit bytes is accepted, as in Fetch.
            count += read;
            if (count > limit) { throw new InvalidDataException("Response too large"); }
            return read;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { return count; } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int size) { throw new NotSupportedException(); }
    }
}
