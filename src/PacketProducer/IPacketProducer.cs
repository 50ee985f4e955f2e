/*
 * Declares the events a packet source raises: start and stop, the initial data packet, batches of
 * data packets, and single event packets.
 */
using System;
using Melmedex.SolutionMonitoring.ChartPackets;

namespace Melmedex.Study.SolutionController.Client.PacketProducer
{
    public interface IPacketProducer
    {
        event EventHandler Started;
        event EventHandler Stopped;
        event EventHandler<PacketAvailableEventArgs<InitialDataPacket>> InitialDataPacketAvailable;
        event EventHandler<PacketsAvailableEventArgs<DataPacket>> DataPacketsAvailable;
        event EventHandler<PacketAvailableEventArgs<EventPacket>> EventPacketAvailable;

    }
}
