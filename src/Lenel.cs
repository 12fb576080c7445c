using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using System.Text;
using System.Security;
using System.Reflection;

namespace Seer.AccessControl.Lib
{
    /// <summary>
    /// This is all sorts of common definitions for Lenel.
    /// </summary>
    public class Lenel
    {
        public static string ReaderInputClass = "Lnl_ReaderInput";

        public static class DeviceType
        {
            public const int Unknown = 0;
            public const int Reader = 1;
            public const int ReaderInput = 2;
            public const int AlarmPanel = 3;
            public const int AlarmInput = 4;
            public const int IntrusionPanel = 5;
            public const int IntrusionZone = 6;

            /// <summary>
            /// Gets a list of device types we support for monitoring.
            /// </summary>
            /// <returns>A list of tuples that represent all the supported device types and their names as they should appear in Lenel.</returns>
            public static List<Tuple<int, string>> SupportedDeviceTypes()
            {
                return new List<Tuple<int, string>>()
                {
                    new Tuple<int, string>(DeviceType.Reader, "Reader"),
                    new Tuple<int, string>(DeviceType.ReaderInput, "Reader Input"),
                    new Tuple<int, string>(DeviceType.AlarmInput, "Alarm Input"),
                    new Tuple<int, string>(DeviceType.IntrusionZone, "Intrusion Zone")
                };
            }
        }

        public static class PanelClass
        {
            public const int Unknown = 0;
            public const int Access = 1;
            public const int Fire = 2;
            public const int Intercom = 3;
            public const int CCTV = 4;
            public const int OfflineLock = 5;
            public const int PersonalSafety = 6;
            public const int IntrusionDetection = 7;
            public const int Switcher = 8;
            public const int PC = 9;
            public const int Receiver = 10;
            public const int Account = 11;
            public const int SnmpManager = 12;
            public const int SnmpAgent = 13;
            public const int OpcConnection = 14;
            public const int OpenItSource = 15;
            public const int CiscoAIC = 16;
            public const int Pos = 17;
            public const int Ivs = 18;
            public const int VideoMonitor = 19;
            public const int ElevatorDispatching = 20;
            public const int VideoAuxServer = 21;
            public const int CredentialCachingStatusProxy = 22;
        }

        /// <summary>
        /// Generate a description for an security event.
        /// </summary>
        /// <param name="eventType">Type of event that occurred.</param>
        /// <param name="eventSubType">Subtype of event that occurred.</param>
        /// <param name="description">Event description.</param>
        /// <returns>A string description.</returns>
        public static string EventDescription(int eventType, int eventSubType, string description)
        {
            // Example: type 4, subtype 7 and "Door Forced" give "4-7:Door Forced".
            return string.Format("{0}-{1}:{2}", eventType, eventSubType, description);
        }

        /// <summary>
        /// Generate a description for a device.
        /// </summary>
        /// <param name="deviceType">The type of device.</param>
        /// <param name="primaryName">The standard name for that type of device.</param>
        /// <param name="secondaryName">Additional name information. Ignored if unused.</param>
        /// <returns>A string description.</returns>
        public static string DeviceDescription(int deviceType, string primaryName, string secondaryName)
        {
            // A null, empty or whitespace-only secondary name is dropped so no trailing space is
            // left; deviceType plays no part in the result.
            if (!string.IsNullOrWhiteSpace(secondaryName))
            {
                return string.Format("{0} {1}", primaryName, secondaryName);
            }

            return primaryName;
        }

        /// <summary>
        /// Generate a description for a user.
        /// </summary>
        /// <param name="firstName">The user's first name.</param>
        /// <param name="middleName">The user's middle name.</param>
        /// <param name="lastName">The user's last name.</param>
        /// <returns>A string description.</returns>
        public static string UserDescription(string firstName, string middleName, string lastName)
        {
            // Each present part adds a trailing space and Trim removes the last one, so "Ann",
            // null, "Lee" gives "Ann Lee" and all three missing gives an empty string.
            StringBuilder temp = new StringBuilder();
            if (!string.IsNullOrEmpty(firstName))
            {
                temp.AppendFormat("{0} ", firstName);
            }
            if (!string.IsNullOrEmpty(middleName))
            {
                temp.AppendFormat("{0} ", middleName);
            }
            if (!string.IsNullOrEmpty(lastName))
            {
                temp.Append(lastName);
            }
            return temp.ToString().Trim();
        }

        /// <summary>
        /// Generate a local file name for an image file for a person.
        /// </summary>
        /// <param name="personId">The user ID.</param>
        /// <returns>A string containing a filename.</returns>
        public static string ImageFileName(int personId)
        {
            // The name depends only on the ID, so the same person always maps to the same file,
            // for example 42 gives "LenelUser42.jpg".
            return string.Format("LenelUser{0}.jpg", personId);
        }

        /// <summary>
        /// Attempts to extract the reader input ID from a Reader Input class.
        /// </summary>
        /// <param name="className">The wmi class name.</param>
        /// <returns>The reader input ID or null if not parsable.</returns>
        public static int? ReaderInputIdFromClass(string className)
        {
            // For "Lnl_ReaderInput2" the prefix is removed and 2 is parsed; anything that does not
            // leave a plain integer, including the bare prefix, yields null. A null className
            // throws.
            int returnValue = 0;
            if (int.TryParse(className.Replace(ReaderInputClass, string.Empty), out returnValue))
            {
                return returnValue;
            }

            return null;
        }

        /// <summary>
        /// Gets the default name for a reader input.
        /// </summary>
        /// <param name="readerInputId">The reader input id.</param>
        /// <returns>Default name for a reader input.This should match one of the names provided in LnlWin32.mof.</returns>
        public static string DefaultReaderInputName(int readerInputId)
        {
            // Used as the fallback when the server returns no name for a reader input, for example
            // 3 gives "Aux Input 3".
            return string.Format("Aux Input {0}", readerInputId);
        }
    }

    public class LenelPerson
    {
        /// <summary>
        /// Identifies the placeholder returned by Unknown, so callers can compare against this
        /// rather than against a real ID.
        /// </summary>
        public const int UNKNOWNID = int.MinValue;

        private readonly int _id = -1;
        private readonly string _firstName = string.Empty;
        private readonly string _middleName = string.Empty;
        private readonly string _lastName = string.Empty;

        public int Id { get { return _id; } }
        public string FirstName { get { return _firstName; } }
        public string MiddleName { get { return _middleName; } }
        public string LastName { get { return _lastName; } }

        /// <summary>
        /// The arguments are stored as given, so a null name overrides the empty-string field
        /// defaults.
        /// </summary>
        public LenelPerson(int id, string firstName, string middleName, string lastName)
        {
            _id = id;
            _firstName = firstName;
            _middleName = middleName;
            _lastName = lastName;
        }

        public static LenelPerson Unknown()
        {
            // Returned when a person lookup finds no match, so callers get a displayable object
            // instead of null.
            return new LenelPerson(LenelPerson.UNKNOWNID, "???", string.Empty, string.Empty);
        }

    }

    public class LenelDevice
    {
        public int PanelId { get; set; }
        public int DeviceId { get; set; }
        public int SecondaryDeviceId { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Represents an object oriented view of a Lenel Security Event.
    /// </summary>
    public class LenelSecurityEvent
    {
        public string AlarmDescription { get; set; }
        public string Description { get; set; }
        public int DeviceId { get; set; }
        public int PanelId { get; set; }
        public int SecondaryDeviceId { get; set; }
        public int SubType { get; set; }
        public string SystemPropertyClass { get; set; }
        public int Type { get; set; }
        public string TimeCreated { get; set; }
        public long? BadgeId { get; set; }

        public LenelSecurityEvent()
        {
            // default it empty
        }

        /// <summary>
        /// Both constructors fill every property at once; a missing property takes the default
        /// given in Fill instead of throwing.
        /// </summary>
        public LenelSecurityEvent(ManagementBaseObject securityEvent)
        {
            Fill(securityEvent);
        }

        public LenelSecurityEvent(CimInstance securityEvent)
        {
            Fill(securityEvent);
        }

        /// <summary>
        /// Determines if the event type is a device event
        /// </summary>
        /// <returns>True if the event is a device event, false otherwise</returns>
        public bool IsDeviceEvent()
        {
            // Zero means no device, and that is also the value Fill stores when DEVICEID is
            // absent.
            return (DeviceId != 0);
        }

        /// <summary>
        /// Determines if the event type is a secondary device event (reader input event)
        /// </summary>
        /// <returns>True if the event is a secondary device event, false otherwise</returns>
        public bool IsSecondaryDeviceEvent()
        {
            // Zero means no secondary device; a nonzero value marks an event for a reader input.
            return (SecondaryDeviceId != 0);
        }

        // populate our object from ManagementBaseObject since it's the most common super class
        public void Fill(ManagementBaseObject securityEvent)
        {
            AlarmDescription = ParseAlarmDescription(securityEvent);
            BadgeId = securityEvent.SafeGetValue<long?>("CardNumber", null);
            Description = securityEvent.SafeGetValue<string>("Description", string.Empty);
            DeviceId = securityEvent.SafeGetValue<int>("DEVICEID", 0);
            PanelId = securityEvent.SafeGetValue<int>("PANELID", 0);
            SecondaryDeviceId = securityEvent.SafeGetValue<int>("SECONDARYDEVICEID", 0);
            SubType = securityEvent.SafeGetValue<int>("SubType", -1);
            // This indexer has no fallback, so an event without a __Class system property throws
            // here rather than taking a default.
            SystemPropertyClass = securityEvent.SystemProperties["__Class"].Value.ToString();
            Type = securityEvent.SafeGetValue<int>("Type", -1);
            TimeCreated = securityEvent.SafeGetValue<string>("TIME_CREATED", string.Empty);
        }

        // Overload for the CimInstance type. This is different because CimInstances work differently.
        public void Fill(CimInstance securityEvent)
        {
            AlarmDescription = ParseAlarmDescription(securityEvent);
            BadgeId = securityEvent.SafeGetValue<long?>("CardNumber", null);
            Description = securityEvent.SafeGetValue<string>("Description", string.Empty);
            DeviceId = securityEvent.SafeGetValue<int>("DEVICEID", 0);
            PanelId = securityEvent.SafeGetValue<int>("PANELID", 0);
            SecondaryDeviceId = securityEvent.SafeGetValue<int>("SECONDARYDEVICEID", 0);
            SubType = securityEvent.SafeGetValue<int>("SubType", -1);
            // The class name comes from the CIM system properties instead of the __Class property.
            SystemPropertyClass = securityEvent.CimSystemProperties.ClassName;
            Type = securityEvent.SafeGetValue<int>("Type", -1);
            TimeCreated = securityEvent.SafeGetValue<string>("TIME_CREATED", string.Empty);
        }

        private string ParseAlarmDescription(ManagementBaseObject securityEvent)
        {
            // The embedded Alarm object is optional; without it, or without its Description, the
            // result is an empty string.
            string desc = string.Empty;
            ManagementBaseObject alarm = securityEvent.SafeGetValue<ManagementBaseObject>("Alarm", null);
            if (alarm != null)
            {
                desc = alarm.SafeGetValue<string>("Description", string.Empty);
            }
            return desc;
        }

        private string ParseAlarmDescription(CimInstance securityEvent)
        {
            string desc = string.Empty;
            CimInstance alarm = securityEvent.SafeGetValue<CimInstance>("Alarm", null);
            if (alarm != null)
            {
                desc = alarm.SafeGetValue<string>("Description", string.Empty);
            }
            return desc;
        }

        /// <summary>
        /// Parses an object into a string in the form of PROPERTYNAME: PROPERTYVALUE\r\n
        /// If any property isn't set to a real value, it's given the string "(null)".
        /// </summary>
        /// <returns>A string in the form or PROPERTYNAME: PROPERTYVALUE\r\n</returns>
        public override string ToString()
        {
            // Sorting by name keeps the output order stable, because reflection does not promise
            // any property order.
            var propertyList = GetType().GetProperties().OrderBy(p => p.Name);
            var sb = new StringBuilder();
            foreach (PropertyInfo prop in propertyList)
            {
                object value = prop.GetValue(this, null) ?? "(null)";
                sb.AppendLine(prop.Name + ": " + value.ToString());
            }
            return sb.ToString();
        }
    }
}
