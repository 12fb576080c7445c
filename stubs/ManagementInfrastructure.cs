// Stand-in for the Microsoft.Management.Infrastructure (CIM) client types that src/ calls, whose
// package finds no native libmi off Windows. A session reaches the StandInServer registered under
// its computer name instead of a CIM service.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading;
using Microsoft.Management.Infrastructure.Options;
using WmiStandIn;

namespace Microsoft.Management.Infrastructure
{
    /// <summary>
    /// CIM status codes.
    /// </summary>
    public enum NativeErrorCode
    {
        /// <summary>
        /// Only four codes are defined here, with the values the real enum gives them; the real
        /// enum defines many more.
        /// </summary>
        Failed = 1,
        AccessDenied = 2,
        InvalidNamespace = 3,
        InvalidQuery = 15
    }

    public class CimException : Exception
    {
        public NativeErrorCode NativeErrorCode { get; private set; }
        public string MessageId { get; private set; }
        public string ErrorSource { get; private set; }
        public int ErrorType { get { return 0; } } // unknown: the stand-in does not classify its errors
        public int StatusCode { get { return (int)NativeErrorCode; } }

        internal CimException(NativeErrorCode code, string message, string errorSource) : base(message)
        {
            NativeErrorCode = code;
            MessageId = string.Format("StandIn_{0}", code);
            ErrorSource = errorSource;
        }
    }

    public class CimProperty
    {
        public string Name { get; private set; }
        public object Value { get; private set; }

        internal CimProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    public class CimKeyedCollection<T> : IEnumerable<T> where T : CimProperty
    {
        private readonly List<T> _items;

        internal CimKeyedCollection(IEnumerable<T> items)
        {
            _items = items.ToList();
        }

        /// <summary>
        /// The item of that name, in any case, or null.
        /// </summary>
        public T this[string key]
        {
            get { return _items.FirstOrDefault(i => string.Equals(i.Name, key, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class CimSystemProperties
    {
        public string ClassName { get; private set; }

        internal CimSystemProperties(string className)
        {
            ClassName = className;
        }
    }

    /// <summary>
    /// An instance or event as the server sent it, with embedded instances as CimInstance.
    /// </summary>
    public class CimInstance
    {
        public CimKeyedCollection<CimProperty> CimInstanceProperties { get; private set; }
        public CimSystemProperties CimSystemProperties { get; private set; }

        internal CimInstance(StandInInstance instance)
        {
            CimInstanceProperties = new CimKeyedCollection<CimProperty>(instance.Properties.Select(p => new CimProperty(p.Key,
                p.Value is StandInInstance ? new CimInstance((StandInInstance)p.Value) : p.Value)));
            CimSystemProperties = new CimSystemProperties(instance.ClassName);
        }
    }

    public class CimSubscriptionResult
    {
        public CimInstance Instance { get; private set; }

        internal CimSubscriptionResult(CimInstance instance)
        {
            Instance = instance;
        }
    }

    public class CimSession : IDisposable
    {
        private readonly string _computerName;
        private readonly DComSessionOptions _options;

        private CimSession(string computerName, DComSessionOptions options)
        {
            _computerName = computerName;
            _options = options;
        }

        /// <summary>
        /// Makes no connection yet; each operation connects with the destination credentials.
        /// </summary>
        public static CimSession Create(string computerName, DComSessionOptions sessionOptions)
        {
            return new CimSession(computerName, sessionOptions);
        }

        /// <summary>
        /// Subscribes at once; the events raised from then on come one by one, each MoveNext
        /// waiting for the next, until the options' token is cancelled. A failure to connect
        /// throws CimException.
        /// </summary>
        public IEnumerable<CimSubscriptionResult> Subscribe(string namespaceName, string queryDialect, string queryExpression,
            CimOperationOptions operationOptions)
        {
            CimCredential credential = _options.Credential;
            string account = string.IsNullOrEmpty(credential.Domain)
                ? credential.UserName
                : string.Format("{0}\\{1}", credential.Domain, credential.UserName);
            Func<NativeErrorCode, string, Exception> fail = (code, message) => new CimException(code, message, _computerName);
            StandInServer server = StandInServer.Connect(_computerName, account, credential.Password, namespaceName, fail);

            BlockingCollection<StandInInstance> arrived = new BlockingCollection<StandInInstance>();
            Action unsubscribe = server.Subscribe(namespaceName, queryExpression, arrived.Add, fail);
            return Results(arrived, unsubscribe, operationOptions.CancellationToken);
        }

        private static IEnumerable<CimSubscriptionResult> Results(BlockingCollection<StandInInstance> arrived, Action unsubscribe,
            CancellationToken token)
        {
            try
            {
                StandInInstance next;
                while ((next = Take(arrived, token)) != null)
                {
                    yield return new CimSubscriptionResult(new CimInstance(next));
                }
            }
            finally
            {
                unsubscribe();
            }
        }

        // The next event, or null once the token is cancelled.
        private static StandInInstance Take(BlockingCollection<StandInInstance> arrived, CancellationToken token)
        {
            try
            {
                return arrived.Take(token);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            // The stand-in holds no connection between operations.
        }
    }
}

namespace Microsoft.Management.Infrastructure.Options
{
    public enum PasswordAuthenticationMechanism
    {
        Default
    }

    public enum ImpersonationType
    {
        Impersonate
    }

    public class CimCredential
    {
        internal string Domain { get; private set; }
        internal string UserName { get; private set; }
        internal string Password { get; private set; }

        /// <summary>
        /// The authentication mechanism is ignored in this stub, whereas the real credential uses
        /// it when connecting.
        /// </summary>
        public CimCredential(PasswordAuthenticationMechanism authenticationMechanism, string domain, string userName,
            SecureString password)
        {
            Domain = domain;
            UserName = userName;
            Password = new NetworkCredential(string.Empty, password).Password;
        }
    }

    public class DComSessionOptions
    {
        /// <summary>
        /// Impersonation and Timeout are stored but never read in this stub, while the real DCOM
        /// options apply both to the connection.
        /// </summary>
        public ImpersonationType Impersonation { get; set; }
        public TimeSpan Timeout { get; set; }

        internal CimCredential Credential { get; private set; }

        public void AddDestinationCredentials(CimCredential credential)
        {
            Credential = credential;
        }
    }

    public class CimOperationOptions
    {
        public CancellationToken CancellationToken { get; set; }
        /// <summary>
        /// Never read in this stub, so a subscription runs until its token is cancelled, whereas
        /// the real options end an operation once this timeout passes.
        /// </summary>
        public TimeSpan Timeout { get; set; }
    }
}
