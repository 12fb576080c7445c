using System;
using System.Collections.Generic;
using System.Threading;
using System.Management;
using System.Linq;
using System.Security;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;


namespace Seer.AccessControl.Lib
{
    public class LenelWmiDAL
    {
        private const string WMIPATHONGUARD = "\\root\\onguard";
        /// <summary>
        /// The one-time queries and both live subscriptions watch this same event class.
        /// </summary>
        private const string SECURITYEVENTQUERY = "SELECT * FROM Lnl_SecurityEvent";
        private string _server = string.Empty;
        private string _username = string.Empty;
        private string _password = string.Empty;

        public LenelWmiDAL(string server, string username, string password)
        {
            _server = server;
            _username = username;
            _password = password;
        }

        public List<LenelDevice> GetReaders()
        {
            string query = "SELECT PanelID, ReaderID, Name FROM Lnl_Reader";
            // A -1 ID marks a property that could not be read, so it cannot be taken for the 0
            // that means no device on an event.
            return GetManagmentObjectList(query).ConvertAll(reader =>
                new LenelDevice
                {
                    PanelId = reader.SafeGetValue<int>("PanelID", -1),
                    DeviceId = reader.SafeGetValue<int>("ReaderID", -1),
                    Name = reader.SafeGetValue<string>("Name", string.Empty)
                }
            );
        }

        public List<LenelDevice> GetReaderInputs()
        {
            string query = "SELECT PanelID, ReaderID, Name FROM Lnl_ReaderInput";
            return GetManagmentObjectList(query).ConvertAll(readerInput => ReaderInputToLenelDevice(readerInput));
        }

        /// <summary>
        /// Grabs all the reader inputs and builds a dictionary keyed by Panel ID and Device ID
        /// </summary>
        /// <returns>PanelID/DeviceID keyed dictionary for reader inputs.</returns>
        public Dictionary<Tuple<int, int>, List<LenelDevice>> GetReaderInputDictionary()
        {
            List<LenelDevice> devices = GetReaderInputs();
            return GenerateDeviceDictionary(devices);
        }

        /// <summary>
        /// Generates a PanelId/DeviceId keyed dictionary out of a list of lenel devices
        /// </summary>
        /// <param name="devices">Devices to generate dictionary of</param>
        /// <returns>Dictionary of LenelDevice objects</returns>
        public Dictionary<Tuple<int, int>, List<LenelDevice>> GenerateDeviceDictionary(List<LenelDevice> devices)
        {
            // Several reader inputs share one panel and reader, so each key holds a list instead
            // of a single device.
            Dictionary<Tuple<int, int>, List<LenelDevice>> returnDictionary = new
                                                        Dictionary<Tuple<int, int>, List<LenelDevice>>();

            foreach (LenelDevice deviceItem in devices)
            {
                List<LenelDevice> tempList;
                Tuple<int, int> dictionaryKey = new Tuple<int, int>(deviceItem.PanelId, deviceItem.DeviceId);
                if (!returnDictionary.TryGetValue(dictionaryKey, out tempList))
                {
                    tempList = new List<LenelDevice>();
                    returnDictionary.Add(dictionaryKey, tempList);
                }
                tempList.Add(deviceItem);
            }

            return returnDictionary;
        }

        // Make a LenelDevice out of a Reader Input Management Object
        private LenelDevice ReaderInputToLenelDevice(ManagementObject readerInput)
        {
            // The input number is only found in the instance's class name; when it cannot be
            // parsed, 0 is used, the value that means no secondary device.
            int? auxInputId = Lenel.ReaderInputIdFromClass(readerInput.SystemProperties["__CLASS"].Value.ToString());
            if (!auxInputId.HasValue)
            {
                auxInputId = 0;
            }

            // A default name is only used when the name is missing; an empty string is kept.
            string auxInputName = readerInput.SafeGetValue<string>("Name", null);

            // If we comee up null then use a default name
            auxInputName = auxInputName ?? Lenel.DefaultReaderInputName(auxInputId.Value);

            return new LenelDevice
            {
                PanelId = readerInput.SafeGetValue<int>("PanelID", -1),
                DeviceId = readerInput.SafeGetValue<int>("ReaderID", -1),
                SecondaryDeviceId = auxInputId.Value,
                Name = auxInputName
            };
        }

        /// <summary>
        /// Grabs the name of a reader or a reader and its input.
        /// </summary>
        /// <param name="panelId">Panel ID of the reader to grab.</param>
        /// <param name="deviceId">Device ID of the reader to grab.</param>
        /// <returns>The name of a reader or a reader and its input.</returns>
        public string GetReaderName(int panelId, int deviceId)
        {
            // build our query
            string query = string.Format("SELECT Name FROM Lnl_Reader WHERE PanelId = {0} AND ReaderId = {1} ",
                                        panelId, deviceId);

            return GetName(query);
        }

        /// <summary>
        /// Grabs the name of a reader or a reader and its input.
        /// </summary>
        /// <param name="panelId">Panel ID of the reader to grab.</param>
        /// <param name="deviceId">Device ID of the reader to grab.</param>
        /// <returns>The name of a reader or a reader and its input.</returns>
        public string GetReaderInputName(int panelId, int deviceId, int secondaryDeviceId)
        {
            // build our query
            string query = string.Format("SELECT Name FROM Lnl_ReaderInput WHERE PanelId = {0} AND ReaderId = {1} ",
                                        panelId, deviceId);

            // do the search
            List<ManagementObject> readerInputList = GetManagmentObjectList(query);

            string readerInputName = null;
            foreach (ManagementObject readerInput in readerInputList)
            {
                int? auxInputId = Lenel.ReaderInputIdFromClass(readerInput.SystemProperties["__Class"].Value.ToString());
                // Instances on the same reader differ only by class name, so the input whose class
                // suffix matches secondaryDeviceId is picked; if several match, the last one wins.
                if (auxInputId.HasValue && auxInputId.Value == secondaryDeviceId)
                {
                    readerInputName = readerInput.SafeGetValue<string>("Name", null);
                }
            }

            // Unlike the other name lookups this never returns null; an empty, whitespace or
            // absent name falls back to the default name.
            if (string.IsNullOrWhiteSpace(readerInputName))
            {
                readerInputName = Lenel.DefaultReaderInputName(secondaryDeviceId);
            }

            return readerInputName;
        }

        /// <summary>
        /// Grabs a list of alarm panel devices from Lenel.
        /// </summary>
        /// <returns>A list of ID/name pairs for each alarm panel</returns>
        public List<LenelDevice> GetAlarmPanels()
        {
            string query = "SELECT PanelId, ID, Name FROM Lnl_AlarmPanel";
            return GetManagmentObjectList(query).ConvertAll(alarmPanel =>
                new LenelDevice
                {
                    PanelId = alarmPanel.SafeGetValue<int>("PanelID", -1),
                    DeviceId = alarmPanel.SafeGetValue<int>("ID", -1),
                    Name = alarmPanel.SafeGetValue<string>("Name", string.Empty)
                }
            );
        }

        public List<LenelDevice> GetAlarmInputs()
        {
            string query = "SELECT PanelId, AlarmPanelId, InputId, Name FROM Lnl_AlarmInput";
            return GetManagmentObjectList(query).ConvertAll(alarmInput =>
                   new LenelDevice
                   {
                       PanelId = alarmInput.SafeGetValue<int>("PanelID", -1),
                       DeviceId = alarmInput.SafeGetValue<int>("AlarmPanelId", -1),
                       SecondaryDeviceId = alarmInput.SafeGetValue<int>("InputId", -1),
                       Name = alarmInput.SafeGetValue<string>("Name", string.Empty)
                   }
            );
        }

        /// <summary>
        /// Grabs all the alarm panel inputs and builds a dictionary keyed by Panel ID and Device ID
        /// </summary>
        /// <returns>A key-value pair list of alarm panels.</returns>
        public Dictionary<Tuple<int, int>, List<LenelDevice>> GetAlarmPanelInputDictionary()
        {
            List<LenelDevice> devices = GetAlarmInputs();
            return GenerateDeviceDictionary(devices);
        }

        /// <summary>
        /// Grabs the name of an alarm panel inputs.
        /// </summary>
        /// <param name="panelId">Panel ID of the alarm panel to grab.</param>
        /// <param name="deviceId">Device ID of the alarm panel to grab.</param>
        /// <returns>The name of an alarm panel or null if one is not found.</returns>
        public string GetAlarmPanelName(int panelId, int deviceId)
        {
            // build our query
            string query = string.Format("SELECT Name FROM Lnl_AlarmPanel WHERE PanelId = {0} AND ID = {1} ",
                                        panelId, deviceId);

            return GetName(query);
        }

        /// <summary>
        /// Grabs a list of intrusion zone devices from Lenel.
        /// </summary>
        /// <returns>A list of ID/name pairs for each intrusion zone</returns>
        public List<LenelDevice> GetIntrusionZones()
        {
            string query = "SELECT PanelId, Id, Name FROM Lnl_IntrusionZone";
            return GetManagmentObjectList(query).ConvertAll(intrusionZone =>
                new LenelDevice
                {
                    PanelId = intrusionZone.SafeGetValue<int>("PanelID", -1),
                    DeviceId = intrusionZone.SafeGetValue<int>("ID", -1),
                    Name = intrusionZone.SafeGetValue<string>("Name", string.Empty)
                }
            );
        }

        /// <summary>
        /// Grabs all the Panels
        /// </summary>
        /// <returns>A list of panels with their ID and name</returns>
        public List<LenelDevice> GetPanels()
        {
            string query = "SELECT ID, Name FROM Lnl_Panel";
            return GetManagmentObjectList(query).ConvertAll(panel =>
                new LenelDevice
                {
                    PanelId = panel.SafeGetValue<int>("ID", -1),
                    Name = panel.SafeGetValue<string>("Name", string.Empty)
                }
            );
        }

        /// <summary>
        /// Grabs all the Panel and stores it into a dictionary
        /// </summary>
        /// <returns>dictionary of Panel ID and Panel name</returns>
        public Dictionary<int, LenelDevice> GetPanelDictionary()
        {
            Dictionary<int, LenelDevice> dict = new Dictionary<int, LenelDevice>();
            List<LenelDevice> panels = GetPanels();
            foreach (LenelDevice item in panels)
            {
                // Add throws on a repeated key, so two panels with the same ID, or two that both
                // fell back to -1, stop the whole build.
                dict.Add(item.PanelId, item);
            }

            return dict;
        }

        /// <summary>
        /// Grabs the name of an intrusion zone.
        /// </summary>
        /// <param name="panelId">Panel ID of the intrusion zone to grab.</param>
        /// <param name="deviceId">Device ID of the intrusion zone to grab.</param>
        /// <returns>The name of an intrusion zone or null if one is not found.</returns>
        public string GetIntrusionZoneName(int panelId, int deviceId)
        {
            // build our query
            string query = string.Format("SELECT Name FROM Lnl_IntrusionZone WHERE PanelId = {0} AND DeviceId = {1} ",
                                        panelId, deviceId);

            return GetName(query);
        }

        /// <summary>
        /// Grabs the name of a alarm input.
        /// </summary>
        /// <param name="panelId">Panel ID of the alarm input to grab.</param>
        /// <param name="alarmPanelId">Alarm panel ID that the alarm input is associated with.</param>
        /// <param name="inputId">Input ID of the alarm input to grab.</param>
        /// <returns>The name of an alarm input or null if one is not found.</returns>
        public string GetAlarmInputName(int panelId, int alarmPanelId, int inputId)
        {
            // build our query
            string query = string.Format("SELECT Name FROM Lnl_AlarmInput WHERE PanelId = {0} AND AlarmPanelID = {1} AND InputID = {2}", panelId, alarmPanelId, inputId);

            return GetName(query);
        }

        public List<ManagementObject> GetEventDefinitions()
        {
            string query = "SELECT * FROM Lnl_EventSubtypeDefinition";
            return GetManagmentObjectList(query);
        }

        public int? GetPersonId(long badgeId)
        {
            string query = string.Format("SELECT PersonId FROM Lnl_Badge WHERE Id = {0}", badgeId);
            // Null when no badge matches or the field is unreadable.
            return GetField<int?>(query, "PersonId", null);
        }

        public LenelPerson GetLenelPerson(int personId)
        {
            string query = string.Format("SELECT * FROM Lnl_Person WHERE Id = {0}", personId);
            ManagementObject mo = GetFirstResult(query);
            if (mo != null)
            {
                return LenelPersonFromManagementObject(mo);
            }

            // Never returns null; a missing person becomes the Unknown placeholder.
            return LenelPerson.Unknown();
        }

        /// <summary>
        /// Grabs the fist multimedia object with the given properties
        /// </summary>
        /// <param name="personId">Person ID of the multimedia we want</param>
        /// <param name="objectType">Object type of the multimedia we want</param>
        /// <param name="dataType">Data type of the multimedia we want</param>
        /// <returns>The multimedia object we asked for or null if one isn't found.</returns>
        public ManagementObject GetMultimediaObject(int personId, int objectType, int dataType)
        {
            string query = string.Format("SELECT * FROM Lnl_MultimediaObject WHERE PersonID = {0} AND ObjectType = {1} AND DataType = {2}", personId, objectType, dataType);
            return GetFirstResult(query);
        }

        public ManagementEventWatcher GetSecurityEventWatcher()
        {
            return WmiUtility.BuildEventWatcher(_server, _username, _password, WMIPATHONGUARD, SECURITYEVENTQUERY);
        }

        public string GetPanelType(int panelId)
        {
            string query = string.Format("SELECT PANELTYPE FROM Lnl_Panel WHERE ID = {0}", panelId);
            return GetField<string>(query, "PANELTYPE", null);
        }

        public string GetPanelName(int panelId)
        {
            string query = string.Format("SELECT Name FROM Lnl_Panel WHERE ID = {0}", panelId);
            return GetName(query);
        }

        // non-public

        // Handles the boilerplate for getting name fields.
        private string GetName(string query)
        {
            return GetField<string>(query, "Name", null);
        }

        // Handles the boilerplate for getting any field.
        private T GetField<T>(string query, string field, T defaultValue)
        {
            // Runs the full query and keeps only the first row, so a query with several matches
            // still returns one value.
            ManagementObject mo = GetFirstResult(query);
            if (mo != null)
            {
                return mo.SafeGetValue<T>(field, defaultValue);
            }
            return defaultValue;
        }

        // Grabs the first result of the query if it exists.
        private ManagementObject GetFirstResult(string query)
        {
            return GetManagmentObjectList(query).FirstOrDefault();
        }

        // Generalized method to grab all results of a given query.
        private List<ManagementObject> GetManagmentObjectList(string query)
        {
            List<ManagementObject> returnList = new List<ManagementObject>();

            // Each call builds a new connection scope and searcher, so every lookup connects again
            // with the stored credentials.
            using (ManagementObjectSearcher searcher = WmiUtility.BuildObjectSearcher(_server, _username, _password,
                WMIPATHONGUARD, query))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementObject item in results)
                {
                    returnList.Add(item);
                }
            }

            return returnList;
        }

        private LenelPerson LenelPersonFromManagementObject(ManagementObject mo)
        {
            int id = mo.SafeGetValue<int>("ID", LenelPerson.UNKNOWNID);
            string firstName = mo.SafeGetValue<string>("FIRSTNAME", string.Empty);
            string middleName = mo.SafeGetValue<string>("MIDNAME", string.Empty);
            string lastName = mo.SafeGetValue<string>("LASTNAME", string.Empty);

            return new LenelPerson(id, firstName, middleName, lastName);
        }

        private void SplitUsername(string usernameWithDomain, out string username, out string domain)
        {
            string[] parts = usernameWithDomain.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
            domain = string.Empty;
            username = usernameWithDomain;

            if (parts.Length == 2)
            {
                domain = parts[0];
                username = parts[1];
            }
        }

        public CimSession CreateCimSession()
        {
            string username;
            string domain;

            SplitUsername(_username, out username, out domain);

            return WmiUtility.CreateCimSession(_server, domain, username, _password);
        }

        public IEnumerator<CimSubscriptionResult> CreateCimSessionSubscription(CimSession session, CancellationToken ct)
        {
            // The CIM API takes a namespace without the leading backslash, unlike the scope path
            // built for System.Management.
            return WmiUtility.CimSessionSubscribe(session, WMIPATHONGUARD.TrimStart('\\'), SECURITYEVENTQUERY, ct);
        }
    }
}
