/*
 * Base class for the client tests. Each constructor makes a new Project, sets it as the framework
 * context's project, adds a study model named "Simulation" with an XY chart labelled "Monitor",
 * and subscribes to the framework event manager to record published events. Test parallelisation
 * is switched off because the tests share the singleton observer, the factory, the feature states
 * and the event manager. Helpers store the sample run as a hub run would, build the expected CSV
 * from the recording, and export a client's chart as lines. Dispose undoes the shared state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Melmedex.Core;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Events;
using Melmedex.SolutionMonitoring.ChartPackets;
using Melmedex.Study.Addin.Core;
using Melmedex.Study.Core.Common.Charts;
using Melmedex.Study.Core.ExtensionMethods;
using MonitorExample;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melmedex.Study.SolutionController.Client.Tests
{
    /// <summary>
    /// Plays the host for one test: a fresh project with the example's study model and its chart,
    /// the observer, and a record of every event published through the framework's event manager.
    /// </summary>
    public abstract class TestHost : IEventObserver, IDisposable
    {
        /// <summary>
        /// Filled by Receive and read through Events, both under a lock on this list, because
        /// events can arrive from other threads.
        /// </summary>
        private readonly List<IEvent> _events = new List<IEvent>();

        protected TestHost()
        {
            AimFrameworkContext.Instance.Context.Project = Project;
            Model = AddModel("Simulation");
            // Subscribing after AddModel means events raised while the model is built are not
            // recorded, so Events holds what the test itself causes.
            EventManager.FrameworkInstance.Subscribe(this, null);
        }

        protected Project Project { get; } = new Project();
        protected StudyModel Model { get; }
        /// <summary>
        /// The same observer instance serves every test, which is why Dispose has to clear its
        /// clients.
        /// </summary>
        protected SolutionMonitorEventObserver Observer { get; } = Singleton<SolutionMonitorEventObserver>.Instance;
        protected SolutionControllerChartClientFactory Factory => SolutionControllerChartClientFactory.Instance;

        public IEvent[] Events
        {
            // Returns a copy taken under the lock, so callers can enumerate it while new events
            // keep arriving.
            get { lock (_events) return _events.ToArray(); }
        }

        public void Receive(IEvent eventInformation)
        {
            lock (_events) _events.Add(eventInformation);
        }

        protected StudyModel AddModel(string simulationName)
        {
            var model = new StudyModel(Project, simulationName);
            // The label "Monitor" is the ChartTag that ChartFactoryTests expects to find.
            Factory.CreateXYChart("Monitor", model.MonitorChart.Identifier);
            return model;
        }

        /// <summary>
        /// The packets of the sample recording, in order.
        /// </summary>
        protected static List<PacketBase> SamplePackets() =>
            JArray.Parse(File.ReadAllText(Host.SampleRecording)).Select(entry => PacketBase.DeserialiseFromJSon((string)entry["Message"])).ToList();

        /// <summary>
        /// Stores the sample run in the monitor chart's ChartData, as a hub run does.
        /// </summary>
        protected static void StoreSampleRun(MonitorChart monitorChart)
        {
            var packets = SamplePackets();
            // Single throws unless the recording holds exactly one initial packet.
            monitorChart.ChartData = new DataPacketContainer { InitialPacket = packets.OfType<InitialDataPacket>().Single() };
            // The first data set is renamed to this monitor chart's ID, so each model's stored run
            // names its own chart.
            monitorChart.ChartData.InitialPacket.ChartDataSets[0].Identifier = monitorChart.ID;
            monitorChart.ChartData.DataPackets.AddRange(packets.OfType<DataPacket>());
        }

        /// <summary>
        /// The CSV lines that a chart holding every point of the sample recording exports.
        /// </summary>
        protected static List<string> SampleCsv()
        {
            // The expected header, then one line for each data row with its values joined by
            // commas; invariant culture keeps a point as the decimal separator.
            var lines = new List<string> { "iteration,Continuity,Momentum" };
            lines.AddRange(SamplePackets().OfType<DataPacket>().SelectMany(p => p.Data)
                .Select(row => string.Join(",", row.Select(pair => pair.Value.ToString(CultureInfo.InvariantCulture)))));
            return lines;
        }

        protected List<string> ExportCsv(StudyModel model)
        {
            var path = Path.GetTempFileName();
            // Exports to a fresh temporary file, then reads the lines back and deletes the file.
            Observer.GetChartClient(model.SolverSettings.Reference).ExportChartToCSV(path);
            var lines = File.ReadAllLines(path).ToList();
            File.Delete(path);
            return lines;
        }

        public virtual void Dispose()
        {
            EventManager.FrameworkInstance.Unsubscribe(this);
            // ProjectReplaced first ends any replace left pending, so DesignPointAboutToChange
            // then disposes every client, as ObserverTests shows.
            EventManager.FrameworkInstance.PublishAndWait(new StandardEvent("ProjectReplaced", "Project"));
            EventManager.FrameworkInstance.PublishAndWait(new StandardEvent("DesignPointAboutToChange"));
            // Iterates over a copy because RemoveChartXY changes Charts during the loop.
            foreach (var chart in Factory.Charts.ToList())
                Factory.RemoveChartXY(new DataIdentifier(chart.ChartLabel));
            // Switches off all four flags that the tests turn on, so each test starts with every
            // feature off.
            foreach (var feature in new[] { "AIM.UseNewCharting", "AIM.ChartLayoutAxisScaleButton", "AIM.ChartLayoutAxisRangeandCSVExportControls", "AIM.MonitorByTime" })
                Melmedex.Utilities.Features.Current.SetFeatureState(feature, false);
        }
    }
}
