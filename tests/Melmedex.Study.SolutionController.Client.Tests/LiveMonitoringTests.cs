using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Melmedex.Core.Events;
using Melmedex.Core.Messaging;
using Melmedex.Study.Core.SolverManager.SolutionControl;
using MonitorExample;
using Xunit;

namespace Melmedex.Study.SolutionController.Client.Tests
{
    /// <summary>
    /// Runs the solver stand-in on a free loopback port, started and listed the way the example
    /// host does it.
    /// </summary>
    public class LiveMonitoringTests : TestHost
    {
        /// <summary>
        /// Each test instance takes its own port from Host.FreePort.
        /// </summary>
        private readonly int _port = Host.FreePort();
        private Process _solver;

        private void Start(string uri)
        {
            // The process starts before the started event is published, so the client made for
            // that event has a server to reach; the refusal and unreachable tests publish without
            // starting one.
            _solver = Host.StartSolver(Model.SolverSettings, Host.SampleRecording, _port);
            Host.PublishStarted(Model.SolverSettings.Reference, uri);
        }

        private static void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            // Checks every 50 ms and fails the test once 30 seconds have passed without the
            // condition holding.
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < 30000, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Matches recorded events by name, as the event manager delivered them to
        /// TestHost.Receive.
        /// </summary>
        private bool Published(string name) => Events.Any(e => e.Name == name);

        [Fact]
        public void WebSocket_FillsTheChartAndEndsWithTheSolver()
        {
            Start($"ws://127.0.0.1:{_port}/");

            // The Done event raises OnEnd before its SolverType 2 warning; the stand-in exits only once
            // the client has closed, and the OnEnd of that close removes the process.
            WaitFor(() => Events.OfType<StandardMessageEvent>().Any() &&
                          !SolutionControllerHelpers.RunningProcesses.Any(p => p.SCProcess == _solver));

            Assert.True(Published("SolutionContollerStartedUI"));
            var warning = Assert.Single(Events.OfType<StandardMessageEvent>());
            Assert.Equal(MessageType.WARNING, warning.Severity);
            Assert.Equal(Model.SolverSettings.Reference, warning.DataReference);
            Assert.True(_solver.HasExited);
            Assert.True(Published("SolutionContollerTerminated"));
            // The export must equal the header plus every data row of the recording, so no packet
            // may be lost on the WebSocket path.
            Assert.Equal(SampleCsv(), ExportCsv(Model));
        }

        [Fact]
        public void WebSocket_RefusedConnection_EndsTheMonitoring()
        {
            // No solver is listening on the port, so the connection is refused, yet the terminated
            // event must still be published.
            Host.PublishStarted(Model.SolverSettings.Reference, $"ws://127.0.0.1:{_port}/");

            WaitFor(() => Published("SolutionContollerTerminated"));
        }

        [Fact]
        public void Hub_FillsTheChartAndStoresItsDataForResume()
        {
            Start($"solver@http://127.0.0.1:{_port}/");

            // Waits up to 30 seconds for the solver to finish, so that all ten data packets have
            // been sent before the chart and ChartData are checked.
            Assert.True(_solver.WaitForExit(30000));
            Assert.Equal(SampleCsv(), ExportCsv(Model));
            Assert.Equal(10, Model.MonitorChart.ChartData.DataPackets.Count);

            // Resuming from the stored ChartData must rebuild the same CSV as the live run.
            var resume = new StandardEvent("ResumeChartsEvent");
            resume.AddData("SolverSettingsDataReference", Model.SolverSettings.Reference);
            EventManager.FrameworkInstance.PublishAndWait(resume);
            Assert.Equal(SampleCsv(), ExportCsv(Model));
        }

        [Fact]
        public void Hub_ThatCannotBeReached_PublishesAWarningAndStillMakesTheClient()
        {
            // The assertions follow PublishStarted directly with no WaitFor, so the warning and
            // the client are expected to be in place once the publish returns.
            Host.PublishStarted(Model.SolverSettings.Reference, $"solver@http://127.0.0.1:{_port}/");

            var warning = Assert.Single(Events.OfType<StandardMessageEvent>());
            Assert.Equal("ChartConnectionFailedEvent", warning.Headline);
            Assert.Equal(MessageType.WARNING, warning.Severity);
            Assert.NotNull(Observer.GetChartClient(Model.SolverSettings.Reference));
        }

        [Fact]
        public void Dispose_ClosesTheWebSocketAndRaisesOnEnd()
        {
            Start($"ws://127.0.0.1:{_port}/");
            var client = Observer.GetChartClient(Model.SolverSettings.Reference);
            var ended = 0;
            // Counted with Interlocked because the handler may run on another thread than the
            // test.
            client.OnEnd += (sender, e) => Interlocked.Increment(ref ended);
            // Gives the client time to connect before it is disposed.
            Thread.Sleep(300);

            client.Dispose();

            Assert.True(ended > 0);
            // The solver stand-in exits once its client has closed the socket.
            Assert.True(_solver.WaitForExit(30000));
        }

        [Fact]
        public void Dispose_StopsTheHubConnection()
        {
            Start($"solver@http://127.0.0.1:{_port}/");

            Observer.GetChartClient(Model.SolverSettings.Reference).Dispose();
            // Waits 1.5 seconds, longer than the one second the ten packets span, so any shortfall
            // comes from the stopped connection.
            Thread.Sleep(1500);

            // The recording's ten data packets span a second, so a client still connected stores them all.
            Assert.True((Model.MonitorChart.ChartData?.DataPackets.Count ?? 0) < 10);
        }

        public override void Dispose()
        {
            // Kills the process only if it is still running; tests that start no solver leave
            // _solver null.
            if (_solver != null && !_solver.HasExited)
                _solver.Kill();
            // Clears the shared process list so the next test does not see this test's processes.
            SolutionControllerHelpers.RunningProcesses.Clear();
            base.Dispose();
        }
    }
}
