// Stand-in for the host application's core framework (events, contexts, data model, messages,
// feature flags). The real host cannot be had; this keeps only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Events;

namespace Melmedex.Core
{
    /// <summary>
    /// Path of a data object in the project, such as "Study/Simulation/Physics/Chart".
    /// </summary>
    public class DataIdentifier
    {
        private readonly string _path;

        public DataIdentifier(string path)
        {
            _path = path;
        }

        public override string ToString() => _path;
    }
}

namespace Melmedex.Core.Annotations
{
    [AttributeUsage(AttributeTargets.All)]
    public class ApiAttribute : Attribute
    {
    }
}

namespace Melmedex.Core.Messaging
{
    public enum MessageType
    {
        INFORMATION,
        WARNING,
        ERROR
    }
}

namespace Melmedex.Core.Locale
{
    public static class Message
    {
        public static string Format(string format, params object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        public static string FormatWithContext(string context, string text) => text;
    }
}

namespace Melmedex.Core.Commands
{
    /// <summary>
    /// A context gives the project that data references bind in and the event manager to publish to.
    /// </summary>
    public class Context
    {
        public Project Project { get; set; }

        public EventManager EventManager { get; } = EventManager.FrameworkInstance;
    }

    public static class CurrentContext
    {
        [ThreadStatic] private static Context _current;

        /// <summary>
        /// The framework's context unless a context was made current on this thread.
        /// </summary>
        public static Context AsQueryContext => _current ?? Study.Addin.Core.AimFrameworkContext.Instance.Context;

        /// <summary>
        /// No command runs in this stand-in.
        /// </summary>
        public static Context AsCommandContext => null;

        /// <summary>
        /// Makes the context current on this thread until the result is disposed.
        /// </summary>
        public static IDisposable Use(Context context)
        {
            var previous = _current;
            _current = context;
            return new Restore(() => _current = previous);
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _action;

            public Restore(Action action)
            {
                _action = action;
            }

            public void Dispose() => _action();
        }
    }
}

namespace Melmedex.Core.Events
{
    public interface IEvent
    {
        string Name { get; }
        string Topic { get; }
    }

    public interface IEventObserver
    {
        void Receive(IEvent eventInformation);
    }

    public interface IEventFilter
    {
        bool IsMatch(IEvent eventInformation);
    }

    public class EventManager
    {
        private readonly List<KeyValuePair<IEventObserver, IEventFilter>> _subscriptions =
            new List<KeyValuePair<IEventObserver, IEventFilter>>();

        public static EventManager FrameworkInstance { get; } = new EventManager();

        public void Subscribe(IEventObserver observer, IEventFilter filter)
        {
            lock (_subscriptions)
            {
                _subscriptions.Add(new KeyValuePair<IEventObserver, IEventFilter>(observer, filter));
            }
        }

        public void Unsubscribe(IEventObserver observer)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => s.Key == observer);
            }
        }

        /// <summary>
        /// Hands the event, on the caller's thread, to every observer whose filter matches it.
        /// </summary>
        public void PublishAndWait(IEvent @event)
        {
            List<KeyValuePair<IEventObserver, IEventFilter>> subscriptions;
            lock (_subscriptions)
            {
                subscriptions = _subscriptions.ToList();
            }

            foreach (var subscription in subscriptions.Where(s => s.Value == null || s.Value.IsMatch(@event)))
            {
                subscription.Key.Receive(@event);
            }
        }
    }

    public class StandardEvent : IEvent
    {
        private readonly Dictionary<string, object> _data = new Dictionary<string, object>();

        public StandardEvent(string name, string topic = null, string source = null)
        {
            Name = name;
            Topic = topic;
        }

        public string Name { get; }
        public string Topic { get; }

        public void AddData(string key, object value) => _data[key] = value;

        public object GetData(string key) => _data.TryGetValue(key, out var value) ? value : null;
    }

    public class StandardDataEvent : StandardEvent
    {
        public StandardDataEvent(string name, DataReferenceSet entities, string topic = null)
            : base(name, topic)
        {
            AddData("Entities", entities);
        }

        public DataReferenceSet GetDataEntities() => GetData("Entities") as DataReferenceSet;
    }

    /// <summary>
    /// A message for the user; the host shows it, here it is only kept.
    /// </summary>
    public class StandardMessageEvent : StandardEvent
    {
        public StandardMessageEvent(Messaging.MessageType severity, string headline, string subject, string message,
            Exception exception, string details, string helpTopic, Messaging.MessageType messageType, DataReference dataReference)
            : base("Message")
        {
            Severity = severity;
            Headline = headline;
            Message = message;
            DataReference = dataReference;
        }

        public Messaging.MessageType Severity { get; }
        public string Headline { get; }
        public string Message { get; }
        public DataReference DataReference { get; }
    }

    public static class EventHelper
    {
        public static string BuildSourceString(Type type, string method) => type.FullName + "." + method;
    }
}

namespace Melmedex.Core.DataModel
{
    /// <summary>
    /// An object of the project's data model, with a parent and children.
    /// </summary>
    public abstract class DataObject
    {
        private readonly List<DataObject> _children = new List<DataObject>();

        protected DataObject(string path)
        {
            Identifier = new DataIdentifier(path);
        }

        public DataIdentifier Identifier { get; }

        public string ID => Identifier.ToString();

        public long DatabaseId { get; set; }

        public DataObject Parent { get; private set; }

        public DataReference Reference => new DataReference(Identifier, GetType().Name);

        public T Add<T>(T child) where T : DataObject
        {
            child.Parent = this;
            _children.Add(child);
            return child;
        }

        /// <summary>
        /// All descendants of type T, depth first.
        /// </summary>
        public IEnumerable<T> GetChildObjects<T>()
        {
            foreach (var child in _children)
            {
                if (child is T match)
                    yield return match;
                foreach (var descendant in child.GetChildObjects<T>())
                    yield return descendant;
            }
        }

        public DataObject GetParentForCurrentPath() => Parent;
    }

    /// <summary>
    /// Refers to a data object by its identifier and type name.
    /// </summary>
    public class DataReference
    {
        public DataReference(DataIdentifier identifier, string type)
        {
            Identifier = identifier;
            Type = type;
        }

        public DataIdentifier Identifier { get; }

        public string Type { get; }

        /// <summary>
        /// Finds the object in the current context's project; succeeds when it is a T.
        /// </summary>
        public bool TryBind<T>(out T dataObject)
        {
            var found = Commands.CurrentContext.AsQueryContext.Project?.Find(Identifier);
            dataObject = found is T match ? match : default(T);
            return found is T;
        }

        public override bool Equals(object obj) =>
            obj is DataReference other && other.Identifier?.ToString() == Identifier?.ToString() && other.Type == Type;

        public override int GetHashCode() => (Identifier?.ToString() + "|" + Type).GetHashCode();

        public static bool operator ==(DataReference left, DataReference right) => left?.Equals(right) ?? ReferenceEquals(right, null);

        public static bool operator !=(DataReference left, DataReference right) => !(left == right);
    }

    public class DataReferenceSet : Collection<DataReference>
    {
        public DataReferenceSet(IEnumerable<DataReference> references) : base(references.ToList())
        {
        }
    }
}

namespace Melmedex.Core.DataModel.ProjectSystem
{
    /// <summary>
    /// The root of the data model.
    /// </summary>
    public class Project : DataObject
    {
        public Project() : base(string.Empty)
        {
        }

        public DataObject Find(DataIdentifier identifier) =>
            GetChildObjects<DataObject>().FirstOrDefault(o => o.ID == identifier?.ToString());

        public DataReference GetDataReference(DataIdentifier identifier) =>
            new DataReference(identifier, Find(identifier)?.GetType().Name);
    }

    public class DataContainerReference
    {
        public DataContainerReference(Project project)
        {
            Project = project;
        }

        public Project Project { get; }
    }
}

namespace Melmedex.Core.DataModel.DataObjects
{
    public class DataObjectContainer : Study.Core.Common.Interfaces.IDataContainer
    {
        public DataObjectContainer(Project project)
        {
            ContainerReference = new DataContainerReference(project);
        }

        public DataContainerReference ContainerReference { get; }
    }
}
