// The example plays the host application's part: it builds the study model, creates the monitor
// chart, starts the solver (its stand-in) and publishes SolutionContollerStarted, then exports the
// chart as CSV. Usage: MonitorExample.exe ws|hub output.csv [recording.json]
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Events;
using Melmedex.Study.Addin.Core;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common.Charts;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.SolverManager;
using Melmedex.Study.Core.SolverManager.SolutionControl;
using Melmedex.Study.SolutionController.Client;

namespace MonitorExample
{
    /// <summary>
    /// A simulation with a physics definition that holds the solver settings and one monitor chart,
    /// whose ID and DatabaseId match the sample recording.
    /// </summary>
    public class StudyModel
    {
        /// <summary>
        /// Builds the chain Project &gt; Simulation &gt; PhysicsDefinition &gt; (SolverSettings,
        /// MonitorChart); each ID extends its parent's, e.g. "Study/Simulation/Physics/Monitor
        /// Chart", and Add sets Parent so lookups can walk back up to the simulation.
        /// </summary>
        public StudyModel(Project project, string simulationName = "Simulation")
        {
            Simulation = project.Add(new Simulation("Study/" + simulationName));
            var physics = Simulation.Add(new PhysicsDefinition(Simulation.ID + "/Physics"));
            SolverSettings = physics.Add(new SolverSettings(physics.ID + "/Solver Settings"));
            MonitorChart = physics.Add(new MonitorChart(physics.ID + "/Monitor Chart") { DatabaseId = 100 });
        }

        public Simulation Simulation { get; }
        public SolverSettings SolverSettings { get; }
        public MonitorChart MonitorChart { get; }
    }

    public static class Host
    {
        /// <summary>
        /// Walks up from the executable's folder until one holds stubs/SolverStandIn; reaching the
        /// file-system root, where Parent is null, throws DirectoryNotFoundException.
        /// </summary>
        public static string RepositoryRoot()
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "SolverStandIn")))
                directory = directory.Parent ?? throw new DirectoryNotFoundException("stubs/SolverStandIn not found");
            return directory.FullName;
        }

        public static string SampleRecording => Path.Combine(RepositoryRoot(), "stubs", "SolverStandIn", "sample-recording.json");

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused loopback port; the listener is stopped at
        /// once so the solver can bind that port itself.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts the solver stand-in on the port, as the host starts its solver, lists the process
        /// for the solver settings, and waits until the port answers.
        /// </summary>
        public static Process StartSolver(SolverSettings solverSettings, string recording, int port)
        {
            // Takes the most recently written SolverStandIn.dll in any build folder under bin;
            // First throws when none has been built.
            var standIn = Directory.GetFiles(Path.Combine(RepositoryRoot(), "stubs", "SolverStandIn", "bin"), "SolverStandIn.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{standIn}\" \"{recording}\" --urls http://127.0.0.1:{port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Output is redirected but has no handler, so its lines are read and dropped.
            process.BeginOutputReadLine();
            // Polls about every 100 ms; a successful connect breaks out, while the 201st failure
            // or an exited process makes the filter false, so the SocketException escapes to the
            // caller.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        break;
                }
                catch (SocketException) when (attempt < 200 && !process.HasExited)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }

            // Pairs the process with its solver settings in the shared RunningProcesses list
            // before returning.
            SolutionControllerHelpers.RunningProcesses.Add(new SolutionControllerProcessInfo(solverSettings, process));
            return process;
        }

        public static void PublishStarted(DataReference solverSettingsReference, string uri)
        {
            // The event carries the solver settings reference, which identifies the run, and the
            // URI to connect to; PublishAndWait returns only after the subscribed observers have
            // received it.
            var started = new StandardEvent("SolutionContollerStarted");
            started.AddData("SolverSettingsDataReference", solverSettingsReference);
            started.AddData("WebSocketUri", uri);
            EventManager.FrameworkInstance.PublishAndWait(started);
        }
    }

    internal class Program : IEventObserver
    {
        /// <summary>
        /// Prints every event it gets; message events also show severity, headline and text, and
        /// the terminated event releases Main's wait in ws mode.
        /// </summary>
        public void Receive(IEvent e)
        {
            var message = e as StandardMessageEvent;
            Console.WriteLine(message == null ? "event: " + e.Name : $"message: {message.Severity} {message.Headline}: {message.Message}");
            if (e.Name == "SolutionContollerTerminated")
                Terminated.Set();
        }

        /// <summary>
        /// A manual-reset event stays set, so a termination that arrives before Main starts waiting
        /// is not lost.
        /// </summary>
        private System.Threading.ManualResetEvent Terminated { get; } = new System.Threading.ManualResetEvent(false);

        private static int Main(string[] args)
        {
            // Exit code 2 means bad usage; 1 means a timeout, 0 success.
            if (args.Length < 2 || (args[0] != "ws" && args[0] != "hub"))
            {
                Console.Error.WriteLine("Usage: MonitorExample.exe ws|hub output.csv [recording.json]");
                return 2;
            }

            var project = new Project();
            // The project must be the framework context's project, because data references bind
            // through the current query context, which falls back to this one.
            AimFrameworkContext.Instance.Context.Project = project;
            var model = new StudyModel(project);
            // The chart is created under the monitor chart's identifier before the solver starts.
            SolutionControllerChartClientFactory.Instance.CreateXYChart("Monitor", model.MonitorChart.Identifier);
            var observer = Singleton<SolutionMonitorEventObserver>.Instance;
            var host = new Program();
            // A null filter subscribes the host to every published event.
            EventManager.FrameworkInstance.Subscribe(host, null);

            var port = Host.FreePort();
            var solver = Host.StartSolver(model.SolverSettings, args.Length > 2 ? args[2] : Host.SampleRecording, port);
            var uri = args[0] == "ws" ? $"ws://127.0.0.1:{port}/" : $"solver@http://127.0.0.1:{port}/";
            Host.PublishStarted(model.SolverSettings.Reference, uri);
            // Set only after the Started event has been published.
            observer.GetChartClient(model.SolverSettings.Reference).CanUpdateChart = true;

            // Waits up to 60 s for the solver to exit and then, in ws mode only, up to 30 s for
            // the terminated event; when the solver does not exit, the second wait is skipped.
            if (!solver.WaitForExit(60000) || (args[0] == "ws" && !host.Terminated.WaitOne(30000)))
            {
                Console.Error.WriteLine("The solver did not end in time.");
                return 1;
            }

            // Writes the CSV to the path given as the second argument, then echoes it to the
            // console.
            observer.GetChartClient(model.SolverSettings.Reference).ExportChartToCSV(args[1]);
            Console.WriteLine(File.ReadAllText(args[1]));
            return 0;
        }
    }
}
