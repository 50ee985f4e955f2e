/*
 * Defines the contract a monitor client offers: Connect with a URI, Close, and four events that
 * report the start packet, batches of data packets, event packets and the end.
 */
using System;
using Melmedex.SolutionMonitoring.ChartPackets;
using Melmedex.Study.SolutionController.Client.PacketProducer;

namespace Melmedex.Study.SolutionController.Client.Api
    {
    public interface IMonitorService
        {
        event EventHandler<PacketAvailableEventArgs<InitialDataPacket>> OnStart;
        event EventHandler<PacketsAvailableEventArgs<DataPacket>> OnUpdate;
        event EventHandler OnEnd;
        event EventHandler<MonitorEventArgs> OnEvent;

        void Connect(String uri);
        void Close();
        }
    }
