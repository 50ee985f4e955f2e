using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melmedex.SolutionMonitoring.ChartPackets;

namespace Melmedex.Study.SolutionController.Client.PacketProducer
{
    /// <summary>
    /// This producer provides delayed and buffered data packets. Other packets are sent as soon as
    /// they come. Data packets are buffered and sent at time intervals.
    /// </summary>
    public class BufferedPacketProducer : PacketProducerBase
    {
        private readonly IPacketProducer _packetProducer;
        private int _delayMsBetweenDataPackets;
        private int _maxNumberOfDataPacketsOnEachSend;
        private readonly ConcurrentQueue<DataPacket> _dataPacketQueue;
        private ProducerState _producerState;
        private readonly Timer _timer;

        /// <summary>
        /// Stopping means the source has stopped but queued data packets are still being drained by
        /// the timer.
        /// </summary>
        private enum ProducerState
        {
            Stopped,
            Stopping,
            Running
        }

        /// <summary>
        /// Creates a new instance of type BufferedPacketProducer with default values:
        /// DelayMsBetweenDataPackets = -1
        /// MaxNumberOfDataPacketsOnEachSend = 1
        /// </summary>
        /// <param name="packetProducer">A packet producer</param>
        public BufferedPacketProducer(IPacketProducer packetProducer)
            : this(packetProducer, -1, 1)
        {
        }

        /// <summary>
        /// Creates a new instance of type BufferedPacketProducer with initial delay between data packets.
        /// MaxNumberOfDataPacketsOnEachSend = 1
        /// </summary>
        /// <param name="packetProducer">A packet producer</param>
        /// <param name="initialDelayMsBetweenDataPackets">The initial time delay in ms between each data packet</param>
        public BufferedPacketProducer(IPacketProducer packetProducer, int initialDelayMsBetweenDataPackets)
            : this(packetProducer, initialDelayMsBetweenDataPackets, 1)
        {
        }

        /// <summary>
        /// Creates a new instance of type BufferedPacketProducer with initial delay between data packets and
        /// maximum number of data packets on each send.
        /// </summary>
        /// <param name="packetProducer">A packet producer</param>
        /// <param name="initialDelayMsBetweenDataPackets">The initial time delay in ms between each data packet</param>
        /// <param name="maxNumberOfDataPacketsOnEachSend">The maximum number of data packets on each send</param>
        public BufferedPacketProducer(IPacketProducer packetProducer, int initialDelayMsBetweenDataPackets, int maxNumberOfDataPacketsOnEachSend)
        {
            ValidateDelayMsBetweenDataPackets(initialDelayMsBetweenDataPackets);
            ValidateMaxNumberOfDataPacketsOnEachSend(maxNumberOfDataPacketsOnEachSend);

            _packetProducer = packetProducer;
            DelayMsBetweenDataPackets = initialDelayMsBetweenDataPackets;
            MaxNumberOfDataPacketsOnEachSend = maxNumberOfDataPacketsOnEachSend;

            _dataPacketQueue = new ConcurrentQueue<DataPacket>();
            // Only data packets are buffered; initial and event packets are forwarded straight
            // away from their handlers.
            _packetProducer.Started += PacketProducer_Started;
            _packetProducer.Stopped += PacketProducer_Stopped;
            _packetProducer.InitialDataPacketAvailable += PacketProducer_InitialDataPacketAvailable;
            _packetProducer.DataPacketsAvailable += PacketProducer_DataPacketsAvailable;
            _packetProducer.EventPacketAvailable += PacketProducer_EventPacketAvailable;

            // The timer is created disabled and is armed only when the source producer raises
            // Started.
            _timer = new Timer(TimerCallback, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Gets or sets the delay in ms between each data packet.
        /// </summary>
        /// <remarks>DelayMsBetweenDataPackets must 100 or greater or -1 for no delay</remarks>
        public int DelayMsBetweenDataPackets
        {
            get => _delayMsBetweenDataPackets;

            set
            {
                // Returning on an unchanged value also avoids restarting the timer.
                if (_delayMsBetweenDataPackets == value)
                {
                    return;
                }

                ValidateDelayMsBetweenDataPackets(value);
                _delayMsBetweenDataPackets = value;
                if (_producerState != ProducerState.Stopped)
                {
                    // Updating delay time since the timer is already running
                    _timer.Change(0, DelayMsBetweenDataPackets);
                }
            }
        }

        /// <summary>
        /// Gets or sets the maximum number of data packets on each send.
        /// </summary>
        public int MaxNumberOfDataPacketsOnEachSend
        {
            get => _maxNumberOfDataPacketsOnEachSend;

            set
            {
                if (_maxNumberOfDataPacketsOnEachSend == value)
                {
                    return;
                }

                ValidateMaxNumberOfDataPacketsOnEachSend(value);
                _maxNumberOfDataPacketsOnEachSend = value;
            }
        }

        private static void ValidateDelayMsBetweenDataPackets(int initialDelayMsBetweenDataPackets)
        {
            // Accepts -1 or any value from 100 up; for example 50 throws, 100 and -1 pass.
            if (initialDelayMsBetweenDataPackets < 100 && initialDelayMsBetweenDataPackets != -1)
            {
                throw new ArgumentException("initialDelayMsBetweenDataPackets must be >= 100.");
            }
        }

        private static void ValidateMaxNumberOfDataPacketsOnEachSend(int maxNumberOfDataPacketsOnEachSend)
        {
            if (maxNumberOfDataPacketsOnEachSend < 1)
            {
                throw new ArgumentException("maxNumberOfDataPacketsOnEachSend must be >= 1.");
            }
        }

        private void PacketProducer_Started(object sender, EventArgs e)
        {
            Start();
        }

        private void PacketProducer_Stopped(object sender, EventArgs e)
        {
            // Nothing will be provided to _timer afterwards
            InitiateStop();
        }

        private void PacketProducer_InitialDataPacketAvailable(
            object sender,
            PacketAvailableEventArgs<InitialDataPacket> e)
        {
            RaiseInitialDataPacketAvailable(e.Packet);
        }

        private void PacketProducer_DataPacketsAvailable(
            object sender,
            PacketsAvailableEventArgs<DataPacket> e)
        {
            // Enqueue data packets and send them at TimerCallback
            foreach (var packet in e.Packets)
            {
                _dataPacketQueue.Enqueue(packet);
            }

            // With no delay (-1) the timer does not repeat, so the queue is sent here at once.
            while (DelayMsBetweenDataPackets == -1 && !_dataPacketQueue.IsEmpty)
            {
                TimerCallback(null);
            }
        }

        private void PacketProducer_EventPacketAvailable(
            object sender,
            PacketAvailableEventArgs<EventPacket> e)
        {
            RaiseEventPacketAvailable(e.Packet);
        }

        private void TimerCallback(object state)
        {
            // Sends at most MaxNumberOfDataPacketsOnEachSend per tick; for example with 3 per tick
            // and 500 ms delay, 10 queued packets go out over 4 ticks.
            var packets = new List<DataPacket>(MaxNumberOfDataPacketsOnEachSend);
            bool isQueueEmpty = false;
            for (var i = 0; i < MaxNumberOfDataPacketsOnEachSend; i++)
            {
                if (_dataPacketQueue.TryDequeue(out DataPacket packet))
                {
                    packets.Add(packet);
                }
                else
                {
                    isQueueEmpty = true;
                    break;
                }
            }

            if (packets.Any())
            {
                RaiseDataPacketsAvailable(packets);
            }
            
            // Stop is raised only once a tick finds the queue empty, so every packet queued before
            // the source stopped is sent first.
            if (isQueueEmpty && _producerState == ProducerState.Stopping)
            {
                Stop();
            }
        }

        private void Start()
        {
            _producerState = ProducerState.Running;
            // With no delay (-1) the callback runs once at start and never again; the source's
            // handlers then send the queue.
            _timer.Change(0, DelayMsBetweenDataPackets);
            RaiseStarted();
        }

        private void InitiateStop()
        {
            // Ignores a stop before Start or a repeated stop, so a stopped producer does not go
            // back to Stopping.
            if (_producerState != ProducerState.Running)
            {
                return;
            }

            _producerState = ProducerState.Stopping;
            // Unhooking from the source guarantees nothing new is enqueued while the queue drains.
            _packetProducer.Started -= PacketProducer_Started;
            _packetProducer.Stopped -= PacketProducer_Stopped;
            _packetProducer.InitialDataPacketAvailable -= PacketProducer_InitialDataPacketAvailable;
            _packetProducer.DataPacketsAvailable -= PacketProducer_DataPacketsAvailable;
            _packetProducer.EventPacketAvailable -= PacketProducer_EventPacketAvailable;

            // With no delay (-1) no tick follows, so the rest of the queue is sent here and the
            // last call stops.
            while (DelayMsBetweenDataPackets == -1 && _producerState == ProducerState.Stopping)
            {
                TimerCallback(null);
            }
        }

        private void Stop()
        {
            _producerState = ProducerState.Stopped;
            // Disarms the timer so no further callbacks run after RaiseStopped.
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            RaiseStopped();
        }
    }
}
