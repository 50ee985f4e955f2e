/*
 * Adapts the packet producers to the monitor interface. Connect builds a socket producer, wraps it
 * in a buffered producer, attaches handlers to the buffered one and then starts the socket. Each
 * handler re-raises its packet on this object's own events, with this object as sender.
 * ConnectionDropped detaches every handler and raises OnEnd, so OnEnd ends the handler set for one
 * connection. Connect must run before Close, which uses the producers it creates.
 */
using System;
using Melmedex.SolutionMonitoring.ChartPackets;
using Melmedex.Study.Addin.Core;
using Melmedex.Study.SolutionController.Client.PacketProducer;

namespace Melmedex.Study.SolutionController.Client.Api
    {
    public class SolutionControllerService: IMonitorService
        {
        /// <summary>
        /// Each event starts with an empty delegate, so the handlers can raise it without a null
        /// check even when nobody has subscribed.
        /// </summary>
        public event EventHandler<PacketAvailableEventArgs<InitialDataPacket>> OnStart = delegate { };
        public event EventHandler<PacketsAvailableEventArgs<DataPacket>> OnUpdate = delegate { };
        public event EventHandler OnEnd = delegate { };
        public event EventHandler<MonitorEventArgs> OnEvent = delegate { };

        private WebSocketPacketProducer _webSocketPacketProducer;
        private BufferedPacketProducer _bufferedPacketProducer;

        /// <summary>
        /// Its value is its own name, "EndEventArg".
        /// </summary>
        public static string EndEventArg = nameof(EndEventArg);

        public SolutionControllerService()
            {
            }

        public void Connect(String uri)
            {
            _webSocketPacketProducer = new WebSocketPacketProducer(uri);
            _bufferedPacketProducer = new BufferedPacketProducer(_webSocketPacketProducer, 500, 100);

            _bufferedPacketProducer.Started += ConnectionStarted;
            _bufferedPacketProducer.Stopped += ConnectionDropped;
            _bufferedPacketProducer.InitialDataPacketAvailable += InitialDataPacketAvailable;
            _bufferedPacketProducer.EventPacketAvailable += EventPacketAvailable;
            _bufferedPacketProducer.DataPacketsAvailable += DataPacketsAvailable;
            // The socket starts only after the handlers are attached, so they are in place before
            // any message can arrive.
            _webSocketPacketProducer.Start();
            }

        /// <summary>
        /// Raises OnEnd right away through ConnectionDropped, which detaches from the producer, so
        /// the socket's close does not raise it a second time.
        /// </summary>
        public void Close()
            {
            _webSocketPacketProducer.Stop();
            ConnectionDropped(this, EventArgs.Empty);
            }

        void DataPacketsAvailable(object sender, PacketsAvailableEventArgs<DataPacket> e)
            {
            OnUpdate(this, e);
            }

        void EventPacketAvailable(object sender, PacketAvailableEventArgs<EventPacket> e)
            {
                // The event packet is taken out of the producer's args and wrapped again in
                // MonitorEventArgs.
                OnEvent(this, new MonitorEventArgs(e.Packet));
            }

        void InitialDataPacketAvailable(object sender, PacketAvailableEventArgs <InitialDataPacket> e)
            {
            OnStart(this, e);
            }

        void ConnectionDropped(object sender, EventArgs args)
            {
            _bufferedPacketProducer.Started -= ConnectionStarted;
            _bufferedPacketProducer.Stopped -= ConnectionDropped;
            _bufferedPacketProducer.InitialDataPacketAvailable -= InitialDataPacketAvailable;
            _bufferedPacketProducer.EventPacketAvailable -= EventPacketAvailable;
            _bufferedPacketProducer.DataPacketsAvailable -= DataPacketsAvailable;

            OnEnd(this, EventArgs.Empty);
            }

        void ConnectionStarted(object sender, EventArgs args)
            {
            }
        }
    }
