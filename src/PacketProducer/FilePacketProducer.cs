using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Melmedex.SolutionMonitoring.ChartPackets;

namespace Melmedex.Study.SolutionController.Client.PacketProducer
{
    /// <summary>
    /// This producer provides a number of packets from a file.
    /// </summary>
    public class FilePacketProducer : PacketProducerBase
    {
        private readonly List<TimeStampedPacket> _timeStampedPackets;
        private ManualResetEvent _stopEvent;

        private class TimeStampedMessage
        {
            /// <summary>
            /// A time stamp that can be used for providing a packet with delay.
            /// </summary>
            public long TimeStampMilliSeconds { get; set; }

            /// <summary>
            /// A message in json format.
            /// </summary>
            public string Message { get; set; }
        }

        private class TimeStampedPacket
        {
            /// <summary>
            /// A time stamp that can be used for providing a packet with delay.
            /// </summary>
            public long TimeStampMilliSeconds { get; set; }

            /// <summary>
            /// A packet with a concrete PacketType (InitialDataPacket, DataPacket or EventPacket).
            /// </summary>
            public PacketBase Packet { get; set; }
        }

        /// <summary>
        /// Creates a new instance of type FilePacketProducer.<br/>
        /// It will fail if the file does not exist or contain invalid information.
        /// </summary>
        /// <param name="filePath">File name and path to the file.</param>
        public FilePacketProducer(string filePath)
        {
            // File.OpenText throws if the path does not exist, so construction fails before any
            // parsing.
            string content;
            using (StreamReader streamReader = File.OpenText(filePath))
            {
                content = streamReader.ReadToEnd();
            }

            if (string.IsNullOrEmpty(content))
            {
                throw new InvalidOperationException("File does not contain json or is empty");
            }

            var jsSerializer = new JavaScriptSerializer();
            var messages = jsSerializer.Deserialize<List<TimeStampedMessage>>(content);
            _timeStampedPackets = new List<TimeStampedPacket>(messages.Count);
            foreach (var message in messages)
            {
                PacketBase packet;
                try
                {
                    // Entries whose message cannot be deserialised are skipped rather than failing
                    // the whole file.
                    packet = PacketBase.DeserialiseFromJSon(message.Message);
                }
                catch (Exception)
                {
                    continue;
                }

                _timeStampedPackets.Add(new TimeStampedPacket
                {
                    TimeStampMilliSeconds = message.TimeStampMilliSeconds,
                    Packet = packet
                });
            }

            // Throws when every entry was skipped, so the list holds at least one packet and Last
            // below is defined.
            if (_timeStampedPackets.Count == 0)
            {
                throw new InvalidOperationException($"No packets were found in file: {filePath}");
            }

            // Compares with a stable sort on the time stamp, so equal stamps are accepted and only
            // a decrease throws; for example 0, 100, 100, 250 passes, 0, 200, 150 throws.
            if (!_timeStampedPackets.SequenceEqual(_timeStampedPackets.OrderBy(x => x.TimeStampMilliSeconds)))
            {
                throw new InvalidOperationException($"TimeStamps are not increasing in file: {filePath}");
            }

            LastTimeStampMilliSeconds = _timeStampedPackets.Last().TimeStampMilliSeconds;
        }

        /// <summary>
        /// Gets the last time stamp in the file.
        /// </summary>
        public long LastTimeStampMilliSeconds { get; private set; }

        /// <summary>
        /// Gets the number of packets and it can optionally be counted for a specific PacketType.
        /// </summary>
        /// <param name="packetType">Optional PacketType</param>
        /// <returns>Number of packets</returns>
        public int GetPacketCount(PacketType? packetType = null)
        {
            return packetType == null
                ? _timeStampedPackets.Count
                : _timeStampedPackets.Count(x => x.Packet.PacketType == packetType);
        }

        /// <summary>
        /// Starts a new thread that provides all packets in the file in real time.
        /// </summary>
        public void Start()
        {
            // A fresh event on each Start, because Stop sets the field to null. The replay gets it
            // as an argument, so a Stop before the thread runs still reaches it.
            _stopEvent = new ManualResetEvent(false);
            var stopEvent = _stopEvent;

            // LongRunning gives the replay its own thread, since it waits in 1 ms steps until the
            // last time stamp.
            Task.Factory.StartNew(() => ProducePackets(stopEvent), TaskCreationOptions.LongRunning);
            RaiseStarted();
        }

        /// <summary>
        /// Stops the thread providing all the packets and raises the Stopped event.
        /// </summary>
        public void Stop()
        {
            if (_stopEvent != null)
            {
                _stopEvent.Set();
                // Nulling the field makes a second Stop only raise Stopped again without touching
                // the event.
                _stopEvent = null;
            }

            RaiseStopped();
        }

        private void ProducePackets(ManualResetEvent stopEvent)
        {
            var stopWatch = Stopwatch.StartNew();
            foreach (var timeStampedPacket in _timeStampedPackets)
            {
                // Time stamps are milliseconds since Start; a packet stamped 1500 is sent about
                // 1.5 s after replay begins.
                while (stopWatch.ElapsedMilliseconds < timeStampedPacket.TimeStampMilliSeconds)
                {
                    if (stopEvent.WaitOne(1))
                    {
                        // A stop ends the replay: neither this packet nor a later one is sent.
                        return;
                    }
                }

                // A Stop while earlier packets were handed on also ends the replay here.
                if (stopEvent.WaitOne(0))
                {
                    return;
                }

                switch (timeStampedPacket.Packet.PacketType)
                {
                    case PacketType.InitialData:
                        RaiseInitialDataPacketAvailable((InitialDataPacket)timeStampedPacket.Packet);
                        break;
                    case PacketType.Event:
                        RaiseEventPacketAvailable((EventPacket)timeStampedPacket.Packet);
                        break;
                    case PacketType.Data:
                        // Data packets are raised one at a time, each in its own single-item
                        // array.
                        RaiseDataPacketsAvailable(new[] { (DataPacket)timeStampedPacket.Packet });
                        break;
                }
            }

            stopWatch.Stop();
            // Calling Stop at the end raises Stopped after the last packet when nobody called Stop
            // yet.
            if (!stopEvent.WaitOne(0))
            {
                Stop();
            }
        }
    }
}
