/*
 * Wraps an IDataStream so that every member forwards to the inner stream, and each Read and Write
 * overload also adds the number of words it moved to one of two counters. A timer started in the
 * constructor calls Report once per period on a pool thread. Report takes both counters and zeroes
 * them in one step, then logs the counts and their per-second rates. Terminate and Dispose stop
 * the timer before they pass the call on.
 */
using System;
using System.Threading;
using log4net;

namespace Intel.DAL.Common.Utils
{
    /// <summary>
    /// Hands every call to the stream it wraps, counts the words written and read through it and,
    /// every report period, reports them with their rate per second to the log method where given,
    /// else to log4net. Reporting stops at Terminate or Dispose.
    /// </summary>
    internal sealed class DataStreamWithPerfReport : MarshalByRefObject, IDataStream
    {
        #region Private Variables
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DataStreamWithPerfReport));
        private readonly string _name;
        private readonly int _reportPeriodMs;
        private readonly IDataStream _stream;
        private readonly Action<string> _log;
        private readonly Timer _timer;
        /// <summary>
        /// The writer, reader and timer threads all touch these counters, so they are only accessed
        /// through Interlocked operations.
        /// </summary>
        private long _wordsWritten;
        private long _wordsRead;
        #endregion

        #region Constructors
        public DataStreamWithPerfReport(string name, int reportPeriodMs, IDataStream stream, Action<string> logMethod)
        {
            _name = name;
            _reportPeriodMs = reportPeriodMs;
            _stream = stream;
            _log = logMethod ?? (message => Logger.Info(message));
            // Due time and period are both reportPeriodMs, so the first report comes one full
            // period after construction.
            _timer = new Timer(Report, null, reportPeriodMs, reportPeriodMs);
        }
        #endregion Constructors

        #region Private Methods
        private void Report(object state)
        {
            // Exchange reads and resets in one step, so a word added while a report runs lands in
            // this report or the next one, and is not lost or counted twice.
            long written = Interlocked.Exchange(ref _wordsWritten, 0);
            long read = Interlocked.Exchange(ref _wordsRead, 0);
            // Rates divide by the set period: 10 words in a 1000 ms period give seconds = 1.0 and
            // a rate of 10/s.
            double seconds = _reportPeriodMs / 1000.0;
            _log(string.Format("{0}: in {1} ms {2} words written ({3:F0}/s), {4} words read ({5:F0}/s)",
                _name, _reportPeriodMs, written, written / seconds, read, read / seconds));
        }

        /// <summary>
        /// A null result adds nothing and is passed back unchanged.
        /// </summary>
        private uint[] CountRead(uint[] data)
        {
            if (data != null)
            {
                Interlocked.Add(ref _wordsRead, data.Length);
            }
            return data;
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
            return CountRead(_stream.Read());
        }

        public uint[] Read(int maxSize)
        {
            return CountRead(_stream.Read(maxSize));
        }

        public int Read(int maxNumElements, ref uint[] buffer)
        {
            // Adds the count the inner read returned; the length of the buffer plays no part.
            int length = _stream.Read(maxNumElements, ref buffer);
            Interlocked.Add(ref _wordsRead, length);
            return length;
        }

        public void Write(uint[] buffer)
        {
            _stream.Write(buffer);
            // Counts only after the inner Write returns, so a Write that throws is not counted; a
            // null buffer counts as zero.
            Interlocked.Add(ref _wordsWritten, buffer == null ? 0 : buffer.Length);
        }

        public void Write(uint[] buffer, int size)
        {
            _stream.Write(buffer, size);
            // Counts size, the number of words asked for, not the length of the array.
            Interlocked.Add(ref _wordsWritten, size);
        }

        public void Write(uint[] buffer, int size, int offset)
        {
            _stream.Write(buffer, size, offset);
            Interlocked.Add(ref _wordsWritten, size);
        }

        public void DoneWriting()
        {
            _stream.DoneWriting();
        }

        public void Terminate()
        {
            _timer.Dispose();
            _stream.Terminate();
        }

        public uint[] Peek()
        {
            return _stream.Peek();
        }

        public uint[] Peek(int size)
        {
            return _stream.Peek(size);
        }

        public uint[] Peek(long offset, int size)
        {
            return _stream.Peek(offset, size);
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            _timer.Dispose();
            _stream.Dispose();
        }

        #endregion
    }
}
