/*
 * Feeds solver monitor data into XY charts and lets callers export the first matching chart to
 * CSV. Data arrives either through an IMonitorService or a SignalR hub, chosen by the form of the
 * URI passed to the constructor. Either way an initial packet must come before data packets:
 * InitializeChart sets up data sets and primary trackers, and HandleDataPackets then appends
 * points to them. A feature flag picks between two paths. With the flag on, packets are buffered
 * and republished as framework events. With it off, the client fills and refreshes the supplied
 * charts directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Charts.Interfaces;
using Melmedex.Core.DataModel;
using Melmedex.Study.Core.Common;
using Melmedex.Study.SolutionController.Client.Api;
using Melmedex.Charts;
using Melmedex.Core.Annotations;
using Melmedex.Core.Commands;
using Melmedex.Core.Locale;
using Melmedex.Study.SolutionController.Client.PacketProducer;
using Melmedex.Core.Events;
using Melmedex.Study.Addin.Core;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common.Charts;
using Melmedex.Study.Core.SolverManager.SolutionControl;
using Melmedex.SolutionMonitoring.ChartPackets;
using Melmedex.Utilities;
using Melmedex.Utilities.FormatWriter;
using Microsoft.AspNet.SignalR.Client;

namespace Melmedex.Study.SolutionController.Client
{
    /// <summary>
    /// Manages the charts of one solver settings object for one solve. All dictionaries are plain
    /// collections with no locking.
    /// </summary>
    [Api]
    public sealed class SolutionControllerChartClient : IDisposable
    {
        /// <summary>
        /// All charts the caller supplied; FilteredCharts narrows them to those that match monitor
        /// charts of the current design point.
        /// </summary>
        private readonly IEnumerable<IChartXY> _charts;
        /// <summary>
        /// Chart label to the tracker id whose value is used as the X coordinate of every point on
        /// that chart.
        /// </summary>
        private readonly Dictionary<string, int> _primaryTrackerIds;
        /// <summary>
        /// Chart label to (tracker id to data set); filled only by the non-flag InitializeChart
        /// path and read by HandleDataPackets.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, DataSetXY<double?, double?>>> _dataSetsCharts;
        /// <summary>
        /// Buffered rows of data keyed by DataPacket.Id, filled only on the feature-flag path and
        /// read back through GetDataPackets.
        /// </summary>
        private readonly Dictionary<int, List<List<DataPacketPair>>> _dataPacketBuffer;
        /// <summary>
        /// Tracker instances keyed by the initial packet's PrimaryTrackerId, filled only on the
        /// feature-flag path.
        /// </summary>
        private readonly Dictionary<int, List<TrackerInstance>> _trackerInstances;
        /// <summary>
        /// Starts false, so the non-flag path records data without redrawing until a caller sets
        /// CanUpdateChart to true.
        /// </summary>
        private bool _canUpdateChart;

        private readonly DataReference _solverSettingsDataReference;
        private readonly SolverSettings _solverSettings;

        private readonly IMonitorService _service;
        private readonly HubConnection _hubConnection;
        private readonly IHubProxy _hubProxy;

        [Api]
        public delegate void EndEventHandler(DataReference solverSettings);

        [Api]
        public event EventHandler<EndEventArgs> OnEnd = delegate { };

        internal SolutionControllerChartClient(DataReference solverSettingsDataReference, IEnumerable<IChartXY> charts,
            IMonitorService service, string webSocketUri)
        {
            _charts = charts;
            _solverSettingsDataReference = solverSettingsDataReference;

            // Binding runs inside the framework context; if TryBind fails, _solverSettings stays
            // null and FilteredCharts yields no charts.
            using (CurrentContext.Use(AimFrameworkContext.Instance.Context))
            {
                if (_solverSettingsDataReference != null)
                {
                    _solverSettingsDataReference.TryBind(out _solverSettings);
                }
            }

            _dataSetsCharts = new Dictionary<string, Dictionary<int, DataSetXY<double?, double?>>>();
            _dataPacketBuffer = new Dictionary<int, List<List<DataPacketPair>>>();
            _trackerInstances = new Dictionary<int, List<TrackerInstance>>();
            _primaryTrackerIds = new Dictionary<string, int>();

            // An empty or null URI leaves the client with neither a service nor a hub connection,
            // so no packets arrive unless ResumeCharts replays stored ones.
            if (!string.IsNullOrEmpty(webSocketUri))
            {
                // A URI without "http" is handed to the monitor service; any other goes to a
                // SignalR hub connection.
                if (!webSocketUri.Contains("http"))
                {
                    _service = service;
                    InitializeService(webSocketUri);
                }
                else
                {
                    var name = string.Empty;
                    // A value of the form <name>@http... is split at the first '@': the part
                    // before it is the hub name and the rest is the connection URI.
                    if (webSocketUri.Contains("@http"))
                    {
                        var index = webSocketUri.IndexOf('@');
                        name = webSocketUri.Substring(0, index);
                        webSocketUri = webSocketUri.Substring(index + 1);
                    }

                    try
                    {
                        _hubConnection = new HubConnection(webSocketUri);
                        _hubProxy = _hubConnection.CreateHubProxy(name);
                        // Handlers are registered before Start so no message from the hub is
                        // missed between connecting and subscribing.
                        _hubProxy.On<InitialDataPacket>("ReceiveChartInitialData", ReceiveChartInitialData);
                        _hubProxy.On<DataPacket>("ReceiveChartData", ReceiveChartData);
                        _hubProxy.On("StopChartingConnection", StopCharting);
                        // Start and the Ping call block the constructor until the connection
                        // answers or fails.
                        _hubConnection.Start().Wait();
                        var testConnection = _hubProxy.Invoke<int>("Ping");
                        // Any Ping reply other than 1 is treated as a failed connection and routed
                        // into the catch below.
                        if (testConnection.Result != 1)
                        {
                            throw new Exception();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Connection failures are reported as a warning event and not rethrown, so
                        // the client is still constructed, just without a working hub connection.
                        var message = Message.Format("Exception: Connection of charting client to solver could not be ensured, {0}", ex.Message);
                        var exceptionThrown = new StandardMessageEvent(Melmedex.Core.Messaging.MessageType.WARNING, "ChartConnectionFailedEvent", "Study", message, null, null, null, Melmedex.Core.Messaging.MessageType.WARNING, _solverSettingsDataReference);
                        CurrentContext.AsQueryContext.EventManager.PublishAndWait(exceptionThrown);
                    }
                }
            }
        }

        /// <summary>
        /// Replays the initial and data packets stored on each MonitorChart that has ChartData,
        /// rebuilding chart state through the same paths used for live packets.
        /// </summary>
        public void ResumeCharts()
        {
            var monitorCharts = _solverSettings.GetExecutionScope().GetObjects<MonitorChart>();
            foreach (var monitorChart in monitorCharts.Where(monitorChart => monitorChart.ChartData != null))
            {
                InitializeChart(monitorChart.ChartData.InitialPacket);
                HandleDataPackets(monitorChart.ChartData.DataPackets);
            }
        }

        /// <summary>
        /// Handlers are attached before Connect so that start, update, event and end notifications
        /// are all observed.
        /// </summary>
        private void InitializeService(string webSocketUri)
        {
            _service.OnStart += ServiceOnStart;
            _service.OnUpdate += ServiceOnUpdate;
            _service.OnEvent += ServiceOnEvent;
            _service.OnEnd += ServiceOnEnd;
            _service.Connect(webSocketUri);
        }

        private void ServiceOnEnd(object sender, EventArgs e)
        {
            OnEnd(this, new EndEventArgs(_solverSettingsDataReference));
        }

        private void ServiceOnEvent(object sender, MonitorEventArgs monitorEventArgs)
        {
            HandleEventPacket(monitorEventArgs.Packet);
        }

        /// <summary>
        /// Yields each supplied chart whose ChartLabel equals the ID of a MonitorChart under the
        /// PhysicsDefinition parent, in monitor-chart order; a chart matching two monitor charts is
        /// yielded twice. Because it is an iterator, it re-reads the design point on every
        /// enumeration.
        /// </summary>
        private IEnumerable<IChartXY> FilteredCharts()
        {
            if (_solverSettings == null)
            {
                yield break;
            }

            var designPoint = _solverSettings.GetParentForCurrentPath() as PhysicsDefinition;

            if (designPoint != null)
            {
                var monitorCharts = designPoint.GetChildObjects<MonitorChart>();

                foreach (var chart in monitorCharts)
                {
                    foreach (var includedChart in _charts)
                    {
                        if (includedChart.ChartLabel == chart.ID)
                        {
                            yield return includedChart;
                        }
                    }
                }
            }
        }

        [Api]
        public void ExportChartToCSV(string filePath)
        {
            using (var writer = new CsvWriter(filePath, false))
            {
                var chart = FilteredCharts().FirstOrDefault();
                if (chart == null)
                {
                    return;
                }

                var headerLineFields = new LineFields(chart.DataSetCount() + 1) { "iteration" };
                var maxValues = 0;
                for (var i = 0; i < chart.DataSetCount(); i++)
                {
                    if (chart.FindDataSet(i) is DataSetXY<double?, double?> xydataset)
                    {
                        headerLineFields.Add(xydataset.Label);
                        maxValues = Math.Max(xydataset.XData.Count, maxValues);
                    }
                }

                writer.WriteLineFields(headerLineFields);
                for (var row = 0; row < maxValues; row++)
                {
                    var lineFields = new LineFields(chart.DataSetCount() + 1);
                    for (var i = 0; i < chart.DataSetCount(); i++)
                    {
                        if (!(chart.FindDataSet(i) is DataSetXY<double?, double?> xydataset))
                        {
                            // A non-XY data set still takes up its cells, plus the iteration cell
                            // when it is set 0, so later columns stay aligned under the header.
                            if (i == 0) lineFields.Add(string.Empty);
                            lineFields.Add(string.Empty);
                            continue;
                        }
                        // Only the first data set supplies the iteration column; the other sets
                        // contribute their Y values alone.
                        if (i == 0)
                            if (row < xydataset.XData.Count && xydataset.XData[row].HasValue)
                                lineFields.Add(xydataset.XData[row].Value);
                            else
                                lineFields.Add(string.Empty);
                        if (row < xydataset.YData.Count && xydataset.YData[row].HasValue)
                            lineFields.Add(xydataset.YData[row].Value);
                        else
                            lineFields.Add(string.Empty);
                    }
                    writer.WriteLineFields(lineFields);
                }
            }
        }

        public void Dispose()
        {
            CloseWebSocketConnection();
            // Disposing stops a started hub connection, so its callbacks end with the client.
            _hubConnection?.Dispose();
        }

        /// <summary>
        /// Closes only the monitor service; a hub connection is stopped by StopCharting or by
        /// Dispose.
        /// </summary>
        public void CloseWebSocketConnection()
        {
            _service?.Close();
        }

        [Api]
        public bool CanUpdateChart
        {
            get => _canUpdateChart;
            // Refreshes only on a false-to-true change, so points buffered while updates were off
            // are drawn at once.
            set
            {
                if (_canUpdateChart != value)
                {
                    _canUpdateChart = value;
                    if (_canUpdateChart)
                        RefreshCharts();
                }
            }
        }

        [Api]
        public DataReference SolverSettingsDataReference
        {
            get
            {
                return _solverSettingsDataReference;
            }
        }

        private void ServiceOnStart(object sender, PacketAvailableEventArgs<InitialDataPacket> e)
        {
            InitializeChart(e.Packet);
        }

        private void ServiceOnUpdate(object sender, PacketsAvailableEventArgs<DataPacket> e)
        {
            HandleDataPackets(e.Packets);
        }

        /// <summary>
        /// Sets up chart state from an initial packet. With the new-charting flag on, it resets and
        /// stores tracker instances for the packet's primary tracker and publishes them as an
        /// event. With the flag off, it builds one data set per non-primary tracker for every
        /// filtered chart and records the tracker that supplies X values.
        /// </summary>
        private void InitializeChart(InitialDataPacket packet)
        {
            if (Features.Current.GetFeatureState("AIM.UseNewCharting").IsEnabled)
            {
                // Clearing first means a repeated initial packet for the same primary tracker
                // replaces the earlier buffers.
                Clear(packet.PrimaryTrackerId);
                if (packet.ChartDataSets == null)
                    return;
                foreach (var tracker in packet.TrackerInstances)
                {
                    if (!_trackerInstances.ContainsKey(packet.PrimaryTrackerId))
                        _trackerInstances[packet.PrimaryTrackerId] = new List<TrackerInstance>();
                    _trackerInstances[packet.PrimaryTrackerId].Add(tracker);
                }
                var sourceString = EventHelper.BuildSourceString(typeof(SolutionControllerHelpers), System.Reflection.MethodBase.GetCurrentMethod().Name);
                var chartUpdateAvailableEvent = new StandardEvent("MonitorChartInitialDataPacketAvailable", null, sourceString);
                chartUpdateAvailableEvent.AddData("InitialDataPacket", packet);
                chartUpdateAvailableEvent.AddData("SolverSettingsDataReference", _solverSettingsDataReference);
                // Falls back to the framework event manager when no command context is current.
                var eventManager = CurrentContext.AsCommandContext?.EventManager ?? Melmedex.Core.Events.EventManager.FrameworkInstance;
                eventManager.PublishAndWait(chartUpdateAvailableEvent);
                return;
            }
            var initialDataPacketPrimaryTrackerId = packet.PrimaryTrackerId;
            var isPrimaryTrackerId = false;
            var isChartWithDataSet = false;

            foreach (var chart in FilteredCharts())
            {
                // Each chart may be initialised only once per client, since _dataSetsCharts is
                // never cleared.
                if (_dataSetsCharts.ContainsKey(chart.ChartLabel))
                {
                    throw new InvalidOperationException($"Chart {chart.ChartLabel} already initialized");
                }

                _dataSetsCharts.Add(chart.ChartLabel, new Dictionary<int, DataSetXY<double?, double?>>());

                var newDataSets = new List<DataSetXY<double?, double?>>();
                if (packet.ChartDataSets == null)
                    return;
                // Chart data sets are linked to a chart by an Identifier equal to its ChartLabel.
                foreach (var chartDataSet in packet.ChartDataSets.Where(chartDataSet => chartDataSet.Identifier == chart.ChartLabel))
                {
                    isChartWithDataSet = true;
                    foreach (var tracker in packet.TrackerInstances)
                    {
                        // The tracker named as the data set's primary tracker becomes the X
                        // source; others listed in DataSets become plotted series.
                        if (tracker.Id == chartDataSet.PrimaryTrackerId)
                        {
                            if (_primaryTrackerIds.ContainsKey(chart.ChartLabel))
                            {
                                _primaryTrackerIds[chart.ChartLabel] = chartDataSet.PrimaryTrackerId;
                            }
                            else
                            {
                                _primaryTrackerIds.Add(chart.ChartLabel, chartDataSet.PrimaryTrackerId);
                            }
                            isPrimaryTrackerId = true;
                            // A double-precision tracker other than "Iteration" gets a continuous
                            // bottom axis before the label is set on it.
                            if (tracker.DataType == TrackerInstance.DoublePecisionDataTypeAsString && tracker.Name != "Iteration")
                            {
                                chart.AxisBottom = new AxisContinuous();
                            }
                            var axisLabel = Message.FormatWithContext("Melmedex.Study.TrackerDescriptors", tracker.Name);
                            if (!string.IsNullOrEmpty(tracker.Units))
                                axisLabel += " " + tracker.Units;
                            chart.AxisBottom.Label = axisLabel;
                        }
                        else if (chartDataSet.DataSets != null &&
                                 chartDataSet.DataSets.Any(dataSet => dataSet != null && dataSet.Id == tracker.Id) &&
                                 !_dataSetsCharts[chart.ChartLabel].ContainsKey(tracker.Id))
                        {
                            var axisLabel = Message.FormatWithContext("Melmedex.Study.TrackerDescriptors", tracker.Name);
                            if (!string.IsNullOrEmpty(tracker.Units))
                                axisLabel += " " + tracker.Units;
                            var newDataSet = new DataSetXY<double?, double?>(tracker.Id.ToString(), axisLabel)
                            {
                                Unit = tracker.UnitCategory
                            };
                            _dataSetsCharts[chart.ChartLabel].Add(tracker.Id, newDataSet);
                            newDataSets.Add(newDataSet);
                        }
                    }
                }

                //In convergence check charts, the primary tracker is just the iteration, and the others are the actual convergence trackers
                if (isChartWithDataSet && !isPrimaryTrackerId)
                {
                    foreach (var chartDataSet in packet.ChartDataSets.Where(chartDataSet => chartDataSet.Identifier == chart.ChartLabel))
                    {
                        foreach (var tracker in packet.TrackerInstances)
                        {
                            if (tracker.Id == initialDataPacketPrimaryTrackerId)
                            {
                                _primaryTrackerIds.Add(chart.ChartLabel, initialDataPacketPrimaryTrackerId);
                                isPrimaryTrackerId = true;
                                chart.AxisBottom.Label = Message.Format(tracker.Name);
                            }
                            else if (chartDataSet.DataSets != null &&
                                     chartDataSet.DataSets.Any(dataSet => dataSet != null && dataSet.Id == tracker.Id) &&
                                     !_dataSetsCharts[chart.ChartLabel].ContainsKey(tracker.Id))
                            {
                                var newDataSet = new DataSetXY<double?, double?>(tracker.Id.ToString(),
                                    Message.FormatWithContext("Melmedex.Study.TrackerDescriptors", tracker.Name))
                                {
                                    Unit = tracker.UnitCategory
                                };
                                _dataSetsCharts[chart.ChartLabel].Add(tracker.Id, newDataSet);
                                newDataSets.Add(newDataSet);
                            }
                        }
                    }

                    // If the packet-level id also has no tracker instance, the chart cannot place
                    // points, so initialisation fails.
                    if (!isPrimaryTrackerId)
                    {
                        throw new InvalidOperationException(
                            $"InitialDataPacket does not contain a TrackerInstance for the PrimaryTrackerId");
                    }
                }

                // Axes are labelled before the new data sets replace the chart's old ones and it
                // redraws.
                InitializeAxisData(chart);
                ResetChartWithNewData(chart, newDataSets);
                // Both flags live outside the chart loop, so they are reset for the next chart.
                isChartWithDataSet = false;
                isPrimaryTrackerId = false;
            }
        }

        /// <summary>
        /// Sets the left axis label from whether the matching MonitorChart has any monitor in the
        /// Convergence category, then refreshes the axes whether or not a match was found.
        /// </summary>
        private void InitializeAxisData(IChartXY chart)
        {
            var designPoint = _solverSettings.GetParentForCurrentPath() as PhysicsDefinition;

            if (designPoint != null)
            {
                var monitorCharts = designPoint.GetChildObjects<MonitorChart>();

                foreach (var monitorChart in monitorCharts)
                {
                    if (monitorChart.ID != chart.ChartLabel)
                        continue;
                    var hasConvergenceMonitor = monitorChart.Monitors.Any(monitor => monitor.Category == TrackerCategory.Convergence);
                    chart.AxisLeft.Label = hasConvergenceMonitor ? Message.Format("Value") : Message.Format("Convergence");
                    break;
                }
            }
            chart.RefreshAxes();
        }

        /// <summary>
        /// Acts only on the first Done event: it raises OnEnd and, when SolverType is 2, publishes
        /// a warning that convergence criteria were not met. It then returns, so later events in
        /// the packet are ignored.
        /// </summary>
        private void HandleEventPacket(EventPacket packet)
        {
            foreach (var eventData in packet.Events)
            {
                // A null entry ends processing of the whole packet, not just that entry.
                if (eventData == null) return;

                if (eventData.EventType == EventType.Done)
                {
                    OnEnd(this, new EndEventArgs(_solverSettingsDataReference));

                    switch (eventData.SolverType)
                    {
                        case 2:
                            {
                                var severity = Melmedex.Core.Messaging.MessageType.WARNING;
                                var message = Message.Format("The solution update stopped before the specified convergence criteria were met. See the Judging Convergence topic in the Help Viewer for advice.");
                                var headline = Message.Format(eventData.Headline);
                                var subject = Message.Format(eventData.Solver);

                                var notification = new StandardMessageEvent(
                                    severity,
                                    headline,
                                    subject,
                                    message,
                                    null,
                                    string.Empty,
                                    string.Empty,
                                    Melmedex.Core.Messaging.MessageType.INFORMATION,
                                    _solverSettingsDataReference
                                );
                                var eventManager = CurrentContext.AsCommandContext?.EventManager ?? Melmedex.Core.Events.EventManager.FrameworkInstance;
                                eventManager.PublishAndWait(notification);
                            }
                            break;

                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Adds rows of tracker values to the charts. With the flag on, rows are buffered by packet
        /// Id and republished as an event. With it off, each row becomes one point per non-primary
        /// data set, using the primary tracker's value as X.
        /// </summary>
        private void HandleDataPackets(IEnumerable<DataPacket> packets)
        {
            if (Features.Current.GetFeatureState("AIM.UseNewCharting").IsEnabled)
            {
                foreach (var packet in packets)
                {
                    foreach (var dataPacketList in packet.Data)
                    {
                        // Each element of packet.Data is one row of id/value pairs, kept as a unit
                        // so that consumers can rebuild points later.
                        if (!_dataPacketBuffer.ContainsKey(packet.Id))
                            _dataPacketBuffer[packet.Id] = new List<List<DataPacketPair>>();
                        _dataPacketBuffer[packet.Id].Add(dataPacketList);
                    }
                }
                var sourceString = EventHelper.BuildSourceString(typeof(SolutionControllerHelpers), System.Reflection.MethodBase.GetCurrentMethod().Name);
                var chartUpdateAvailableEvent = new StandardEvent("MonitorChartDataPacketsAvailable", null, sourceString);
                chartUpdateAvailableEvent.AddData("DataPacket", packets);
                chartUpdateAvailableEvent.AddData("SolverSettingsDataReference", _solverSettingsDataReference);
                var eventManager = CurrentContext.AsCommandContext?.EventManager ?? Melmedex.Core.Events.EventManager.FrameworkInstance;
                eventManager.PublishAndWait(chartUpdateAvailableEvent);
                return;
            }
            // Nothing was initialised on the non-flag path, so there are no data sets to fill.
            if (_dataSetsCharts.Count == 0)
                return;
            // Materialised once so the design point is not re-read for every row.
            var filteredCharts = FilteredCharts().ToList();
            foreach (var packet in packets)
            {
                foreach (var dataPacketList in packet.Data)
                {
                    foreach (var chart in filteredCharts)
                    {
                        if (_primaryTrackerIds.ContainsKey(chart.ChartLabel))
                        {
                            var primaryTrackerId = _primaryTrackerIds[chart.ChartLabel];
                            // Every row must carry the primary tracker's value; without it the row
                            // has no X coordinate.
                            var primaryDataPacketPair = dataPacketList.FirstOrDefault(d => d.Id == primaryTrackerId);
                            if (primaryDataPacketPair == null)
                            {
                                throw new InvalidOperationException("A Datapacket does not contain data for the primary Tracker");
                            }

                            var primaryDataPacketValue = primaryDataPacketPair.Value;
                            foreach (var dataSet in _dataSetsCharts[chart.ChartLabel])
                            {
                                // The primary tracker's own data set, if any, is skipped. For
                                // example, with primary id 7 at 12.0 and a row holding id 9 at
                                // 0.5, the data set for tracker 9 gains the point (12.0, 0.5).
                                // Trackers missing from the row get no point for that row.
                                if (dataSet.Key != primaryTrackerId)
                                {
                                    var dataSetPacketPair = dataPacketList.FirstOrDefault(dataPacketPair => dataPacketPair.Id == dataSet.Key);
                                    if (dataSetPacketPair != null)
                                    {
                                        dataSet.Value.Add(primaryDataPacketValue, dataSetPacketPair.Value);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Points are always stored, but charts redraw only when updates are enabled.
            if (CanUpdateChart)
                RefreshCharts();
        }

        private void RefreshCharts()
        {
            foreach (var chart in FilteredCharts())
            {
                chart.Refresh();
            }
        }

        /// <summary>
        /// The true argument to RemoveAllDataSets is passed through unchanged; the chart is redrawn
        /// after the new sets are added.
        /// </summary>
        private void ResetChartWithNewData(IChartXY chart, IEnumerable<IDataSetBase> dataSets)
        {
            chart.RemoveAllDataSets(true);
            chart.AddDataSets(dataSets);
            chart.Refresh();
        }

        /// <summary>
        /// Hub callback for one data packet. It is processed like service updates and then appended
        /// to the matching MonitorChart's stored data so that ResumeCharts can replay it. Any
        /// exception stops the hub connection, which ends further callbacks.
        /// </summary>
        private void ReceiveChartData(DataPacket dataPacket)
        {
            try
            {
                HandleDataPackets(new List<DataPacket> { dataPacket });
                // The MonitorChart is found by comparing its DatabaseId, cast to long, with the
                // packet Id.
                var monitorChart = _solverSettings.GetSimulation().GetChildObjects<MonitorChart>().FirstOrDefault(x => (long)x.DatabaseId == dataPacket.Id);
                monitorChart?.ChartData.DataPackets.Add(dataPacket);
            }
            catch (Exception)
            {
                StopCharting();
            }
        }

        /// <summary>
        /// Hub callback for the initial packet. After initialising, it gives the MonitorChart whose
        /// DatabaseId matches the primary tracker id a fresh container holding this packet, which
        /// drops any previously stored data packets.
        /// </summary>
        private void ReceiveChartInitialData(InitialDataPacket initialPacket)
        {
            try
            {
                InitializeChart(initialPacket);
                var monitorChart = _solverSettings.GetSimulation().GetChildObjects<MonitorChart>().FirstOrDefault(x => (long)x.DatabaseId == initialPacket.PrimaryTrackerId);
                if (monitorChart != null)
                {
                    monitorChart.ChartData = new DataPacketContainer();
                    monitorChart.ChartData.InitialPacket = initialPacket;
                }
            }
            catch (Exception)
            {
                StopCharting();
            }
        }

        private void StopCharting()
        {
            _hubConnection?.Stop();
        }

        /// <summary>
        /// Returns the stored list itself for a known primary tracker, so later additions show
        /// through it; an unknown id yields the instances of all charts combined.
        /// </summary>
        public IEnumerable<TrackerInstance> GetTrackerIntances(int primaryTrackerId)
        {
            if (_trackerInstances.ContainsKey(primaryTrackerId))
            {
                return _trackerInstances[primaryTrackerId];
            }

            return GetTrackerIntancesForAllCharts();
        }

        /// <summary>
        /// Looks up rows by the id they were buffered under (DataPacket.Id); an unknown id yields
        /// rows from every chart combined.
        /// </summary>
        public IEnumerable<List<DataPacketPair>> GetDataPackets(int primaryTrackerId)
        {
            if (_dataPacketBuffer.ContainsKey(primaryTrackerId))
            {
                return _dataPacketBuffer[primaryTrackerId];
            }

            return GetDataPacketsForAllCharts();
        }

        /// <summary>
        /// Drops buffered rows and tracker instances for one id; the non-flag chart maps are not
        /// touched.
        /// </summary>
        internal void Clear(int primaryTrackerId)
        {
            if (_dataPacketBuffer.ContainsKey(primaryTrackerId))
            {
                _dataPacketBuffer.Remove(primaryTrackerId);
            }

            if (_trackerInstances.ContainsKey(primaryTrackerId))
            {
                _trackerInstances.Remove(primaryTrackerId);
            }
        }

        /// <summary>
        /// Empties only the feature-flag buffers; data sets already added to charts remain.
        /// </summary>
        internal void ClearAll()
        {
            _dataPacketBuffer.Clear();
            _trackerInstances.Clear();
        }

        /// <summary>
        /// Builds a new list each call by concatenating every stored list in dictionary order.
        /// </summary>
        public IEnumerable<TrackerInstance> GetTrackerIntancesForAllCharts()
        {
            var allTrackerInstances = new List<TrackerInstance>();
            foreach (var chartPacket in _trackerInstances)
            {
                allTrackerInstances.AddRange(chartPacket.Value);
            }

            return allTrackerInstances;
        }

        /// <summary>
        /// Builds a new list each call; the inner row lists are the buffered ones, not copies.
        /// </summary>
        public IEnumerable<List<DataPacketPair>> GetDataPacketsForAllCharts()
        {
            var allDataPackets = new List<List<DataPacketPair>>();
            foreach (var dataPacketByChart in _dataPacketBuffer)
            {
                allDataPackets.AddRange(dataPacketByChart.Value);
            }

            return allDataPackets;
        }

    }
}
