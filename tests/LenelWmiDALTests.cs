using System;
using System.Linq;
using System.Management;
using Seer.AccessControl.Lib;
using WmiStandIn;
using Xunit;

namespace Seer.AccessControl.Lib.Tests
{
    public class LenelWmiDALTests
    {
        public const string ONGUARD = "root\\onguard";

        /// <summary>
        /// A stand-in server of its own under a new host name, and a DAL with its user name.
        /// </summary>
        public static LenelWmiDAL NewDal(out StandInServer server, string password = "s3cret")
        {
            // "N" gives 32 hex digits without hyphens, a host name no other test shares, so
            // creating this server replaces no other test's server.
            string host = Guid.NewGuid().ToString("N");
            server = new StandInServer(host, "CORP\\operator", "s3cret", ONGUARD);
            // Only the DAL receives the password parameter; the server always expects "s3cret", so
            // any other value fails when the DAL connects.
            return new LenelWmiDAL(host, "CORP\\operator", password);
        }

        private static StandInInstance ReaderInput(int inputId, params object[] namesAndValues)
        {
            // For example, input 2 becomes class "Lnl_ReaderInput2", which ReaderInputIdFromClass
            // reads back as 2; the base class lets a base-class query find it.
            return new StandInInstance(Lenel.ReaderInputClass + inputId, namesAndValues).DerivedFrom(Lenel.ReaderInputClass);
        }

        [Fact]
        public void DescriptionHelpers()
        {
            // The description is the type and subtype joined by "-", then ":" and the text.
            Assert.Equal("4-7:Door Forced", Lenel.EventDescription(4, 7, "Door Forced"));
            Assert.Equal("Front Door Input", Lenel.DeviceDescription(Lenel.DeviceType.ReaderInput, "Front Door", "Input"));
            // A second name that is only whitespace is dropped, together with its separator.
            Assert.Equal("Front Door", Lenel.DeviceDescription(Lenel.DeviceType.Reader, "Front Door", " "));
            Assert.Equal("Ann Lee", Lenel.UserDescription("Ann", null, "Lee"));
            Assert.Equal("Ann Marie", Lenel.UserDescription("Ann", "Marie", ""));
            Assert.Equal(string.Empty, Lenel.UserDescription(null, null, null));
            Assert.Equal("LenelUser42.jpg", Lenel.ImageFileName(42));
            Assert.Equal(2, Lenel.ReaderInputIdFromClass("Lnl_ReaderInput2"));
            // The base class name alone has no trailing number, so there is no input ID.
            Assert.Null(Lenel.ReaderInputIdFromClass("Lnl_ReaderInput"));
            Assert.Equal("Aux Input 3", Lenel.DefaultReaderInputName(3));
            Assert.Equal(new[] { 1, 2, 4, 6 }, Lenel.DeviceType.SupportedDeviceTypes().Select(t => t.Item1));
            Assert.Equal(LenelPerson.UNKNOWNID, LenelPerson.Unknown().Id);
        }

        // A panel with two readers, inputs on both (one without a name, one with an empty name),
        // an alarm panel with two inputs and an intrusion zone.
        private static LenelWmiDAL NewDalWithDevices(out StandInServer server)
        {
            LenelWmiDAL dal = NewDal(out server);
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_Panel", "ID", 1, "Name", "Main", "PANELTYPE", "LNL-2220"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_Reader", "PanelID", 1, "ReaderID", 2, "Name", "Front Door"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_Reader", "PanelID", 1, "ReaderID", 3, "Name", "Back Door"));
            // Reader 2 has three inputs: one named, one without a Name and one with an empty Name;
            // reader 3 has one unnamed input.
            server.AddInstance(ONGUARD, ReaderInput(1, "PanelID", 1, "ReaderID", 2, "Name", "Contact"));
            server.AddInstance(ONGUARD, ReaderInput(2, "PanelID", 1, "ReaderID", 2));
            server.AddInstance(ONGUARD, ReaderInput(3, "PanelID", 1, "ReaderID", 2, "Name", ""));
            server.AddInstance(ONGUARD, ReaderInput(1, "PanelID", 1, "ReaderID", 3));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_AlarmPanel", "PanelID", 1, "ID", 4, "Name", "Alarms"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_AlarmInput", "PanelID", 1, "AlarmPanelID", 4, "InputID", 1, "Name", "Motion"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_AlarmInput", "PanelID", 1, "AlarmPanelID", 4, "InputID", 2, "Name", "Glass"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_IntrusionZone", "PanelID", 1, "ID", 5, "DeviceId", 5, "Name", "Vault"));
            return dal;
        }

        /// <summary>
        /// Renders a device as "panel/device/secondary name", for example "1/2/1 Contact".
        /// </summary>
        private static string Show(LenelDevice device)
        {
            return string.Format("{0}/{1}/{2} {3}", device.PanelId, device.DeviceId, device.SecondaryDeviceId, device.Name);
        }

        [Fact]
        public void DeviceLists()
        {
            StandInServer server;
            LenelWmiDAL dal = NewDalWithDevices(out server);
            // An ID of another type than int cannot be read, and becomes -1.
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_Reader", "PanelID", 1L, "ReaderID", 6, "Name", "Long Panel ID"));

            // Readers take ReaderID as their device ID and 0 as their secondary ID.
            Assert.Equal(new[] { "1/2/0 Front Door", "1/3/0 Back Door", "-1/6/0 Long Panel ID" }, dal.GetReaders().Select(Show));
            // The input without a Name gets "Aux Input 2", while the empty Name stays empty, which
            // leaves "1/2/3 " with a trailing space.
            Assert.Equal(new[] { "1/2/1 Contact", "1/2/2 Aux Input 2", "1/2/3 ", "1/3/1 Aux Input 1" }, dal.GetReaderInputs().Select(Show));
            Assert.Equal(new[] { "1/4/0 Alarms" }, dal.GetAlarmPanels().Select(Show));
            Assert.Equal(new[] { "1/4/1 Motion", "1/4/2 Glass" }, dal.GetAlarmInputs().Select(Show));
            Assert.Equal(new[] { "1/5/0 Vault" }, dal.GetIntrusionZones().Select(Show));
            // A panel's own ID becomes its panel ID, and its device and secondary IDs are 0.
            Assert.Equal(new[] { "1/0/0 Main" }, dal.GetPanels().Select(Show));
            Assert.Equal(3, dal.GetReaderInputDictionary()[Tuple.Create(1, 2)].Count);
            Assert.Equal(2, dal.GetAlarmPanelInputDictionary()[Tuple.Create(1, 4)].Count);
            Assert.Equal("Main", dal.GetPanelDictionary()[1].Name);

            // A second panel with ID 1 makes building the ID dictionary fail on the duplicate key.
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_Panel", "ID", 1, "Name", "Main again"));
            Assert.Throws<ArgumentException>(() => dal.GetPanelDictionary());
        }

        [Fact]
        public void NameLookups()
        {
            StandInServer server;
            LenelWmiDAL dal = NewDalWithDevices(out server);

            Assert.Equal("Back Door", dal.GetReaderName(1, 3));
            Assert.Equal("Contact", dal.GetReaderInputName(1, 2, 1));
            // Lookups by name fall back to the default name as well.
            Assert.Equal("Aux Input 1", dal.GetReaderInputName(1, 3, 1));
            Assert.Equal("Alarms", dal.GetAlarmPanelName(1, 4));
            Assert.Equal("Glass", dal.GetAlarmInputName(1, 4, 2));
            Assert.Equal("Vault", dal.GetIntrusionZoneName(1, 5));
            Assert.Equal("Main", dal.GetPanelName(1));
            // No panel has ID 2, so the lookup gives null rather than throwing.
            Assert.Null(dal.GetPanelName(2));
            Assert.Equal("LNL-2220", dal.GetPanelType(1));
        }

        [Fact]
        public void BadgeToPerson()
        {
            StandInServer server;
            LenelWmiDAL dal = NewDal(out server);
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_Badge", "ID", 1234, "PersonID", 7));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_Person", "ID", 7, "FIRSTNAME", "Ann", "LASTNAME", "Lee"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_MultimediaObject", "PersonID", 7, "ObjectType", 1, "DataType", 0, "Format", "JPEG"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_MultimediaObject", "PersonID", 7, "ObjectType", 2, "DataType", 0, "Format", "PNG"));
            server.AddInstance(ONGUARD, new StandInInstance("Lnl_EventSubtypeDefinition", "Type", 4, "SubType", 7, "Description", "Door Forced"));

            int? personId = dal.GetPersonId(1234);
            Assert.Equal(7, personId);
            Assert.Null(dal.GetPersonId(999));
            LenelPerson person = dal.GetLenelPerson(personId.Value);
            // No MIDNAME was stored; string.Join writes null and empty alike as nothing, so either
            // result passes.
            Assert.Equal("Ann//Lee", string.Join("/", person.FirstName, person.MiddleName, person.LastName));
            // An unknown person ID gives the placeholder person with UNKNOWNID, not null.
            Assert.Equal(LenelPerson.UNKNOWNID, dal.GetLenelPerson(8).Id);
            Assert.Equal("PNG", dal.GetMultimediaObject(7, 2, 0).SafeGetValue<string>("Format", null));
            // Person 7 has objects of types 1 and 2 only, so type 3 finds nothing and null is
            // returned.
            Assert.Null(dal.GetMultimediaObject(7, 3, 0));
            // Single also checks that exactly one definition comes back.
            Assert.Equal("Door Forced", dal.GetEventDefinitions().Single().GetPropertyValue("Description"));
        }

        [Fact]
        public void WrongPasswordThrows()
        {
            StandInServer server;
            LenelWmiDAL dal = NewDal(out server, "wrong");
            // Through System.Management the rejected login surfaces as ManagementException, not
            // the CimException seen on the CIM path.
            Assert.Throws<ManagementException>(() => dal.GetReaders());
        }
    }
}
