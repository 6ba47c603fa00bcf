/*
 * Contract for the word streams here; both wrappers forward every member to an inner IDataStream,
 * so a member added here must be forwarded by each. There are three read, three write and three
 * peek overloads.
 */
using System;

namespace Intel.DAL.Common.Utils
{
    /// <summary>
    /// A stream of 32-bit words from a producer to a consumer, as DataStreamFactory makes it.
    /// </summary>
    public interface IDataStream : IDisposable
    {
        long BackingStoreThreshold { get; }
        long DataUsageThreshold { get; }
        long BackingStoreUsageThreshold { get; }
        long DataAvailableSize { get; }
        Exception TransferError { get; }
        long? MaxDataAvailableSize { get; }
        bool IsPeekOnly { get; }
        bool IsEndOfStream { get; }

        uint[] Read();
        uint[] Read(int maxSize);
        /// <summary>
        /// Fills the caller's buffer and returns the count; the tests expect null and too-small
        /// buffers to be rejected.
        /// </summary>
        int Read(int maxNumElements, ref uint[] buffer);
        void Write(uint[] buffer);
        void Write(uint[] buffer, int size);
        void Write(uint[] buffer, int size, int offset);
        void DoneWriting();
        void Terminate();
        uint[] Peek();
        uint[] Peek(int size);
        uint[] Peek(long offset, int size);
    }
}
