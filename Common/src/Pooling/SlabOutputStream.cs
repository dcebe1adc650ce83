using System;
using System.Buffers;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Pooling
{
    /// <summary>
    /// Write-only stream that collects what is written in one pooled array. DetachBuffer hands the
    /// bytes over as a segment that returns the array to the pool when disposed, and leaves the
    /// stream empty for further writes.
    /// </summary>
    public sealed class SlabOutputStream : Stream
    {
        private const int InitialSize = 1024;

        private readonly CancellationToken _cancellationToken;
        private byte[] _buffer;
        private int _length;

        public SlabOutputStream()
            : this(CancellationToken.None)
        {
        }

        /// <summary>The token cancels the reads of <see cref="WriteAsync(Stream, int)"/>.</summary>
        public SlabOutputStream(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => _length;

        public override long Position
        {
            get => _length;
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Write(new ReadOnlySpan<byte>(buffer, offset, count));
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            EnsureRoom(buffer.Length);
            buffer.CopyTo(_buffer.AsSpan(_length));
            _length += buffer.Length;
        }

        public override void WriteByte(byte value)
        {
            EnsureRoom(1);
            _buffer[_length++] = value;
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            Write(buffer, offset, count);
            return Task.CompletedTask;
        }

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            Write(buffer.Span);
            return default;
        }

        /// <summary>
        /// Copies <paramref name="source"/> to its end, reading at most maxBytes. Returns false when
        /// the source holds more than maxBytes; the first maxBytes are then written.
        /// </summary>
        public Task<bool> WriteAsync(Stream source, int maxBytes)
        {
            return WriteAsync(source, maxBytes, _cancellationToken);
        }

        /// <inheritdoc cref="WriteAsync(Stream, int)"/>
        public async Task<bool> WriteAsync(Stream source, int maxBytes, CancellationToken cancellationToken)
        {
            int remaining = maxBytes;
            while (true)
            {
                // One byte more than allowed is asked for, so a source that is too long is told
                // apart from one that ends exactly at the limit.
                int chunk = (int)Math.Min(8192L, remaining + 1L);
                EnsureRoom(chunk);
                int read = await source.ReadAsync(_buffer.AsMemory(_length, chunk), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    return true;
                }

                if (read > remaining)
                {
                    _length += remaining;
                    return false;
                }

                _length += read;
                remaining -= read;
            }
        }

        /// <summary>A copy of the bytes written so far.</summary>
        public byte[] CopyBytes()
        {
            return _buffer == null ? Array.Empty<byte>() : _buffer.AsSpan(0, _length).ToArray();
        }

        /// <summary>Hands over the bytes written so far; dispose the result to return its array to the pool.</summary>
        public IDisposableArraySegment<byte> DetachBuffer()
        {
            if (_buffer == null)
            {
                return NonDisposableArraySegment<byte>.Empty;
            }

            var detached = new PooledArraySegment<byte>(new ArraySegment<byte>(_buffer, 0, _length), segment => ArrayPool<byte>.Shared.Return(segment.Array));
            _buffer = null;
            _length = 0;
            return detached;
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (_buffer != null)
            {
                ArrayPool<byte>.Shared.Return(_buffer);
                _buffer = null;
                _length = 0;
            }

            base.Dispose(disposing);
        }

        private void EnsureRoom(int count)
        {
            if (_buffer == null)
            {
                _buffer = ArrayPool<byte>.Shared.Rent(Math.Max(InitialSize, count));
            }
            else if (_buffer.Length - _length < count)
            {
                byte[] larger = ArrayPool<byte>.Shared.Rent((int)Math.Min(Array.MaxLength, Math.Max(2L * _buffer.Length, (long)_length + count)));
                _buffer.AsSpan(0, _length).CopyTo(larger);
                ArrayPool<byte>.Shared.Return(_buffer);
                _buffer = larger;
            }
        }
    }
}
