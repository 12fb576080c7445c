// Stand-in for the System.Management client types that src/ calls, which do not run off Windows.
// They reach the StandInServer registered under the scope path's host instead of a WMI service.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Management.Infrastructure;
using WmiStandIn;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        /// <summary>
        /// The real System.Management enum has several more levels, such as Default and Delegate;
        /// this stub defines only Impersonate.
        /// </summary>
        Impersonate
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    /// <summary>
    /// A path such as \\host\root\onguard and the options to connect with.
    /// </summary>
    public class ManagementScope
    {
        private readonly string _host;
        private readonly string _namespace;

        public ConnectionOptions Options { get; private set; }

        public ManagementScope(string path, ConnectionOptions options)
        {
            string[] parts = path.TrimStart('\\').Split(new[] { '\\' }, 2);
            _host = parts[0];
            _namespace = parts.Length > 1 ? parts[1] : string.Empty;
            Options = options;
        }

        internal string NamespacePath { get { return _namespace; } }

        internal StandInServer Connect()
        {
            return StandInServer.Connect(_host, Options.Username, Options.Password, _namespace, Fail);
        }

        internal static Exception Fail(NativeErrorCode code, string message)
        {
            // The error code is ignored here, and this stub's ManagementException holds only a
            // message, unlike System.Management's, which carries an ErrorCode.
            return new ManagementException(message);
        }
    }

    public class ObjectQuery
    {
        public string QueryString { get; private set; }

        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class WqlObjectQuery : ObjectQuery
    {
        public WqlObjectQuery(string query) : base(query)
        {
        }
    }

    public class EventQuery
    {
        public string QueryString { get; private set; }

        public EventQuery(string query)
        {
            QueryString = query;
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class PropertyData
    {
        public string Name { get; private set; }
        public object Value { get; private set; }

        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> _properties;

        internal PropertyDataCollection(IEnumerable<PropertyData> properties)
        {
            _properties = properties.ToList();
        }

        /// <summary>
        /// The property of that name, in any case; a name the object does not hold throws.
        /// </summary>
        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData found = _properties.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));
                if (found == null)
                {
                    throw new ManagementException(string.Format("Not found: {0}", propertyName));
                }
                return found;
            }
        }

        public IEnumerator<PropertyData> GetEnumerator()
        {
            return _properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// An instance or event as the server sent it, with embedded instances as ManagementBaseObject.
    /// </summary>
    public class ManagementBaseObject
    {
        public PropertyDataCollection Properties { get; private set; }
        public PropertyDataCollection SystemProperties { get; private set; }

        internal ManagementBaseObject(StandInInstance instance)
        {
            Properties = new PropertyDataCollection(instance.Properties.Select(p => new PropertyData(p.Key,
                p.Value is StandInInstance ? new ManagementBaseObject((StandInInstance)p.Value) : p.Value)));
            // Real WMI objects carry many system properties, such as __PATH and __NAMESPACE; this
            // stub supplies only __CLASS.
            SystemProperties = new PropertyDataCollection(new[] { new PropertyData("__CLASS", instance.ClassName) });
        }

        public object GetPropertyValue(string propertyName)
        {
            return Properties[propertyName].Value;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(StandInInstance instance) : base(instance)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        /// <summary>
        /// This Dispose does nothing, unlike System.Management, where disposing the collection
        /// releases the underlying objects.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        /// <summary>
        /// Connects and runs the query; a connection or query failure throws ManagementException.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            List<StandInInstance> found = _scope.Connect().Query(_scope.NamespacePath, _query.QueryString, ManagementScope.Fail);
            return new ManagementObjectCollection(found.ConvertAll(i => new ManagementObject(i)));
        }

        public void Dispose()
        {
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; private set; }

        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Raises EventArrived for each event the query selects between Start() and Stop().
    /// </summary>
    public class ManagementEventWatcher
    {
        private readonly ManagementScope _scope;
        private readonly EventQuery _query;
        private Action _unsubscribe;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(ManagementScope scope, EventQuery query)
        {
            _scope = scope;
            _query = query;
        }

        public void Start()
        {
            _unsubscribe = _scope.Connect().Subscribe(_scope.NamespacePath, _query.QueryString, raised =>
            {
                EventArrivedEventHandler handler = EventArrived;
                if (handler != null)
                {
                    // The handler runs synchronously on the thread that called RaiseEvent;
                    // System.Management raises EventArrived on a thread of its own.
                    handler(this, new EventArrivedEventArgs(new ManagementBaseObject(raised)));
                }
            }, ManagementScope.Fail);
        }

        public void Stop()
        {
            if (_unsubscribe != null)
            {
                _unsubscribe();
                _unsubscribe = null;
            }
        }
    }
}
