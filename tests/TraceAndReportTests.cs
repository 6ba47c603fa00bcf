/*
 * Tests that a log method in the options, or an enabler XML file in the current folder, makes a
 * stream produce trace lines or rate reports. Each XML case runs in a fresh AppDomain through
 * LogOfFreshDomain, which passes the folder in and takes the log out through the domain's data
 * slots. The job methods run inside that domain: they send log4net output to a memory appender,
 * create the stream with the folder as current directory, move some words, and store the rendered
 * messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Intel.DAL.Common.Utils;
using log4net.Appender;
using log4net.Config;
using Xunit;
using static DataStream.Tests.DataStreamTests;

namespace DataStream.Tests
{
    public class TraceAndReportTests
    {
        [Fact]
        public void ALogMethodTracesTheCallsWhileTheWordsPass()
        {
            var lines = new List<string>();
            IDataStream stream = DataStreamFactory.Create(new DataStreamFactory.DataStreamOptions
            {
                Name = "Traced", LogMethod = line => { lock (lines) lines.Add(line); }
            });
            stream.Write(Words(0, 10));
            Assert.Equal(Words(0, 10), stream.Read());
            stream.DoneWriting();

            Assert.Contains("Traced(1): Write(uint[]) 10 words", lines);
            Assert.Contains("Traced(1): Read() 10 words", lines);
            // The expected lines show the name as Traced(1) and include Read and Write lines,
            // which the trace writes only at level 2 or above.
            Assert.Contains("Traced(1): DoneWriting()", lines);
        }

        [Fact]
        public void DataStreamTraceEnablerXmlTracesTheNamedStream()
        {
            string[] log = LogOfFreshDomain("DataStreamTraceEnabler.xml",
                "<DataStreamWithTrace><datastream name=\"XmlTraced\" enabled=\"true\" level=\"1\"/></DataStreamWithTrace>",
                TracedJob);

            Assert.Contains("XmlTraced(1): DoneWriting()", log);
            // At level 1, DoneWriting is logged and no line contains "Write"; "DoneWriting()" does
            // not contain that text, so only Write calls could match.
            Assert.DoesNotContain(log, line => line.Contains("Write"));
        }

        [Fact]
        public void DataStreamPerfReportEnablerXmlReportsTheNamedStream()
        {
            string[] log = LogOfFreshDomain("DataStreamPerfReportEnabler.xml",
                "<DataStreamWithPerfReport><datastream name=\"XmlReported\" enabled=\"true\" reportTimePeriodSec=\"1\"/></DataStreamWithPerfReport>",
                ReportedJob);

            // reportTimePeriodSec 1 appears as a 1000 ms period: 10 words written and 4 read in
            // that period give 10/s and 4/s.
            Assert.Contains("XmlReported(1): in 1000 ms 10 words written (10/s), 4 words read (4/s)", log);
        }

        /// <summary>
        /// The factory reads each file once per AppDomain, so each file is tried in a fresh one,
        /// with the file in the current folder and log4net writing to memory.
        /// </summary>
        private static string[] LogOfFreshDomain(string fileName, string xml, CrossAppDomainDelegate job)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, fileName), xml);
            // The new domain takes the current domain's setup information, so it resolves
            // assemblies from the same base folder.
            AppDomain domain = AppDomain.CreateDomain(fileName, null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("folder", folder);
                // A string[] can cross the domain boundary through the data slots, so the log
                // comes back by value.
                domain.DoCallBack(job);
                return (string[])domain.GetData("log");
            }
            finally
            {
                // The domain is unloaded and the folder deleted even if the job throws.
                AppDomain.Unload(domain);
                Directory.Delete(folder, true);
            }
        }

        private static IDataStream CreateInFolder(string name, MemoryAppender appender)
        {
            // Sends this domain's log4net output to the memory appender that the job reads
            // afterwards.
            BasicConfigurator.Configure(appender);
            string current = Directory.GetCurrentDirectory();
            // Create runs with the temp folder, where the XML file was written, as the current
            // directory; the old directory is restored even if Create throws.
            Directory.SetCurrentDirectory((string)AppDomain.CurrentDomain.GetData("folder"));
            try
            {
                return DataStreamFactory.Create(name);
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }

        private static void TracedJob()
        {
            var appender = new MemoryAppender();
            IDataStream stream = CreateInFolder("XmlTraced", appender);
            stream.Write(Words(0, 10));
            stream.DoneWriting();
            AppDomain.CurrentDomain.SetData("log", appender.GetEvents().Select(e => e.RenderedMessage).ToArray());
        }

        private static void ReportedJob()
        {
            var appender = new MemoryAppender();
            IDataStream stream = CreateInFolder("XmlReported", appender);
            stream.Write(Words(0, 10));
            stream.Read(4);
            // Waiting 1.5 s lets the first 1000 ms report fire, with 10 words written and 4 read,
            // before Terminate stops the timer.
            Thread.Sleep(1500);
            stream.Terminate();
            AppDomain.CurrentDomain.SetData("log", appender.GetEvents().Select(e => e.RenderedMessage).ToArray());
        }
    }
}
