// Stand-in for the host application's utilities: singletons, feature flags and the CSV writer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Melmedex.Study.Core.ExtensionMethods
{
    /// <summary>
    /// Instance is made once, through T's non-public parameterless constructor.
    /// </summary>
    public abstract class Singleton<T> where T : class
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

        public static T Instance => _instance.Value;
    }
}

namespace Melmedex.Utilities
{
    public class FeatureState
    {
        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// Feature flags: every feature is off until the host turns it on.
    /// </summary>
    public class Features
    {
        private readonly Dictionary<string, FeatureState> _states = new Dictionary<string, FeatureState>();

        public static Features Current { get; } = new Features();

        public FeatureState GetFeatureState(string name)
        {
            lock (_states)
            {
                if (!_states.TryGetValue(name, out var state))
                    _states[name] = state = new FeatureState();
                return state;
            }
        }

        public void SetFeatureState(string name, bool isEnabled) => GetFeatureState(name).IsEnabled = isEnabled;
    }
}

namespace Melmedex.Utilities.FormatWriter
{
    public class LineFields : List<object>
    {
        public LineFields(int capacity) : base(capacity)
        {
        }
    }

    /// <summary>
    /// Writes each LineFields as one comma-separated line, numbers in the invariant culture.
    /// </summary>
    public class CsvWriter : IDisposable
    {
        private readonly StreamWriter _writer;

        public CsvWriter(string path, bool append)
        {
            _writer = new StreamWriter(path, append);
        }

        public void WriteLineFields(LineFields fields)
        {
            _writer.WriteLine(string.Join(",", fields.Select(f => Convert.ToString(f, CultureInfo.InvariantCulture))));
        }

        public void Dispose() => _writer.Dispose();
    }
}
