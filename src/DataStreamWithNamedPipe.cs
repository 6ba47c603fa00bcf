/*
 * Publishes uint data to a single client over an outbound named pipe, converting each uint array
 * to bytes before writing. The first Write blocks in WaitForConnection until a client connects,
 * and _connected then enables the read paths and DataAvailableSize. Terminate closes the pipe and
 * sets _doneWriting, which turns every later Write into a no-op. Pipe failures are caught rather
 * than thrown: the stream terminates and the exception is kept for TransferError, except for the
 * broken-pipe case. DoneWriting, Terminate and Dispose form the shutdown path, and Peek is not
 * supported.
 */
using System;
using Intel.DAL.Common.BaseException;
using System.IO.Pipes;

namespace Intel.DAL.Common.Utils
{
    /// <summary>
    /// This class publishes data to a named pipe that can be read by a client.  The intent is to use
    /// this class in place of DataStream class which puts data into client connections.  Since no 
    /// clients can read from the stream in this case, the client must use the named pipe to
    /// read the data.  This allows the server to stream data that has no clients set up to listen
    /// to the server channels, yet still have a way to listen to the data from a non-DSL way via named pipes
    /// </summary>
    public class DataStreamWithNamedPipe : MarshalByRefObject, IDataStream
    {
        /// <summary>
        /// Set to null by Terminate, so a null value means this stream has been shut down.
        /// </summary>
        NamedPipeServerStream _pipeServer;

        /// <summary>
        /// Becomes true after the first blocking WaitForConnection succeeds, and becomes false
        /// again in Terminate. The read methods and DataAvailableSize check it.
        /// </summary>
        bool _connected = false;
        /// <summary>
        /// Once true, every Write overload returns without doing anything. DoneWriting and
        /// Terminate set it.
        /// </summary>
        bool _doneWriting = false;

        /// <summary>
        /// Holds the failure reported by TransferError. It stays null when a write fails only
        /// because the client closed its end.
        /// </summary>
        Exception _transferException;

        #region Associated Classes

        #endregion

        #region Constructor
        public DataStreamWithNamedPipe(string pipeName)
        {
            // The arguments give an outbound-only pipe with at most one server instance, byte
            // transmission mode and asynchronous I/O. The pipe name stays in use until Terminate
            // closes the server.
            _pipeServer = new NamedPipeServerStream(pipeName,
                                                    PipeDirection.Out,
                                                    1,
                                                    PipeTransmissionMode.Byte,
                                                    PipeOptions.Asynchronous);
        }
        #endregion Constructor

        #region IDataStream Properties
        /// <summary>
        /// There is no backing store or threshold here, so these three properties return 0.
        /// </summary>
        public long BackingStoreThreshold
        {
            get
            {
                return 0;
            }
        }

        public long DataUsageThreshold
        {
            get
            {
                return 0;
            }
        }

        public long BackingStoreUsageThreshold
        {
            get
            {
                return 0;
            }
        }

        public long DataAvailableSize
        {
            get
            {
                long retv = 0;
                if (_connected)
                {
                    // This is the pipe's output buffer size, not a count of bytes written and not
                    // yet read. Before a client connects, the property returns 0.
                    retv = _pipeServer.OutBufferSize;
                }
                return retv;
            }
        }

        public Exception TransferError
        {
            get { return _transferException; }
        }

        public long? MaxDataAvailableSize
        {
            get
            {
                // Returns the same value as DataAvailableSize, so it is 0 until a client connects.
                return DataAvailableSize;
            }
        }


        public bool IsPeekOnly
        {
            get { return false; }
        }

        public bool IsEndOfStream
        {
            get { return _doneWriting; }
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Blocks the calling writer until a client opens the pipe. It does nothing when already
        /// connected, or after Terminate has cleared _pipeServer.
        /// </summary>
        private void WaitForConnection()
        {
            if (!_connected)
            {
                if (_pipeServer != null)
                {
                    _pipeServer.WaitForConnection();
                    _connected = true;
                }
            }
        }
        #endregion

        #region Public Methods
        public uint[] Read()
        {
            // A read takes at most 1024 uints, which is 4096 bytes.
            UInt32 bufferNumObjects = 1024;
            uint[] retv = null;

            // Returns null when no client has connected.
            if (_connected)
            {
                byte[] buffer = new byte[bufferNumObjects * sizeof(uint)];
                int readSize = _pipeServer.Read(buffer, 0, buffer.Length);
                // Only whole uints are kept. For example, a 10-byte read gives 2 uints, 8 bytes
                // are copied, and the last 2 bytes are dropped.
                retv = new uint[readSize / sizeof(uint)];
                int nFinalSizeWithByteUnit = (readSize / sizeof(uint)) * sizeof(uint);
                Buffer.BlockCopy(buffer, 0, retv, 0, nFinalSizeWithByteUnit);
            }

            return retv;
        }

        public uint[] Read(int maxSize)
        {
            uint[] retv = null;

            if (_connected)
            {
                // maxSize counts uints, so the byte buffer is four times larger. The same
                // whole-uint truncation as Read() applies.
                byte[] buffer = new byte[maxSize * sizeof(uint)];
                int readSize = _pipeServer.Read(buffer, 0, buffer.Length);
                retv = new uint[readSize / sizeof(uint)];
                int nFinalSizeWithByteUnit = (readSize / sizeof(uint)) * sizeof(uint);
                Buffer.BlockCopy(buffer, 0, retv, 0, nFinalSizeWithByteUnit);
            }

            return retv;
        }

        public void Write(uint[] buffer)
        {
            if (!_doneWriting)
            {
                // The first write blocks here until a client connects.
                WaitForConnection();

                byte[] tmpBuf = new byte[buffer.Length * sizeof(uint)];
                Buffer.BlockCopy(buffer, 0, tmpBuf, 0, tmpBuf.Length);

                try
                {
                    _pipeServer.Write(tmpBuf, 0, tmpBuf.Length);
                }
                catch (System.IO.IOException ioExp)
                {
                    this.Terminate();
                    // A client that disconnects produces an IOException whose message contains
                    // "Pipe is broken". That case ends the stream quietly. Other I/O errors end it
                    // and are also recorded.
                    if (!ioExp.Message.Contains("Pipe is broken"))
                    {
                        _transferException = ioExp;
                    }
                }
                catch (Exception exp)
                {
                    this.Terminate();
                    _transferException = exp;
                }
            }
        }

        public void Write(uint[] buffer, int maxSize)
        {
            if (!_doneWriting)
            {
                // maxSize counts uints and is capped at the array length. For example, a
                // 10-element buffer with maxSize 50 writes 10 uints, which is 40 bytes.
                if (maxSize > buffer.Length)
                    maxSize = buffer.Length;

                WaitForConnection();

                byte[] tmpBuf = new byte[maxSize * sizeof(uint)];
                Buffer.BlockCopy(buffer, 0, tmpBuf, 0, tmpBuf.Length);

                try
                {
                    _pipeServer.Write(tmpBuf, 0, tmpBuf.Length);
                }
                catch (System.IO.IOException ioExp)
                {
                    this.Terminate();
                    if (!ioExp.Message.Contains("Pipe is broken"))
                    {
                        _transferException = ioExp;
                    }
                }
                catch (Exception exp)
                {
                    this.Terminate();
                    _transferException = exp;
                }
            }
        }

        public void Write(uint[] buffer, int maxSize, int offset)
        {
            if (!_doneWriting)
            {
                // Only an offset past the end throws. An oversized count is trimmed instead: with
                // a 10-element buffer, offset 8 and maxSize 5, maxSize becomes 2, and 8 bytes are
                // copied starting at byte offset 32.
                if (offset >= buffer.Length)
                {
                    throw new DataStreamException(String.Format("The 'offset' parameter ({0}) is outside the bounds of the given buffer ({1}).",
                        offset, buffer.Length));
                }
                if (offset + maxSize > buffer.Length)
                    maxSize = buffer.Length - offset;

                WaitForConnection();


                byte[] tmpBuf = new byte[maxSize * sizeof(uint)];
                Buffer.BlockCopy(buffer, offset * sizeof(uint), tmpBuf, 0, tmpBuf.Length);

                try
                {
                    _pipeServer.Write(tmpBuf, 0, tmpBuf.Length);
                }
                catch (System.IO.IOException ioExp)
                {
                    this.Terminate();
                    if (!ioExp.Message.Contains("Pipe is broken"))
                    {
                        _transferException = ioExp;
                    }
                }
                catch (Exception exp)
                {
                    this.Terminate();
                    _transferException = exp;
                }
            }
        }

        /// <summary>
        /// On Windows, blocks until the client has read everything written; elsewhere pipes have no
        /// drain, and what was written still reaches the client. It has no effect if no client ever
        /// connected.
        /// </summary>
        public void DoneWriting()
        {
            if ((_connected)&&(!_doneWriting))
            {
                // Draining is only waited for on Windows NT platforms. On other platforms the
                // stream is marked done without waiting.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    _pipeServer.WaitForPipeDrain();
                _doneWriting = true;
            }
        }

        /// <summary>
        /// Closes the server pipe, connected or not, so its name is free again. After it runs, the
        /// object cannot be reused because _pipeServer is null, and later writes are ignored.
        /// </summary>
        public void Terminate()
        {
            if (_pipeServer != null)
            {
                _pipeServer.Close();
                _connected = false;
                _doneWriting = true;
                _pipeServer = null;
            }
        }

        public uint[] Peek()
        {
            throw new NotSupportedException();
        }

        public uint[] Peek(int size)
        {
            throw new NotSupportedException();
        }

        public uint[] Peek(long offset, int size)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IDataStream Members


        /// <summary>
        /// The return value is the byte count the pipe read, not a uint count. Only whole uints are
        /// copied into the caller's buffer, and maxNumElements is capped at the buffer length.
        /// </summary>
        public int Read(int maxNumElements, ref uint[] buffer)
        {
            int retv = 0;
            if (_connected)
            {
                if (maxNumElements > buffer.Length)
                    maxNumElements = buffer.Length;
                byte[] byteTmpBuf = new byte[maxNumElements * sizeof(uint)];

                retv = _pipeServer.Read(byteTmpBuf, 0, byteTmpBuf.Length);

                int nFinalSizeWithByteUnit = (retv / sizeof(uint)) * sizeof(uint);
                Buffer.BlockCopy(byteTmpBuf, 0, buffer, 0, nFinalSizeWithByteUnit);
            }

            return retv;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposing is the same as Terminate, so the pipe name is released.
        /// </summary>
        public void Dispose()
        {
            Terminate();
        }

        #endregion
    }
}
