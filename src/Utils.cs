/*
 * Defines an event-args type carrying a solver settings data reference, a nested-list equality
 * helper, and a singleton factory that builds and tracks XY convergence charts. The factory
 * configures each new chart from feature flags and from the MonitorChart bound to its
 * DataIdentifier, then keeps it in a shared list. That list is handed to every chart client the
 * factory creates. Lookup and removal match a chart by its ChartLabel, which holds the
 * DataIdentifier's string form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core;
using Melmedex.Core.DataModel;
using Melmedex.Charts;
using Melmedex.Charts.Factory;
using Melmedex.Charts.Interfaces;
using Melmedex.Study.Core.Common.Charts;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.SolutionController.Client.Api;
using Melmedex.Utilities;
using Commands = Melmedex.Core.Commands;
using Locale = Melmedex.Core.Locale;

namespace Melmedex.Study.SolutionController.Client
{
    public class EndEventArgs : EventArgs
    {
        public EndEventArgs(DataReference solverSettingsDataReference)
        {
            SolverSettingsDataReference = solverSettingsDataReference;
        }

        public DataReference SolverSettingsDataReference { get; set; }
    }
    public static class ListUtils
    {
        /// <summary>
        /// Two null lists are equal through the reference check; exactly one null gives false.
        /// Otherwise counts must match and each inner pair must match in order, so [[1,2]] against
        /// [[2,1]] is false because SequenceEqual is order-sensitive.
        /// </summary>
        public static bool ListOfListEquals<T>(List<List<T>> first, List<List<T>> second)
        {
            if (first == null && second != null)
            {
                return false;
            }

            if (first != null && second == null)
            {
                return false;
            }

            if (first == second)
            {
                return true;
            }

            if (first.Count != second.Count)
            {
                return false;
            }

            for (var index = 0; index < first.Count; index++)
            {
                if (!CollectionEquals(first[index], second[index]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the same null rules as ListOfListEquals, and the count check returns early before
        /// SequenceEqual compares elements with the default equality comparer.
        /// </summary>
        private static bool CollectionEquals<T>(ICollection<T> first, ICollection<T> second)
        {
            if (first == null && second != null)
            {
                return false;
            }

            if (first != null && second == null)
            {
                return false;
            }

            if (first == second)
            {
                return true;
            }

            if (first.Count != second.Count)
            {
                return false;
            }

            return first.SequenceEqual(second);
        }
    }
    public sealed class SolutionControllerChartClientFactory: Singleton<SolutionControllerChartClientFactory>
    {
        /// <summary>
        /// Holds every chart made by CreateXYChart until RemoveChartXY removes it.
        /// </summary>
        private readonly List<IChartXY> _charts;
        /// <summary>
        /// Starts at 1, rises by one per created chart, and is set back to 1 by Reset, which leaves
        /// _charts untouched.
        /// </summary>
        private  int _count;

        private SolutionControllerChartClientFactory()
        {
            _charts = new List<IChartXY>();
            _count = 1;
        }

        public void Reset()
        {
            _count = 1;
        }
        
        /// <summary>
        /// Returns the list itself, not a copy.
        /// </summary>
        public IEnumerable<IChartXY> Charts => _charts;

        public SolutionControllerChartClient CreateChartClient(DataReference dataReference, string webSocketUri)
        {
            // Each client gets its own new SolutionControllerService but the same chart
            // collection.
            return new SolutionControllerChartClient(dataReference, Charts, new SolutionControllerService(), webSocketUri);
        }

        public IChartXY CreateXYChart(string chartTag, DataIdentifier dataIdentifier)
        {
            // The factory result is cast directly, so a non-IChartXY result throws
            // InvalidCastException here.
            var chart = (IChartXY)Singleton<ChartFactory>.Instance.Create("ChartXY");
            chart.ChartTag = chartTag;
            _count++;
            var logBase = Melmedex.Charts.LogBases.Linear;
            // The left axis is natural-log only when this flag is on and the bound MonitorChart
            // asks for LogScale; in every other case it stays linear.
            if (Features.Current.GetFeatureState("AIM.ChartLayoutAxisScaleButton").IsEnabled)
            {
                var dr = Commands.CurrentContext.AsQueryContext.Project.GetDataReference(dataIdentifier);
                if (dr.TryBind(out MonitorChart monitorChart))
                {
                    if(monitorChart.YAxisScale == MonitorChart.YAxisScaleOptions.LogScale)
                    {
                        logBase = Melmedex.Charts.LogBases.Natural;
                    }
                }
            }

            // lastNPoints is set only when the range flag is on and the bound MonitorChart's
            // XAxisRange is LastNPoints.
            var lastNPoints = false;
            if (Features.Current.GetFeatureState("AIM.ChartLayoutAxisRangeandCSVExportControls").IsEnabled)
            {
                var dr = Commands.CurrentContext.AsQueryContext.Project.GetDataReference(dataIdentifier);
                if (dr.TryBind(out MonitorChart monitorChart))
                {
                    if(monitorChart.XAxisRange == MonitorChart.XAxisRangeOptions.LastNPoints)
                    {
                        lastNPoints = true;
                    }
                }
            }
            chart.AxisLeft = new AxisContinuous { Label = Locale.Message.Format("Convergence"), Logarithmic = logBase };
            chart.AxisBottom = new AxisContinuousInteger { Label = Locale.Message.Format("Iteration") };
            // With this flag on, the integer iteration axis just set is replaced by a continuous
            // time axis.
            if(Features.Current.GetFeatureState("AIM.MonitorByTime").IsEnabled)
            {
                chart.AxisBottom = new AxisContinuous { Label = Locale.Message.Format("Time") };
            }
            chart.FilteringEnabled = true;
            chart.LastNpoints = lastNPoints;
            // The label is the key GetChart searches on; charts made twice for one identifier both
            // stay listed and GetChart finds the earlier one.
            chart.ChartLabel = dataIdentifier.ToString();
            _charts.Add(chart);
            return chart;
        }

        public void RemoveChartXY( DataIdentifier dataIdentifier)
        {
            var chart = GetChart(dataIdentifier);
            // An identifier with no matching chart is ignored.
            if (chart == null)
            {
                return;
            }
            _charts.Remove(chart);
        }

        public IChartXY GetChart(DataIdentifier dataIdentifier)
        {
            // Returns null when no chart label matches.
            return _charts.FirstOrDefault(chart => chart.ChartLabel == dataIdentifier.ToString());
        }
    }
}
