/*
 * Tests FilePacketProducer, which replays a JSON recording of time-stamped packet messages, and
 * BufferedPacketProducer, which wraps a source producer and passes its data on in batches.
 * Recording writes temporary files that Dispose deletes. Data builds a packet whose one value is
 * the iteration number, so Watch can log each batch as its values. Watch subscribes to all four
 * producer events and logs under a lock, since they may be raised on other threads. It also sets
 * the given event on Stopped, so a test can wait for the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Melmedex.SolutionMonitoring.ChartPackets;
using Melmedex.Study.SolutionController.Client.PacketProducer;
using MonitorExample;
using Xunit;

namespace Melmedex.Study.SolutionController.Client.Tests
{
    public class PacketProducerTests : IDisposable
    {
        /// <summary>
        /// Paths of the temporary recordings, deleted in Dispose.
        /// </summary>
        private readonly List<string> _files = new List<string>();

        /// <summary>
        /// Writes a recording whose entries are (time stamp, message).
        /// </summary>
        private string Recording(params (long Time, string Message)[] entries)
        {
            var path = Path.GetTempFileName();
            _files.Add(path);
            // Each entry is written as an object with TimeStampMilliSeconds and Message, and the
            // whole recording as a JSON array.
            File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(
                entries.Select(e => new { TimeStampMilliSeconds = e.Time, e.Message })));
            return path;
        }

        /// <summary>
        /// Data(3), for example, gives one row with the pair {Id 100, Value 3}, which Watch logs as
        /// "3".
        /// </summary>
        private static string Data(int iteration) =>
            "{\"PacketType\":\"Data\",\"Id\":100,\"Data\":[[{\"Id\":100,\"Value\":" + iteration + "}]]}";

        /// <summary>
        /// Records what a producer raises, in order: "initial", "event", "stop" or the iterations of
        /// a data batch.
        /// </summary>
        private static List<string> Watch(IPacketProducer producer, ManualResetEventSlim stopped)
        {
            var log = new List<string>();
            void Add(string entry)
            {
                lock (log) log.Add(entry);
            }

            producer.InitialDataPacketAvailable += (s, e) => Add("initial");
            producer.EventPacketAvailable += (s, e) => Add("event");
            // A batch holding the packets of Data(3) and Data(4) is logged as the single entry "3
            // 4".
            producer.DataPacketsAvailable += (s, e) => Add(string.Join(" ", e.Packets.Select(p => p.Data[0][0].Value)));
            producer.Stopped += (s, e) =>
            {
                Add("stop");
                stopped.Set();
            };
            return log;
        }

        [Fact]
        public void FilePacketProducer_ReplaysTheRecordingAtItsTimeStamps()
        {
            var producer = new FilePacketProducer(Host.SampleRecording);
            var stopped = new ManualResetEventSlim();
            var log = Watch(producer, stopped);
            // The sample holds 12 packets: the initial packet, 10 data packets and the closing
            // event, as the expected log below shows, and the last one is stamped at 1100 ms.
            Assert.Equal(12, producer.GetPacketCount());
            Assert.Equal(10, producer.GetPacketCount(PacketType.Data));
            Assert.Equal(1100, producer.LastTimeStampMilliSeconds);

            var clock = System.Diagnostics.Stopwatch.StartNew();
            producer.Start();

            Assert.True(stopped.Wait(10000));
            // At least 1100 ms must pass, so packets are held back until their time stamps and not
            // sent all at once.
            Assert.True(clock.ElapsedMilliseconds >= 1100);
            Assert.Equal(new[] { "initial", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "event", "stop" }, log);
        }

        [Fact]
        public void FilePacketProducer_StopEndsTheReplay()
        {
            // Packets at 0, 300 and 600 ms. Stop at about 100 ms follows the first packet, and
            // sleeping until 800 ms goes past the last stamp, so 2 and 3 must never come, while
            // Stopped is still raised.
            var producer = new FilePacketProducer(Recording((0, Data(1)), (300, Data(2)), (600, Data(3))));
            var stopped = new ManualResetEventSlim();
            var log = Watch(producer, stopped);

            producer.Start();
            Thread.Sleep(100);
            producer.Stop();
            Thread.Sleep(700);

            lock (log) Assert.Equal(new[] { "1", "stop" }, log);

            // A Stop from a handler also holds back the packets that are already due.
            var stoppedInHandler = new FilePacketProducer(Recording((0, Data(1)), (0, Data(2))));
            var handlerLog = Watch(stoppedInHandler, new ManualResetEventSlim());
            stoppedInHandler.DataPacketsAvailable += (s, e) => stoppedInHandler.Stop();

            stoppedInHandler.Start();
            Thread.Sleep(300);

            lock (handlerLog) Assert.Equal(new[] { "1", "stop" }, handlerLog);
        }

        [Fact]
        public void FilePacketProducer_RefusesUnusableFiles()
        {
            // A missing file throws FileNotFoundException, and an empty file throws
            // InvalidOperationException.
            Assert.Throws<FileNotFoundException>(() => new FilePacketProducer(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")));
            var empty = Recording();
            File.WriteAllText(empty, string.Empty);
            Assert.Throws<InvalidOperationException>(() => new FilePacketProducer(empty));
            Assert.Throws<InvalidOperationException>(() => new FilePacketProducer(Recording((0, "not json"), (10, "{\"Id\":1}"))));
            // Stamps that go back in time, 200 ms and then 150 ms, make the recording unusable.
            Assert.Throws<InvalidOperationException>(() => new FilePacketProducer(Recording((0, Data(1)), (200, Data(2)), (150, Data(3)))));
            // Equal time stamps are accepted, and an unreadable entry is skipped.
            Assert.Equal(2, new FilePacketProducer(Recording((0, Data(1)), (0, "not json"), (0, Data(2)))).GetPacketCount());
        }

        [Fact]
        public void BufferedPacketProducer_SendsDataInBatchesAndStopsOnceDrained()
        {
            var source = new FilePacketProducer(Recording((50, Data(1)), (50, Data(2)), (50, Data(3)), (50, Data(4)), (50, Data(5)),
                (60, "{\"PacketType\":\"Event\",\"Events\":[{\"EventType\":\"Done\"}]}")));
            // With a 200 ms delay and at most 2 packets per send, the event at 60 ms is passed on
            // at once, while the five data packets at 50 ms go out in three timed batches, "1 2",
            // "3 4" and "5".
            var buffered = new BufferedPacketProducer(source, 200, 2);
            var stopped = new ManualResetEventSlim();
            var log = Watch(buffered, stopped);

            source.Start();

            Assert.True(stopped.Wait(10000));
            // The event is handed on at once; data waits for the timer, and Stopped for the last batch.
            Assert.Equal(new[] { "event", "1 2", "3 4", "5", "stop" }, log);
        }

        [Fact]
        public void BufferedPacketProducer_WithNoDelay_SendsDataAsItComes()
        {
            var source = new FilePacketProducer(Recording((50, Data(1)), (100, Data(2)),
                (150, "{\"PacketType\":\"Event\",\"Events\":[{\"EventType\":\"Done\"}]}")));
            // With the default settings the data is not batched, so the log keeps the recording's
            // order: 1 at 50 ms, 2 at 100 ms and the event at 150 ms.
            var buffered = new BufferedPacketProducer(source);
            var stopped = new ManualResetEventSlim();
            var log = Watch(buffered, stopped);

            source.Start();

            Assert.True(stopped.Wait(10000));
            Assert.Equal(new[] { "1", "2", "event", "stop" }, log);
        }

        [Fact]
        public void BufferedPacketProducer_RefusesShortDelaysAndEmptyBatches()
        {
            var source = new FilePacketProducer(Recording((0, Data(1))));
            // A delay of 99 is refused and 100 is accepted, a batch size of 0 is refused, and -1
            // is accepted. The property setters apply the same checks as the constructor.
            Assert.Throws<ArgumentException>(() => new BufferedPacketProducer(source, 99));
            Assert.Throws<ArgumentException>(() => new BufferedPacketProducer(source, 100, 0));
            var buffered = new BufferedPacketProducer(source, -1);
            Assert.Throws<ArgumentException>(() => buffered.DelayMsBetweenDataPackets = 50);
            Assert.Throws<ArgumentException>(() => buffered.MaxNumberOfDataPacketsOnEachSend = 0);
        }

        public void Dispose()
        {
            // Removes every temporary recording this test wrote.
            foreach (var file in _files)
                File.Delete(file);
        }
    }
}
