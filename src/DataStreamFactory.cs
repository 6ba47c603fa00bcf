using System;
using System.Collections.Generic;
using System.IO;
using Intel.DAL.Common.BaseException;
using log4net;
using System.Xml.XPath;


namespace Intel.DAL.Common.Utils
{
    /// <summary>
    /// Builds IDataStream instances with a unique per-name suffix, and optionally wraps them in
    /// performance-report and trace decorators chosen by XML files in the current working folder.
    /// </summary>
    public class DataStreamFactory
    {
        /// <summary>
        /// Options parameters needed when creating an instance of IDataStream 
        /// This class allows us to override the existing constructors to simplify the creation logic
        /// </summary>
        public struct DataStreamOptions
        {
            #region Public Properties
            /// <summary>
            /// A friendly name of this instance of IDataStream.  This isn't required.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// A flag indicating whether the data is never discarded on reads (i.e. AvailableDataSize always returns the size of the entire stream).
            /// This doesn't directly map to any particular worker style, but the underlying data stream is optimized for particular workers.
            ///  PeekOnly set to true : Flaver (and similar)
            ///  PeekOnly set to false : DalissCommand, Mci (and similar)
            /// </summary>
            public bool PeekOnly { get; set; }

            /// <summary>
            /// The desired size of the read and write bufers in ulongs.  If the bufferByteSize is not set, the default size will be used.
            /// </summary>
            public Nullable<int> WcSize { get; set; }

            /// <summary>
            /// The maximum amount of data (in bytes) to hold in memory before transfering data to the underlying file system.
            ///  This was previously called maxReadOutstandingDataSize
            ///  Data in memory is a queue type structure.  
            /// </summary>
            public Nullable<long> MaxDataAvailableSize { get; set; }

            /// <summary>
            /// The optional path to where data overflow should be written.  If set to null (the default), the default temp folder will be used.
            /// </summary>
            public string BackingStorePath { get; set; }

            /// <summary>
            /// Maximum number of data (in bytes) to be stored in BackingStorePath (the backing store)
            /// after the maximum in-memory data size (MaxDataAvailableSize) is met.
            ///  This was previously called maxSpillSize
            /// </summary>
            public Nullable<long> BackingStoreThreshold { get; set; }

            /// <summary>
            /// The optional usage threshold of the backing store.
            /// </summary>
            public Nullable<long> BackingStoreUsageThreshold { get; set; }

            /// <summary>
            /// This is the percentage of DataUseThreshold when async consumer becomes doing decompression job
            /// This is to prevent producer and consumer thrashing near memory usage aboving the threshold
            /// </summary>
            public Nullable<long> DataUsageThreshold { get; set; }

            /// <summary>
            /// The number of bytes written to the data stream that will trigger the BufferThreshold.
            /// </summary>
            public Nullable<long> WriteCombiningThreshold { get; set; }

            public Action<string> LogMethod { get; set; }
            #endregion

            /// <summary>
            /// Only Name, PeekOnly, WcSize, MaxDataAvailableSize, BackingStoreThreshold and
            /// WriteCombiningThreshold take part in equality. Two options that differ only in
            /// BackingStorePath, the usage thresholds or LogMethod compare equal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is DataStreamOptions)
                {
                    DataStreamOptions t = (DataStreamOptions)obj;
                    return
                        this.Name == t.Name &&
                        this.PeekOnly == t.PeekOnly &&
                        this.WcSize == t.WcSize &&
                        this.MaxDataAvailableSize == t.MaxDataAvailableSize &&
                        this.BackingStoreThreshold == t.BackingStoreThreshold &&
                        this.WriteCombiningThreshold == t.WriteCombiningThreshold;
                }
                return false;
            }

            /// <summary>
            /// Uses the same fields as Equals, so equal options give equal hash codes. A change to
            /// one of the two methods must be made in the other as well.
            /// </summary>
            public override int GetHashCode()
            {
                return (this.Name == null ? 0 : this.Name.GetHashCode()) ^ this.PeekOnly.GetHashCode() ^ this.WcSize.GetHashCode() ^
                    this.MaxDataAvailableSize.GetHashCode() ^ this.BackingStoreThreshold.GetHashCode() ^ this.WriteCombiningThreshold.GetHashCode();
            }

            /// <summary>
            /// The struct is a value type, so the arguments arrive as boxed copies when passed to
            /// Equals(object).
            /// </summary>
            public static bool operator ==(DataStreamOptions left, DataStreamOptions right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(DataStreamOptions left, DataStreamOptions right)
            {
                return !(left == right);
            }
        }

        #region Private Properties
        /// <summary>
        /// Counts how many streams each base name has produced. Guarded by locking on itself,
        /// because factory calls can come from several threads.
        /// </summary>
        private static Dictionary<string, int> _instanceTracker = new Dictionary<string, int>();
        /// <summary>
        /// Both maps stay null until first use. They are then filled once and never reloaded, so
        /// edits to the XML files after the first lookup have no effect in this process.
        /// </summary>
        private static Dictionary<string, int> _traceEnabledDataStreamNames;
        private static Dictionary<string, int> _reportEnabledDataStreamNames;
        private static readonly ILog _logger = LogManager.GetLogger(typeof(DataStream));
        #endregion

        #region Private Methods
        /// <summary>
        /// Reads DataStreamPerfReportEnabler.xml from the current directory, not the assembly
        /// folder. Each enabled datastream element maps its name attribute to reportTimePeriodSec.
        /// </summary>
        private static void FillReportEnabledDataStreamNames()
        {
            // The map is filled first and assigned after parsing, so a concurrent lookup never sees
            // it half filled. A missing or bad file leaves an empty map instead of null, and the
            // file is not read again.
            var reportEnabledDataStreamNames = new Dictionary<string, int>();
            string streamPerfReportEnablerFilePath = Path.Combine(Directory.GetCurrentDirectory(), "DataStreamPerfReportEnabler.xml");
            if (File.Exists(streamPerfReportEnablerFilePath))
            {
                // Any parse or conversion error is swallowed. Entries added before the failing
                // element stay in the map, and entries after it are lost.
                try
                {
                    XPathDocument perfDoc = new XPathDocument(streamPerfReportEnablerFilePath);
                    XPathNodeIterator iter = perfDoc.CreateNavigator().Select("/DataStreamWithPerfReport/datastream");
                    while (iter.MoveNext())
                    {
                        if (Convert.ToBoolean(iter.Current.GetAttribute("enabled", "")))
                        {
                            // A repeated name overwrites the earlier entry, so the last enabled
                            // element wins.
                            reportEnabledDataStreamNames[iter.Current.GetAttribute("name", "")] = Convert.ToInt32(iter.Current.GetAttribute("reportTimePeriodSec", ""));
                        }
                    }
                }
                catch
                {
                }
            }
            _reportEnabledDataStreamNames = reportEnabledDataStreamNames;
        }

        /// <summary>
        /// Same scheme as the report file. The trace file maps each enabled name to its level
        /// attribute.
        /// </summary>
        private static void FillTraceEnabledDataStreamNames()
        {
            var traceEnabledDataStreamNames = new Dictionary<string, int>();
            string streamTraceEnablerFilePath = Path.Combine(Directory.GetCurrentDirectory(), "DataStreamTraceEnabler.xml");
            if (File.Exists(streamTraceEnablerFilePath))
            {
                try
                {
                    XPathDocument traceDoc = new XPathDocument(streamTraceEnablerFilePath);
                    XPathNodeIterator iter = traceDoc.CreateNavigator().Select("/DataStreamWithTrace/datastream");
                    while (iter.MoveNext())
                    {
                        if (Convert.ToBoolean(iter.Current.GetAttribute("enabled", "")))
                        {
                            traceEnabledDataStreamNames[iter.Current.GetAttribute("name", "")] = Convert.ToInt32(iter.Current.GetAttribute("level", ""));
                        }
                    }
                }
                catch
                {
                }
            }
            _traceEnabledDataStreamNames = traceEnabledDataStreamNames;
        }

        /// <summary>
        /// The lookup uses the base name passed to the factory, not the suffixed instance name. One
        /// XML entry therefore enables every instance created under that name.
        /// </summary>
        private static bool IsPerfReportEnabledFor(string name, out int reportPeriod)
        {
            // Lazy fill without a lock. Concurrent first calls may each parse the file, and the
            // last assignment wins.
            if (_reportEnabledDataStreamNames == null)
            {
                FillReportEnabledDataStreamNames();
            }

            // TryGetValue sets reportPeriod to 0 on a miss, which overwrites whatever the caller
            // put in before the call.
            if (_reportEnabledDataStreamNames.TryGetValue(name, out reportPeriod))
            {
                _logger.InfoFormat("Logging performance for: {0}", name);
                return true;
            }
            else
            {
                _logger.InfoFormat("Not logging performance for: {0}", name);
                return false;
            }
        }

        /// <summary>
        /// The trace lookup has the same lazy, lock-free fill and the same base-name matching as
        /// the report lookup.
        /// </summary>
        private static bool IsTraceEnabledFor(string name, out int level)
        {
            if (_traceEnabledDataStreamNames == null)
            {
                FillTraceEnabledDataStreamNames();
            }

            if (_traceEnabledDataStreamNames.TryGetValue(name, out level))
            {
                _logger.InfoFormat("Logging trace for: {0}", name);
                return true;
            }
            else
            {
                _logger.InfoFormat("Not logging trace for: {0}", name);
                return false;
            }
        }


        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a new instance of IDataStream with all default parameters.
        ///  This constructor is not resilient to communication channel failures.
        /// </summary>
        /// <returns></returns>
        public static IDataStream Create()
        {
            // "{DEFAULT}" is the shared base name for unnamed streams. It also serves as the key
            // for matching in the XML files.
            return CreateByName("{DEFAULT}", false, null, null, null, null, null, null, null, null);
        }

        /// <summary>
        /// Creates a new instance of IDataStream with a friendly name.
        ///  This constructor is not resilient to communication channel failures.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static IDataStream Create(string name)
        {
            return CreateByName(name, false, null, null, null, null, null, null, null, null);
        }

        /// <summary>
        /// Creates a new instance of IDataStream with a friendly name and the PeekOnly flag.
        ///  This constructor is not resilient to communication channel failures.
        /// </summary>
        /// <param name="name">Name of the data stream.  This can be seen in diagnostics.</param>
        /// <param name="peekOnly"></param>
        /// <returns></returns>
        public static IDataStream Create(string name, bool peekOnly)
        {
            return CreateByName(name, peekOnly, null, null, null, null, null, null, null, null);
        }

        /// <summary>
        /// Creates a new instance of IDataStream with a friendly name and the PeekOnly flag and set the size of the buffer.
        ///  This constructor is not resilient to communication channel failures.
        /// </summary>
        /// <param name="name">Name of the data stream.  This can be seen in diagnostics.</param>
        /// <param name="peekOnly"></param>
        /// <param name="wcSize">Buffer size to control async publish frequency in AmbaShell.</param>
        /// <returns></returns>
        public static IDataStream Create(string name, bool peekOnly, int wcSize)
        {
            return CreateByName(name, peekOnly, wcSize, null, null, null, null, null, null, null);
        }

        /// <summary>
        /// Creates a new instance of IDataStream with a friendly name, the PeekOnly flag, the number of elements in the buffer, and the max data size allowed in memory.
        ///  This constructor is not resilient to communication channel failures.
        /// </summary>
        /// <param name="name">Name of the data stream.  This can be seen in diagnostics.</param>
        /// <param name="peekOnly"></param>
        /// <param name="wcSize">Buffer size to control async publish frequency in AmbaShell.</param>
        /// <param name="maxDataAvailableSize">Total size of data in bytes to be held in memory before overflowing to the file system.</param>
        /// <returns></returns>
        public static IDataStream Create(string name, bool peekOnly, Nullable<int> wcSize, Nullable<long> maxDataAvailableSize)
        {
            return CreateByName(name, peekOnly, wcSize, maxDataAvailableSize, null, null, null, null, null, null);
        }

        /// <summary>
        /// Creates a new instance of IDataStream with a friendly name, the PeekOnly flag, the number of elements in the buffer, and the max data size allowed in memory.
        ///  This constructor is not resilient to communication channel failures.
        /// </summary>
        /// <param name="name">Name of the data stream.  This can be seen in diagnostics.</param>
        /// <param name="peekOnly"></param>
        /// <param name="wcSize">Buffer size to control async publish frequency in AmbaShell.</param>
        /// <param name="maxDataAvailableSize">Total size of data in bytes to be held in memory before overflowing to the file system.</param>
        /// <param name="backingStoreThreshold">Maximum size of data in bytes that streaming will overflow to the file system.</param>
        /// <returns></returns>
        public static IDataStream Create(string name, bool peekOnly, Nullable<int> wcSize, Nullable<long> maxDataAvailableSize, Nullable<long> backingStoreThreshold)
        {
            return CreateByName(name, peekOnly, wcSize, maxDataAvailableSize, null, backingStoreThreshold, null, null, null, null);
        }

        /// <summary>
        /// Creates a new instance of IDataStream with a friendly name, the PeekOnly flag, the number of elements in the buffer, and the max data size allowed in memory.
        /// </summary>
        /// <param name="name">Name of the data stream.  This can be seen in diagnostics.</param>
        /// <param name="peekOnly"></param>
        /// <param name="wcSize">Buffer size to control async publish frequency in AmbaShell.</param>
        /// <param name="maxDataAvailableSize">Total size of data in bytes to be held in memory before overflowing to the file system.</param>
        /// <param name="backingStoreThreshold">Maximum size of data in bytes that streaming will overflow to the file system.</param>
        /// <param name="writeCombiningThreshold">Maximum size of data in bytes that trigger write combining.</param>
        /// <returns></returns>
        public static IDataStream Create(string name, bool peekOnly, Nullable<int> wcSize, Nullable<long> maxDataAvailableSize, Nullable<long> backingStoreThreshold, Nullable<long> writeCombiningThreshold)
        {
            return CreateByName(name, peekOnly, wcSize, maxDataAvailableSize, null, backingStoreThreshold, null, null, writeCombiningThreshold, null);
        }

        /// <summary>
        /// Creates a new instance of IDataStream from the given options.
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        public static IDataStream Create(DataStreamOptions options)
        {
            // A null or empty name falls back to "{DEFAULT}", so every unnamed stream shares one
            // counter and one XML entry.
            return CreateByName(string.IsNullOrEmpty(options.Name) ? "{DEFAULT}" : options.Name,
                                    options.PeekOnly, options.WcSize, options.MaxDataAvailableSize,
                                  options.BackingStorePath, options.BackingStoreThreshold,
                                  options.BackingStoreUsageThreshold, options.DataUsageThreshold,
                                  options.WriteCombiningThreshold, options.LogMethod);
        }

        /// <summary>
        /// Creates the core DataStream and then applies the decorators. The perf-report wrapper
        /// goes on first and the trace wrapper outermost, so traced calls pass through the report
        /// wrapper.
        /// </summary>
        private static IDataStream CreateByName(
            string name,
            Nullable<bool> peekOnly,
            Nullable<int> wcSize,
            Nullable<long> maxDataAvailableSize,
            string backingStorePath,
            Nullable<long> backingStoreThreshold,
            Nullable<long> backingStoreUsageThreshold,
            Nullable<long> dataUsageThreshold,
            Nullable<long> writeCombiningThreshold,
            Action<string> logMethod)
        {
            int nameIndex = 0;
            lock (_instanceTracker)
            {
                // Numbering starts at 1 and the stored value is always the next free index. For
                // example, three Create("A") calls give "A(1)", "A(2)" and "A(3)", and the map
                // then holds A→4.
                if (_instanceTracker.ContainsKey(name))
                {
                    nameIndex = _instanceTracker[name];
                    _instanceTracker[name] = nameIndex + 1;
                }
                else
                {
                    _instanceTracker.Add(name, 2);
                    nameIndex = 1;
                }
            }

            // The suffixed name is for diagnostics only. The XML lookups below still use the bare
            // name.
            var dsname = String.Format("{0}({1})", name, nameIndex);
            IDataStream retv = new DataStream(dsname, maxDataAvailableSize, peekOnly, wcSize, backingStorePath,
                                              backingStoreThreshold, backingStoreUsageThreshold, dataUsageThreshold,
                                              writeCombiningThreshold, logMethod);

            // This initial 2 is always overwritten by the out parameter. The period used comes
            // only from the XML file, where for example 5 becomes 5000 ms.
            int perfReportTimePeriodInSec = 2;
            if (IsPerfReportEnabledFor(name, out perfReportTimePeriodInSec))
            {
                retv = new DataStreamWithPerfReport(dsname, perfReportTimePeriodInSec * 1000, retv, logMethod);
            }

            //if trace logging is enabled, then wrap the stream with wrapper class DataStreamWithTrace
            int traceLevel = 0;
            // A supplied log method always enables trace at level 2, and the trace XML file is
            // then never read for this stream.
            if (logMethod != null)//if the connection has set log method, trace the data stream
            {
                retv = new DataStreamWithTrace(dsname, 2, retv, logMethod);
            }
            else if (IsTraceEnabledFor(name, out traceLevel))//if this data stream has been selected to trace
            {
                retv = new DataStreamWithTrace(dsname, traceLevel, retv, logMethod);
            }
            return retv;
        }

        /// <summary>
        /// Creates an instance of IDataStream from a .NET Stream object.  When a Stream is wrapped this way,
        /// the max data availabe size, backing store path, and backing store threshold are unused because the
        /// stream is already considered closed.  The performance depends on the underlying stream implementaiton with the
        /// exception of a few optomiztations like PeekOnly and IsEndOfStream.
        /// This constructor is NOT resilient to communication channel failures.				
        /// </summary>
        /// <param name="sourceStream"></param>
        /// <returns>An instance of an DataStreamWithNetStream object with the PeekOnly flag set to false</returns>
        public static IDataStream Create(Stream sourceStream)
        {
            return new DataStreamWithNetStream(sourceStream, false);
        }

        /// <summary>
        /// Same as the other versions of Create except the PeekOnly flag can be specified.  There are some optimizations done in the flaving
        /// worker if the peek only flag is specified]
        ///  - You can use one of the other versions of create and set PeekOnly flag to true if working with modified Ambashell and modified Flaver
        ///  - Use this version of create to work with un-modified Ambashell and modified Flaver
        /// </summary>
        /// <param name="sourceStream"></param>
        /// <param name="peekOnly"></param>
        /// <returns>An instance of an DataStreamWithNetStream object with the PeekOnly flag set to the value passed in</returns>
        public static IDataStream Create(Stream sourceStream, bool peekOnly)
        {
            return new DataStreamWithNetStream(sourceStream, peekOnly);
        }

        /// <summary>
        /// Creates an instance of IDataStream that is wired to an already open .NET Stream object. Then any data written to
        /// this instance of IDataStream will also be written to the destination stream.
        /// </summary>
        /// <param name="destinationStream"></param>
        /// <returns></returns>
        public static IDataStream CreateToStream(Stream destinationStream)
        {
            // The source is an ordinary named "{DEFAULT}" stream. The caller writes into it, and a
            // background task drains it to the destination.
            IDataStream source = Create("{DEFAULT}");
            DataStreamWithNetStream.SetDestination(source, destinationStream);

            return source;
        }

        public static IDataStream CreateToPipe(string pipeName)
        {
            return new DataStreamWithNamedPipe(pipeName);
        }


        #endregion

    }
}
