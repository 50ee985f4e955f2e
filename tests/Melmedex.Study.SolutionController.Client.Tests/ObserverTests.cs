/*
 * Drives SolutionMonitorEventObserver through framework events with no solver running. The sample
 * run is stored in a monitor chart's ChartData. A ResumeChartsEvent carrying the model's
 * SolverSettings reference makes the observer rebuild that model's chart client, whose CSV export
 * is then compared with the recording. Other tests cover the new-charting mode, the republishing
 * of entity events as MonitorChart events, and which project events dispose the observer's
 * clients.
 */
using System.Linq;
using Melmedex.Core.DataModel;
using Melmedex.Core.Events;
using Melmedex.SolutionMonitoring.ChartPackets;
using Melmedex.Utilities;
using MonitorExample;
using Xunit;

namespace Melmedex.Study.SolutionController.Client.Tests
{
    public class ObserverTests : TestHost
    {
        private static StandardEvent ResumeEvent(StudyModel model)
        {
            var resume = new StandardEvent("ResumeChartsEvent");
            // The observer finds the model through this "SolverSettingsDataReference" entry.
            resume.AddData("SolverSettingsDataReference", model.SolverSettings.Reference);
            return resume;
        }

        [Fact]
        public void ResumeCharts_RebuildsChartFromStoredData_AndExportsItAsCsv()
        {
            StoreSampleRun(Model.MonitorChart);

            EventManager.FrameworkInstance.PublishAndWait(ResumeEvent(Model));

            Assert.Equal(SampleCsv(), ExportCsv(Model));
        }

        [Fact]
        public void ResumeCharts_ResumesTheClientOfTheEventsSolverSettings()
        {
            // AddModel gives the second model its own "Monitor" chart. The second model's export
            // is checked first, so a match shows that the reference in the event picks the client,
            // not merely the last one resumed.
            var second = AddModel("Simulation 2");
            StoreSampleRun(Model.MonitorChart);
            StoreSampleRun(second.MonitorChart);

            EventManager.FrameworkInstance.PublishAndWait(ResumeEvent(Model));
            EventManager.FrameworkInstance.PublishAndWait(ResumeEvent(second));

            Assert.Equal(SampleCsv(), ExportCsv(second));
            Assert.Equal(SampleCsv(), ExportCsv(Model));
        }

        [Fact]
        public void ExportChartToCSV_WithoutAMatchingChart_LeavesAnEmptyFile()
        {
            // With the chart removed before the resume, the export still writes the file but
            // leaves it empty.
            Factory.RemoveChartXY(Model.MonitorChart.Identifier);
            EventManager.FrameworkInstance.PublishAndWait(ResumeEvent(Model));

            Assert.Empty(ExportCsv(Model));
        }

        [Fact]
        public void NewCharting_ForwardsPacketsAndKeepsThemPerPrimaryTracker()
        {
            Features.Current.SetFeatureState("AIM.UseNewCharting", true);
            StoreSampleRun(Model.MonitorChart);

            EventManager.FrameworkInstance.PublishAndWait(ResumeEvent(Model));

            var client = Observer.GetChartClient(Model.SolverSettings.Reference);
            // The stored run is forwarded as one initial-packet event and one event carrying the
            // data packets, not as one event for each packet.
            Assert.Single(Events, e => e.Name == "MonitorChartInitialDataPacketAvailable");
            Assert.Single(Events, e => e.Name == "MonitorChartDataPacketsAvailable");
            // Primary tracker 100 of the sample recording expects tracker instances 100, 101 and
            // 102, and all ten data packets.
            Assert.Equal(new[] { 100, 101, 102 }, client.GetTrackerIntances(100).Select(t => t.Id));
            Assert.Equal(10, client.GetDataPackets(100).Count());
            // An unknown primary tracker gives the data of every chart.
            Assert.Equal(3, client.GetTrackerIntances(7).Count());
            Assert.Equal(client.GetDataPacketsForAllCharts(), client.GetDataPackets(7));
            // The chart itself is not drawn in this mode.
            Assert.Equal(0, Factory.GetChart(Model.MonitorChart.Identifier).DataSetCount());
        }

        [Fact]
        public void EntityEvents_AreRepublishedOnlyForMonitorCharts()
        {
            // Only the first set holds a monitor chart reference; the second holds the solver
            // settings reference, so events for it must not be republished.
            var charts = new DataReferenceSet(new[] { Model.MonitorChart.Reference });
            var others = new DataReferenceSet(new[] { Model.SolverSettings.Reference });
            foreach (var name in new[] { "EntityCreated", "EntitiesCreated", "EntitiesDeleted" })
            {
                foreach (var entities in new[] { charts, others })
                {
                    var @event = new StandardEvent(name);
                    @event.AddData("Entities", entities);
                    // Each of the three names is published once with each set, giving six events,
                    // followed by two EntityModified data events.
                    EventManager.FrameworkInstance.PublishAndWait(@event);
                }
            }

            EventManager.FrameworkInstance.PublishAndWait(new StandardDataEvent("EntityModified", charts));
            EventManager.FrameworkInstance.PublishAndWait(new StandardDataEvent("EntityModified", others));

            var republished = Events.Where(e => e.Name.StartsWith("MonitorChart")).ToList();
            // EntityCreated and EntitiesCreated both become MonitorChartCreated, EntitiesDeleted
            // becomes MonitorChartDeleted and EntityModified becomes MonitorChartModified. The
            // same set instance must be passed on unchanged.
            Assert.Equal(new[] { "MonitorChartCreated", "MonitorChartCreated", "MonitorChartDeleted", "MonitorChartModified" }, republished.Select(e => e.Name));
            Assert.All(republished, e => Assert.Same(charts, ((StandardEvent)e).GetData("Entities")));
        }

        [Fact]
        public void ProjectLifecycle_DisposesClientsExceptWhileAReplaceIsPending()
        {
            EventManager.FrameworkInstance.PublishAndWait(ResumeEvent(Model));
            // A ProjectAboutToReplace event on the "Project" topic disposes every client at once.
            EventManager.FrameworkInstance.PublishAndWait(new StandardEvent("ProjectAboutToReplace", "Project"));
            Assert.Empty(Observer.Clients);

            EventManager.FrameworkInstance.PublishAndWait(ResumeEvent(Model));
            // The replace announced above has not yet been followed by ProjectReplaced, so
            // DesignPointAboutToChange leaves the new client in place.
            EventManager.FrameworkInstance.PublishAndWait(new StandardEvent("DesignPointAboutToChange"));
            Assert.Single(Observer.Clients);

            EventManager.FrameworkInstance.PublishAndWait(new StandardEvent("ProjectReplaced", "Project"));
            // Once ProjectReplaced has ended the pending replace, DesignPointAboutToChange
            // disposes the client again.
            EventManager.FrameworkInstance.PublishAndWait(new StandardEvent("DesignPointAboutToChange"));
            Assert.Empty(Observer.Clients);

            // Without the Project topic the replace is not the observer's business.
            EventManager.FrameworkInstance.PublishAndWait(ResumeEvent(Model));
            EventManager.FrameworkInstance.PublishAndWait(new StandardEvent("ProjectAboutToReplace"));
            Assert.Single(Observer.Clients);
        }
    }
}
