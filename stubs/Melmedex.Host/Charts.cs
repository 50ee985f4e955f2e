// Stand-in for the host's chart renderer: charts hold their axes and data sets but draw nothing.
using System;
using System.Collections.Generic;
using Melmedex.Charts.Interfaces;

namespace Melmedex.Charts.Interfaces
{
    public interface IAxis
    {
        string Label { get; set; }
    }

    public interface IDataSetBase
    {
        string Id { get; }
        string Label { get; set; }
    }

    public interface IChartXY
    {
        string ChartTag { get; set; }
        string ChartLabel { get; set; }
        IAxis AxisLeft { get; set; }
        IAxis AxisBottom { get; set; }
        bool FilteringEnabled { get; set; }
        bool LastNpoints { get; set; }
        int DataSetCount();
        IDataSetBase FindDataSet(int index);
        void AddDataSets(IEnumerable<IDataSetBase> dataSets);
        void RemoveAllDataSets(bool refresh);
        void Refresh();
        void RefreshAxes();
    }
}

namespace Melmedex.Charts
{
    public enum LogBases
    {
        Linear,
        Natural
    }

    public class AxisContinuous : IAxis
    {
        public string Label { get; set; }
        public LogBases Logarithmic { get; set; }
    }

    public class AxisContinuousInteger : IAxis
    {
        public string Label { get; set; }
    }

    public class DataSetXY<TX, TY> : IDataSetBase
    {
        public DataSetXY(string id, string label)
        {
            Id = id;
            Label = label;
        }

        public string Id { get; }
        public string Label { get; set; }
        public string Unit { get; set; }
        public List<TX> XData { get; } = new List<TX>();
        public List<TY> YData { get; } = new List<TY>();

        public void Add(TX x, TY y)
        {
            lock (XData)
            {
                XData.Add(x);
                YData.Add(y);
            }
        }
    }

    public class ChartXY : IChartXY
    {
        private readonly List<IDataSetBase> _dataSets = new List<IDataSetBase>();

        public string ChartTag { get; set; }
        public string ChartLabel { get; set; }
        public IAxis AxisLeft { get; set; }
        public IAxis AxisBottom { get; set; }
        public bool FilteringEnabled { get; set; }
        public bool LastNpoints { get; set; }

        public int DataSetCount() => _dataSets.Count;

        public IDataSetBase FindDataSet(int index) => _dataSets[index];

        public void AddDataSets(IEnumerable<IDataSetBase> dataSets) => _dataSets.AddRange(dataSets);

        public void RemoveAllDataSets(bool refresh) => _dataSets.Clear();

        public void Refresh()
        {
        }

        public void RefreshAxes()
        {
        }
    }
}

namespace Melmedex.Charts.Factory
{
    public class ChartFactory
    {
        private ChartFactory()
        {
        }

        public object Create(string chartType)
        {
            if (chartType == "ChartXY")
                return new ChartXY();
            throw new ArgumentException("Unknown chart type " + chartType);
        }
    }
}
