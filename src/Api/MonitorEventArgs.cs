/*
 * Carries one event packet to OnEvent subscribers; only the constructor sets the packet.
 */
using Melmedex.SolutionMonitoring.ChartPackets;
using System;

namespace Melmedex.Study.SolutionController.Client.Api
    {
    public class MonitorEventArgs : EventArgs
        {
        public MonitorEventArgs(EventPacket packet)
                {
            Packet = packet;
            }
        public EventPacket Packet { get; private set; }
        }
    }
