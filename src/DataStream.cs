/*
 * Buffers a stream of 32-bit words between writer threads and reader threads. Write places words
 * into pages in one of two ways: directly under _sync, or, once large-chunk mode is on, through a
 * pending queue that ProcessPending drains on a shared named thread pool. PrivateWrite packs small
 * writes into a combining page, and EnqueuePage may spill full pages to backing-store files. The
 * three Read overloads consume pages in stream order, Peek copies words at an offset without
 * consuming them, and all of them wait on _dataProduced when data is short. DoneWriting and
 * Terminate move a forward-only state that ends those waits, and errors caught by the public
 * methods and ProcessPending are stored in TransferError, with anything other than a termination
 * also terminating the stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Intel.DAL.ResourcePools;
using log4net;

namespace Intel.DAL.Common.Utils
{
    /// <summary>
    /// Derives from MarshalByRefObject, so callers in another application domain reach the same
    /// instance by reference through a proxy.
    /// </summary>
    internal sealed class DataStream : MarshalByRefObject, IDataStream, IDisposable
    {
        /// <summary>
        /// Used only as the default log sink when the constructor gets no logMethod.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DataStream));
        /// <summary>
        /// Static, so every DataStream in the process queues its ProcessPending runs on this one
        /// pool named FCBackingStore.
        /// </summary>
        private static readonly NamedThreadPool NamedThreadPool = ThreadManager.GetNamedThreadPool("FCBackingStore");
        #region BackingStore stream

        /// <summary>
        /// Upper bound, in words, on the array one Read(int), Read(int, ref uint[]) or Peek call
        /// fills; larger requests are cut down to it.
        /// </summary>
        private const int MaxBufferSize = 536870897; // For BinaryReader or Decoders MaxBufferSize should be small, for example 1024
        /// <summary>
        /// Byte offset in the current backing-store file past which EnqueuePage opens a new file
        /// for the next spilled page. The check runs before a page is written, so a file can end up
        /// to one page past this size.
        /// </summary>
        private const int MaxBackingStoreFileSize = 16 * 1024 * 1024;
        /// <summary>
        /// Chunk size in bytes for each write to and read from a backing-store file, so a spilled
        /// page moves in pieces of at most this many bytes.
        /// </summary>
        private const int LargeObjectLimit = 64 * 1024;
        /// <summary>
        /// Receives the formatted text of every caught exception; the constructor falls back to
        /// Logger.Error when no method is given.
        /// </summary>
        private readonly Action<string> _log;

        #region Utilities

        /// <summary>
        /// Bytes per word. Every Buffer.BlockCopy offset and count in this class is in bytes, so
        /// word counts and word positions are multiplied by this.
        /// </summary>
        private const int UintSize = sizeof(uint);

        /// <summary>
        /// FIFO over a List that leaves dequeued slots in place and counts them in _emptyCount. The
        /// head can then be read by index, which Peek uses to search _pages, without shifting the
        /// list on every Dequeue.
        /// </summary>
        private class IndexableQueue<T>
        {
            #region Private fields

            /// <summary>
            /// Number of already dequeued slots still at the front of _list; every public index is
            /// shifted by it.
            /// </summary>
            private int _emptyCount;
            private List<T> _list = new List<T>();

            #endregion


            #region Properties

            public int Count
            {
                get { return _list.Count - _emptyCount; }
            }

            #endregion


            #region API

            /// <summary>
            /// Index 0 is the oldest item still queued. Example: with _emptyCount 3, this[0] reads
            /// _list[3] and this[1] reads _list[4].
            /// </summary>
            public T this[int i] { get { return _list[i + _emptyCount]; } }

            public void Enqueue(T item)
            {
                _list.Add(item);
            }

            /// <summary>
            /// Callers check Count first; on an empty queue _list[_emptyCount] is out of range and
            /// the List indexer throws.
            /// </summary>
            public T Dequeue()
            {
                T item = _list[_emptyCount];
                _emptyCount++;

                // Compacts once the list holds more than 32 slots and more than a quarter of them
                // are spent. Example: with 40 slots, the 11th dequeue gives 40 / 4 = 10 < 11, so
                // the 29 live items are copied into a new list and _emptyCount returns to 0.
                if (_list.Count > 32 && _list.Count / 4 < _emptyCount)
                {
                    // refresh the list:
                    _list = new List<T>(_list.Skip(_emptyCount));
                    _emptyCount = 0;
                }

                return item;
            }

            #endregion
        }

        /// <summary>
        /// Locates a spilled page: StartIndex is the byte offset of the page's first word inside
        /// BackingStoreFile.
        /// </summary>
        private class PagedData
        {
            public long StartIndex;
            public BackingStoreFile BackingStoreFile;
        }

        /// <summary>
        /// A value type, so assigning a Page or reading _pages[i] yields a copy. Peek relies on
        /// this when it reads a spilled page back into its local copy without changing the queued
        /// entry.
        /// </summary>
        private struct Page
        {
            /// <summary>
            /// Null while the page is spilled. Pages that PrivateWrite enqueues have Size equal to
            /// Buffer.Length, while the combining page keeps a buffer of _writeCombiningSize words
            /// that may be only partly filled.
            /// </summary>
            public uint[] Buffer;

            /// <summary>
            /// If != null the buffer contents are on the backing storage.
            /// </summary>
            public PagedData PagedData;

            /// <summary>
            /// Buffer size.
            /// </summary>
            public int Size;

            /// <summary>
            /// Stream position of the page's first word, counted in words from the first word ever
            /// placed. It is taken from _nextAbsoluteOffset, so consecutive pages cover contiguous
            /// ranges and Peek can find a page by position.
            /// </summary>
            public long AbsoluteOffset;
        }

        #endregion

        private readonly string _name;
        /// <summary>
        /// Passed to every new BackingStoreFile that EnqueuePage opens.
        /// </summary>
        private readonly string _backingStorePath;

        #endregion


        #region Thread synchronization objects

        /// <summary>
        /// Synchronizes everything _except_ pending work items
        /// </summary>
        private readonly object _sync;

        /// <summary>
        /// Synchronizes adding items to/removing items from pending work queue.
        /// </summary>
        private readonly object _pendingSync;

        #endregion


        #region Configuration parameters

        /// <summary>
        /// 0 means no limit. Otherwise Write throws once the running _totalProducedData would pass
        /// this value.
        /// </summary>
        private readonly long _maxDataAvailableSize;
        /// <summary>
        /// When set, all three Read overloads throw, and IsEndOfStream ignores unread data.
        /// </summary>
        private readonly bool _peekOnly;
        /// <summary>
        /// Length in words of every combining page; writes shorter than this can be merged into one
        /// page.
        /// </summary>
        private readonly int _writeCombiningSize;

        #endregion


        #region EventWaitHandles

        /// <summary>
        /// Auto-reset signal for readers and peekers waiting for data. Write and ProcessPending set
        /// it only while _producedDataIndicator shows waiters, and each woken waiter sets it again
        /// while others still wait.
        /// </summary>
        private readonly AutoResetEvent _dataProduced;
        /// <summary>
        /// Wakes an EnqueuePage blocked on _backingStoreUsageThreshold after DequeuePage has
        /// brought a spilled page back into memory.
        /// </summary>
        private readonly AutoResetEvent _backingStoreRead;
        /// <summary>
        /// Manual-reset gate for writers held by _dataUsageThreshold. It is reset when _bufferSize
        /// rises above the threshold and set when it falls back, which releases every blocked
        /// writer at once.
        /// </summary>
        private readonly ManualResetEvent _unblockWrite;

        #endregion


        #region Computed parameters

        /// <summary>
        /// Backlog, in words, at or below which a write finding the combining page empty gets its
        /// own page instead of being combined.
        /// </summary>
        private readonly long _writeCombiningThreshold;
        /// <summary>
        /// 0 turns spilling off. Otherwise a page is written to disk while the accepted words not
        /// already on disk exceed this value.
        /// </summary>
        private readonly long _backingStoreThreshold;
        /// <summary>
        /// When _bufferSize rises above this value, writers are blocked; Int64.MaxValue means they
        /// never are.
        /// </summary>
        private readonly long _dataUsageThreshold;
        /// <summary>
        /// EnqueuePage waits while more than this many words are on disk.
        /// </summary>
        private readonly long _backingStoreUsageThreshold;

        #endregion


        #region Backing store

        /// <summary>
        /// Words currently held in spilled pages.
        /// </summary>
        private long _backingStoreSize;
        /// <summary>
        /// Next free byte offset in _backingStoreFile.
        /// </summary>
        private long _backingStoreFileIndex;
        /// <summary>
        /// File that new spilled pages go to. It is null until the first spill and again after
        /// DequeuePage reads a page from it.
        /// </summary>
        private BackingStoreFile _backingStoreFile;
        /// <summary>
        /// True only while EnqueuePage waits on _backingStoreRead, so DequeuePage sets that event
        /// only when someone is waiting.
        /// </summary>
        private bool _backingStoreBlocked;

        #endregion


        #region Threading/State related

        /// <summary>
        /// Read without a lock by Write's throttle loop; volatile so that a change made under _sync
        /// by IncreaseBufferSize or DecreaseBufferSize becomes visible to it.
        /// </summary>
        private volatile bool _writeBlocked;
        /// <summary>
        /// Guarded by _pendingSync. ProcessPending swaps in a fresh queue rather than holding the
        /// lock while it places the words.
        /// </summary>
        private Queue<WorkItem> _pendingWork;
        /// <summary>
        /// Number of threads currently waiting on _dataProduced; it changes only under _sync.
        /// </summary>
        private int _producedDataIndicator;

        /// <summary>
        /// A deferred write. The caller's array is kept by reference, and its words are copied, or
        /// the array is adopted as a page, only when ProcessPending runs, after Write has returned.
        /// </summary>
        private struct WorkItem
        {
            public readonly uint[] Buffer;
            public readonly int Size;
            public readonly int Offset;
            public WorkItem(uint[] buffer, int size, int offset)
            {
                Buffer = buffer;
                Size = size;
                Offset = offset;
            }
        }

        /// <summary>
        /// Stored as a long in _state so Interlocked can read and swap it. It only moves forward,
        /// from ReadWrite to DoneWriting or to Terminated.
        /// </summary>
        private enum State
        {
            ReadWrite = 0,
            DoneWriting,
            Terminated
        }

        #endregion


        #region Queues
        /// <summary>
        /// Full pages in stream order, oldest first, any of which may be spilled; the combining
        /// page stays outside this queue until it is full.
        /// </summary>
        private readonly IndexableQueue<Page> _pages;
        /// <summary>
        /// Stream position that PrivateWrite gives to the next word it places.
        /// </summary>
        private long _nextAbsoluteOffset;
        /// <summary>
        /// Number of words of _currentReadPage already consumed.
        /// </summary>
        private int _currentReadPagePosition;
        /// <summary>
        /// Page partly consumed by Read(int) or Read(int, ref uint[]). Size 0 means there is none,
        /// and the next word then comes from _pages or the combining page.
        /// </summary>
        private Page _currentReadPage;
        /// <summary>
        /// Combining page that collects small writes; readers take it directly when _pages is
        /// empty.
        /// </summary>
        private Page _currentWritePage;
        #endregion


        #region Data accounting

        /// <summary>
        /// Words placed in pages and not yet read, spilled ones included; this is the value the
        /// writer throttle compares with _dataUsageThreshold.
        /// </summary>
        private long _bufferSize;
        /// <summary>
        /// Words accepted by Write and not yet read. Write adds to it with Interlocked before
        /// queued words reach a page, so it can exceed _bufferSize.
        /// </summary>
        private long _dataAvailableSize;
        /// <summary>
        /// Running total compared with _maxDataAvailableSize; it is only counted while that limit
        /// is set.
        /// </summary>
        private long _totalProducedData;
        /// <summary>
        /// True while a ProcessPending run is queued or running, guarded by _pendingSync, so Write
        /// does not schedule a second run while one is pending.
        /// </summary>
        private bool _processingPending;

        #endregion


        #region Error state

        /// <summary>
        /// First recorded failure. TransferError reports it, and later calls wrap it in the
        /// TerminatedDataStreamException they throw.
        /// </summary>
        private Exception _transferError;

        #endregion


        #region State fields

        private long _state;

        #endregion


        #region Constructor

        /// <summary>
        /// A null setting is off: no MaxDataAvailableSize, no spilling and no write combining
        /// threshold (0), no flow control (Int64.MaxValue), not peek-only, 1024-word combining
        /// pages, and errors logged through Logger.
        /// </summary>
        public DataStream(string name, long? maxDataAvailableSize, bool? peekOnly, int? wcSize, string backingStorePath,
                          long? backingStoreThreshold, long? backingStoreUsageThreshold, long? dataUsageThreshold,
                          long? writeCombiningThreshold, Action<string> logMethod)
        {
            _name = name;
            _maxDataAvailableSize = maxDataAvailableSize ?? 0;
            _peekOnly = peekOnly ?? false;
            _writeCombiningSize = wcSize ?? 1024;
            _backingStorePath = backingStorePath;
            _backingStoreThreshold = backingStoreThreshold ?? 0;
            _backingStoreUsageThreshold = backingStoreUsageThreshold ?? Int64.MaxValue;
            _dataUsageThreshold = dataUsageThreshold ?? Int64.MaxValue;
            _writeCombiningThreshold = writeCombiningThreshold ?? 0;
            _log = logMethod ?? (message => Logger.Error(message));

            _sync = new object();
            _pendingSync = new object();
            _dataProduced = new AutoResetEvent(false);
            _backingStoreRead = new AutoResetEvent(false);
            _unblockWrite = new ManualResetEvent(false);
            _pages = new IndexableQueue<Page>();
            _pendingWork = new Queue<WorkItem>();
            // The combining buffer exists from the start so PrivateWrite can copy into it at once.
            // Whenever the page is handed to a reader or enqueued, a new buffer takes its place.
            _currentWritePage.Buffer = new uint[_writeCombiningSize];
        }

        #endregion


        #region Properties

        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Counts words written and not yet read, including queued writes that have not reached a
        /// page.
        /// </summary>
        public long DataAvailableSize
        {
            get { return Interlocked.Read(ref _dataAvailableSize); }
        }

        public Exception TransferError
        {
            get
            {
                // Taken under _sync because the Read and Peek methods set _transferError while
                // holding it.
                Monitor.Enter(_sync);
                try
                {
                    return _transferError;
                }
                finally
                {
                    Monitor.Exit(_sync);
                }
            }
        }

        public long BackingStoreThreshold
        {
            get { return _backingStoreThreshold; }
        }

        public long DataUsageThreshold
        {
            get { return _dataUsageThreshold; }
        }

        public long BackingStoreUsageThreshold
        {
            get { return _backingStoreUsageThreshold; }
        }

        /// <summary>
        /// The constructor stores a missing limit as 0, which is reported here as null.
        /// </summary>
        public long? MaxDataAvailableSize
        {
            get
            {
                if (_maxDataAvailableSize != 0) return _maxDataAvailableSize;
                return null;
            }
        }

        public bool IsPeekOnly
        {
            get { return _peekOnly; }
        }
        #endregion


        /// <summary>
        /// Set by Write and never cleared, so once it is on, every later write takes the queued
        /// path through ProcessPending.
        /// </summary>
        private volatile bool _largeChunkMode;
        /// <summary>
        /// In peek-only mode nothing is consumed, so the stream ends as soon as writing stops or it
        /// is terminated. Otherwise every accepted word must also have been read.
        /// </summary>
        public bool IsEndOfStream
        {
            get
            {
                var result = Interlocked.Read(ref _state);
                if (_peekOnly)
                {
                    return (result == (long)State.DoneWriting)
                            || (result == (long)State.Terminated);
                }
                else
                {
                    var dataAvailableSize = Interlocked.Read(ref _dataAvailableSize);
                    return ((result == (long)State.DoneWriting)
                                || (result == (long)State.Terminated))
                                && (dataAvailableSize == 0);
                }
            }
        }

        #region Read implementation
        /// <summary>
        /// Returns the next page, or the rest of a partly read one, at whatever length it has, or
        /// null once writing is done and everything is read. A full page is returned without
        /// copying, so the array can be the very one a writer passed to Write; partial pages are
        /// copied into an array of exact length.
        /// </summary>
        public uint[] Read()
        {
            Page page = new Page();
            Monitor.Enter(_sync);
            try
            {
                long dataAvailableSize;
                if (Interlocked.Read(ref _state) == (long)State.Terminated)
                {
                    if (_transferError == null)
                        throw new TerminatedDataStreamException();
                    throw new TerminatedDataStreamException(_transferError);
                }

                if (_peekOnly)
                {
                    throw new DataStreamException("Read() is not allowed in PeekOnly mode.");
                }
                
                // Tests _bufferSize rather than _dataAvailableSize because words still in the
                // pending queue cannot be handed out yet.
                while (_bufferSize == 0)
                {
                    var result = Interlocked.Read(ref _state);
                    if (result == (long)State.Terminated)
                    {
                        if (_transferError == null)
                            throw new TerminatedDataStreamException();
                        else
                            throw new TerminatedDataStreamException(_transferError);
                    }
                    dataAvailableSize = Interlocked.Read(ref _dataAvailableSize);
                    if (result == (long)State.DoneWriting && dataAvailableSize == 0)
                    {
                        return null;
                    }
                    // Registers as a waiter before releasing the lock, so a writer that places
                    // data in the gap sees the count and sets _dataProduced.
                    _producedDataIndicator++;
                    Monitor.Exit(_sync);

                    _dataProduced.WaitOne(); // wait for a page
                    /* Read() lock here */
                    Monitor.Enter(_sync);
                    _producedDataIndicator--;

                    // _dataProduced is auto-reset and wakes a single thread, so a woken waiter
                    // signals again while others still wait. Each waiter then retests its own
                    // condition.
                    if (_producedDataIndicator > 0)
                    {
                        _dataProduced.Set();
                    }
                }
                // Any page left unfinished by the sized reads is served first, which keeps stream
                // order.
                if (_currentReadPage.Size == 0)  // need to dequeue?
                {
                    if (_pages.Count > 0)
                    {
                        page = DequeuePage();
                    }
                    else if (_currentWritePage.Size > 0)
                    {
                        // The partly filled combining page is taken as it stands and replaced by
                        // an empty buffer, so later writes cannot change the words being returned.
                        page = _currentWritePage;
                        _currentWritePage.Size = 0;
                        _currentWritePage.Buffer = new uint[_writeCombiningSize];
                    }
                    else
                    {
                        page.Size = 0; page.Buffer = null; // terminate loop later
                    }
                    // Reaching this point with no page means _bufferSize reported data that no
                    // page holds. It is raised as an error, and the catch below terminates the
                    // stream.
                    if (page.Size == 0)
                    {
                        throw new DataStreamException("Read() unexpectedly ran out of data.");
                    }

                    // Example: a page of 1024 words in a 1024-word buffer is returned directly,
                    // while a combining page holding 300 of its 1024 words is copied into a new
                    // 300-word array.
                    if (page.Size == page.Buffer.Length)
                    {
                        DecreaseBufferSize(page.Size);
                        Interlocked.Add(ref _dataAvailableSize, -page.Size);
                        return page.Buffer;
                    }
                    uint[] result = new uint[page.Size];
                    int length = result.Length;
                    Buffer.BlockCopy(page.Buffer, 0, result, 0, length * UintSize);

                    DecreaseBufferSize(length);
                    Interlocked.Add(ref _dataAvailableSize, -length);

                    return result;
                }
                else
                {
                    // Returns only the unread tail. Example: a read page with Size 1024 at
                    // position 300 yields 724 words and is then cleared.
                    uint[] result = new uint[_currentReadPage.Size - _currentReadPagePosition];
                    int length = result.Length;
                    Buffer.BlockCopy(
                        _currentReadPage.Buffer,
                        _currentReadPagePosition * UintSize,
                        result,
                        0,
                        length * UintSize);

                    DecreaseBufferSize(result.Length);
                    Interlocked.Add(ref _dataAvailableSize, -result.Length);

                    _currentReadPagePosition = 0;
                    _currentReadPage.Buffer = null;
                    _currentReadPage.Size = 0;
                    return result;
                }
            }
            catch (TerminatedDataStreamException e)
            {
                // A termination has already been recorded, so the stream is not terminated again,
                // and only the first error is kept.
                _log(string.Format(@"Error caught in Read() Method
{0}", e));
                if (_transferError == null)
                    _transferError = e;
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is stored and ends the stream for every reader and writer
                // before it propagates to the caller.
                _log(string.Format(@"Error caught in Read() Method
{0}", e));
                _transferError = e;
                Terminate();
                throw;
            }
            finally
            {
                Monitor.Exit(_sync);
            }
        }

        /// <summary>
        /// Waits until maxSize words have been accepted, or until writing is done and every
        /// accepted word has landed. It then returns up to maxSize words, capped at MaxBufferSize,
        /// gathered across pages, or null when writing is done and nothing is left. A page that is
        /// only partly used stays in _currentReadPage for the next call.
        /// </summary>
        public uint[] Read(int maxSize)
        {
            uint[] result = null;
            Monitor.Enter(_sync);
            try
            {
                var state = Interlocked.Read(ref _state);
                if (state == (long)State.Terminated)
                {
                    if (_transferError == null)
                        throw new TerminatedDataStreamException();
                    throw new TerminatedDataStreamException(_transferError);
                }

                if (_peekOnly)
                {
                    throw new DataStreamException("Read(int maxSize) is not allowed in PeekOnly mode.");
                }
                
                var dataAvailableSize = Interlocked.Read(ref _dataAvailableSize);
                // Waits on _dataAvailableSize, so a request can be met by words that are still
                // queued; the copy loop below then waits for them to land in pages.
                while (dataAvailableSize < maxSize)
                {
                    state = Interlocked.Read(ref _state);
                    if (state == (long)State.Terminated)
                    {
                        if (_transferError == null)
                            throw new TerminatedDataStreamException();
                        else
                            throw new TerminatedDataStreamException(_transferError);
                    }
                    if (state == (long)State.DoneWriting)
                    {
                        if (dataAvailableSize == 0)
                        {
                            return null;
                        }
                        // Writing is done and every accepted word is in a page, so no more words
                        // can come, and the request is served short.
                        if (_dataAvailableSize == _bufferSize)
                        {
                            break;
                        }
                    }
                    _producedDataIndicator++;
                    Monitor.Exit(_sync);

                    _dataProduced.WaitOne(); // wait for a page
                    /* Read() lock here */
                    Monitor.Enter(_sync);
                    _producedDataIndicator--;

                    if (_producedDataIndicator > 0)
                    {
                        _dataProduced.Set();
                    }

                    dataAvailableSize = Interlocked.Read(ref _dataAvailableSize);
                }
                
                // Rechecked after the wait, since the stream may have reached DoneWriting with
                // nothing left to return.
                if (state == (long)State.DoneWriting)
                {
                    if (_dataAvailableSize == 0)
                    {
                        return null;
                    }
                }

                // Example: maxSize 1000 with 600 words available after DoneWriting allocates and
                // fills a 600-word array.
                int size = maxSize > MaxBufferSize ? MaxBufferSize : maxSize;
                size = size > dataAvailableSize ? (int)dataAvailableSize : size;

                int buffPos = 0;
                result = new uint[size];
                
                while (size > 0)
                {
                    if (_currentReadPage.Size == 0)  // need to dequeue?
                    {
                        // Words counted in _dataAvailableSize may still sit in the pending queue.
                        // ProcessPending needs _sync to place them, so the lock is released around
                        // each 1 ms sleep.
                        while (_bufferSize == 0 && _backingStoreSize == 0)
                        {
                            if (Interlocked.Read(ref _state) == (long)State.Terminated)
                            {
                                if (_transferError == null)
                                    throw new TerminatedDataStreamException();
                                throw new TerminatedDataStreamException(_transferError);
                            }
                            // avoid deadlocking with PageStore
                            Monitor.Exit(_sync);
                            Thread.Sleep(1);
                            Monitor.Enter(_sync);
                        }

                        Page page;
                        if (_pages.Count > 0)
                        {
                            page = DequeuePage();
                        }
                        else if (_currentWritePage.Size > 0)
                        {
                            page = _currentWritePage;
                            _currentWritePage.Buffer = new uint[_writeCombiningSize];
                            _currentWritePage.Size = 0;
                        }
                        else
                        {
                            page.Buffer = null; page.Size = 0; page.PagedData = null; page.AbsoluteOffset = 0; // terminate loop later
                        }
                        if (page.Size == 0)
                        {
                            throw new DataStreamException("Read() unexpectedly ran out of data.");
                        }
                        int pageSize = page.Size;
                        // The whole page fits, so it is copied and dropped.
                        if (pageSize <= size)
                        {
                            Buffer.BlockCopy(page.Buffer, 0, result, buffPos * UintSize, pageSize * UintSize);
                            DecreaseBufferSize(pageSize);
                            Interlocked.Add(ref _dataAvailableSize, -pageSize);
                            buffPos += pageSize;
                            size -= pageSize;
                        }
                        else
                        {
                            // Example: a 1024-word page with 300 words still wanted copies 300 and
                            // keeps the page as _currentReadPage at position 300.
                            Buffer.BlockCopy(page.Buffer, 0, result, buffPos * UintSize, size * UintSize);
                            _currentReadPage = page;
                            _currentReadPagePosition = size;
                            DecreaseBufferSize(size);
                            Interlocked.Add(ref _dataAvailableSize, -size);
                            buffPos += size;
                            size -= size; // advanced by the above copy operation
                        }
                    }
                    else
                    {
                        // Continues inside the kept page, taking the smaller of what is still
                        // wanted and what the page has left; the page is cleared once fully
                        // consumed.
                        int length = size;
                        if (length > _currentReadPage.Size - _currentReadPagePosition)
                        {
                            length = _currentReadPage.Size - _currentReadPagePosition;
                        }
                        Buffer.BlockCopy(_currentReadPage.Buffer, _currentReadPagePosition * UintSize, result, buffPos * UintSize, length * UintSize);
                        DecreaseBufferSize(length);
                        Interlocked.Add(ref _dataAvailableSize, -length);
                        if (_currentReadPagePosition + length == _currentReadPage.Size)
                        {
                            _currentReadPagePosition = 0;
                            _currentReadPage.Buffer = null;
                            _currentReadPage.Size = 0;
                        }
                        else
                        {
                            _currentReadPagePosition += length;
                        }
                        buffPos += length;
                        size -= length;
                    }
                }
            }
            catch (TerminatedDataStreamException e)
            {
                _log(string.Format(@"Error caught in Read() Method
{0}", e));
                if (_transferError == null)
                    _transferError = e;
                throw;
            }
            catch (Exception e)
            {
                _log(string.Format(@"Error caught in Read() Method
{0}", e));
                _transferError = e;
                Terminate();
                throw;
            }
            finally
            {
                Monitor.Exit(_sync);
            }
            return result;
        }

        /// <summary>
        /// Waits and gathers as Read(int) does, but copies into the caller's buffer from index 0
        /// and returns the number of words copied, with 0 in place of Read(int)'s null at end of
        /// stream. A maxNumElements larger than buffer.Length is rejected before any lock is taken.
        /// </summary>
        public int Read(int maxNumElements, ref uint[] buffer)
        {
            if (buffer == null) throw new ArgumentNullException("buffer", "The parameter must not be null.");
            if (maxNumElements > buffer.Length) throw new ArgumentOutOfRangeException(string.Format("The 'maxNumElements' parameter ({0}) must be less than or equal to the number of elements in the buffer ({1}) specified by the 'buffer' parameter.", maxNumElements, buffer.Length));
            Monitor.Enter(_sync);
            // Running count of words copied, which is also the value returned on every normal
            // exit.
            int length = 0;
            try
            {
                var state = Interlocked.Read(ref _state);
                if (state == (long)State.Terminated)
                {
                    if (_transferError == null)
                        throw new TerminatedDataStreamException();
                    throw new TerminatedDataStreamException(_transferError);
                }

                if (_peekOnly)
                {
                    throw new DataStreamException("Read(int, ref uint[]) is not allowed in PeekOnly mode.");
                }
                
                var dataAvailableSize = Interlocked.Read(ref _dataAvailableSize);
                while (dataAvailableSize < maxNumElements)
                {
                    state = Interlocked.Read(ref _state);
                    if (state == (long)State.Terminated)
                    {
                        if (_transferError == null)
                            throw new TerminatedDataStreamException();
                        throw new TerminatedDataStreamException(_transferError);
                    }
                    if (state == (long)State.DoneWriting)
                    {
                        if (dataAvailableSize == 0) 
                        {
                            return length;
                        }
                        if (_dataAvailableSize == _bufferSize)
                        {
                            break;
                        }
                    }
                    _producedDataIndicator++;
                    Monitor.Exit(_sync);

                    _dataProduced.WaitOne(); // wait for a page
                    /* Read() lock here */
                    Monitor.Enter(_sync);
                    _producedDataIndicator--;

                    if (_producedDataIndicator > 0)
                    {
                        _dataProduced.Set();
                    }
                    dataAvailableSize = Interlocked.Read(ref _dataAvailableSize);
                }

                if (state == (long)State.DoneWriting)
                {
                    if (_dataAvailableSize == 0)
                    {
                        return length;
                    }
                }

                // Example: maxNumElements 500 with 200 words available after DoneWriting fills
                // buffer[0..199] and returns 200.
                int size = maxNumElements > MaxBufferSize ? MaxBufferSize : maxNumElements;
                size = size > dataAvailableSize ? (int)dataAvailableSize : size;

                int buffPos = 0;

                while (size > 0)
                {
                    if (_currentReadPage.Size == 0)  // need to dequeue?
                    {
                        // As in Read(int), the sleep lets ProcessPending take _sync and place
                        // queued words.
                        while (_bufferSize == 0 && _backingStoreSize == 0)
                        {
                            if (Interlocked.Read(ref _state) == (long)State.Terminated)
                            {
                                if (_transferError == null)
                                    throw new TerminatedDataStreamException();
                                throw new TerminatedDataStreamException(_transferError);
                            }
                            // avoid deadlocking with PageStore
                            Monitor.Exit(_sync);
                            Thread.Sleep(1);
                            Monitor.Enter(_sync);
                        }
                        Page page;
                        if (_pages.Count > 0)
                        {
                            page = DequeuePage();
                        }
                        else if (_currentWritePage.Size > 0)
                        {
                            page = _currentWritePage;
                            _currentWritePage.Buffer = new uint[_writeCombiningSize];
                            _currentWritePage.Size = 0;
                        }
                        else
                        {
                            page.Buffer = null; page.Size = 0; page.PagedData = null; page.AbsoluteOffset = 0; // terminate loop later
                        }
                        if (page.Size == 0)
                        {
                            throw new DataStreamException("Read() unexpectedly ran out of data.");
                        }
                        int pageSize = page.Size;
                        if (pageSize <= size)
                        {
                            Buffer.BlockCopy(page.Buffer, 0, buffer, buffPos * UintSize, pageSize * UintSize);
                            length += pageSize;
                            DecreaseBufferSize(pageSize);
                            Interlocked.Add(ref _dataAvailableSize, -pageSize);
                            buffPos += pageSize;
                            size -= pageSize;
                        }
                        else
                        {
                            Buffer.BlockCopy(page.Buffer, 0, buffer, buffPos * UintSize, size * UintSize);
                            length += size;
                            _currentReadPage = page;
                            _currentReadPagePosition = size;
                            DecreaseBufferSize(size);
                            Interlocked.Add(ref _dataAvailableSize, -size);
                            buffPos += size;
                            size -= size; // advanced by the above copy operation
                        }
                    }
                    else
                    {
                        int pageSize = size;
                        if (pageSize > _currentReadPage.Size - _currentReadPagePosition)
                        {
                            pageSize = _currentReadPage.Size - _currentReadPagePosition;
                        }
                        Buffer.BlockCopy(
                            _currentReadPage.Buffer,
                            _currentReadPagePosition * UintSize,
                            buffer,
                            buffPos * UintSize,
                            pageSize * UintSize);

                        length += pageSize;
                        DecreaseBufferSize(pageSize);
                        Interlocked.Add(ref _dataAvailableSize, -pageSize);
                        if (_currentReadPagePosition + pageSize == _currentReadPage.Size)
                        {
                            _currentReadPagePosition = 0;
                            _currentReadPage.Buffer = null;
                            _currentReadPage.Size = 0;
                        }
                        else
                        {
                            _currentReadPagePosition += pageSize;
                        }
                        buffPos += pageSize;
                        size -= pageSize;
                    }
                }
            }
            catch (TerminatedDataStreamException e)
            {
                _log(string.Format(@"Error caught in Read() Method
{0}", e));
                if (_transferError == null)
                    _transferError = e;
                throw;
            }
            catch (Exception e)
            {
                _log(string.Format(@"Error caught in Read() Method
{0}", e));
                _transferError = e;
                Terminate();
                throw;
            }
            finally
            {
                Monitor.Exit(_sync);
            }
            return length;
        }

        #endregion

        #region Write

        #region Raw Writing API
        /// <summary>
        /// A null array is ignored rather than rejected.
        /// </summary>
        public void Write(uint[] buffer)
        {
            if (buffer == null) { return; }
            Write(buffer, buffer.Length, 0);
        }

        public void Write(uint[] buffer, int size)
        {
            Write(buffer, size, 0);
        }

        public void Write(uint[] buffer, int size, int offset)
        {
            // Empty writes return before any state check, so they succeed even after DoneWriting
            // or Terminate.
            if (size == 0) { return; }
            try
            {
                var state = Interlocked.Read(ref _state);
                if (state == (long)State.Terminated)
                {
                    if (_transferError == null)
                        throw new TerminatedDataStreamException();
                    else
                        throw new TerminatedDataStreamException(_transferError);
                }
                if (state == (long)State.DoneWriting)
                {
                    throw new DataStreamException("Write occurred after 'Done Writing' indication.");
                }
                // Writers block while buffered data exceeds _dataUsageThreshold;
                // DecreaseBufferSize releases them all, and Terminate ends their wait with an
                // exception. Int64.MaxValue disables this throttling.
                if (_dataUsageThreshold != Int64.MaxValue)
                {
                    // Loops rather than waiting once, because after the gate opens another write
                    // may push _bufferSize over the limit again and close it.
                    while (_writeBlocked)
                    {
                        _unblockWrite.WaitOne();
                        if (Interlocked.Read(ref _state) == (long)State.Terminated)
                        {
                            if (_transferError == null)
                                throw new TerminatedDataStreamException();
                            throw new TerminatedDataStreamException(_transferError);
                        }
                    }
                }

                // Counted before the words are placed, so readers waiting on _dataAvailableSize
                // can see queued data. On the direct path this returned total is the backlog that
                // PrivateWrite compares with _writeCombiningThreshold.
                long dataAvailableSize = Interlocked.Add(ref _dataAvailableSize, size);

                #region Large chunk path detection

                bool queueSomewhere = false;

                // Writes of 128 words or fewer never switch modes. A larger write switches the
                // stream to the queued path when it covers only part of its array or is shorter
                // than a combining page. Example: with 1024-word pages, a whole 500-word array
                // switches it, while a whole 2048-word array at offset 0 does not.
                if (_largeChunkMode)
                {
                    queueSomewhere = true; // <== skip the below segment
                }
                else if (size > 128)
                // must test for small buffers first, so can skip buffer.Length test for less than 128 including overflow...
                {
                    // more cases inlined, but keep the above summary:
                    if ((buffer.Length != size || offset != 0)
                        || _writeCombiningSize > size)
                    {
                        _largeChunkMode = queueSomewhere = true;
                    }
                }

                #endregion

                long maxDataAvailableSize = _maxDataAvailableSize;

                // Queued path: only _pendingSync is held, so the writer does not wait for readers
                // or for spilling that hold _sync.
                if (queueSomewhere)
                {
                    Monitor.Enter(_pendingSync);
                    try
                    {
                        if (maxDataAvailableSize > 0)
                        {
                            _totalProducedData += size;
                            if (_totalProducedData > maxDataAvailableSize)
                            {
                                throw new DataStreamException(
                                    String.Format("Amount of produced data exceeds the originally specified 'MaxDataAvailableSize' ({0}).",
                                        maxDataAvailableSize));
                            }
                        }
                        // Schedules a ProcessPending run only when none is pending; later writes
                        // simply join the queue that run drains.
                        if (!_processingPending)
                        {
                            _processingPending = true;
                            NamedThreadPool.QueueWorkItem(ProcessPending);
                        }
                        _pendingWork.Enqueue(new WorkItem(buffer, size, offset));
                    }
                    finally
                    {
                        Monitor.Exit(_pendingSync);
                    }
                }
                else
                {

                    // Direct path: the words are in pages before Write returns.
                    Monitor.Enter(_sync);
                    try
                    {

                        if (maxDataAvailableSize > 0)
                        {
                            _totalProducedData += size;
                            if (_totalProducedData > maxDataAvailableSize)
                            {
                                throw new DataStreamException(
                                    String.Format("Amount of produced data exceeds the originally specified 'MaxDataAvailableSize' ({0}).",
                                        maxDataAvailableSize));
                            }
                        }


                        PrivateWrite(buffer, size, offset, dataAvailableSize);

                        // Wakes one waiting reader or peeker, which passes the signal on to the
                        // rest.
                        if (_producedDataIndicator > 0)
                        {
                            _dataProduced.Set();
                        }
                    }
                    finally
                    {
                        Monitor.Exit(_sync);
                    }
                }

            }
            catch (TerminatedDataStreamException e)
            {
                // As in Read, an earlier termination is not repeated, while other failures
                // terminate the stream.
                _log(string.Format(@"Error caught in Write() Method
{0}", e));
                if (_transferError == null)
                    _transferError = e;
                throw;
            }
            catch (Exception e)
            {
                _log(string.Format(@"Error caught in Write() Method
{0}", e));
                _transferError = e;
                Terminate();
                throw;
            }
        }

        /// <summary>
        /// Runs on the named pool and drains _pendingWork in FIFO order. Each pass swaps the queue
        /// out under _pendingSync and then places its items under _sync, so the two locks are never
        /// held together and writers keep queuing in the meantime.
        /// </summary>
        private void ProcessPending()
        {
            try
            {
                while (true)
                {
                    Queue<WorkItem> pendingWork = null;
                    Monitor.Enter(_pendingSync);
                    try
                    {
                        if (_pendingWork.Count == 0) break;
                        pendingWork = _pendingWork;
                        _pendingWork = new Queue<WorkItem>(pendingWork.Count);
                    }
                    finally
                    {
                        Monitor.Exit(_pendingSync);
                    }

                    Monitor.Enter(_sync);
                    try
                    {
                        while (pendingWork.Count > 0)
                        {
                            var workItem = pendingWork.Dequeue();
                            // Read for each item, so the backlog compared with
                            // _writeCombiningThreshold includes every write accepted so far,
                            // queued ones too.
                            long dataAvailableSize = Interlocked.Read(ref _dataAvailableSize);

                            PrivateWrite(workItem.Buffer, workItem.Size, workItem.Offset, dataAvailableSize);

                            if (_producedDataIndicator > 0)
                            {
                                _dataProduced.Set();
                            }
                        }
                    }
                    finally
                    {
                        Monitor.Exit(_sync);
                    }
                }

                // Between the empty check above and this lock, a writer may have queued an item
                // without scheduling a run, because _processingPending was still true. Such an
                // item gets a new run here instead of being left in the queue.
                Monitor.Enter(_pendingSync);
                if (_pendingWork.Count == 0)
                {
                    _processingPending = false;
                }
                else
                {
                    NamedThreadPool.QueueWorkItem(ProcessPending);
                }
                Monitor.Exit(_pendingSync);
            }
            catch (Exception e)
            {
                // The error is recorded and the stream terminated so waiting readers stop, and the
                // exception is then rethrown on the pool thread.
                _log(string.Format(@"Error caught in ProcessPending() Method
{0}", e));
                _transferError = e;
                Terminate();
                throw;
            }
        }

        /// <summary>
        /// Caller holds _sync. A write gets its own page when the combining page is empty and
        /// either the backlog is at or below _writeCombiningThreshold or the write fills at least
        /// a page. Otherwise it is appended to the combining page, so it stays behind older words.
        /// </summary>
        private void PrivateWrite(uint[] buffer, int size, int offset, long dataAvailableSize)
        {
            int writeCombiningSize = _writeCombiningSize;
            int currWritePageSize = _currentWritePage.Size;

            if (((dataAvailableSize <= _writeCombiningThreshold)
                || (size >= writeCombiningSize)) && currWritePageSize == 0)
            {
                Page page;

                page.PagedData = null;
                page.AbsoluteOffset = _nextAbsoluteOffset;
                _nextAbsoluteOffset += size;

                // A write covering its whole array adopts that array as the page without copying;
                // any other slice is copied into a new array.
                if (buffer.Length == size && offset == 0)
                {
                    page.Buffer = buffer;
                    page.Size = size;
                }
                else
                {
                    uint[] pageBuffer = new uint[size];
                    Buffer.BlockCopy(buffer, offset * UintSize, pageBuffer, 0, size * UintSize);
                    page.Buffer = pageBuffer;
                    page.Size = size;
                }

                EnqueuePage(page);
                IncreaseBufferSize(size);
                return;
            }
            // Example: a 1024-word combining page holding 1000 words and a 100-word write give
            // partial 24. The page fills and is enqueued, and the remaining 76 words at offset +
            // 24 go through PrivateWrite again with an empty combining page.
            int partial = size;
            if (size > writeCombiningSize - currWritePageSize)
            {
                partial = writeCombiningSize - currWritePageSize;
            }
            // The combining page takes its stream position from its first word.
            if (_currentWritePage.Size == 0)
            {
                _currentWritePage.AbsoluteOffset = _nextAbsoluteOffset;
            }
            Buffer.BlockCopy(buffer, offset * UintSize, _currentWritePage.Buffer, currWritePageSize * UintSize, partial * UintSize);
            _currentWritePage.Size += partial;
            IncreaseBufferSize(partial);
            _nextAbsoluteOffset += partial;

            if (partial != size)
            {
                // The full combining page joins the queue, and a fresh buffer replaces it before
                // the rest of the write is placed, which keeps stream order.
                if (_currentWritePage.Size != 0)
                {
                    EnqueuePage(_currentWritePage);
                    _currentWritePage.Buffer = new uint[writeCombiningSize];
                    _currentWritePage.Size = 0;
                }
                PrivateWrite(buffer, size - partial, offset + partial, dataAvailableSize);
            }
        }

        /// <summary>
        /// Caller holds _sync. With spilling on, this may wait for room on disk and may write the
        /// page to the current backing-store file, so that only its PagedData stays in the queue.
        /// </summary>
        private void EnqueuePage(Page page)
        {
            if (_backingStoreThreshold != 0)
            {
                long dataAvailableSize = Interlocked.Read(ref _dataAvailableSize);
                // Too much data is on disk already, so block until DequeuePage reads some back and
                // signals _backingStoreRead, or Terminate ends the wait.
                while (_backingStoreSize > _backingStoreUsageThreshold)
                {
                    // Releasing _sync while waiting lets readers dequeue and read pages back, and
                    // that is what signals _backingStoreRead.
                    _backingStoreBlocked = true;
                    Monitor.Exit(_sync);
                    _backingStoreRead.WaitOne(); // wait for room in backing storage
                    Monitor.Enter(_sync);
                    _backingStoreBlocked = false;
                    if (Interlocked.Read(ref _state) == (long)State.Terminated)
                    {
                        if (_transferError == null)
                            throw new TerminatedDataStreamException();
                        throw new TerminatedDataStreamException(_transferError);
                    }
                }
                // Words not on disk are the accepted total minus the spilled words. Example: with
                // threshold 10000, 50000 accepted words and 30000 on disk leave 20000, so this
                // page spills.
                if (dataAvailableSize - _backingStoreSize > _backingStoreThreshold)
                {
                    // Rolls over to a new file once the current file's byte offset has passed
                    // MaxBackingStoreFileSize.
                    if (_backingStoreFileIndex > MaxBackingStoreFileSize)
                    {
                        _backingStoreFile = new BackingStoreFile(_backingStorePath);
                        _backingStoreFileIndex = 0;
                    }
                    page.PagedData = new PagedData();
                    // There is no current file before the first spill or after DequeuePage has
                    // dropped it.
                    if (_backingStoreFile == null)
                    {
                        _backingStoreFileIndex = 0;
                        _backingStoreFile = new BackingStoreFile(_backingStorePath);
                    }

                    // Page size in bytes, written in LargeObjectLimit pieces with a shorter last
                    // piece. Example: a 1024-word page is 4096 bytes, written in one piece; a
                    // 20000-word page is 80000 bytes, written as 65536 and then 14464.
                    int itemSize = page.Buffer.Length * UintSize;
                    int remaining = itemSize;
                    int startIndex = 0;
                    byte[] bytes = remaining >= LargeObjectLimit ? new byte[LargeObjectLimit] : new byte[remaining];
                    while (remaining > 0)
                    {
                        byte[] temp = new byte[bytes.Length];
                        Buffer.BlockCopy(page.Buffer, startIndex, temp, 0, temp.Length);
                        _backingStoreFile.Write(temp);

                        startIndex += bytes.Length;
                        remaining -= bytes.Length;
                        if (remaining > 0 && remaining < LargeObjectLimit)
                        {
                            bytes = new byte[remaining];
                        }
                    }

                    page.PagedData.BackingStoreFile = _backingStoreFile;
                    page.PagedData.StartIndex = _backingStoreFileIndex;
                    // The queue stops holding the array. _backingStoreSize counts words, while
                    // _backingStoreFileIndex counts bytes.
                    page.Buffer = null;
                    _backingStoreSize += page.Size;
                    _backingStoreFileIndex += itemSize;
                }
            }

            _pages.Enqueue(page);
        }

        /// <summary>
        /// Caller holds _sync. Takes the oldest page and, if it was spilled, reads it back into a
        /// new array and wakes an EnqueuePage that is blocked on disk usage.
        /// </summary>
        private Page DequeuePage()
        {
            // assumes Monitor.Enter(_sync) was invoked somewhere outside of this private method
            Page page = _pages.Dequeue();

            if (page.PagedData != null)
            {
                // If the page came from the file still being written to, that file is dropped, so
                // the next spill opens a new one at offset 0.
                if (_backingStoreFile != null && _backingStoreFile.FilePath == page.PagedData.BackingStoreFile.FilePath)
                {
                    _backingStoreFile = null;
                    _backingStoreFileIndex = 0;
                }

                ReadPageBack(ref page);
                _backingStoreSize -= page.Size;
                page.PagedData = null;

                if (_backingStoreBlocked)
                {
                    _backingStoreRead.Set();
                }
            }
            return page;
        }

        /// <summary>
        /// Fills a spilled page's Buffer from its file. It changes neither the queue nor the file,
        /// so Peek can use it on its own copy of a queued page.
        /// </summary>
        private static void ReadPageBack(ref Page page)
        {
            // Reads pieces of at most LargeObjectLimit bytes, each at StartIndex plus the bytes
            // already read, until the page's full byte count has arrived.
            int itemSize = page.Size * UintSize;
            int startIndex = 0;
            PagedData pagedData = page.PagedData;

            page.Buffer = new uint[page.Size];

            while (itemSize > 0)
            {
                byte[] temp = pagedData.BackingStoreFile.Read(pagedData.StartIndex + startIndex, itemSize > LargeObjectLimit ? LargeObjectLimit : itemSize);
                Buffer.BlockCopy(temp, 0, page.Buffer, startIndex, temp.Length);
                startIndex += temp.Length;
                itemSize -= temp.Length;
            }
        }
        #endregion

        #region Public API
        /// <summary>
        /// Moves ReadWrite to DoneWriting. A repeated call leaves DoneWriting in place without
        /// error, while a terminated stream throws. The signal wakes waiting readers so they can
        /// return what is left, or null.
        /// </summary>
        public void DoneWriting()
        {
            if (Interlocked.CompareExchange(ref _state, (long)State.DoneWriting, (long)State.ReadWrite) == (long)State.Terminated)
            {
                if (_transferError == null)
                    throw new TerminatedDataStreamException();
                throw new TerminatedDataStreamException(_transferError);
            }
            _dataProduced.Set();
        }
        /// <summary>
        /// Unconditional. One signal is enough for readers, because each woken waiter passes it on
        /// while _producedDataIndicator is above zero. Writers held by either threshold wake too.
        /// </summary>
        public void Terminate()
        {
            Interlocked.Exchange(ref _state, (long)State.Terminated);
            _dataProduced.Set();
            _unblockWrite.Set();
            _backingStoreRead.Set();
        }
        #endregion
        #endregion

        #region Peek
        /// <summary>
        /// Looks at all available data (capped at MaxBufferSize) without consuming it, waiting as
        /// Peek(long, int) does. With nothing available yet it waits for the first word.
        /// </summary>
        public uint[] Peek()
        {
            var dataAvailableSize = Interlocked.Read(ref _dataAvailableSize);
            if (dataAvailableSize > MaxBufferSize)
            {
                dataAvailableSize = MaxBufferSize;
            }
            // After DoneWriting with nothing left, the request for 1 word passes both waits and
            // Peek(long, int) returns an empty array.
            if (dataAvailableSize < 1)
            {
                dataAvailableSize = 1;
            }
            return Peek(0, (int)dataAvailableSize);
        }

        /// <summary>
        /// Peeks from the first unread word.
        /// </summary>
        public uint[] Peek(int size)
        {
            return Peek(0, size);
        }

        /// <summary>
        /// Copies size words starting offset words past the first unread word, without consuming
        /// them; spilled pages are read into a temporary copy and stay on disk. It waits until that
        /// range is in pages or writing is done, and near the end it may return fewer words or
        /// none. It is allowed in every mode.
        /// </summary>
        public uint[] Peek(long offset, int size)
        {
            Monitor.Enter(_sync);
            try
            {
                var state = Interlocked.Read(ref _state);
                if (state == (long)State.Terminated)
                {
                    if (_transferError == null)
                        throw new TerminatedDataStreamException();
                    throw new TerminatedDataStreamException(_transferError);
                }
                if (offset < 0)
                {
                    throw new DataStreamException("Peek offset must be a non-negative number.");
                }
                if (size < 1)
                {
                    throw new DataStreamException("Peek size must be a positive number.");
                }

                long target = size;
                if (target > MaxBufferSize)
                {
                    target = MaxBufferSize;
                }
                // Waits on _bufferSize because only placed words can be copied; DoneWriting ends
                // this wait even if the range is never filled.
                while (target + offset > _bufferSize && state != (long)State.DoneWriting)
                {
                    _producedDataIndicator++;
                    Monitor.Exit(_sync);

                    _dataProduced.WaitOne(); // wait for a page
                    /* Read() lock here */
                    Monitor.Enter(_sync);
                    _producedDataIndicator--;

                    if (_producedDataIndicator > 0)
                    {
                        _dataProduced.Set();
                    }
                    state = Interlocked.Read(ref _state);
                    if (state == (long)State.Terminated)
                    {
                        if (_transferError == null)
                            throw new TerminatedDataStreamException();
                        throw new TerminatedDataStreamException(_transferError);
                    }
                }
                // After DoneWriting, queued writes may still be landing, so this waits until every
                // accepted word is in a page and the final size below is exact.
                while (state == (long)State.DoneWriting && _bufferSize != _dataAvailableSize)
                {
                    _producedDataIndicator++;
                    Monitor.Exit(_sync);

                    _dataProduced.WaitOne(); // wait for a page
                    /* Read() lock here */
                    Monitor.Enter(_sync);
                    _producedDataIndicator--;

                    if (_producedDataIndicator > 0)
                    {
                        _dataProduced.Set();
                    }
                    state = Interlocked.Read(ref _state);
                    if (state == (long)State.Terminated)
                    {
                        if (_transferError == null)
                            throw new TerminatedDataStreamException();
                        throw new TerminatedDataStreamException(_transferError);
                    }
                }

                // Example: offset 100, size 500 and 450 words in pages after DoneWriting give
                // target 350, while offset 500 leaves nothing and an empty array is returned.
                if (target > _bufferSize - offset)
                    target = _bufferSize - offset;

                if (target < 1) { return new uint[0]; }

                // Worked out after the waits, since reads and writes move the pages meanwhile.
                // Convert the offset into an absolute stream position using the earliest unread
                // page. Example: with the current read page at absolute offset 5000, read position
                // 10 and offset 3, firstStartIndex is 5013.
                long firstStartIndex = _currentReadPagePosition + offset;
                if (_currentReadPage.Size != 0)
                {
                    firstStartIndex += _currentReadPage.AbsoluteOffset;
                }
                else if (_pages.Count > 0)
                {
                    firstStartIndex += _pages[0].AbsoluteOffset;
                }
                else
                {
                    firstStartIndex += _currentWritePage.AbsoluteOffset;
                }

                uint[] result = new uint[target];
                int pageIndex = 0;
                int pageOffset = 0;

                Page page = new Page();
                // A drained read page has Size 0, so it never matches this range test.
                if ((_currentReadPage.AbsoluteOffset <= firstStartIndex) &&
                    ((_currentReadPage.AbsoluteOffset + _currentReadPage.Size) > firstStartIndex))
                {
                    pageIndex = -1;
                    page = _currentReadPage;
                }
                else if ((_currentWritePage.AbsoluteOffset <= firstStartIndex) &&
                         ((_currentWritePage.AbsoluteOffset + _currentWritePage.Size) > firstStartIndex))
                {
                    // pageIndex is set past the queue, so the copy loop keeps taking the combining
                    // page.
                    pageIndex = _pages.Count;
                    page = _currentWritePage;
                }
                else
                {
                    // Search the queued pages for the one holding firstStartIndex.
                    int low = 0;
                    // Each probe narrows low..high over pages sorted by ascending AbsoluteOffset.
                    // When _writeCombiningSize is positive, mid comes from a ratio of offsets and
                    // is clamped into low..high; otherwise it is the midpoint.
                    int high = _pages.Count - 1;
                    int mid = 0;
                    while (true)
                    {
                        if (high <= low)
                        {
                            mid = low;
                        }
                        else if (_writeCombiningSize > 0)
                        {
                            long numerator = _pages[high].AbsoluteOffset +
                                             _pages[high].Size - _pages[low].AbsoluteOffset;
                            long denominator = firstStartIndex - _pages[low].AbsoluteOffset;
                            double split = (double)numerator / denominator;
                            mid = (int)(low + (high - low) * split);
                            if (mid < low) mid = low;
                            else if (mid > high) mid = high;
                        }
                        else
                        {
                            mid = (high + low) / 2;
                        }

                        page = _pages[mid];
                        if (page.AbsoluteOffset <= firstStartIndex)
                        {
                            if ((page.AbsoluteOffset + page.Size) > firstStartIndex)
                            {
                                pageIndex = mid;
                                break;
                            }
                            low = mid + 1;
                        }
                        else
                        {
                            high = mid - 1;
                        }
                    }
                }

                long remaining = target;
                // Position of the first wanted word inside the found page; every later page is
                // read from its start.
                pageOffset = (int)(firstStartIndex - page.AbsoluteOffset);
                int resultIndex = 0;
                while (remaining > 0)
                {
                    // Reading back fills only this local copy, and the queued page stays spilled.
                    if (page.PagedData != null)
                    {
                        ReadPageBack(ref page);
                    }
                    long pageSize = (remaining > (page.Size - pageOffset)) ? (page.Size - pageOffset) : remaining;
                    Buffer.BlockCopy(page.Buffer, pageOffset * UintSize, result, resultIndex * UintSize, (int)pageSize * UintSize);
                    pageOffset = 0;
                    resultIndex += (int)pageSize;
                    remaining -= pageSize;
                    // Pages are visited in this order: the read page (index -1), then _pages from
                    // index 0, then the combining page.
                    pageIndex++;
                    if (_pages.Count <= pageIndex)
                    {
                        page = _currentWritePage;
                    }
                    else
                    {
                        page = _pages[pageIndex];
                    }
                }
                return result;
            }
            catch (TerminatedDataStreamException e)
            {
                _log(string.Format(@"Error caught in Peek() Method
{0}", e));
                if (_transferError == null)
                    _transferError = e;
                throw;
            }
            catch (Exception e)
            {
                _log(string.Format(@"Error caught in Peek() Method
{0}", e));
                _transferError = e;
                Terminate();
                throw;
            }
            finally
            {
                Monitor.Exit(_sync);
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Caller holds _sync. Closes the writer gate as soon as placed words exceed
        /// _dataUsageThreshold; the write that crossed it still completes.
        /// </summary>
        private void IncreaseBufferSize(long size)
        {
            _bufferSize += size;
            if (_bufferSize > _dataUsageThreshold)
            {
                _writeBlocked = true;
                _unblockWrite.Reset();
            }
        }
        /// <summary>
        /// Caller holds _sync. Reopens the gate once placed words fall back to the threshold,
        /// releasing every blocked writer.
        /// </summary>
        private void DecreaseBufferSize(long size)
        {
            _bufferSize -= size;
            if (_dataUsageThreshold != Int64.MaxValue)
            {
                if (_bufferSize <= _dataUsageThreshold && _writeBlocked)
                {
                    _writeBlocked = false;
                    _unblockWrite.Set();
                }
            }
        }
        #endregion


        #region IDisposable Members

        /// <summary>
        /// Disposing terminates the stream, which wakes waiting threads so each can observe the
        /// Terminated state.
        /// </summary>
        public void Dispose()
        {
            Terminate();
        }

        #endregion
    }
}
