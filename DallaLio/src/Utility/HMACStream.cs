namespace DallaLio.Utility
{
    using System;
    using System.IO;
    using System.Security.Cryptography;

    /// <summary>
    /// Signs or checks a stream with a keyed hash. The file is the payload followed by the 32
    /// byte HMAC-SHA256 of the payload. Writing passes the payload through and appends the hash
    /// when the stream is closed. Reading takes in the whole inner stream on the first Read and
    /// throws InvalidDataException when the hash does not match, so a changed file is never read.
    /// Closing this stream closes the inner one.
    /// </summary>
    public class HMACStream : Stream
    {
        private const int HashSize = 32;

        private Stream inner;
        private HMACSHA256 hmac;
        private FileAccess access;
        private MemoryStream payload;

        public HMACStream(Stream inner, byte[] key, FileAccess access)
        {
            this.inner = inner;
            this.hmac = new HMACSHA256(key);
            this.access = access;
        }

        public override bool CanRead
        {
            get { return this.access == FileAccess.Read; }
        }

        public override bool CanWrite
        {
            get { return this.access == FileAccess.Write; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (this.payload == null)
            {
                this.Verify();
            }
            return this.payload.Read(buffer, offset, count);
        }

        private void Verify()
        {
            MemoryStream all = new MemoryStream();
            this.inner.CopyTo(all);
            byte[] data = all.ToArray();
            if (data.Length < HashSize)
            {
                throw new InvalidDataException("Signed stream is too short to hold its signature.");
            }

            int payloadLength = data.Length - HashSize;
            byte[] expected = this.hmac.ComputeHash(data, 0, payloadLength);
            for (int i = 0; i < HashSize; i++)
            {
                if (expected[i] != data[payloadLength + i])
                {
                    throw new InvalidDataException("Signed stream does not match its signature.");
                }
            }

            this.payload = new MemoryStream(data, 0, payloadLength, false);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            this.hmac.TransformBlock(buffer, offset, count, null, 0);
            this.inner.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            this.inner.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.access == FileAccess.Write)
                {
                    this.hmac.TransformFinalBlock(new byte[0], 0, 0);
                    this.inner.Write(this.hmac.Hash, 0, HashSize);
                }
                this.inner.Dispose();
                this.hmac.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
