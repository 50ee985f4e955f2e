/*
 * Implements the producer events once, so subclasses only decide when to raise them. Each
 * protected Raise method builds the matching args and invokes the event only if it has
 * subscribers. The two generic args classes wrap either one packet or a collection of packets, and
 * both are constrained to PacketBase types.
 */
using System;
using System.Collections.Generic;
using Melmedex.SolutionMonitoring.ChartPackets;

namespace Melmedex.Study.SolutionController.Client.PacketProducer
{
    public abstract class PacketProducerBase : IPacketProducer
    {
        public event EventHandler Started;
        public event EventHandler Stopped;
        public event EventHandler<PacketAvailableEventArgs<InitialDataPacket>> InitialDataPacketAvailable;
        public event EventHandler<PacketsAvailableEventArgs<DataPacket>> DataPacketsAvailable;
        public event EventHandler<PacketAvailableEventArgs<EventPacket>> EventPacketAvailable;

        /// <summary>
        /// The Raise methods are virtual, so a subclass can override one to intercept or change
        /// what is raised.
        /// </summary>
        protected virtual void RaiseStarted()
        {
            Started?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void RaiseStopped()
        {
            Stopped?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void RaiseInitialDataPacketAvailable(InitialDataPacket packet)
        {
            InitialDataPacketAvailable?.Invoke(this, new PacketAvailableEventArgs<InitialDataPacket>(packet));
        }

        /// <summary>
        /// Data packets are raised as a collection; a source that reads one packet at a time, like
        /// the socket producer, wraps each in a one-item array.
        /// </summary>
        protected virtual void RaiseDataPacketsAvailable(ICollection<DataPacket> packets)
        {
            DataPacketsAvailable?.Invoke(this, new PacketsAvailableEventArgs<DataPacket>(packets));
        }

        protected virtual void RaiseEventPacketAvailable(EventPacket packet)
        {
            EventPacketAvailable?.Invoke(this, new PacketAvailableEventArgs<EventPacket>(packet));
        }
    }

    public class PacketAvailableEventArgs<T> : EventArgs
    where T: PacketBase
    {
        public PacketAvailableEventArgs(T packet)
        {
            Packet = packet;
        }

        public T Packet { get; private set; }
    }

    public class PacketsAvailableEventArgs<T> : EventArgs
    where T : PacketBase
    {
        public PacketsAvailableEventArgs(ICollection<T> packets)
        {
            Packets = packets;
        }

        public ICollection<T> Packets { get; private set; }
    }
}
