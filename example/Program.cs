/*
 * Runs a writer thread that puts five three-word arrays into a stream and then calls DoneWriting,
 * while the main thread reads arrays until Read returns null, then joins the writer and prints the
 * end-of-stream flag.
 */
using System;
using System.Threading;
using Intel.DAL.Common.Utils;

namespace Example
{
    /// <summary>
    /// Writes words into a stream on one thread and reads them back on another.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            IDataStream stream = DataStreamFactory.Create("Example");

            var writer = new Thread(() =>
            {
                for (uint i = 0; i < 5; i++)
                {
                    // Pass i writes i*10 to i*10+2, so i = 3 writes 30, 31 and 32.
                    stream.Write(new uint[] { i * 10, i * 10 + 1, i * 10 + 2 });
                }
                stream.DoneWriting();
            });
            writer.Start();

            uint[] words;
            while ((words = stream.Read()) != null)
            {
                Console.WriteLine("Read {0} words: {1}", words.Length, string.Join(" ", words));
            }
            writer.Join();
            Console.WriteLine("End of stream: {0}", stream.IsEndOfStream);
        }
    }
}
