/*
 * Wraps an IDataStream with call tracing: each member forwards to the inner stream, and each
 * traced call then passes a line through Trace. Trace puts the stream name in front of the line
 * and keeps it only when the configured level reaches the call's level. Every line is written
 * after the inner call returns, so a call that throws leaves no line, and a read line shows the
 * words actually returned.
 */
using System;
using log4net;

namespace Intel.DAL.Common.Utils
{
    /// <summary>
    /// Hands every call to the stream it wraps and writes a line for each traced call: at level 1
    /// DoneWriting and Terminate, at level 2 and above also each Read, Write and Peek with the
    /// number of words it moved. Lines go to the log method where given, else to log4net.
    /// </summary>
    internal sealed class DataStreamWithTrace : MarshalByRefObject, IDataStream
    {
        #region Private Variables
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DataStreamWithTrace));
        private readonly string _name;
        /// <summary>
        /// The highest call level still logged: 0 or less logs nothing, 1 adds DoneWriting and
        /// Terminate, and 2 or more adds every Read, Write and Peek.
        /// </summary>
        private readonly int _level;
        private readonly IDataStream _stream;
        private readonly Action<string> _log;
        #endregion

        #region Constructors
        public DataStreamWithTrace(string name, int level, IDataStream stream, Action<string> logMethod)
        {
            _name = name;
            _level = level;
            _stream = stream;
            _log = logMethod ?? (message => Logger.Info(message));
        }
        #endregion Constructors

        #region Private Methods
        /// <summary>
        /// The arguments are built even when the line is filtered out, but string.Format runs only
        /// for kept lines; with _name "Traced(1)", a 10-word Write(uint[]) gives "Traced(1):
        /// Write(uint[]) 10 words".
        /// </summary>
        private void Trace(int level, string format, params object[] args)
        {
            if (_level >= level)
            {
                _log(_name + ": " + string.Format(format, args));
            }
        }
        #endregion

        #region IDataStream Properties
        public long BackingStoreThreshold
        {
            get { return _stream.BackingStoreThreshold; }
        }

        public long DataUsageThreshold
        {
            get { return _stream.DataUsageThreshold; }
        }

        public long BackingStoreUsageThreshold
        {
            get { return _stream.BackingStoreUsageThreshold; }
        }

        public long DataAvailableSize
        {
            get { return _stream.DataAvailableSize; }
        }

        public Exception TransferError
        {
            get { return _stream.TransferError; }
        }

        public long? MaxDataAvailableSize
        {
            get { return _stream.MaxDataAvailableSize; }
        }

        public bool IsPeekOnly
        {
            get { return _stream.IsPeekOnly; }
        }

        public bool IsEndOfStream
        {
            get { return _stream.IsEndOfStream; }
        }
        #endregion

        #region Public Methods
        public uint[] Read()
        {
            uint[] data = _stream.Read();
            // A null result is reported as 0 words.
            Trace(2, "Read() {0} words", data == null ? 0 : data.Length);
            return data;
        }

        public uint[] Read(int maxSize)
        {
            uint[] data = _stream.Read(maxSize);
            Trace(2, "Read(int) {0} words", data == null ? 0 : data.Length);
            return data;
        }

        public int Read(int maxNumElements, ref uint[] buffer)
        {
            int length = _stream.Read(maxNumElements, ref buffer);
            // Reports the count the inner read returned, not the size of the buffer.
            Trace(2, "Read(int, ref uint[]) {0} words", length);
            return length;
        }

        public void Write(uint[] buffer)
        {
            _stream.Write(buffer);
            Trace(2, "Write(uint[]) {0} words", buffer == null ? 0 : buffer.Length);
        }

        public void Write(uint[] buffer, int size)
        {
            _stream.Write(buffer, size);
            // Reports the size asked for; the full length of the buffer is not looked at.
            Trace(2, "Write(uint[], int) {0} words", size);
        }

        public void Write(uint[] buffer, int size, int offset)
        {
            _stream.Write(buffer, size, offset);
            Trace(2, "Write(uint[], int, int) {0} words", size);
        }

        public void DoneWriting()
        {
            _stream.DoneWriting();
            // Traced at level 1, so a stream set to level 1 logs this call even though it logs no
            // Read or Write.
            Trace(1, "DoneWriting()");
        }

        public void Terminate()
        {
            _stream.Terminate();
            Trace(1, "Terminate()");
        }

        public uint[] Peek()
        {
            uint[] data = _stream.Peek();
            Trace(2, "Peek() {0} words", data.Length);
            return data;
        }

        public uint[] Peek(int size)
        {
            uint[] data = _stream.Peek(size);
            Trace(2, "Peek(int) {0} words", data.Length);
            return data;
        }

        public uint[] Peek(long offset, int size)
        {
            uint[] data = _stream.Peek(offset, size);
            Trace(2, "Peek(long, int) {0} words", data.Length);
            return data;
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Forwards without a trace line.
        /// </summary>
        public void Dispose()
        {
            _stream.Dispose();
        }

        #endregion
    }
}
