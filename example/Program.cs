using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using Microsoft.Management.Infrastructure;
using Seer.AccessControl.Lib;
using WmiStandIn;

namespace Seer.AccessControl.Example
{
    /// <summary>
    /// Fills a stand-in server and reads it through LenelWmiDAL as a caller would.
    /// </summary>
    public class Program
    {
        private const string ONGUARD = "root\\onguard";

        public static void Main()
        {
            // Creating the server registers it under its host name and replaces any earlier server
            // there, so the DAL below reaches it by the same host, account and password.
            StandInServer server = new StandInServer("localhost", "CORP\\operator", "s3cret", ONGUARD);
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_Panel", "ID", 1, "Name", "Main Building", "PANELTYPE", "LNL-2220"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_Panel", "ID", 2, "Name", "Warehouse", "PANELTYPE", "LNL-3300"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_Reader", "PanelID", 1, "ReaderID", 1, "Name", "Front Door"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_Reader", "PanelID", 1, "ReaderID", 2, "Name", "Back Door"));
            // DerivedFrom adds the base reader-input class, so a query on that base class also
            // selects this numbered subclass.
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_ReaderInput1", "PanelID", 1, "ReaderID", 1, "Name", "Door Contact")
                .DerivedFrom(Lenel.ReaderInputClass));
            // This input has no Name; the tests show that such an input is given a default name
            // built from its number, here "Aux Input 2".
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_ReaderInput2", "PanelID", 1, "ReaderID", 1).DerivedFrom(Lenel.ReaderInputClass));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_AlarmPanel", "PanelID", 2, "ID", 1, "Name", "Alarm Panel A"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_AlarmInput", "PanelID", 2, "AlarmPanelID", 1, "InputID", 1, "Name", "Lobby Motion"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_AlarmInput", "PanelID", 2, "AlarmPanelID", 1, "InputID", 2, "Name", "Glass Break"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_IntrusionZone", "PanelID", 2, "ID", 3, "DeviceId", 3, "Name", "Vault"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_Badge", "ID", 1234, "PersonID", 7));
            // The tests show that a null middle name and an empty last name are left out of
            // UserDescription, so an empty MIDNAME should not add a gap.
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_Person", "ID", 7, "FIRSTNAME", "Ann", "MIDNAME", "", "LASTNAME", "Lee"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_MultimediaObject", "PersonID", 7, "ObjectType", 1, "DataType", 0, "Format", "JPEG"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_EventSubtypeDefinition", "Type", 4, "SubType", 7, "Description", "Door Forced Open"));

            LenelWmiDAL dal = new LenelWmiDAL("localhost", "CORP\\operator", "s3cret");

            Console.WriteLine("== Devices");
            Print("Panel", dal.GetPanels());
            Print("Reader", dal.GetReaders());
            Print("Reader input", dal.GetReaderInputs());
            Print("Alarm panel", dal.GetAlarmPanels());
            Print("Alarm input", dal.GetAlarmInputs());
            Print("Intrusion zone", dal.GetIntrusionZones());
            // Panels are keyed by ID; the tests show that two panels with the same ID make this
            // call throw ArgumentException.
            Console.WriteLine("Panels by ID: {0}", dal.GetPanelDictionary().Count);
            // Inputs are grouped by (panel, reader); here only reader 1 on panel 1 has inputs, two
            // of them.
            foreach (KeyValuePair<Tuple<int, int>, List<LenelDevice>> entry in dal.GetReaderInputDictionary())
            {
                Console.WriteLine("Reader inputs on panel {0} reader {1}: {2}", entry.Key.Item1, entry.Key.Item2, entry.Value.Count);
            }
            foreach (KeyValuePair<Tuple<int, int>, List<LenelDevice>> entry in dal.GetAlarmPanelInputDictionary())
            {
                Console.WriteLine("Alarm inputs on panel {0} alarm panel {1}: {2}", entry.Key.Item1, entry.Key.Item2, entry.Value.Count);
            }
            // The tests show that the supported types are numbered 1, 2, 4 and 6.
            foreach (Tuple<int, string> type in Lenel.DeviceType.SupportedDeviceTypes())
            {
                Console.WriteLine("Supported device type {0}: {1}", type.Item1, type.Item2);
            }

            Console.WriteLine("== Names");
            Console.WriteLine(Lenel.DeviceDescription(Lenel.DeviceType.ReaderInput, dal.GetReaderName(1, 1), dal.GetReaderInputName(1, 1, 1)));
            // Input 2 has no Name, so its default name follows the reader name, as in "Front Door
            // Aux Input 2".
            Console.WriteLine(Lenel.DeviceDescription(Lenel.DeviceType.ReaderInput, dal.GetReaderName(1, 1), dal.GetReaderInputName(1, 1, 2)));
            Console.WriteLine(Lenel.DeviceDescription(Lenel.DeviceType.AlarmInput, dal.GetAlarmPanelName(2, 1), dal.GetAlarmInputName(2, 1, 2)));
            Console.WriteLine(Lenel.DeviceDescription(Lenel.DeviceType.IntrusionZone, dal.GetIntrusionZoneName(2, 3), null));
            // No panel has ID 9, so the name lookup returns null and "(none)" is printed.
            Console.WriteLine("Panel 1: {0}, type {1}; panel 9: {2}", dal.GetPanelName(1), dal.GetPanelType(1), dal.GetPanelName(9) ?? "(none)");

            Console.WriteLine("== People");
            int? personId = dal.GetPersonId(1234);
            // .Value throws when the badge has no person; badge 1234 was seeded with person 7.
            LenelPerson person = dal.GetLenelPerson(personId.Value);
            Console.WriteLine("Badge 1234: {0}, image {1}", Lenel.UserDescription(person.FirstName, person.MiddleName, person.LastName),
                Lenel.ImageFileName(person.Id));
            // Badge 999 was never added, so HasValue is false; person 99 yields the unknown-person
            // placeholder rather than null.
            Console.WriteLine("Badge 999: person {0}; person 99: {1}", dal.GetPersonId(999).HasValue, dal.GetLenelPerson(99).FirstName);
            Console.Write(WmiUtility.FormatEventProperties(dal.GetMultimediaObject(7, 1, 0)));
            foreach (ManagementObject definition in dal.GetEventDefinitions())
            {
                // The fallbacks -1 and an empty string apply when a property is missing or cannot
                // be read as the requested type.
                Console.WriteLine(Lenel.EventDescription(definition.SafeGetValue<int>("Type", -1), definition.SafeGetValue<int>("SubType", -1),
                    definition.SafeGetValue<string>("Description", string.Empty)));
            }

            Console.WriteLine("== Events through System.Management");
            ManagementEventWatcher watcher = dal.GetSecurityEventWatcher();
            watcher.EventArrived += (sender, e) =>
            {
                // The embedded Alarm instance of the access event arrives as a nested
                // ManagementBaseObject inside NewEvent.
                Console.Write(new LenelSecurityEvent(e.NewEvent));
                Console.Write(WmiUtility.FormatEventProperties(e.NewEvent));
            };
            watcher.Start();
            RaiseEvents(server);
            watcher.Stop();

            Console.WriteLine("== Events through a CIM session");
            using (CimSession session = dal.CreateCimSession())
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            {
                // The subscription is opened before the events are raised; otherwise they would be
                // missed.
                IEnumerator<CimSubscriptionResult> results = dal.CreateCimSessionSubscription(session, cancel.Token);
                RaiseEvents(server);
                // At most two results are read, one for each raised event, so that MoveNext is not
                // called again to wait for a third.
                for (int i = 0; i < 2 && results.MoveNext(); i++)
                {
                    Console.Write(new LenelSecurityEvent(results.Current.Instance));
                    Console.Write(WmiUtility.FormatEventProperties(results.Current.Instance));
                }
                cancel.Cancel();
                // This prints whether the enumerator still yields anything once its token has been
                // cancelled.
                Console.WriteLine("More after cancel: {0}", results.MoveNext());
            }

            Console.WriteLine("== A wrong password");
            LenelWmiDAL wrong = new LenelWmiDAL("localhost", "CORP\\operator", "wrong");
            try
            {
                // Both the session and the first MoveNext are inside the try, so a CimException
                // from either one is caught; any other exception type escapes Main.
                wrong.CreateCimSessionSubscription(wrong.CreateCimSession(), CancellationToken.None).MoveNext();
            }
            catch (CimException ex)
            {
                Console.Write(WmiUtility.FormatCimException(ex));
            }
        }

        // Raises an access event with an alarm and a reader input event.
        private static void RaiseEvents(StandInServer server)
        {
            StandInInstance alarm = new StandInInstance("Lnl_Alarm", "Description", "Access Granted Alarm");
            // The access event also names Lnl_SecurityEvent as its base class, so a subscription
            // on the base class selects it along with the plain security event below.
            server.RaiseEvent(ONGUARD, new StandInInstance("Lnl_AccessEvent", "Description", "Access Granted", "Type", 0, "SubType", 0,
                "PANELID", 1, "DEVICEID", 1, "SECONDARYDEVICEID", 0, "CardNumber", 1234L, "TIME_CREATED", "20261213120000",
                "Alarm", alarm).DerivedFrom("Lnl_SecurityEvent"));
            // Type 4 with SubType 7 is the same pair as the seeded event definition.
            server.RaiseEvent(ONGUARD, new StandInInstance("Lnl_SecurityEvent", "Description", "Door Forced Open", "Type", 4,
                "SubType", 7, "PANELID", 1, "DEVICEID", 1, "SECONDARYDEVICEID", 2, "TIME_CREATED", "20261213120500"));
        }

        private static void Print(string kind, List<LenelDevice> devices)
        {
            foreach (LenelDevice device in devices)
            {
                Console.WriteLine("{0}: panel {1}, device {2}, secondary {3}, name '{4}'", kind, device.PanelId, device.DeviceId,
                    device.SecondaryDeviceId, device.Name);
            }
        }
    }
}
