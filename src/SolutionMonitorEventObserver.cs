/*
 * Turns framework entity and project events into monitor chart and solution controller events, and
 * keeps one chart client per solver settings reference. The single instance subscribes itself to
 * the framework event manager as both observer and filter, so IsMatch decides which events reach
 * Receive. Receive republishes chart creation, deletion and modification under chart-specific
 * names, and creates or replaces clients when a solution controller starts or charts are resumed.
 * When a client reports its end, the matching solution controller process is awaited and dropped
 * from the running list, and a termination event is published. Project replacement and design
 * point changes dispose all clients.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Events;
using Melmedex.Study.Addin.Core;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Charts;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.SolverManager;
using Melmedex.Study.Core.SolverManager.SolutionControl;
using Melmedex.Study.Core.SolverManager.SolutionControl.Interfaces;
using Melmedex.Utilities;

namespace Melmedex.Study.SolutionController.Client
{
    public class SolutionMonitorEventObserver : Singleton<SolutionMonitorEventObserver>, IEventObserver, IEventFilter
    {
        /// <summary>
        /// Static lock taken around removals from the client list and from
        /// SolutionControllerHelpers.RunningProcesses.
        /// </summary>
        private static object lockObject = new object();
        /// <summary>
        /// HandleStartSolutionControllerEvent disposes and removes any client with the same
        /// reference before adding a new one, so a reference normally has at most one client here.
        /// </summary>
        private readonly List<SolutionControllerChartClient> _clients;
        /// <summary>
        /// Set while a project is being replaced; while it is true, RemoveAllChartData does
        /// nothing.
        /// </summary>
        private bool _isRevertPending;

        private SolutionMonitorEventObserver()
        {
            // Passing this twice registers the instance as the observer and as its own filter, so
            // only events that pass IsMatch are delivered to Receive.
            EventManager.FrameworkInstance.Subscribe(this, this);
            _clients = new List<SolutionControllerChartClient>();
        }

        public IEnumerable<SolutionControllerChartClient> Clients => _clients;

        /// <summary>
        /// Dispatches on the event name; an event with an expected name but of another event class
        /// fails the type check in its case and is ignored.
        /// </summary>
        public void Receive(IEvent eventInformation)
        {
            switch (eventInformation.Name)
            {
                case "EntityCreated":
                case "EntitiesCreated":
                {
                    if (!(eventInformation is StandardEvent standardEvent))
                    {
                        break;
                    }

                    // Only sets holding at least one reference typed MonitorChart go on; a set of
                    // other entities ends the case without publishing.
                    if (!(standardEvent.GetData("Entities") is DataReferenceSet entities) ||
                        !entities.Any(dataRef => dataRef.Type.Equals(nameof(MonitorChart))))
                    {
                        break;
                    }

                    // Each chart whose execution scope has solver settings gets its primary axis
                    // data refreshed through the solution controller proxy; charts without scope
                    // or settings are skipped, and a missing proxy is passed over by the
                    // null-conditional call.
                    foreach (var monitorChart in entities.OfType<MonitorChart>())
                    {
                        var executionScope = monitorChart.GetExecutionScope();
                        var solverSettings = executionScope?.GetSolverSettings();
                        if (solverSettings == null)
                        {
                            continue;
                        }

                        var solutionControllerService = executionScope.GetProxyInterface<IProvideSolutionControllerInformation>();
                        solutionControllerService?.UpdateChartPrimaryAxisData(monitorChart, solverSettings, true);
                    }

                    {
                        // The created event is published after the loop even when no chart was
                        // refreshed, and it carries the whole entity set.
                        var sourceString = EventHelper.BuildSourceString(typeof(SolutionControllerHelpers), MethodBase.GetCurrentMethod().Name);
                        var @event = new StandardEvent("MonitorChartCreated", source: sourceString);
                        @event.AddData("Entities", entities);
                        // Publishing goes to the command context's event manager while a command
                        // runs, otherwise to the framework one; every publishing path here makes
                        // the same choice and waits for delivery.
                        var eventManager = CurrentContext.AsCommandContext == null
                            ? EventManager.FrameworkInstance
                            : CurrentContext.AsCommandContext.EventManager;
                        eventManager.PublishAndWait(@event);
                    }
                    break;
                }
                // Deletion only republishes the set as MonitorChartDeleted; no client is touched.
                case "EntitiesDeleted":
                {
                    if (!(eventInformation is StandardEvent standardEvent))
                    {
                        break;
                    }

                    if (!(standardEvent.GetData("Entities") is DataReferenceSet entities) ||
                        !entities.Any(dataRef => dataRef.Type.Equals(nameof(MonitorChart))))
                    {
                        break;
                    }

                    var sourceString = EventHelper.BuildSourceString(typeof(SolutionControllerHelpers), MethodBase.GetCurrentMethod().Name);
                    var @event = new StandardEvent("MonitorChartDeleted", source: sourceString);
                    @event.AddData("Entities", entities);
                    var eventManager = CurrentContext.AsCommandContext == null
                        ? EventManager.FrameworkInstance
                        : CurrentContext.AsCommandContext.EventManager;
                    eventManager.PublishAndWait(@event);
                    break;
                }
                case "EntityModified":
                {
                    if (!(eventInformation is StandardDataEvent standardDataEvent))
                    {
                        break;
                    }

                    // Modification arrives as a StandardDataEvent, so the entities come from
                    // GetDataEntities rather than from an Entities data item.
                    var entities = standardDataEvent.GetDataEntities();
                    if (entities == null || !entities.Any(dataRef => dataRef.Type.Equals(nameof(MonitorChart))))
                    {
                        break;
                    }

                    var sourceString = EventHelper.BuildSourceString(typeof(SolutionControllerHelpers), MethodBase.GetCurrentMethod().Name);
                    var @event = new StandardEvent("MonitorChartModified", source: sourceString);
                    @event.AddData("Entities", entities);
                    var eventManager = CurrentContext.AsCommandContext == null
                        ? EventManager.FrameworkInstance
                        : CurrentContext.AsCommandContext.EventManager;
                    eventManager.PublishAndWait(@event);
                    break;
                }
                case "SolutionContollerStarted":
                {
                    if (!(eventInformation is StandardEvent standardEvent))
                    {
                        break;
                    }

                    var solverSettingsDataReference = standardEvent.GetData("SolverSettingsDataReference") as DataReference;
                    // Without a WebSocketUri item the default local URI is passed to the factory.
                    var webSocketUri = standardEvent.GetData("WebSocketUri") as string ?? "ws://localhost:8080/";
                    // The client is replaced before the UI event is published, so listeners to
                    // SolutionContollerStartedUI find the new client through Clients or
                    // GetChartClient.
                    HandleStartSolutionControllerEvent(webSocketUri, solverSettingsDataReference);

                    var sourceString = EventHelper.BuildSourceString(typeof(SolutionControllerHelpers), MethodBase.GetCurrentMethod().Name);
                    var @event = new StandardEvent("SolutionContollerStartedUI", source: sourceString);
                    @event.AddData("SolverSettingsDataReference", solverSettingsDataReference);

                    var eventManager = CurrentContext.AsCommandContext == null
                        ? EventManager.FrameworkInstance
                        : CurrentContext.AsCommandContext.EventManager;
                    eventManager.PublishAndWait(@event);
                    break;
                }
                // RemoveAllChartData must run before the flag is set, because it returns at once
                // while a revert is pending; the factory is reset as well.
                case "ProjectAboutToReplace":
                    RemoveAllChartData();
                    _isRevertPending = true;
                    Singleton<SolutionControllerChartClientFactory>.Instance.Reset();
                    break;
                // Clearing the flag lets later design point changes dispose clients again.
                case "ProjectReplaced":
                    _isRevertPending = false;
                    break;
                // Has no effect while a project replacement is pending.
                case "DesignPointAboutToChange":
                    RemoveAllChartData();
                    break;
                case "ResumeChartsEvent":
                    if (eventInformation is StandardEvent resumeEvent)
                    {
                        var solverSettingsDataReference = resumeEvent.GetData("SolverSettingsDataReference") as DataReference;
                        // A resume passes an empty URI to the factory instead of the default used
                        // on start.
                        const string webSocketUri = "";
                        HandleStartSolutionControllerEvent(webSocketUri, solverSettingsDataReference);
                        // Resumes the client just created for this reference.
                        GetChartClient(solverSettingsDataReference)?.ResumeCharts();
                    }

                    break;
            }
        }

        /// <summary>
        /// Must list every name handled in Receive, since only matching events are delivered; the
        /// project replacement names match only on the Project topic.
        /// </summary>
        public bool IsMatch(IEvent eventInformation)
        {
            return eventInformation.Name == "EntityCreated" ||
                   eventInformation.Name == "EntitiesCreated" ||
                   eventInformation.Name == "EntitiesDeleted" ||
                   eventInformation.Name == "EntityModified" ||
                   eventInformation.Name == "SolutionContollerStarted" ||
                   (eventInformation.Topic == "Project" && (
                       eventInformation.Name == "ProjectAboutToReplace" ||
                       eventInformation.Name == "ProjectReplaced")) ||
                   eventInformation.Name == "DesignPointAboutToChange" ||
                   eventInformation.Name == "DesignPointChanged" ||
                   eventInformation.Name == "ResumeChartsEvent";
        }

        /// <summary>
        /// Linear search using Equals; returns the first client with an equal reference, or null
        /// when none matches, so callers must handle null.
        /// </summary>
        public SolutionControllerChartClient GetChartClient(DataReference solverSettingsDataReference)
        {
            foreach (var client in _clients)
            {
                if (client.SolverSettingsDataReference.Equals(solverSettingsDataReference))
                {
                    return client;
                }
            }

            return null;
        }

        private void HandleStartSolutionControllerEvent(string webSocketUri, DataReference solverSettingsDataReference)
        {
            // ToList takes a snapshot so clients can be removed from _clients inside the loop;
            // this lookup compares references with ==, while GetChartClient uses Equals.
            foreach (var client in _clients.Where(client => client.SolverSettingsDataReference == solverSettingsDataReference).ToList())
            {
                // The handler is detached before Dispose, so this observer no longer handles OnEnd
                // from the replaced client.
                client.OnEnd -= ClientOnEnd;
                client.Dispose();
                lock (lockObject)
                {
                    _clients.Remove(client);
                }
            }

            var newSolutionControllerClient =
                Singleton<SolutionControllerChartClientFactory>.Instance.CreateChartClient(
                    solverSettingsDataReference, webSocketUri);

            // Subscribing to OnEnd lets ClientOnEnd clean up the process and publish the
            // termination event when this client ends.
            newSolutionControllerClient.OnEnd += ClientOnEnd;
            _clients.Add(newSolutionControllerClient);
        }

        /// <summary>
        /// Runs under the framework context; it returns without publishing when the args or the
        /// reference are missing or the reference cannot be bound to SolverSettings.
        /// </summary>
        private void ClientOnEnd(object sender, EndEventArgs endEventArgs)
        {
            using (CurrentContext.Use(AimFrameworkContext.Instance.Context))
            {
                if (endEventArgs?.SolverSettingsDataReference == null)
                {
                    return;
                }

                if (!endEventArgs.SolverSettingsDataReference.TryBind(out SolverSettings solverSettings))
                {
                    return;
                }

                // Only the first running process whose SolverSettings equals the bound one is
                // considered.
                SolutionControllerProcessInfo scProcess = null;
                foreach (var processInfo in SolutionControllerHelpers.RunningProcesses)
                {
                    if (processInfo.SolverSettings != solverSettings)
                    {
                        continue;
                    }

                    scProcess = processInfo;
                    // Waits in 500 ms steps and breaks when the counter passes 10, so at most 11
                    // waits, about 5.5 s, before giving up on a process that has not exited.
                    var waitCount = 0;
                    while (!processInfo.SCProcess.HasExited)
                    {
                        processInfo.SCProcess.WaitForExit(500);
                        if (++waitCount > 10)
                        {
                            break;
                        }
                    }

                    break;
                }

                // A process still running after the wait stays in the list; the end event below is
                // published either way.
                if (scProcess != null && scProcess.SCProcess.HasExited && SolutionControllerHelpers.RunningProcesses.Contains(scProcess))
                {
                    lock (lockObject)
                    {
                        SolutionControllerHelpers.RunningProcesses.Remove(scProcess);
                    }
                }

                GenerateEndOfMonitoringEvent(endEventArgs.SolverSettingsDataReference);
            }
        }

        private void GenerateEndOfMonitoringEvent(DataReference solverSettingsDataReference)
        {
            using (CurrentContext.Use(AimFrameworkContext.Instance.Context))
            {
                // Unlike the other events, the source here is only the method name, without a
                // type.
                var sourceString = MethodBase.GetCurrentMethod().Name;
                var @event = new StandardEvent("SolutionContollerTerminated", source: sourceString);

                // The event carries the data container's reference together with the settings
                // reference.
                DataContainerReference container = ((DataObjectContainer)DataContainerHelper.GetASimDataContainer()).ContainerReference;
                @event.AddData("Container", container);
                @event.AddData("SolverSettingsDataReference", solverSettingsDataReference);
                var eventManager = CurrentContext.AsCommandContext == null
                    ? EventManager.FrameworkInstance
                    : CurrentContext.AsCommandContext.EventManager;

                eventManager.PublishAndWait(@event);
            }
        }

        private void RemoveAllChartData()
        {
            // Disposal is skipped between ProjectAboutToReplace and ProjectReplaced.
            if (_isRevertPending)
            {
                return;
            }

            foreach (var client in _clients)
            {
                client.Dispose();
            }

            // Every client is disposed before the list is cleared; only the clear is done under
            // the lock.
            lock (lockObject)
            {
                _clients.Clear();
            }
        }
    }
}
