/*
 * xUnit tests that drive streams made by DataStreamFactory through writes, reads, peeks, write
 * combining, thresholds, spilling to files, termination and argument checks. Each test checks the
 * words by value against Words sequences. StartBlockedCall runs a call that is expected to wait on
 * its own thread, so the test can act on the stream and then collect what the call threw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Intel.DAL.Common.Utils;
using Xunit;

namespace DataStream.Tests
{
    public class DataStreamTests
    {
        /// <summary>
        /// Gives consecutive words starting at from: Words(3, 4) is {3, 4, 5, 6}.
        /// </summary>
        internal static uint[] Words(int from, int count)
        {
            return Enumerable.Range(from, count).Select(i => (uint)i).ToArray();
        }

        /// <summary>
        /// Starts a call on a thread of its own and gives it time to block; the function returned
        /// waits for the call to end and gives what it threw.
        /// </summary>
        private static Func<Exception> StartBlockedCall(Action call)
        {
            Exception error = null;
            // Runs in the background, so a call that never returns does not keep the test process
            // alive.
            var caller = new Thread(() =>
            {
                try
                {
                    call();
                }
                catch (Exception e)
                {
                    error = e;
                }
            }) { IsBackground = true };
            caller.Start();
            // Gives the call 200 ms to start and reach its wait before the test acts on the
            // stream.
            Thread.Sleep(200);
            return () =>
            {
                // Fails if the call has not returned within 5 s; error is read only after Join,
                // once the thread has ended.
                Assert.True(caller.Join(5000), "The call is still waiting.");
                return error;
            };
        }

        [Fact]
        public void WordsWrittenOnOneThreadComeBackWholeAndInOrder()
        {
            IDataStream stream = DataStreamFactory.Create("Order");
            var writer = new Thread(() =>
            {
                stream.Write(Words(0, 10));
                stream.Write(Words(10, 10));
                stream.Write(Words(20, 10));
                stream.DoneWriting();
            });
            writer.Start();

            // Uses the three read shapes in turn: 5 words, then 10 into a caller buffer, then
            // whole arrays until null; together they must give 0..29 in order.
            var got = new List<uint>(stream.Read(5));
            var buffer = new uint[10];
            Assert.Equal(10, stream.Read(10, ref buffer));
            got.AddRange(buffer);
            uint[] rest;
            while ((rest = stream.Read()) != null)
            {
                got.AddRange(rest);
            }
            writer.Join();

            Assert.Equal(Words(0, 30), got);
            // Once the stream is drained after DoneWriting, each read shape reports the end: null,
            // or 0 words.
            Assert.Null(stream.Read(5));
            Assert.Equal(0, stream.Read(10, ref buffer));
            Assert.True(stream.IsEndOfStream);
        }

        [Fact]
        public void PeekOnlyStreamLeavesTheWordsInPlaceAndRefusesRead()
        {
            IDataStream stream = DataStreamFactory.Create("PeekOnly", true);
            stream.Write(Words(0, 10));
            stream.Write(Words(10, 10));

            Assert.Equal(Words(0, 20), stream.Peek());
            Assert.Equal(Words(0, 5), stream.Peek(5));
            // Offset 12 with size 4 gives words 12..15.
            Assert.Equal(Words(12, 4), stream.Peek(12, 4));
            // The same full Peek again shows that the earlier peeks took nothing.
            Assert.Equal(Words(0, 20), stream.Peek());
            Assert.Throws<DataStreamException>(() => stream.Read());
        }

        [Fact]
        public void PeekBeforeAnyWriteWaitsForTheFirstWord()
        {
            IDataStream stream = DataStreamFactory.Create("PeekFirst", true);
            uint[] peeked = null;
            Func<Exception> peekError = StartBlockedCall(() => peeked = stream.Peek());
            stream.Write(Words(0, 10));

            Assert.Null(peekError());
            // The blocked Peek is expected to see only the first word, {0}, while a later Peek
            // returns all ten.
            Assert.Equal(Words(0, 1), peeked);
            Assert.Equal(Words(0, 10), stream.Peek());
        }

        [Fact]
        public void OptionsWithoutANameServeAsAKey()
        {
            var seen = new HashSet<DataStreamFactory.DataStreamOptions> { new DataStreamFactory.DataStreamOptions() };
            // A fresh default instance must be found, so options are expected to compare and hash
            // by value even with no Name set.
            Assert.Contains(new DataStreamFactory.DataStreamOptions(), seen);
        }

        [Fact]
        public void SpilledPagesGoToFilesInTheBackingStoreFolderAndComeBackInOrder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                IDataStream stream = DataStreamFactory.Create(new DataStreamFactory.DataStreamOptions
                {
                    Name = "Spill", WcSize = 50, BackingStoreThreshold = 100, BackingStorePath = folder
                });
                // 10 writes of 50 give 500 words, past the BackingStoreThreshold of 100, so files
                // are expected in the folder before any read.
                for (int i = 0; i < 10; i++)
                {
                    stream.Write(Words(i * 50, 50));
                }
                stream.DoneWriting();

                Assert.NotEmpty(Directory.GetFiles(folder));
                Assert.Equal(Words(0, 500), stream.Read(500));
                Assert.Null(stream.Read());
            }
            finally
            {
                // Lets objects that are no longer referenced be finalized before Directory.Delete
                // removes the folder and the files in it.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DataUsageThresholdHoldsTheWritersUntilTheReaderDrains()
        {
            IDataStream stream = DataStreamFactory.Create(new DataStreamFactory.DataStreamOptions
            {
                Name = "Flow", DataUsageThreshold = 100
            });
            stream.Write(Words(0, 100));
            // 100 words and then 10 more: the second Write is expected to go through, which leaves
            // 110 held against a threshold of 100.
            stream.Write(Words(100, 10));
            var writers = new[] { new Thread(() => stream.Write(Words(110, 10))), new Thread(() => stream.Write(Words(120, 10))) };
            Array.ForEach(writers, writer => writer.Start());

            // The first extra writer is still waiting after 300 ms while 110 words are held.
            Assert.False(writers[0].Join(300));
            Assert.Equal(Words(0, 110), stream.Read());
            Assert.True(writers.All(writer => writer.Join(5000)));
            // The two held writers may finish in either order, so the 20 words are sorted before
            // they are compared with 110..129.
            Assert.Equal(Words(110, 20), stream.Read(20).OrderBy(word => word));
        }

        [Fact]
        public void BackingStoreUsageThresholdHoldsTheWriterUntilSpilledPagesAreRead()
        {
            IDataStream stream = DataStreamFactory.Create(new DataStreamFactory.DataStreamOptions
            {
                Name = "SpillFlow", WcSize = 50, BackingStoreThreshold = 100, BackingStoreUsageThreshold = 100
            });
            var writer = new Thread(() =>
            {
                // 6 writes of 50 give 300 words; with pages of 50 and both thresholds at 100, the
                // writer is expected to be held until a read.
                for (int i = 0; i < 6; i++)
                {
                    stream.Write(Words(i * 50, 50));
                }
            });
            writer.Start();

            Assert.False(writer.Join(300));
            // Reading 150 words is expected to release the writer, which then finishes the last
            // 150.
            Assert.Equal(Words(0, 150), stream.Read(150));
            Assert.True(writer.Join(5000));
            Assert.Equal(Words(150, 150), stream.Read(150));
        }

        [Fact]
        public void WritePastMaxDataAvailableSizeThrowsAndSetsTransferError()
        {
            IDataStream stream = DataStreamFactory.Create("Max", false, null, 100);
            stream.Write(Words(0, 60));

            // 60 held plus 60 more is 120, over the maximum of 100, so this Write must throw;
            // TransferError must return that same exception object.
            var error = Assert.Throws<DataStreamException>(() => stream.Write(Words(60, 60)));
            Assert.Same(error, stream.TransferError);
        }

        [Fact]
        public void DeferredSlicesPassThroughTheThreadPoolInOrder()
        {
            IDataStream stream = DataStreamFactory.Create("Deferred");
            uint[] words = Words(0, 1000);
            // Write(buffer, size, offset) takes size words from offset: 300 words from 100, then
            // from 400 and from 700, give 100..399, 400..699 and 700..999, which together are
            // Words(100, 900).
            stream.Write(words, 300, 100);
            stream.Write(words, 300, 400);
            stream.Write(words, 300, 700);
            stream.DoneWriting();

            Assert.Equal(Words(100, 900), stream.Read(900));
            Assert.Null(stream.Read(1));
        }

        [Fact]
        public void TerminateGivesABlockedReaderTerminatedDataStreamException()
        {
            IDataStream stream = DataStreamFactory.Create("Terminate");
            Func<Exception> readerError = StartBlockedCall(() => stream.Read());
            stream.Terminate();

            // Terminate must wake the waiting reader with TerminatedDataStreamException instead of
            // leaving it blocked.
            Assert.IsType<TerminatedDataStreamException>(readerError());
        }

        [Fact]
        public void TerminateReleasesAWriterHeldByEitherThreshold()
        {
            IDataStream throttled = DataStreamFactory.Create(new DataStreamFactory.DataStreamOptions
            {
                Name = "TerminateThrottled", DataUsageThreshold = 100
            });
            throttled.Write(Words(0, 110));
            // The 110 words went in as one write; this 10-word write is then held by the threshold
            // of 100.
            Func<Exception> throttledError = StartBlockedCall(() => throttled.Write(Words(110, 10)));
            IDataStream spilling = DataStreamFactory.Create(new DataStreamFactory.DataStreamOptions
            {
                Name = "TerminateSpilling", WcSize = 50, BackingStoreThreshold = 100, BackingStoreUsageThreshold = 100
            });
            Func<Exception> spillingError = StartBlockedCall(() =>
            {
                for (int i = 0; i < 6; i++)
                {
                    spilling.Write(Words(i * 50, 50));
                }
            });
            throttled.Terminate();
            // Dispose on the spilling stream is expected to release its held writer the same way
            // Terminate does on the other stream.
            spilling.Dispose();

            Assert.IsType<TerminatedDataStreamException>(throttledError());
            Assert.IsType<TerminatedDataStreamException>(spillingError());
        }

        [Fact]
        public void SmallWritesAreCombinedIntoPagesOfWcSize()
        {
            IDataStream stream = DataStreamFactory.Create("Combine", false, 8);
            stream.Write(Words(0, 3));
            stream.Write(Words(3, 3));
            stream.Write(Words(6, 4));

            // The third argument is the page size, 8: writes of 3, 3 and 4 (10 words) come back as
            // one full page, 0..7, then the remaining 8 and 9.
            Assert.Equal(Words(0, 8), stream.Read());
            Assert.Equal(Words(8, 2), stream.Read());
        }

        [Fact]
        public void PeekReachesAcrossTheReadPageQueuedPagesAndTheCombiningPage()
        {
            IDataStream stream = DataStreamFactory.Create("PeekAcross", false, 8);
            stream.Write(Words(0, 8));
            stream.Write(Words(8, 8));
            stream.Write(Words(16, 5));
            Assert.Equal(Words(0, 3), stream.Read(3));

            // Offsets count from the next unread word, 3: offset 2 is word 5, and 14 words reach
            // word 18, across the rest of page one (5..7), page two (8..15) and the partial page
            // (16..18).
            Assert.Equal(Words(5, 14), stream.Peek(2, 14));
            // Offset 7 from word 3 is word 10, so the peek gives 10 and 11.
            Assert.Equal(Words(10, 2), stream.Peek(7, 2));
            // Read(18) still returns 3..20, so the peeks took nothing.
            Assert.Equal(Words(3, 18), stream.Read(18));
        }

        [Fact]
        public void ArgumentErrors()
        {
            IDataStream stream = DataStreamFactory.Create("Arguments");
            uint[] none = null;
            // Read(int, ref) rejects a null buffer and a count larger than the buffer, here 11
            // against a buffer of 10.
            Assert.Throws<ArgumentNullException>(() => stream.Read(1, ref none));
            var small = new uint[10];
            Assert.Throws<ArgumentOutOfRangeException>(() => stream.Read(11, ref small));
            stream.DoneWriting();
            Assert.Throws<DataStreamException>(() => stream.Write(Words(0, 1)));

            // Peek rejects a negative offset and a size of 0.
            Assert.Throws<DataStreamException>(() => DataStreamFactory.Create("Arguments").Peek(-1, 1));
            Assert.Throws<DataStreamException>(() => DataStreamFactory.Create("Arguments").Peek(0, 0));

            // Runs the same argument checks on a stream over a 40-byte MemoryStream.
            IDataStream netStream = DataStreamFactory.Create(new MemoryStream(new byte[40]));
            Assert.Throws<ArgumentNullException>(() => netStream.Read(1, ref none));
            Assert.Throws<ArgumentOutOfRangeException>(() => netStream.Read(11, ref small));
            IDataStream pipe = DataStreamFactory.CreateToPipe("pipe" + Guid.NewGuid().ToString("N"));
            // Size 1 at offset 10 on a 10-word array lies past its end, so Write throws; the Guid
            // in "N" format keeps the pipe name unique.
            Assert.Throws<DataStreamException>(() => pipe.Write(Words(0, 10), 1, 10));
        }

        [Fact]
        public void WriteCombiningThresholdKeepsTheWordsInOrder()
        {
            IDataStream stream = DataStreamFactory.Create("Threshold", false, 1000, null, null, 100);
            stream.Write(Words(0, 50));
            stream.Write(Words(50, 60));
            Assert.Equal(Words(0, 50), stream.Read());
            stream.Write(Words(110, 10));

            // With a threshold of 100 as the sixth argument, the first Read gives only the first
            // write's 50 words, and the 60 and the later 10 come back together as 50..119.
            Assert.Equal(Words(50, 70), stream.Read());
        }

        [Fact]
        public void PeekAfterTheReaderDrainedEverythingFindsTheNewWords()
        {
            IDataStream stream = DataStreamFactory.Create("PeekDrained");
            stream.Write(Words(0, 16));
            Assert.Equal(Words(0, 16), stream.Read());
            var writer = new Thread(() =>
            {
                Thread.Sleep(100);
                stream.Write(Words(16, 40));
            });
            writer.Start();

            // Peek waits on the drained stream until the writer's 40 words arrive; offset 5 from
            // the next unread word, 16, gives 21..23.
            Assert.Equal(Words(21, 3), stream.Peek(5, 3));
            writer.Join();
        }

        [Fact]
        public void PeekReadsSpilledPagesBackWithoutTakingThem()
        {
            IDataStream stream = DataStreamFactory.Create(new DataStreamFactory.DataStreamOptions
            {
                Name = "PeekSpilled", PeekOnly = true, BackingStoreThreshold = 100, WcSize = 50
            });
            for (int i = 0; i < 20; i++)
            {
                stream.Write(Words(i * 50, 50));
            }
            stream.DoneWriting();

            // 20 writes of 50 give 1000 words that reach the spilled pages; offset 500 returns
            // 500..509, and a full Peek afterwards still sees all 1000.
            Assert.Equal(Words(500, 10), stream.Peek(500, 10));
            Assert.Equal(Words(0, 1000), stream.Peek());
        }

        [Fact]
        public void AFailedDeferredWriteEndsAWaitingReader()
        {
            IDataStream stream = DataStreamFactory.Create("FailedDeferred", false, 256);
            Func<Exception> readerError = StartBlockedCall(() => stream.Read(100));
            // Size 150 at offset 200 needs words 200..349 of a 300-word array, which runs 50 words
            // past its end; the test expects this call to return and the waiting reader to get
            // TerminatedDataStreamException.
            stream.Write(Words(0, 300), 150, 200);

            Assert.IsType<TerminatedDataStreamException>(readerError());
        }
    }
}
