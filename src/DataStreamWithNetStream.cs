/*
 * Exposes an existing .NET Stream as a read-only IDataStream: each read turns the stream's bytes
 * into uint arrays. Reads are capped at MaxBufferSize uints. When a read takes everything that
 * remains, the stream reference is dropped, and later reads return null or 0. The Write overloads
 * are unsupported. A _sync lock serialises reads, peeks, DoneWriting, Terminate and IsEndOfStream.
 * SetDestination is the reverse direction: it starts an asynchronous pump that copies any
 * IDataStream into a destination Stream and closes that stream when the source ends.
 */
using System;
using System.IO;
using log4net;

namespace Intel.DAL.Common.Utils
{
    /// <summary>
    /// Converts the uint[] data type read from the IDataStream into a byte stream.  This class
    /// should be used to wrap objects that need to expose data in a .NET Stream object.  This
    /// class can ONLY be initialized to read ONLY.
	/// ! ! ! It is not safe to use Read with two threads at the same time          ! ! !
    /// </summary>
    internal sealed class DataStreamWithNetStream : MarshalByRefObject, IDataStream
    {
        #region Private Variables
        bool _peekOnly;

        Stream _stream;
        /// <summary>
        /// The cap counts uints, not bytes, so one read can take up to four times this many bytes.
        /// </summary>
        const int MaxBufferSize = 0x0fffffff; 		// approximately 256MB
		const int UintSize = 4;
        #endregion

        #region Constructors

        public DataStreamWithNetStream(Stream stream, bool peekOnly)
        {
            _stream = stream;
            _peekOnly = peekOnly;
        }
        #endregion Constructors

        #region Private Properties
        bool _doneWriting;

		private readonly object _sync = new object();
		#endregion
        #region IDataStream Properties
        /// <summary>
        /// There are no in-memory or backing-store limits here, so all three thresholds report
        /// long.MaxValue.
        /// </summary>
        public long BackingStoreThreshold
        {
            get { return long.MaxValue; }
        }

        public long DataUsageThreshold
        {
            get { return long.MaxValue; }
        }

        public long BackingStoreUsageThreshold
        {
            get { return long.MaxValue; }
        }

        public long DataAvailableSize
        {
            get
            {
                // In peek-only mode nothing counts as consumed, so the property reports the whole
                // length. Otherwise it reports the bytes remaining after the current position.
                if (_peekOnly) return _stream.Length;
                return (_stream.Length - _stream.Position);
            }
        }


        public Exception TransferError
        {
            get { throw new NotSupportedException(); }
        }

        public long? MaxDataAvailableSize
        {
            get { return null; }
        }

        public bool IsPeekOnly
        {
            get { return _peekOnly; }
        }

        public bool IsEndOfStream
        {
            get
			{
				lock (_sync) {
					if(_peekOnly) {
						return _doneWriting;
					} else {
						// Outside peek-only mode, the stream is at its end only after DoneWriting
						// or Terminate, and only once the stream has been released or fully
						// consumed.
						return _doneWriting && (_stream == null || _stream.Length == _stream.Position);
					}
				}
			}
        }
        #endregion

        #region Public Methods
        public uint[] Read()
        {
			lock (_sync) {
				if (_stream == null) {
					return null;
				}

				long readSize = _stream.Length - _stream.Position;
				bool readAllRemaining = true;
				// This compares bytes against the cap times four. For example, 10 bytes remaining
				// are all read, so the stream is released and 2 uints are returned.
				if (readSize > MaxBufferSize * UintSize) {
					readAllRemaining = false;
					readSize = MaxBufferSize * UintSize;
				}
				byte[] buffer = new byte[readSize];
				_stream.Read(buffer, 0, (int)readSize);
				if (readAllRemaining) {
					// This was the last segment so we can close the stream now.
					_stream = null;                    
				}

				// Convert the bytes into uints; a partial trailing uint is dropped
				uint[] retv = new uint[readSize / UintSize];
				// Only whole uints are copied. With 10 bytes read, the last 2 bytes are lost, even
				// though the stream has already been released.
				Buffer.BlockCopy(buffer, 0, retv, 0, retv.Length * UintSize);
				return retv;
			}
		}

        public uint[] Read(int maxSize)
        {
			lock (_sync) {
				if (_stream == null) {
					return null;
				}

				int bufferSize = 0;
				bool readAllRemaining = true;
				// Remaining data is counted in whole uints. For example, 100 remaining bytes is 25
				// uints. With maxSize 10, 10 uints are read and the stream is kept. With maxSize
				// 25 or more, all 25 are read and the stream is released, so any odd trailing
				// bytes are never read.
				if ((_stream.Length - _stream.Position) / UintSize > MaxBufferSize) {
					readAllRemaining = false;
					bufferSize = MaxBufferSize;
				} else {
					bufferSize = (int)((_stream.Length - _stream.Position) / UintSize);
				}
				if (bufferSize > maxSize) {
					readAllRemaining = false;
					bufferSize = maxSize;
				}

				uint[] retv = new uint[bufferSize];
				byte[] buffer = new byte[bufferSize * UintSize];
				_stream.Read(buffer, 0, buffer.Length);

				if (readAllRemaining) {
					// This was the last segment so we can close the stream now.
					_stream = null;
				}

				Buffer.BlockCopy(buffer, 0, retv, 0, buffer.Length);

				return retv;
			}
        }

        public int Read(int maxSize, ref uint[] buffer)
        {
            // The arguments are checked before taking the lock. A null buffer, or a maxSize larger
            // than the buffer, throws.
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer", "The parameter must not be null.");
            }
            if (maxSize > buffer.Length)
            {
                throw new ArgumentOutOfRangeException(String.Format(
                    "the 'maxSize' parameter ({0}) must be less than or equal to the size of the buffer ({1}) in the 'buffer' parameter.", 
                    maxSize, buffer.Length)); 
            }

			lock (_sync) {
				if (_stream == null) {
					return 0;
				}

				// figure out how many uints we are going to read
				int bufferSize = 0;
				bool readAllRemaining = true;
				if ((_stream.Length - _stream.Position) / UintSize > MaxBufferSize) {
					readAllRemaining = false;
					bufferSize = MaxBufferSize;
				} else {
					bufferSize = (int)((_stream.Length - _stream.Position) / UintSize);
				}

				// now make sure that we only read as much as the caller wants
				if (bufferSize > maxSize) {
					readAllRemaining = false;
					bufferSize = maxSize;
				}

				// Read the bytes, then copy them into the caller's uint[]
				byte[] bytes = new byte[bufferSize * UintSize];
                // returnValue is a byte count from Stream.Read. It is copied into the uint buffer
                // as bytes and returned unchanged.
                int returnValue = _stream.Read(bytes, 0, bytes.Length);
				Buffer.BlockCopy(bytes, 0, buffer, 0, returnValue);

				// if we finally read the last of the stream, close it for future read attempts
				if (readAllRemaining) {
					_stream = null;
				}

				return returnValue;
			}
        }

        public void Write(uint[] buffer)
        {
            throw new NotSupportedException();
        }

        public void Write(uint[] buffer, int maxSize)
        {
            throw new NotSupportedException();
        }

        public void Write(uint[] buffer, int maxSize, int offset)
        {
            throw new NotSupportedException();
        }

        public void DoneWriting()
        {
			lock(_sync) {
				_doneWriting = true;
			}
        }

        public void Terminate()
        {
			lock (_sync) {
				// Releasing the stream makes the read methods return null or 0, and it marks the
				// stream as ended.
				_stream = null;
				_doneWriting = true;
			}
        }

        public uint[] Peek()
        {
            // DataAvailableSize is in bytes but is passed as a uint count. Peek(long, int) then
            // trims it. For example, 10 bytes available gives size 10, which is trimmed to 2
            // uints.
            return Peek(0, (DataAvailableSize > MaxBufferSize) ? MaxBufferSize : (int)DataAvailableSize);
        }

        public uint[] Peek(int size)
        {
            return Peek(0, size);
        }

        /// <summary>
        /// offset is an absolute byte position from the start of the stream, not relative to the
        /// read position. The original position is restored afterwards, so reads are not affected.
        /// </summary>
        public uint[] Peek(long offset, int size)
        {
			lock (_sync) {
				long origPos = _stream.Position;

				if (size > MaxBufferSize) {
					size = MaxBufferSize;
				}

				_stream.Position = offset;

				// The size is trimmed to the whole uints left after offset. For example, with a
				// 40-byte stream, offset 32 and size 5, only 2 uints are returned.
				if (size > (_stream.Length - _stream.Position) / UintSize) {
					size = (int)((_stream.Length - _stream.Position) / UintSize);
				}

				byte[] buffer = new byte[size * UintSize];
				_stream.Read(buffer, 0, buffer.Length);

				uint[] retv = new uint[size];
				Buffer.BlockCopy(buffer, 0, retv, 0, buffer.Length);

				_stream.Position = origPos;
				return retv;
			}
        }
        #endregion

        public static void SetDestination(IDataStream source, Stream destination)
        {
            Action<IDataStream, Stream> threadAction = SetDestinationThread;
            // BeginInvoke runs the pump on a pool thread and returns at once. The caller does not
            // wait for the copy and does not observe any exception it raises.
            threadAction.BeginInvoke(source, destination, null, null);
        }

        private static void SetDestinationThread(IDataStream source, Stream destination)
        {
            bool isDone = false;
            while (!isDone)
            {
                // A null result means no data right now. The loop calls Read again straight away,
                // and it stops only once the source also reports end of stream.
                uint[] data = source.Read();
                if (data == null)
                {
                    isDone = (source.IsEndOfStream);
                    continue;
                }
                byte[] byteData = new byte[data.Length * UintSize];
                Buffer.BlockCopy(data, 0, byteData, 0, byteData.Length);
                destination.Write(byteData, 0, byteData.Length);
            }
            // The destination is closed when the source ends, so the destination belongs to the
            // pump.
            destination.Close();
        }

        #region IDisposable Members

        public void Dispose()
        {
            Terminate();
        }
        #endregion
    }
}
