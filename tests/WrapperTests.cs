/*
 * Checks the IDataStream wrappers that DataStreamFactory builds over a .NET stream, a destination
 * stream and a named pipe, and also the TemporaryFile helper. Word arrays are turned into bytes on
 * the way in and back into words on the way out, so the assertions can compare words directly.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Intel.DAL.Common.Utils;
using Xunit;
using static DataStream.Tests.DataStreamTests;

namespace DataStream.Tests
{
    public class WrapperTests
    {
        /// <summary>
        /// Copies each uint as 4 bytes in the machine's byte order, so the wrapper reads back the
        /// same values.
        /// </summary>
        private static MemoryStream StreamOf(uint[] words)
        {
            var bytes = new byte[words.Length * 4];
            Buffer.BlockCopy(words, 0, bytes, 0, bytes.Length);
            return new MemoryStream(bytes);
        }

        /// <summary>
        /// Expects a byte count that is a multiple of 4, because the copy moves bytes.Length bytes
        /// into an array sized by whole words.
        /// </summary>
        private static uint[] WordsOf(byte[] bytes)
        {
            var words = new uint[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, words, 0, bytes.Length);
            return words;
        }

        [Fact]
        public void ReadsTheWordsOfADotNetStream()
        {
            IDataStream stream = DataStreamFactory.Create(StreamOf(Words(100, 10)));

            Assert.Equal(Words(100, 3), stream.Read(3));
            var buffer = new uint[4];
            // This Read overload returns a byte count, so 4 words give 16.
            Assert.Equal(16, stream.Read(4, ref buffer));
            Assert.Equal(Words(103, 4), buffer);
            // After 3 and then 4 of the 10 words are taken, Read() with no count yields the last
            // 3, and the next call yields null.
            Assert.Equal(Words(107, 3), stream.Read());
            Assert.Null(stream.Read());

            MemoryStream tenBytes = StreamOf(Words(100, 3));
            // Cutting 12 bytes to 10 leaves 2 whole words and 2 stray bytes; only the 2 words are
            // expected back.
            tenBytes.SetLength(10);
            Assert.Equal(Words(100, 2), DataStreamFactory.Create(tenBytes).Read());
        }

        [Fact]
        public void PeeksTheWordsOfADotNetStreamWithoutTakingThem()
        {
            IDataStream stream = DataStreamFactory.Create(StreamOf(Words(100, 10)), true);

            Assert.Equal(Words(100, 10), stream.Peek());
            Assert.Equal(Words(100, 3), stream.Peek(3));
            Assert.Equal(Words(101, 2), stream.Peek(4, 2));
            // Repeating the full peek shows the earlier peeks consumed nothing.
            Assert.Equal(Words(100, 10), stream.Peek());
        }

        [Fact]
        public void CreateToStreamDrainsIntoTheDestinationAndClosesItAfterDoneWriting()
        {
            var destination = new MemoryStream();
            IDataStream stream = DataStreamFactory.CreateToStream(destination);
            stream.Write(Words(0, 10));
            stream.Write(Words(10, 10));
            stream.DoneWriting();

            // Draining runs off this thread, so the test polls for up to 100 × 50 ms for CanWrite
            // to turn false, which happens once the destination is closed.
            for (int i = 0; i < 100 && destination.CanWrite; i++)
            {
                Thread.Sleep(50);
            }
            Assert.False(destination.CanWrite);
            Assert.Equal(Words(0, 20), WordsOf(destination.ToArray()));
        }

        [Fact]
        public void APipeClientReceivesTheWordsOfAllThreeWrites()
        {
            string name = "pipe" + Guid.NewGuid().ToString("N");
            IDataStream stream = DataStreamFactory.CreateToPipe(name);
            var received = new MemoryStream();
            var client = new Thread(() =>
            {
                using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.In))
                {
                    pipe.Connect(5000);
                    // CopyTo returns only when the server side ends the pipe.
                    pipe.CopyTo(received);
                }
            });
            client.Start();

            stream.Write(Words(0, 10));
            stream.Write(Words(10, 20), 5);
            // The expected 25 words mean these writes add 10, 5 and 10 words in sequence.
            stream.Write(Words(0, 30), 10, 15);
            stream.DoneWriting();
            Assert.True(stream.IsEndOfStream);
            // Word 99 never reaches the client, and TransferError stays null, so writes after
            // DoneWriting or Terminate are expected to be dropped without error.
            stream.Write(Words(99, 1));
            stream.Terminate();
            stream.Write(Words(99, 1));
            Assert.Null(stream.TransferError);

            Assert.True(client.Join(5000));
            Assert.Equal(Words(0, 25), WordsOf(received.ToArray()));
        }

        [Fact]
        public void APipeDisposedBeforeAnyClientConnectedFreesItsName()
        {
            string name = "pipe" + Guid.NewGuid().ToString("N");
            // The second create with the same name succeeds only if the first Dispose released the
            // name.
            DataStreamFactory.CreateToPipe(name).Dispose();
            DataStreamFactory.CreateToPipe(name).Dispose();
        }

        [Fact]
        public void TemporaryFileExistsTakesWritesAndIsDeletedOnDispose()
        {
            var file = new TemporaryFile();
            Assert.True(File.Exists(file.Info.FullName));
            using (FileStream stream = file.Open(FileAccess.Write))
            {
                stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            }
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file.Info.FullName));

            file.Dispose();
            // Info still gives the path after Dispose, which is how the deletion is checked.
            Assert.False(File.Exists(file.Info.FullName));
        }
    }
}
