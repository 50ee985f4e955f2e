// Stand-in for the host's study data model (simulation, physics definition, solver settings,
// monitor charts) and its solver-manager helpers. No solver manager runs here.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.SolutionMonitoring.ChartPackets;
using Melmedex.Study.Core.Common.Charts;
using Melmedex.Study.Core.Common.Interfaces;

namespace Melmedex.Study.Addin.Core
{
    public class AimFrameworkContext
    {
        public static AimFrameworkContext Instance { get; } = new AimFrameworkContext();

        public Context Context { get; } = new Context();
    }
}

namespace Melmedex.Study.Core
{
    /// <summary>
    /// A simulation is the execution scope of the objects under it.
    /// </summary>
    public class Simulation : DataObject, IExecutionScope
    {
        public Simulation(string path) : base(path)
        {
        }

        public SolverSettings GetSolverSettings() => GetChildObjects<SolverSettings>().FirstOrDefault();

        public IEnumerable<T> GetObjects<T>() => GetChildObjects<T>();

        /// <summary>
        /// No solver manager runs here, so no proxy is ever found.
        /// </summary>
        public T GetProxyInterface<T>() where T : class => null;
    }

    public class PhysicsDefinition : DataObject
    {
        public PhysicsDefinition(string path) : base(path)
        {
        }
    }

    public class SolverSettings : DataObject
    {
        public SolverSettings(string path) : base(path)
        {
        }
    }

    public static class StudyObjectExtensions
    {
        public static Simulation GetSimulation(this DataObject dataObject)
        {
            var current = dataObject;
            while (current != null && !(current is Simulation))
                current = current.Parent;
            return (Simulation)current;
        }

        public static IExecutionScope GetExecutionScope(this DataObject dataObject) => dataObject.GetSimulation();
    }
}

namespace Melmedex.Study.Core.Common.Interfaces
{
    public interface IExecutionScope
    {
        Study.Core.SolverSettings GetSolverSettings();
        IEnumerable<T> GetObjects<T>();
        T GetProxyInterface<T>() where T : class;
    }

    public interface IDataContainer
    {
    }
}

namespace Melmedex.Study.Core.Common
{
    public static class DataContainerHelper
    {
        /// <summary>
        /// The container of the current context's project.
        /// </summary>
        public static IDataContainer GetASimDataContainer() => new DataObjectContainer(CurrentContext.AsQueryContext.Project);
    }
}

namespace Melmedex.Study.Core.Common.Charts
{
    public enum TrackerCategory
    {
        Convergence,
        Result
    }

    public class ChartMonitor
    {
        public TrackerCategory Category { get; set; }
    }

    /// <summary>
    /// The packets of one solver run, kept so that the chart can be rebuilt later.
    /// </summary>
    public class DataPacketContainer
    {
        public InitialDataPacket InitialPacket { get; set; }
        public List<DataPacket> DataPackets { get; } = new List<DataPacket>();
    }

    public class MonitorChart : DataObject
    {
        public enum YAxisScaleOptions
        {
            Linear,
            LogScale
        }

        public enum XAxisRangeOptions
        {
            AllPoints,
            LastNPoints
        }

        public MonitorChart(string path) : base(path)
        {
        }

        public YAxisScaleOptions YAxisScale { get; set; }
        public XAxisRangeOptions XAxisRange { get; set; }
        public List<ChartMonitor> Monitors { get; } = new List<ChartMonitor>();
        public DataPacketContainer ChartData { get; set; }
    }
}

namespace Melmedex.Study.Core.SolverManager
{
    public class SolutionControllerProcessInfo
    {
        public SolutionControllerProcessInfo(Study.Core.SolverSettings solverSettings, Process process)
        {
            SolverSettings = solverSettings;
            SCProcess = process;
        }

        public Study.Core.SolverSettings SolverSettings { get; }
        public Process SCProcess { get; }
    }
}

namespace Melmedex.Study.Core.SolverManager.SolutionControl
{
    public static class SolutionControllerHelpers
    {
        public static List<SolverManager.SolutionControllerProcessInfo> RunningProcesses { get; } =
            new List<SolverManager.SolutionControllerProcessInfo>();
    }
}

namespace Melmedex.Study.Core.SolverManager.SolutionControl.Interfaces
{
    public interface IProvideSolutionControllerInformation
    {
        void UpdateChartPrimaryAxisData(MonitorChart monitorChart, Study.Core.SolverSettings solverSettings, bool isNew);
    }
}
