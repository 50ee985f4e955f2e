/*
 * Turns messages from a WebSocket into producer events. Each received message is deserialised into
 * a packet and raised according to its type, and a message that fails to deserialise is dropped.
 * An event packet marking the end of the simulation schedules Stop one second later. The socket's
 * Closed event raises Stopped, whatever closed the socket.
 */
using System;
using Melmedex.SolutionMonitoring.ChartPackets;
using WebSocket4Net;

namespace Melmedex.Study.SolutionController.Client.PacketProducer
{
    public class WebSocketPacketProducer : PacketProducerBase
    {
        /// <summary>
        /// Runs an action once on a thread-pool thread after a delay. The timer is created stopped
        /// and armed only after construction, so the callback cannot fire before the variable is
        /// assigned. The caller keeps the returned timer, so it is not collected before it fires.
        /// </summary>
        private static class OneShotTimer
        {
            public static System.Threading.Timer RunAfter(TimeSpan delay, Action action)
            {
                var timer = new System.Threading.Timer(
                    state => { action.Invoke(); },
                    null,
                    System.Threading.Timeout.Infinite,
                    System.Threading.Timeout.Infinite);

                // A period of Infinite makes the timer fire once; the cast truncates fractional
                // milliseconds, so a 1.5 ms delay becomes 1 ms.
                timer.Change((long) delay.TotalMilliseconds, System.Threading.Timeout.Infinite);
                return timer;
            }
        }

        private readonly WebSocket _webSocket;
        private System.Threading.Timer _stopTimer;

        public WebSocketPacketProducer(string uri = "ws://localhost:8080/")
        {
            _webSocket = new WebSocket(uri);

            _webSocket.MessageReceived += WebSocket_MessageReceived;
            _webSocket.Closed += WebSocket_Closed;

        }

        public void Start()
        {
            // Open is skipped while the socket is already open or connecting, and Started is
            // raised as soon as Open is called, not when the connection is established.
            if (_webSocket.State != WebSocketState.Open &&
                _webSocket.State != WebSocketState.Connecting)
            {
                _webSocket.Open();
                RaiseStarted();
            }
        }

        public void Stop()
        {
            // The state checks let Stop be called more than once, for example by Close and by the
            // end-of-simulation timer, and Close reaches the socket only in the other states.
            if (_webSocket.State != WebSocketState.Closed
                && _webSocket.State != WebSocketState.Closing
                && _webSocket.State != WebSocketState.None)
                _webSocket.Close();
        }

        private void WebSocket_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            var json = e.Message;

            PacketBase packet;
            try
            {
                packet = PacketBase.DeserialiseFromJSon(json);
            }
            catch (Exception)
            {
                return;
            }

            // Packet types other than these three cases are ignored.
            switch (packet.PacketType)
            {
                case PacketType.Data:
                    RaiseDataPacketsAvailable(new[] {(DataPacket) packet});
                    break;

                case PacketType.InitialData:
                    RaiseInitialDataPacketAvailable((InitialDataPacket) packet);
                    break;

                case PacketType.Event:
                    var eventPacket = (EventPacket) packet;
                    RaiseEventPacketAvailable(eventPacket);
                    if (eventPacket.HasEndOfSimulationEventData())
                        _stopTimer = OneShotTimer.RunAfter(TimeSpan.FromSeconds(1), () => Stop());
                    break;
            }
        }

        private void WebSocket_Closed(object sender, EventArgs e)
        {
            RaiseStopped();
        }
    }
}
