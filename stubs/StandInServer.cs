// Stand-in for the access-control server that src/ reads through WMI. It is not that server: it
// holds the instances a caller adds, answers the WQL queries src/ sends and delivers the events a
// caller raises, to the client types in this folder that stand in for System.Management and
// Microsoft.Management.Infrastructure.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Management.Infrastructure;

namespace WmiStandIn
{
    /// <summary>
    /// An instance, or an event, of a WMI class: its class, the classes it derives from and its
    /// properties (int, long, string or an embedded StandInInstance).
    /// </summary>
    public class StandInInstance
    {
        private readonly List<string> _classes;

        internal string ClassName { get { return _classes[0]; } }
        internal Dictionary<string, object> Properties { get; private set; }

        /// <param name="namesAndValues">Property names, each followed by its value.</param>
        public StandInInstance(string className, params object[] namesAndValues)
        {
            _classes = new List<string> { className };
            Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
            {
                Properties[(string)namesAndValues[i]] = namesAndValues[i + 1];
            }
        }

        /// <summary>
        /// Names the classes this one derives from, nearest first.
        /// </summary>
        public StandInInstance DerivedFrom(params string[] superClasses)
        {
            _classes.AddRange(superClasses);
            return this;
        }

        /// <summary>
        /// True when the instance is of the class, or of a class derived from it.
        /// </summary>
        internal bool IsA(string className)
        {
            return _classes.Contains(className, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the property holds the integer that a WQL condition names.
        /// </summary>
        internal bool Holds(string propertyName, string integer)
        {
            object value;
            return Properties.TryGetValue(propertyName, out value) && (value is int || value is long)
                && Convert.ToInt64(value) == long.Parse(integer);
        }

        /// <summary>
        /// A copy with only the selected properties that the instance holds, or all for "*".
        /// </summary>
        internal StandInInstance Select(string[] propertyNames)
        {
            StandInInstance copy = new StandInInstance(ClassName).DerivedFrom(_classes.Skip(1).ToArray());
            foreach (KeyValuePair<string, object> property in Properties.Where(p =>
                propertyNames.Contains("*") || propertyNames.Contains(p.Key, StringComparer.OrdinalIgnoreCase)))
            {
                copy.Properties.Add(property.Key, property.Value);
            }
            return copy;
        }
    }

    /// <summary>
    /// A server reached by host name, with one account and the namespaces it was created with.
    /// Creating one registers it under its host name, in place of any earlier one.
    /// </summary>
    public class StandInServer
    {
        private static readonly ConcurrentDictionary<string, StandInServer> _servers =
            new ConcurrentDictionary<string, StandInServer>(StringComparer.OrdinalIgnoreCase);

        private static readonly Regex _queryPattern = new Regex(
            @"^\s*SELECT\s+(?<select>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex _conditionPattern = new Regex(@"^\s*(?<name>\w+)\s*=\s*(?<value>-?\d+)\s*$");

        private readonly string _account;
        private readonly string _password;
        private readonly Dictionary<string, List<StandInInstance>> _namespaces =
            new Dictionary<string, List<StandInInstance>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Action<string, StandInInstance>> _subscribers = new List<Action<string, StandInInstance>>();

        /// <param name="account">A user name, plain or DOMAIN\user.</param>
        /// <param name="namespaces">The namespaces it holds, such as root\onguard.</param>
        public StandInServer(string host, string account, string password, params string[] namespaces)
        {
            _account = account;
            _password = password;
            foreach (string name in namespaces)
            {
                _namespaces[name] = new List<StandInInstance>();
            }
            _servers[host] = this;
        }

        public void AddInstance(string namespaceName, StandInInstance instance)
        {
            lock (_namespaces)
            {
                _namespaces[namespaceName].Add(instance);
            }
        }

        /// <summary>
        /// Hands the event to every subscription on the namespace whose query it matches.
        /// </summary>
        public void RaiseEvent(string namespaceName, StandInInstance securityEvent)
        {
            List<Action<string, StandInInstance>> subscribers;
            lock (_subscribers)
            {
                subscribers = _subscribers.ToList();
            }
            foreach (Action<string, StandInInstance> subscriber in subscribers)
            {
                subscriber(namespaceName, securityEvent);
            }
        }

        /// <summary>
        /// Finds the server of a host and checks the account and the namespace; fail makes the
        /// client's own exception.
        /// </summary>
        internal static StandInServer Connect(string host, string account, string password, string namespaceName,
            Func<NativeErrorCode, string, Exception> fail)
        {
            StandInServer server;
            if (!_servers.TryGetValue(host, out server))
            {
                throw fail(NativeErrorCode.Failed, string.Format("The host {0} is not reachable.", host));
            }
            if (!string.Equals(account, server._account, StringComparison.OrdinalIgnoreCase) || password != server._password)
            {
                throw fail(NativeErrorCode.AccessDenied, "Access denied.");
            }
            if (!server._namespaces.ContainsKey(namespaceName))
            {
                throw fail(NativeErrorCode.InvalidNamespace, string.Format("Invalid namespace {0}.", namespaceName));
            }
            return server;
        }

        /// <summary>
        /// Answers a query: the instances of the class and of the classes derived from it that
        /// meet every condition, with the selected properties.
        /// </summary>
        internal List<StandInInstance> Query(string namespaceName, string query, Func<NativeErrorCode, string, Exception> fail)
        {
            lock (_namespaces)
            {
                return Select(query, _namespaces[namespaceName], fail);
            }
        }

        /// <summary>
        /// Delivers each event raised on the namespace that the query selects, until the returned
        /// action is called.
        /// </summary>
        internal Action Subscribe(string namespaceName, string query, Action<StandInInstance> deliver,
            Func<NativeErrorCode, string, Exception> fail)
        {
            Select(query, new StandInInstance[0], fail);
            Action<string, StandInInstance> subscriber = (raisedIn, raised) =>
            {
                if (string.Equals(raisedIn, namespaceName, StringComparison.OrdinalIgnoreCase))
                {
                    Select(query, new[] { raised }, fail).ForEach(deliver);
                }
            };
            lock (_subscribers)
            {
                _subscribers.Add(subscriber);
            }
            return () =>
            {
                lock (_subscribers)
                {
                    _subscribers.Remove(subscriber);
                }
            };
        }

        private static List<StandInInstance> Select(string query, IEnumerable<StandInInstance> instances,
            Func<NativeErrorCode, string, Exception> fail)
        {
            Match match = _queryPattern.Match(query);
            Group where = match.Groups["where"];
            List<Match> conditions = where.Success
                ? Regex.Split(where.Value, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(c => _conditionPattern.Match(c)).ToList()
                : new List<Match>();
            if (!match.Success || conditions.Any(c => !c.Success))
            {
                throw fail(NativeErrorCode.InvalidQuery, string.Format("Invalid query: {0}", query));
            }

            string className = match.Groups["class"].Value;
            string[] selected = match.Groups["select"].Value.Split(',').Select(s => s.Trim()).ToArray();
            return instances
                .Where(i => i.IsA(className) && conditions.All(c => i.Holds(c.Groups["name"].Value, c.Groups["value"].Value)))
                .Select(i => i.Select(selected))
                .ToList();
        }
    }
}
