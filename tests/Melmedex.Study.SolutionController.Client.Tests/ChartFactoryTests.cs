/*
 * Checks how the chart client factory builds the XY chart for a study model's monitor chart.
 * TestHost has already made one chart labelled "Monitor" for each model. Some tests switch a
 * feature flag on first, and TestHost.Dispose switches it off again. The default build gives a
 * linear left axis and an integer "Iteration" bottom axis. The scale and range features copy the
 * monitor chart's options, and the time feature swaps the bottom axis for a "Time" axis.
 */
using Melmedex.Charts;
using Melmedex.Study.Core.Common.Charts;
using Melmedex.Utilities;
using Xunit;

namespace Melmedex.Study.SolutionController.Client.Tests
{
    public class ChartFactoryTests : TestHost
    {
        [Fact]
        public void CreateXYChart_WithFeaturesOff_MakesLinearIterationChartLabelledWithTheMonitorChart()
        {
            // The chart already exists from TestHost.AddModel, so GetChart finds it without a
            // CreateXYChart call here.
            var chart = Factory.GetChart(Model.MonitorChart.Identifier);

            Assert.Equal(Model.MonitorChart.ID, chart.ChartLabel);
            Assert.Equal("Monitor", chart.ChartTag);
            Assert.Equal(LogBases.Linear, Assert.IsType<AxisContinuous>(chart.AxisLeft).Logarithmic);
            Assert.Equal("Iteration", Assert.IsType<AxisContinuousInteger>(chart.AxisBottom).Label);
            Assert.False(chart.LastNpoints);
            Assert.Contains(chart, Factory.Charts);

            // The chart is reset and then removed, after which lookup by the same identifier must
            // give null and Charts must no longer hold it.
            Factory.Reset();
            Factory.RemoveChartXY(Model.MonitorChart.Identifier);
            Assert.Null(Factory.GetChart(Model.MonitorChart.Identifier));
            Assert.DoesNotContain(chart, Factory.Charts);
        }

        [Theory]
        [InlineData(MonitorChart.YAxisScaleOptions.LogScale, LogBases.Natural)]
        [InlineData(MonitorChart.YAxisScaleOptions.Linear, LogBases.Linear)]
        public void CreateXYChart_WithScaleFeature_TakesTheLogScaleOfTheMonitorChart(MonitorChart.YAxisScaleOptions scale, LogBases expected)
        {
            // The flag and the monitor chart's scale are both set before CreateXYChart, because
            // the test reads the axis of the chart that this call returns.
            Features.Current.SetFeatureState("AIM.ChartLayoutAxisScaleButton", true);
            Model.MonitorChart.YAxisScale = scale;

            // A new label, "Scaled", is used for the same monitor identifier as the chart TestHost
            // made.
            var chart = Factory.CreateXYChart("Scaled", Model.MonitorChart.Identifier);

            Assert.Equal(expected, ((AxisContinuous)chart.AxisLeft).Logarithmic);
        }

        [Theory]
        [InlineData(MonitorChart.XAxisRangeOptions.AllPoints, false)]
        [InlineData(MonitorChart.XAxisRangeOptions.LastNPoints, true)]
        public void CreateXYChart_WithRangeFeature_SetsLastNpointsWhenTheMonitorChartAsksForIt(MonitorChart.XAxisRangeOptions range, bool expected)
        {
            // Of the two range options, LastNPoints alone turns LastNpoints on, while AllPoints
            // leaves it false.
            Features.Current.SetFeatureState("AIM.ChartLayoutAxisRangeandCSVExportControls", true);
            Model.MonitorChart.XAxisRange = range;

            Assert.Equal(expected, Factory.CreateXYChart("Ranged", Model.MonitorChart.Identifier).LastNpoints);
        }

        [Fact]
        public void CreateXYChart_MonitorByTime_MakesAContinuousTimeAxis()
        {
            // With this flag the bottom axis is expected to be a plain AxisContinuous labelled
            // "Time" instead of the integer "Iteration" axis of the default case.
            Features.Current.SetFeatureState("AIM.MonitorByTime", true);

            var chart = Factory.CreateXYChart("Timed", Model.MonitorChart.Identifier);

            Assert.Equal("Time", Assert.IsType<AxisContinuous>(chart.AxisBottom).Label);
        }
    }
}
