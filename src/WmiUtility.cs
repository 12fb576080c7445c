/*
 * Reads WMI property values with fallback defaults and builds the connection objects used to query
 * and watch a remote WMI namespace, through both System.Management and the CIM API. The
 * System.Management path combines a ConnectionOptions with a ManagementScope to produce a searcher
 * or event watcher. The CIM path must run in order: credential, then DCOM session options, then
 * session, and the session is then passed to the subscription. The property dumps and exception
 * formatter turn objects into multi-line text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Management;
using System.Security;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

namespace Seer.AccessControl.Lib
{
    public static class WmiExtensionMethods
    {
        /// <summary>
        /// Any exception from reading or casting is swallowed and the default is returned. The cast
        /// is an unboxing cast, so the boxed value must match T exactly: a value boxed as uint read
        /// with T = int fails the cast and yields the default. Reading a boxed long with T = long?
        /// works.
        /// </summary>
        public static T SafeGetValue<T>(this ManagementBaseObject managementObject, string propertyName, T defaultValue)
        {
            T retval = defaultValue;
            try
            {
                // If the object has no property with this name, GetPropertyValue throws, and the
                // catch leaves the default in place.
                object val = managementObject.GetPropertyValue(propertyName);
                // A property that exists but holds null also keeps the default; for example,
                // SafeGetValue<int>("X", -1) returns -1.
                if (val != null)
                {
                    retval = (T)val;
                }
            }
            catch
            {
                // ignore the error and use the default value
            }
            return retval;
        }

        /// <summary>
        /// Works like the ManagementBaseObject overload, except that when T is string any non-null
        /// value is converted with ToString. A numeric 5 therefore comes back as "5" rather than
        /// failing the cast. Other types still need an exact unboxing match.
        /// </summary>
        public static T SafeGetValue<T>(this CimInstance instance, string propertyName, T defaultValue)
        {
            T retval = defaultValue;
            try
            {
                CimProperty cp = instance.CimInstanceProperties[propertyName];
                if (cp != null && cp.Value != null)
                {
                    // The string has to go through object first, because C# does not allow a
                    // direct cast from string to an unconstrained generic T.
                    retval = typeof(T) == typeof(string) ? (T)(object)cp.Value.ToString() : (T)cp.Value;
                }
            }
            catch
            {
                // Ignore the error and use the default value
            }
            return retval;
        }
    }

    public static class WmiUtility
    {
        /// <summary>
        /// The watcher is only constructed here; the caller is responsible for starting and
        /// stopping it.
        /// </summary>
        public static ManagementEventWatcher BuildEventWatcher(string server, string username, string password, string wmiPath, string wmiQuery)
        {
            ConnectionOptions co = BuildConnectionOptions(username, password);
            ManagementScope ms = BuildManagementScope(server, wmiPath, co);
            EventQuery eq = new EventQuery(wmiQuery);
            return new ManagementEventWatcher(ms, eq);
        }

        /// <summary>
        /// Build and return a ManagementObjectSearcher
        /// </summary>
        public static ManagementObjectSearcher BuildObjectSearcher(string server, string username, string password, string wmiPath, string wmiQuery)
        {
            ConnectionOptions co = BuildConnectionOptions(username, password);
            ManagementScope ms = BuildManagementScope(server, wmiPath, co);
            // The query is parsed as WQL.
            ObjectQuery oq = new WqlObjectQuery(wmiQuery);
            return new ManagementObjectSearcher(ms, oq);
        }

        /// <summary>
        /// Build and return a ManagementScope to a server
        /// </summary>
        /// <param name="server">The server to binds to.</param>
        /// <param name="wmiPath">The wmi-path of the system class on the server.</param>
        /// <param name="connectionOptions">Connection options.</param>
        /// <returns>The ManagementScope.</returns>
        private static ManagementScope BuildManagementScope(string server, string wmiPath, ConnectionOptions connectionOptions)
        {
            // No separator is inserted between server and path, so wmiPath must begin with a
            // backslash. Server "host" with path \root\ns gives \\host\root\ns.
            ManagementScope ms = new ManagementScope(string.Format(@"\\{0}{1}", server, wmiPath), connectionOptions);

            // turn on enable security privledges
            ms.Options.EnablePrivileges = true;
            return ms;
        }

        /// <summary>
        /// Build and return a ConnectionOptions
        /// </summary>
        /// <param name="username">The username to connect to wmi with.</param>
        /// <param name="password">The password.</param>
        /// <returns>A set of connection options.</returns>
        private static ConnectionOptions BuildConnectionOptions(string username, string password)
        {
            // The supplied credentials are used for the connection, and the remote side may act
            // under the caller's identity at the Impersonate level.
            ConnectionOptions co = new ConnectionOptions();
            co.Username = username;
            co.Password = password;
            co.Impersonation = ImpersonationLevel.Impersonate;
            return co;
        }

        /// <summary>
        /// Dumps the details on all the properties in a Management Base Object
        /// </summary>
        /// <param name="mbo">Management Base Object to print the properties on</param>
        /// <returns>String of property details</returns>
        public static string FormatEventProperties(ManagementBaseObject mbo)
        {
            System.Text.StringBuilder evtDescription = new System.Text.StringBuilder();

            // A property whose value is itself a ManagementBaseObject is dumped recursively, and
            // its multi-line text is embedded inside the angle brackets. Nesting depth therefore
            // follows the depth of the embedded objects.
            foreach (PropertyData propData in mbo.Properties)
            {
                var propObject = propData.Value as ManagementBaseObject;
                if (propObject != null)
                {
                    evtDescription.AppendFormat("Main Property: <{0}> - <{1}>\n", propData.Name, FormatEventProperties(propObject));
                }
                else
                {
                    evtDescription.AppendFormat("Property: <{0}> - <{1}>\n", propData.Name, propData.Value);
                }
            }

            return evtDescription.ToString();
        }

        /// <summary>
        /// Dumps the details on all the properties in a CimInstance
        /// </summary>
        /// <param name="instance">CimInstance to print the properties on</param>
        /// <returns>String of property details</returns>
        public static string FormatEventProperties(CimInstance instance)
        {
            System.Text.StringBuilder evtDescription = new System.Text.StringBuilder();

            // This follows the same recursive scheme as the ManagementBaseObject overload, applied
            // to embedded CimInstance values.
            foreach (CimProperty propData in instance.CimInstanceProperties)
            {
                var propObject = propData.Value as CimInstance;
                if (propObject != null)
                {
                    evtDescription.AppendFormat("Main Property: <{0}> - <{1}>\n", propData.Name, FormatEventProperties(propObject));
                }
                else
                {
                    evtDescription.AppendFormat("Property: <{0}> - <{1}>\n", propData.Name, propData.Value);
                }
            }

            return evtDescription.ToString();
        }

        public static CimCredential CreateCimCredential(string domain, string username, string password)
        {
            // The password is copied one character at a time because SecureString accepts
            // characters only through AppendChar. A null password throws when the foreach begins.
            SecureString securePassword = new SecureString();
            foreach (char c in password)
            {
                securePassword.AppendChar(c);
            }
            return new CimCredential(PasswordAuthenticationMechanism.Default, domain, username, securePassword);
        }

        public static DComSessionOptions CreateDComSessionOptions(CimCredential credentials)
        {
            var options = new DComSessionOptions();
            options.Impersonation = ImpersonationType.Impersonate;
            options.AddDestinationCredentials(credentials);
            // TimeSpan.MaxValue removes any practical time limit on operations over this session.
            options.Timeout = TimeSpan.MaxValue;

            return options;
        }

        /// <summary>
        /// Each call creates a new session; disposing it is left to the caller.
        /// </summary>
        public static CimSession CreateCimSession(string computer, string domain, string username, string password)
        {
            CimCredential credential = CreateCimCredential(domain, username, password);
            DComSessionOptions options = CreateDComSessionOptions(credential);
            return CimSession.Create(computer, options);
        }

        /// <summary>
        /// The path is a namespace with no server prefix and no leading backslash. The token inside
        /// the options is the caller's way to stop this open-ended subscription, since the timeout
        /// is set to TimeSpan.MaxValue.
        /// </summary>
        public static IEnumerator<CimSubscriptionResult> CimSessionSubscribe(CimSession session, string path,
                            string query, CancellationToken token)
        {
            var options = new CimOperationOptions()
            {
                CancellationToken = token,
                Timeout = TimeSpan.MaxValue,
            };

            // This uses the synchronous, enumerable form of Subscribe. The caller receives events
            // by repeatedly calling MoveNext on the returned enumerator.
            return session.Subscribe(path, "WQL", query, options).GetEnumerator();
        }

        public static string FormatCimException(CimException exception)
        {
            var returnText = new System.Text.StringBuilder();
            // Each diagnostic field goes on its own line. The final line is the full exception
            // ToString, so the text ends with the message and stack trace.
            returnText.AppendLine("Error Code = " + exception.NativeErrorCode);
            returnText.AppendLine("MessageId = " + exception.MessageId);
            returnText.AppendLine("ErrorSource = " + exception.ErrorSource);
            returnText.AppendLine("ErrorType = " + exception.ErrorType);
            returnText.AppendLine("Status Code = " + exception.StatusCode);
            returnText.AppendLine("HRESULT = " + exception.HResult);
            returnText.AppendLine("Exception = " + exception.ToString());

            return returnText.ToString();
        }

    }
}
